/*
 * Shows a small borderless, always-on-top window holding only the application icon, which fades in
 * and out by opacity animations. The constructor starts it invisible and fades it in over 160 ms
 * once loaded. CloseSmoothly fades it out over 180 ms and closes it when that animation completes.
 * ScheduleClose waits at least minMs on a dispatcher timer before calling CloseSmoothly. With the
 * default 600, the splash therefore disappears about 780 ms after scheduling.
 */
namespace NovaLauncher;

using System.Net.Http;
using System.IO.Compression;
using System.IO.Pipes;
using System.Collections.Concurrent;
using System.Security.Cryptography;
using System.Text.Json;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;
using System.Windows.Media.Effects;
using Microsoft.Win32;
using System.Windows.Threading;
using NovaLauncher.Models;

/// <summary>
/// Nova 启动锁屏：仅显示透明应用 icon，由程序内进度/时长驱动，禁止交互。
/// </summary>
public class SplashWindow : Window
{
    public SplashWindow()
    {
        // 纯透明容器，仅显示 icon 本体
        WindowStyle = WindowStyle.None;
        AllowsTransparency = true;
        Background = Brushes.Transparent;
        ResizeMode = ResizeMode.NoResize;
        ShowInTaskbar = false;
        Topmost = true;
        // The 56-pixel window leaves 2 pixels around the 52-pixel icon on each side.
        Width = 56;
        Height = 56;
        WindowStartupLocation = WindowStartupLocation.CenterScreen;

        var icon = new System.Windows.Controls.Image
        {
            Width = 52, Height = 52,
            Stretch = Stretch.Uniform,
            Source = new System.Windows.Media.Imaging.BitmapImage(
                new Uri("pack://application:,,,/assets/icon.png"))
        };
        RenderOptions.SetBitmapScalingMode(icon, BitmapScalingMode.HighQuality);
        Content = icon;

        // Starting fully transparent prevents a single full-opacity frame from appearing before
        // the fade-in begins.
        Opacity = 0;
        Loaded += delegate
        {
            var fadeIn = new System.Windows.Media.Animation.DoubleAnimation
            {
                From = 0, To = 1,
                Duration = TimeSpan.FromMilliseconds(160)
            };
            BeginAnimation(OpacityProperty, fadeIn);
        };
    }

    public void CloseSmoothly()
    {
        var fadeOut = new System.Windows.Media.Animation.DoubleAnimation
        {
            From = 1, To = 0,
            Duration = TimeSpan.FromMilliseconds(180)
        };
        // Close runs only after the fade finishes, so the window stays open but invisible during
        // those 180 ms.
        fadeOut.Completed += delegate { Close(); };
        BeginAnimation(OpacityProperty, fadeOut);
    }

    /// <summary>
    /// A null splash does nothing. The DispatcherTimer ticks on the calling thread's dispatcher, so
    /// this should be called from the splash's UI thread.
    /// </summary>
    public static void ScheduleClose(SplashWindow? splash, int minMs = 600)
    {
        if (splash == null) return;
        var timer = new DispatcherTimer { Interval = TimeSpan.FromMilliseconds(minMs) };
        timer.Tick += delegate
        {
            // The timer is stopped on its first tick so that CloseSmoothly runs only once.
            timer.Stop();
            splash.CloseSmoothly();
        };
        timer.Start();
    }
}
