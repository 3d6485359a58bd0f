/*
 * Settings panel whose code-behind only loads its XAML markup.
 */
using System.Windows;
using System.Windows.Controls;
using BrariNia.Services;

namespace BrariNia.Views;

public partial class SettingsView : UserControl
{
    public SettingsView()
    {
        InitializeComponent();
    }
}
