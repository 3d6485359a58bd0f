using System.Windows.Controls;

namespace BrariNia.Views;

public partial class VideoLiveView : UserControl
{
    public VideoLiveView()
    {
        InitializeComponent();
    }
}
