/*
 * Replaces the system message box with a styled, borderless WPF dialog and gives other windows the
 * same frame. Show calls ShowCore, which builds a NovaDialogWindow, attaches an owner when one is
 * usable and blocks in ShowDialog. It then returns the dialog's Result. Inside the dialog, every
 * close path (a button, the ×, Escape or Enter) sets Result before calling Close.
 * NovaWindowChrome.Apply takes an existing window's content and rewraps it in the same rounded
 * panel with a draggable title bar. Both use the shared Ui brushes and button factories.
 */
namespace NovaLauncher;

using System.Net.Http;
using System.IO.Compression;
using System.IO.Pipes;
using System.Collections.Concurrent;
using System.Runtime.InteropServices;
using System.Security.Cryptography;
using System.Text.Json;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;
using System.Windows.Input;
using System.Windows.Media.Effects;
using Microsoft.Win32;
using System.Windows.Threading;
using NovaLauncher.Models;

/// <summary>
/// Nova Launcher 弹窗封装层。
/// 用项目内的 NovaDialogWindow 替代 WPF 系统风格 MessageBox，保留基础回调结果。
/// </summary>
public static class NovaMessageBox
{
    public static MessageBoxResult Show(
        string text,
        string caption = "",
        MessageBoxButton button = MessageBoxButton.OK,
        MessageBoxImage icon = MessageBoxImage.None)
        => ShowCore(null, text, caption, button, icon);

    public static MessageBoxResult Show(
        Window? owner,
        string text,
        string caption = "",
        MessageBoxButton button = MessageBoxButton.OK,
        MessageBoxImage icon = MessageBoxImage.None)
        => ShowCore(owner, text, caption, button, icon);

    private static MessageBoxResult ShowCore(
        Window? owner,
        string text,
        string caption,
        MessageBoxButton button,
        MessageBoxImage icon)
    {
        var dialog = new NovaDialogWindow(text, caption, button, icon);
        // With no explicit owner this falls back to the application's main window. The parent is
        // used only while it is visible, so a hidden window never becomes the owner that
        // CenterOwner positions against.
        var parent = owner ?? System.Windows.Application.Current?.MainWindow;
        if (parent is not null && parent.IsVisible && !ReferenceEquals(parent, dialog))
            dialog.Owner = parent;
        dialog.ShowDialog();
        // Result still holds MessageBoxResult.None if the window was closed some other way, such
        // as Alt+F4.
        return dialog.Result;
    }
}

/// <summary>
/// 纯 WPF 自定义对话框窗口。
/// </summary>
public sealed class NovaDialogWindow : Window
{
    /// <summary>
    /// Its default is None, and each close path in the constructor assigns it before Close runs.
    /// </summary>
    public MessageBoxResult Result { get; private set; }

