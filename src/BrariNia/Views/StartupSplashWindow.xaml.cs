using System.Windows;
using System.Windows.Media.Animation;

namespace BrariNia.Views;

/// <summary>启动画面：在任何服务创建之前显示，主窗口出现前淡出。</summary>
public partial class StartupSplashWindow : Window
{
    public StartupSplashWindow()
    {
        InitializeComponent();
    }

    /// <summary>
    /// Fades Opacity from its current value to 0 over 300 ms; the task ends with the animation, and
    /// the window stays open.
    /// </summary>
    public Task FadeOutAsync()
    {
        var done = new TaskCompletionSource();
        var fade = new DoubleAnimation(0, TimeSpan.FromMilliseconds(300));
        fade.Completed += (_, _) => done.TrySetResult();
        BeginAnimation(OpacityProperty, fade);
        return done.Task;
    }
}
