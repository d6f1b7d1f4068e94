/*
 * Shows a device-code sign-in prompt with the verification URL, the user code in large type, and
 * buttons to reopen the browser or copy the code. The browser opens once during construction. A
 * caller on another thread can post progress through SetStatus and dismiss the window with
 * CloseSafe. The status line is written by both SetStatus and the copy button, so whichever writes
 * last is shown.
 */
using System;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;
using NovaLauncher.Services;
namespace NovaLauncher.Pages;

/// <summary>
/// Window shown while polling Microsoft device-code authorization.
/// Opens the verification URL automatically, displays the user code, and can
/// be closed when polling completes.
/// </summary>
public class MsaWindow : Window
{
    /// <summary>
    /// Starts empty and is filled only by the copy handler or SetStatus.
    /// </summary>
    private readonly TextBlock _status = new TextBlock { Foreground = Ui.TextSub, FontSize = 12, Margin = new Thickness(0, 8, 0, 0), TextWrapping = TextWrapping.Wrap };

    public MsaWindow(string userCode, string verifyUrl)
    {
        Title = Loc.T("等待微软验证…");
        Width = 430; Height = 250;
        WindowStartupLocation = WindowStartupLocation.CenterOwner;
        WindowStyle = WindowStyle.ToolWindow;
        Background = Ui.Panel;
        var sp = new StackPanel { Margin = new Thickness(20) };
        sp.Children.Add(Ui.Title(Loc.T("等待验证完成…"), 18));
        sp.Children.Add(new TextBlock { Text = Loc.T("1. 在浏览器打开 ") + verifyUrl, Foreground = Ui.Text, FontSize = 13, Margin = new Thickness(0, 12, 0, 0) });
        sp.Children.Add(new TextBlock { Text = Loc.T("2. 输入以下代码："), Foreground = Ui.Text, FontSize = 13, Margin = new Thickness(0, 6, 0, 4) });
        sp.Children.Add(new TextBlock { Text = userCode, Foreground = Ui.AccentText, FontSize = 26, FontWeight = FontWeights.Bold, FontFamily = new FontFamily("Consolas") });
        sp.Children.Add(new TextBlock { Text = Loc.T("验证完成后本窗口会自动关闭。"), Foreground = Ui.TextSub, FontSize = 12, Margin = new Thickness(0, 10, 0, 0) });
        var row = new StackPanel { Orientation = Orientation.Horizontal, Margin = new Thickness(0, 10, 0, 0) };
        var open = Ui.Primary(Loc.T("打开浏览器"), (_, _) =>
        {
            try { ProcessHelper.OpenUrl(verifyUrl); } catch { }
        }, 13); open.HorizontalAlignment = HorizontalAlignment.Left; row.Children.Add(open);
        var copy = Ui.Ghost(Loc.T("复制验证码"), (_, _) =>
        {
            // The message depends on TrySetClipboard's result, so a failed copy is reported
            // instead of silently ignored.
            if (Ui.TrySetClipboard(userCode)) _status.Text = Loc.T("验证码已复制");
            else _status.Text = Loc.T("复制失败，请检查剪贴板占用");
        }, 12.5); copy.Margin = new Thickness(8, 0, 0, 0); row.Children.Add(copy);
        sp.Children.Add(row); sp.Children.Add(_status);
        Content = sp;
        NovaWindowChrome.Apply(this);
        // Runs before the window is shown, so the browser can appear ahead of this dialog; the
        // button above lets the user reopen it.
        try { ProcessHelper.OpenUrl(verifyUrl); } catch { }
    }

    /// <summary>Update the status line from another thread.</summary>
    public void SetStatus(string text)
    {
        // BeginInvoke queues the write on the window's UI thread and returns at once, so the text
        // may change after this call returns.
        Dispatcher.BeginInvoke(new Action(() => { try { _status.Text = text; } catch { } }));
    }

    /// <summary>Close the window if it is still alive.</summary>
    public void CloseSafe()
    {
        try
        {
            // Close is called only while this window is still listed in the application's open
            // windows.
            foreach (Window w in Application.Current.Windows)
                if (w == this) { Close(); break; }
        }
        catch { }
    }
}

/// <summary>Small helper to open URLs in the default browser.</summary>
public static class ProcessHelper
{
    public static void OpenUrl(string url)
    {
        try
        {
            // UseShellExecute lets the operating system hand the URL to the default browser rather
            // than treating it as an executable path.
            System.Diagnostics.Process.Start(new System.Diagnostics.ProcessStartInfo(url) { UseShellExecute = true });
        }
        catch { }
    }
}
