/*
 * Code-behind that loads the control's XAML and toggles a fallback notice: hidden when the preview
 * player opens its media, shown when playback fails.
 */
using System.Windows;
using System.Windows.Controls;

namespace BrariNia.Views;

public partial class DouyinVideoDownloadView : UserControl
{
    public DouyinVideoDownloadView()
    {
        InitializeComponent();
    }

    private void PreviewPlayer_MediaOpened(object sender, RoutedEventArgs e) => UnsupportedText.Visibility = Visibility.Collapsed;

    private void PreviewPlayer_MediaFailed(object sender, ExceptionRoutedEventArgs e) => UnsupportedText.Visibility = Visibility.Visible;
}
