/*
 * Code-behind for a user control; it only loads its XAML-defined layout.
 */
using System.Windows.Controls;

namespace BrariNia.Views;

public partial class DashboardView : UserControl
{
    public DashboardView()
    {
        InitializeComponent();
    }
}