    public NovaDialogWindow(string text, string caption, MessageBoxButton button, MessageBoxImage icon)
    {
        // The window title falls back to "Nova", while the visible heading below falls back to its
        // own default text.
        Title = string.IsNullOrWhiteSpace(caption) ? "Nova" : caption;
        Width = 480;
        // Width is fixed, and height follows the content up to 620. The message scroller's own 340
        // limit keeps long text scrolling inside that cap.
        SizeToContent = SizeToContent.Height;
        MaxHeight = 620;
        WindowStyle = WindowStyle.None;
        // WPF allows a transparent window only with WindowStyle.None, which is set on the line
        // above.
        AllowsTransparency = true;
        Background = Brushes.Transparent;
        ResizeMode = ResizeMode.NoResize;
        ShowInTaskbar = false;
        WindowStartupLocation = WindowStartupLocation.CenterOwner;

        var panel = new Border
        {
            CornerRadius = new CornerRadius(18),
            Background = Ui.Panel,
            BorderBrush = Ui.Divider,
            BorderThickness = new Thickness(1),
            Effect = new DropShadowEffect
            {
                BlurRadius = 26,
                ShadowDepth = 8,
                Opacity = 0.28,
                Color = Colors.Black
            }
        };

        var layout = new Grid { Margin = new Thickness(20, 16, 20, 18) };
        layout.RowDefinitions.Add(new RowDefinition { Height = GridLength.Auto });
        layout.RowDefinitions.Add(new RowDefinition { Height = GridLength.Auto });
        layout.RowDefinitions.Add(new RowDefinition { Height = GridLength.Auto });

        var header = new Grid();
        header.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });
        header.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1, GridUnitType.Star) });
        header.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });

        var iconMark = new Border
        {
            Width = 34,
            Height = 34,
            CornerRadius = new CornerRadius(11),
            Background = IconSoft(icon),
            VerticalAlignment = VerticalAlignment.Top,
            Child = new TextBlock
            {
                Text = IconGlyph(icon),
                Foreground = IconColor(icon),
                FontSize = 16,
                FontWeight = FontWeights.Bold,
                HorizontalAlignment = HorizontalAlignment.Center,
                VerticalAlignment = VerticalAlignment.Center
            }
        };
        header.Children.Add(iconMark);

        var titleText = new TextBlock
        {
            Text = string.IsNullOrWhiteSpace(caption) ? "提示" : caption,
            Foreground = Ui.Text,
            FontSize = 16,
            FontWeight = FontWeights.SemiBold,
            Margin = new Thickness(11, 2, 0, 0),
            TextTrimming = TextTrimming.CharacterEllipsis,
            VerticalAlignment = VerticalAlignment.Center
        };
        Grid.SetColumn(titleText, 1);
        header.Children.Add(titleText);

        var close = new TextBlock
        {
            Text = "×",
            Foreground = Ui.TextSub,
            FontSize = 18,
            Cursor = Cursors.Hand,
            Padding = new Thickness(8, 0, 0, 4),
            VerticalAlignment = VerticalAlignment.Top
        };
        // The × produces the same result as Escape, so an OK-only box still returns OK.
        close.MouseLeftButtonUp += delegate { Result = CancelResult(button); Close(); };
        // The press stops here, so the header's DragMove does not swallow the release.
        close.MouseLeftButtonDown += delegate(object _, MouseButtonEventArgs e) { e.Handled = true; };
        Grid.SetColumn(close, 2);
        header.Children.Add(close);

        header.MouseLeftButtonDown += delegate(object _, MouseButtonEventArgs e)
        {
            if (e.ButtonState == MouseButtonState.Pressed)
            {
                // DragMove throws when the left button is no longer down, and that exception is
                // swallowed here.
                try { DragMove(); } catch { }
            }
        };
        layout.Children.Add(header);

        var message = new TextBlock
        {
            Text = text ?? "",
            Foreground = Ui.TextSub,
            FontSize = 12.5,
            LineHeight = 20,
            TextWrapping = TextWrapping.Wrap,
            Margin = new Thickness(1, 16, 1, 18)
        };

        var scroller = new ScrollViewer
        {
            Content = message,
            MaxHeight = 340,
            VerticalScrollBarVisibility = ScrollBarVisibility.Auto,
            HorizontalScrollBarVisibility = ScrollBarVisibility.Disabled,
            Focusable = false
        };
        Grid.SetRow(scroller, 1);
        layout.Children.Add(scroller);

        var buttonRow = new StackPanel
        {
            Orientation = Orientation.Horizontal,
            HorizontalAlignment = HorizontalAlignment.Right
        };
        // The call order fixes the left-to-right order, and HasButton drops the ones that do not
        // apply. For YesNoCancel the row reads Cancel, No, Yes, with the primary button at the
        // right.
        AddButton(buttonRow, button, MessageBoxResult.Cancel, "取消", false);
        AddButton(buttonRow, button, MessageBoxResult.No, "否", false);
        AddButton(buttonRow, button, MessageBoxResult.OK, "确定", true);
        AddButton(buttonRow, button, MessageBoxResult.Yes, "是", true);
        Grid.SetRow(buttonRow, 2);
        layout.Children.Add(buttonRow);

        panel.Child = layout;
        Content = panel;

        // These keys act whatever control has focus. For example, in a YesNo box Escape returns No
        // and Enter returns Yes.
        KeyDown += delegate(object _, KeyEventArgs e)
        {
            if (e.Key == Key.Escape)
            {
                e.Handled = true;
                Result = CancelResult(button);
                Close();
            }
            else if (e.Key == Key.Enter)
            {
                e.Handled = true;
                Result = DefaultResult(button);
                Close();
            }
        };

        // The window takes keyboard focus on load so that the KeyDown handler above receives
        // Escape and Enter.
        Loaded += delegate { Focus(); };
    }

    private void AddButton(StackPanel host, MessageBoxButton kind, MessageBoxResult result, string text, bool primary)
    {
        if (!HasButton(kind, result)) return;

        var button = primary
            ? Ui.Primary(text, delegate { Result = result; Close(); }, 13)
            : Ui.Ghost(text, delegate { Result = result; Close(); }, 12.5);
        button.MinWidth = 76;
        button.Margin = new Thickness(8, 0, 0, 0);
        host.Children.Add(button);
    }

    /// <summary>
    /// Any button kind not listed falls back to showing OK only.
    /// </summary>
    private static bool HasButton(MessageBoxButton kind, MessageBoxResult result) => kind switch
    {
        MessageBoxButton.OK => result == MessageBoxResult.OK,
        MessageBoxButton.OKCancel => result is MessageBoxResult.OK or MessageBoxResult.Cancel,
        MessageBoxButton.YesNo => result is MessageBoxResult.Yes or MessageBoxResult.No,
        MessageBoxButton.YesNoCancel => result is MessageBoxResult.Cancel or MessageBoxResult.Yes or MessageBoxResult.No,
        _ => result == MessageBoxResult.OK
    };

    private static MessageBoxResult DefaultResult(MessageBoxButton kind) =>
        kind is MessageBoxButton.YesNo or MessageBoxButton.YesNoCancel ? MessageBoxResult.Yes : MessageBoxResult.OK;

    /// <summary>
    /// For OKCancel, YesNoCancel and any other kind this yields Cancel.
    /// </summary>
    private static MessageBoxResult CancelResult(MessageBoxButton kind) => kind switch
    {
        MessageBoxButton.OK => MessageBoxResult.OK,
        MessageBoxButton.YesNo => MessageBoxResult.No,
        _ => MessageBoxResult.Cancel
    };

    /// <summary>
    /// Error and Warning share the same glyph and are told apart only by IconColor.
    /// </summary>
    private static string IconGlyph(MessageBoxImage icon) => icon switch
    {
        MessageBoxImage.Error => "!",
        MessageBoxImage.Warning => "!",
        MessageBoxImage.Question => "?",
        MessageBoxImage.Information => "i",
        _ => "i"
    };

    private static Brush IconColor(MessageBoxImage icon) => icon switch
    {
        MessageBoxImage.Error => Ui.Danger,
        MessageBoxImage.Warning => new SolidColorBrush(Color.FromRgb(245, 158, 11)),
        MessageBoxImage.Question => Ui.Accent,
        _ => Ui.Accent
    };

    /// <summary>
    /// The cast requires every brush returned by IconColor to be a SolidColorBrush. Alpha 34 out of
    /// 255 gives a faint tint; for example, amber (245,158,11) becomes ARGB(34,245,158,11).
    /// </summary>
    private static Brush IconSoft(MessageBoxImage icon)
    {
        var color = ((SolidColorBrush)IconColor(icon)).Color;
        return new SolidColorBrush(Color.FromArgb(34, color.R, color.G, color.B));
    }
}

