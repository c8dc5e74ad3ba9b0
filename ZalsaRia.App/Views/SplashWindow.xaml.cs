/*
 * A splash window whose fade to transparent ends by closing it and completing a task the caller
 * can await.
 */
using System;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Media.Animation;

namespace ZalsaRia.App.Views;

public partial class SplashWindow : Window
{
    public SplashWindow()
    {
        InitializeComponent();
    }

    /// <summary>
    /// Fades the splash out over 200 ms, then closes it.
    /// </summary>
    public Task CloseAnimatedAsync()
    {
        var closed = new TaskCompletionSource();
        var fade = new DoubleAnimation(0, TimeSpan.FromMilliseconds(200));
        fade.Completed += (_, _) =>
        {
            Close();
            // The task completes only after Close has run, so code awaiting it never sees the
            // window still open.
            closed.TrySetResult();
        };
        BeginAnimation(OpacityProperty, fade);
        return closed.Task;
    }
}