/// <summary>
/// 将普通窗口的 Content 外观改成与弹窗一致：自定义标题栏 + ✕，无系统窗口框。
/// </summary>
public static class NovaWindowChrome
{
    /// <summary>
    /// This must run before the window is first shown, because WPF refuses to change
    /// AllowsTransparency after that. Content that is not a UIElement, such as null or a plain
    /// string, leaves the window untouched.
    /// </summary>
    public static void Apply(Window win)
    {
        if (win.Content is not UIElement content) return;
        // The content is detached first because an element can have only one logical parent. It is
        // then reparented into the body ContentControl below.
        win.Content = null;
        win.WindowStyle = WindowStyle.None;
        win.AllowsTransparency = true;
        win.Background = Brushes.Transparent;
        win.ResizeMode = ResizeMode.NoResize;

        var panel = new Border
        {
            CornerRadius = new CornerRadius(16),
            Background = Ui.Panel,
            BorderBrush = Ui.Divider,
            BorderThickness = new Thickness(1),
            Effect = new DropShadowEffect
            {
                BlurRadius = 24,
                ShadowDepth = 8,
                Opacity = 0.25,
                Color = Colors.Black
            }
        };

        var layout = new Grid();
        layout.RowDefinitions.Add(new RowDefinition { Height = new GridLength(46) });
        layout.RowDefinitions.Add(new RowDefinition { Height = new GridLength(1, GridUnitType.Star) });

        // The transparent background, rather than none, makes the empty area of the bar
        // hit-testable, so drags started there reach the handler.
        var titleBar = new Grid { Background = Brushes.Transparent };
        titleBar.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1, GridUnitType.Star) });
        titleBar.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });

        // The title is copied once, so later changes to win.Title are not reflected in the bar.
        var title = new TextBlock
        {
            Text = string.IsNullOrWhiteSpace(win.Title) ? "Nova" : win.Title,
            Foreground = Ui.Text,
            FontSize = 13.5,
            FontWeight = FontWeights.SemiBold,
            VerticalAlignment = VerticalAlignment.Center,
            Margin = new Thickness(16, 0, 0, 0),
            TextTrimming = TextTrimming.CharacterEllipsis
        };
        titleBar.Children.Add(title);

        // 关闭按钮右侧预留外边距，避免紧贴圆角裁切线
        var close = new System.Windows.Controls.Button
        {
            Width = 40, Height = 30,
            Margin = new Thickness(0, 0, 8, 0),
            Style = (Style)System.Windows.Application.Current.Resources["WindowCloseStyle"],
            Content = new TextBlock { Text = "✕", FontSize = 12 },
            VerticalAlignment = VerticalAlignment.Center,
            ToolTip = "关闭"
        };
        close.Click += delegate { win.Close(); };
        Grid.SetColumn(close, 1);
        titleBar.Children.Add(close);

        titleBar.MouseLeftButtonDown += delegate(object _, MouseButtonEventArgs e)
        {
            if (e.ButtonState != MouseButtonState.Pressed) return;
            try { win.DragMove(); } catch { }
        };

        layout.Children.Add(titleBar);

        var body = new ContentControl { Content = content };
        Grid.SetRow(body, 1);
        layout.Children.Add(body);

        panel.Child = layout;
        win.Content = panel;
    }
}
