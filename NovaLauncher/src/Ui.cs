/*
 * Builds the launcher's WPF look from code: brush and style shortcuts read from the application
 * resource dictionary, factory methods for text, buttons, cards, chips, icons and page layouts,
 * and animation helpers that check `App.Settings.EnableAnimations` before running. `ApplyAccent`
 * replaces the accent-derived brushes in `Application.Current.Resources`. Later reads of the brush
 * properties pick up the new brushes, but elements built earlier keep the brush objects they were
 * given. Wheel scrolling on `ScrollViewer`s from `Scrollable` goes through `AttachGlide`, which
 * keeps its animated transform in the viewer's `Tag`. Contrast helpers derive readable black or
 * white text from background luminance.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Documents;
using System.Windows.Media;
using System.Windows.Media.Animation;
using System.Windows.Media.Effects;
using System.Windows.Shapes;

namespace NovaLauncher;

/// <summary>全局样式与布局原语。样式常量见 App.xaml 的资源字典。</summary>
public static class Ui
{
    // ---- 画笔便捷引用（读取当前配色）----
    public static Brush Accent => (Brush)Application.Current.Resources["AccentBrush"]!;
    /// <summary>
    /// Every read looks the key up again in `Application.Current.Resources`, so a brush read after
    /// `ApplyAccent` is the replaced one; an element that was already handed a brush keeps the old
    /// instance.
    /// </summary>
    public static Brush Card => (Brush)Application.Current.Resources["CardBrush"]!;
    public static Brush CardHover => (Brush)Application.Current.Resources["CardHoverBrush"]!;
    public static Brush Text => (Brush)Application.Current.Resources["TextBrush"]!;
    public static Brush TextSub => (Brush)Application.Current.Resources["TextSubBrush"]!;
    public static Brush Panel => (Brush)Application.Current.Resources["PanelBrush"]!;
    public static Brush InputBg => (Brush)Application.Current.Resources["InputBgBrush"]!;
    public static Brush Danger => (Brush)Application.Current.Resources["DangerBrush"]!;
    public static Brush Ok => (Brush)Application.Current.Resources["OkBrush"]!;
    public static Brush Warn => (Brush)Application.Current.Resources["WarnBrush"]!;
    /// <summary>强调色上放的文字（随强调色自动取黑/白，保证可读）。</summary>
    public static Brush AccentText => (Brush)Application.Current.Resources["AccentTextBrush"]!;
    /// <summary>
    /// 取背景上可读的文字色: 自定义背景可能很淡,
    /// 写死的白字会"消失"。按背景亮度在白/黑间切换; 非纯色背景回退 AccentText。
    /// </summary>
    public static Brush ContrastText(Brush background)
    {
        // Gradients and image brushes have no single color to measure, so they fall back to the
        // accent-text brush that `ApplyAccent` derives.
        if (background is not SolidColorBrush b) return AccentText;
        // 0.179 is the luminance at which the contrast against black equals the contrast against
        // white: (L+0.05)/0.05 = 1.05/(L+0.05) gives L ≈ 0.179. Above it black wins, below it
        // white wins.
        return RelativeLuminance(b.Color) > 0.179 ? Brushes.Black : Brushes.White;
    }
    public static Brush Divider => (Brush)Application.Current.Resources["DividerBrush"]!;
    public static Brush AccentSoft => (Brush)Application.Current.Resources["AccentSoftBrush"]!;
    public static Brush OkSoft => (Brush)Application.Current.Resources["OkSoftBrush"]!;
    public static Brush DangerSoft => (Brush)Application.Current.Resources["DangerSoftBrush"]!;
    public static Brush WarnSoft => (Brush)Application.Current.Resources["WarnSoftBrush"]!;
    public static Brush Nova => (Brush)Application.Current.Resources["NovaBrush"]!;
    public static Brush NovaSoft => (Brush)Application.Current.Resources["NovaSoftBrush"]!;

    // ---- 样式快捷取用 ----
    public static Style PrimaryBtn => (Style)Application.Current.Resources["PrimaryButtonStyle"]!;
    /// <summary>
    /// Style lookups work like the brush properties: each access reads the current entry in the
    /// resource dictionary by key.
    /// </summary>
    public static Style SoftBtn => (Style)Application.Current.Resources["SoftButtonStyle"]!;
    public static Style GhostBtn => (Style)Application.Current.Resources["GhostButtonStyle"]!;
    public static Style IconBtn => (Style)Application.Current.Resources["IconButtonStyle"]!;
    public static Style SegBtn => (Style)Application.Current.Resources["SegButtonStyle"]!;
    public static Style NavBtn => (Style)Application.Current.Resources["NavButtonStyle"]!;

    // ---- 布局小助手 ----
    /// <summary>页面标准留白(28/22/28/22)。</summary>
    public static readonly Thickness PagePad = new(28, 22, 28, 22);

    /// <summary>竖向滚动容器: 按需显示竖向滚动条, 禁用横向滚动, 并挂上平滑滚轮。</summary>
    public static ScrollViewer Scrollable(FrameworkElement content)
    {
        // Horizontal scrolling is disabled, so the content is measured at the viewer's width and
        // wrapping text can break lines instead of running off the side.
        var sv = new ScrollViewer
        {
            VerticalScrollBarVisibility = ScrollBarVisibility.Auto,
            HorizontalScrollBarVisibility = ScrollBarVisibility.Disabled,
        };
        // Stretch makes content without its own width fill the viewer's width.
        sv.HorizontalContentAlignment = HorizontalAlignment.Stretch;
        sv.Margin = new Thickness(0);
        sv.Content = content;
        // Every viewer built here gets the glide wheel handler, so a wheel scroll inside it
        // follows the animation settings.
        AttachGlide(sv);
        return sv;
    }

    // ---- 动效(cubic-out 收尾不弹跳) ----

    /// <summary>平滑滚轮: 先把滚动位置直接定到目标, 再用位移变换从当前视觉位置追平到 0。
    /// 动效关闭或滚轮落在输入框/下拉里时, 交给原生滚轮。</summary>
    public static void AttachGlide(ScrollViewer sv)
    {
        sv.PreviewMouseWheel += (s, e) =>
        {
            if (!App.Settings.EnableAnimations) return;   // 动效关: 让原生滚轮逐格滚动
            // 输入框/多行框/下拉: 不接管, 保留控件自身的滚轮行为
            if (ContainsEditable(e.OriginalSource as DependencyObject)) return;
            // The event is marked handled before the distance check, so the native wheel scroll
            // never runs once glide takes over, even at the top or bottom edge where nothing
            // moves.
            e.Handled = true;
            // A positive Delta means wheel up, which lowers the offset. Each notch moves 480
            // device-independent pixels no matter how large Delta is.
            double WHEEL = e.Delta > 0 ? -480 : 480;              // 单次滚轮步长
            // While a glide is in flight the real offset stays at its start and the transform
            // supplies the visible shift, so the visible position is offset minus Y. Example:
            // offset 1000 with Y at -200 is shown as 1200.
            double cur   = sv.VerticalOffset - sv.GlideField().Y; // 当前视觉位置(含未走完的位移)
            // The target is clamped to 0..ScrollableHeight, and the Max guard keeps the upper
            // bound at 0 when the content is shorter than the viewer.
            double target = Math.Clamp(cur + WHEEL, 0, Math.Max(0, sv.ScrollableHeight));
            // Less than one pixel of travel means the scroll is already at an edge, and no
            // animation starts.
            if (Math.Abs(target - cur) < 1) return;
            var tf = sv.GlideField();
            // The clamped visible position becomes the real offset, so a glide cut short by
            // another wheel notch goes on from where it appears on screen.
            double f = Math.Clamp(cur, 0, Math.Max(0, sv.ScrollableHeight));
            // The offset is moved before the transform is reset on the next line, so both describe
            // the same visible position.
            sv.ScrollToVerticalOffset(f);
            // Passing null removes any running animation, so setting the base Y to 0 takes effect
            // at once.
            tf.BeginAnimation(TranslateTransform.YProperty, null); tf.Y = 0;
            // The animation runs from 0 to f - target. Example: f 1000, target 1480 gives -480,
            // sliding the content up by 480 while the offset stays at 1000.
            double start = f - target;                            // 负,向 0 追平
            // 追平 240ms cubic-out
            var anim = new DoubleAnimation(0, start, TimeSpan.FromMilliseconds(240)) { EasingFunction = HorizonEase, FillBehavior = System.Windows.Media.Animation.FillBehavior.HoldEnd };
            // When the slide finishes, the transform is cleared and the offset jumps to the
            // target. Together these leave the same visible position, with no shift left in the
            // transform.
            anim.Completed += (_,_) => { tf.BeginAnimation(TranslateTransform.YProperty, null); tf.Y = 0; sv.ScrollToVerticalOffset(target); };
            // SnapshotAndReplace drops the animation already on Y, so only one glide drives the
            // transform at a time.
            tf.BeginAnimation(TranslateTransform.YProperty, anim, HandoffBehavior.SnapshotAndReplace);
        };
    }
    /// <summary>取平滑滚动用的位移变换: 优先挂在内容上, 否则挂在 ScrollViewer 自身; 缓存在 Tag 中。</summary>
    private static TranslateTransform GlideField(this ScrollViewer sv)
    {
        // The transform is kept in `Tag`, so a viewer whose `Tag` holds any other value gets a new
        // transform, and that value is overwritten.
        if (sv.Tag is TranslateTransform ex) return ex;       // 已缓存
        var t = new TranslateTransform();
        // Setting the content's `RenderTransform` replaces any transform already on it. It is
        // placed on the content so that the content moves inside the viewer's clipping.
        if (sv.Content is FrameworkElement fe) { fe.RenderTransform = t; sv.Tag = t; }
        else { sv.RenderTransform = t; sv.Tag = t; }
        return t;
    }
    /// <summary>祖先链含输入框/多行框/下拉 ⇒ 不接管滚轮。</summary>
    private static bool ContainsEditable(DependencyObject? d)
    {
        // This walks the visual tree upward from the element under the mouse. Any TextBox,
        // RichTextBox or ComboBox ancestor keeps its own wheel behaviour. A content element such as
        // a Run or Hyperlink has no visual parent, so its logical parent is taken instead.
        for (; d != null; d = d is System.Windows.Media.Visual or System.Windows.Media.Media3D.Visual3D
                 ? System.Windows.Media.VisualTreeHelper.GetParent(d) : LogicalTreeHelper.GetParent(d))
            if (d is System.Windows.Controls.TextBox || d is System.Windows.Controls.Primitives.TextBoxBase || d is System.Windows.Controls.ComboBox)
                return true;
        // Reaching the root with no editable ancestor leaves the wheel to the glide handler.
        return false;
    }

    /// <summary>
    /// Shorthand for building margins and paddings: `T` with four sides, `T` with one uniform
    /// value, or `TV` with vertical-only values.
    /// </summary>
    public static Thickness T(double l, double t, double r, double b) => new(l, t, r, b);
    public static Thickness T(double all) => new(all);
    public static Thickness TV(double v) => new(0, v, 0, v);

    /// <summary>
    /// 剪贴板写入, 带重试。
    /// 背景: 剪贴板可能正被其他进程(剪贴板历史、远程桌面等工具)占用,
    /// 此时 SetText 抛 COMException。重试 3 次(60ms 间隔),
    /// 失败时返回 false, 交给调用方提示而不是静默。
    /// </summary>
    public static bool TrySetClipboard(string text)
    {
        // Three attempts, each followed by a 60 ms sleep on a `COMException`. The calling thread
        // can block for about 180 ms before false is returned.
        for (int attempt = 0; attempt < 3; attempt++)
        {
            try { Clipboard.SetText(text); return true; }
            catch (System.Runtime.InteropServices.COMException)
            {
                System.Threading.Thread.Sleep(60);   // 占用剪贴板的进程通常马上释放, 稍等即可
            }
            catch { return false; }                  // 其他原因(权限等)不重试
        }
        // Reached only after all three attempts failed with `COMException`.
        return false;
    }

    /// <summary>卡片描边: 取主题资源 CardBorderBrush, 缺失时回退 Divider。</summary>
    public static Brush CardBorder => Application.Current?.Resources["CardBorderBrush"] as Brush ?? Divider;
    /// <summary>圆角卡片容器: 卡片底 + 1px 描边 + 阴影, 可选悬停上浮。</summary>
    public static Border Card_(FrameworkElement inner, Thickness padding = default, bool hoverLift = true)
    {
        // `Thickness(0)` equals `default`, so passing zero padding still yields 16 on every side.
        if (padding == default) padding = new Thickness(16);
        var b = new Border
        {
            Background = Card, CornerRadius = new CornerRadius(16),
            Padding = padding, BorderBrush = CardBorder, BorderThickness = new Thickness(1),
        };
        // The shadow effect is read from the resources, so cards share the instance that key
        // holds.
        b.Effect = (System.Windows.Media.Effects.Effect)Application.Current.Resources["CardShadowEffect"]!;
        b.SnapsToDevicePixels = true;
        b.Child = inner;
        // The lift sets the border's `RenderTransform`, replacing any transform already on it.
        if (hoverLift) AttachHoverLift(b);
        return b;
    }

    /// <summary>卡片悬停上浮: 只动装饰变换 TranslateY,
    /// 不动 Margin → 视觉有反馈、布局零抖动。</summary>
    public static void AttachHoverLift(Border b, double lift = 2)
    {
        // Each border gets its own transform, so cards move on their own.
        var tf = new TranslateTransform(0, 0);
        b.RenderTransform = tf;
        // Lift and return each take 140 ms. Leaving halfway turns back from the current position
        // because of the handoff in `AnimateY`.
        b.MouseEnter += (_, _) => AnimateY(tf, -lift, 140);
        b.MouseLeave += (_, _) => AnimateY(tf, 0, 140);
    }

    private static void AnimateY(TranslateTransform tf, double to, double ms)
    {
        // Only `To` is given, so each animation starts from the property's current animated value.
        // The default `HoldEnd` keeps the card at -lift while the mouse stays over it.
        var a = new DoubleAnimation(to, TimeSpan.FromMilliseconds(ms))
        {
            EasingFunction = new CubicEase { EasingMode = EasingMode.EaseOut },
        };
        // HandoffBehavior.SnapshotAndReplace: 新动画从当前值出发, 反向时平滑折返
        tf.BeginAnimation(TranslateTransform.YProperty, a, HandoffBehavior.SnapshotAndReplace);
        // 不设 FillBehavior=Stop —— Stop 会在完成时清掉动画并露出基值
    }

    /// <summary>统一的 cubic-out 缓动: 收尾不弹跳。</summary>
    public static CubicEase HorizonEase => new() { EasingMode = EasingMode.EaseOut };

    /// <summary>上升入场 — cubic-out, 统一 320ms; 延迟 delayMs 用于错峰入场。
    /// 双轨道: Y 位移 + Opacity。关闭动效 → 直达终态。</summary>
    public static void RiseIn(UIElement el, double delayMs = 0, double fromY = 14)
    {
        // Animations are off: the element shows at once, and any Y animation from an earlier call
        // is removed.
        if (!App.Settings.EnableAnimations)
        {
            // 关闭动效 = 直达终态: 终态 + 停掉可能在跑的位移动画
            el.Opacity = 1;
            if (el.RenderTransform is TranslateTransform stopped)
            { stopped.BeginAnimation(TranslateTransform.YProperty, null); stopped.Y = 0; }
            return;
        }

        // An existing `TranslateTransform` is reused, so a transform that the glide, hover-lift or
        // float helpers placed on the element receives this animation as well.
        var tt = el.RenderTransform as TranslateTransform;
        // A new transform starts at `fromY`, so the element waits lowered while the delay runs. A
        // reused one keeps its current base Y until the delay ends.
        if (tt == null) { tt = new TranslateTransform(0, fromY); el.RenderTransform = tt; }
        // Opacity is set to 0 before the animation, so the element stays hidden while `BeginTime`
        // delays the fade.
        el.Opacity = 0;
        var dur = TimeSpan.FromMilliseconds(App.Settings.EnableAnimations ? 320 : 1);
        var del = TimeSpan.FromMilliseconds(App.Settings.EnableAnimations ? delayMs : 0);
        // `FillBehavior.Stop` removes the animation when it ends and shows the base value again,
        // which is why the `Completed` handlers set the base values to the end state.
        var rise = new DoubleAnimation(fromY, 0, dur) { EasingFunction = HorizonEase, BeginTime = del, FillBehavior = System.Windows.Media.Animation.FillBehavior.Stop };
        var riseTarget = tt;
        // The transform is captured in a local, so the handler always resets the transform this
        // call animated.
        rise.Completed += (_, _) => riseTarget.Y = 0;   // Stop 后露出基值: 基值落到终态
        tt.BeginAnimation(TranslateTransform.YProperty, rise);
        // The fade has the same duration and delay as the rise, so both tracks end together.
        var fade = new DoubleAnimation(0, 1, dur) { BeginTime = del, FillBehavior = System.Windows.Media.Animation.FillBehavior.Stop };
        fade.Completed += (_, _) => el.Opacity = 1;
        el.BeginAnimation(UIElement.OpacityProperty, fade);
    }

    /// <summary>卡片错峰入场(Stagger)。
    /// 给 Panel 挂上即可 — Loaded 时给每个可见子元素依次派发 RiseIn(延迟 40+i*55ms)。</summary>
    public static void SetStaggerChildren(Panel p, bool v) => p.SetValue(StaggerChildrenProperty, v);
    /// <summary>
    /// Attached-property accessors. Only a Panel can hold the value, and it defaults to false.
    /// </summary>
    public static bool GetStaggerChildren(Panel p) => (bool)p.GetValue(StaggerChildrenProperty);
    public static readonly DependencyProperty StaggerChildrenProperty =
        DependencyProperty.RegisterAttached("StaggerChildren", typeof(bool), typeof(Ui),
            new PropertyMetadata(false, (s, e) =>
            {
                // The callback runs only when the value changes. Setting true hooks `Loaded`;
                // setting false does not unhook a handler that is still waiting.
                if (s is Panel p && (bool)e.NewValue) p.Loaded += StaggerPanelLoaded;
            }));
    private static void StaggerPanelLoaded(object sender, RoutedEventArgs e)
    {
        // `sender` is always a Panel here, because only the callback above registers this handler.
        var p = (Panel)sender;
        // Unsubscribing first makes the stagger run once. A later reload of the panel, such as
        // after re-parenting, does not play it again.
        p.Loaded -= StaggerPanelLoaded;
        // `i` counts only visible children, so hidden or collapsed children leave no gap in the
        // timing.
        int i = 0;
        foreach (var c in p.Children.OfType<UIElement>())
        {
            if (c.Visibility != Visibility.Visible) continue;
            // The delays run 40, 95, 150 ms and so on: 40 ms for the first visible child plus 55
            // ms for each one after it.
            RiseIn(c, 40 + i * 55);
            i++;
        }
    }

    /// <summary>透明度呼吸: 1 ↔ 0.45 往复, 无限循环。关闭动效时不执行。</summary>
    public static void Pulse(UIElement el, double seconds = 1.8)
    {
        if (!App.Settings.EnableAnimations) return;
        // Half the period each way; with `AutoReverse` one full breath lasts `seconds`. Example:
        // 1.8 s gives 0.9 s to fade to 0.45 and 0.9 s back.
        var anim = new DoubleAnimation { From = 1.0, To = 0.45, Duration = TimeSpan.FromSeconds(seconds / 2), AutoReverse = true, RepeatBehavior = RepeatBehavior.Forever };
        anim.EasingFunction = HorizonEase;
        el.BeginAnimation(UIElement.OpacityProperty, anim, HandoffBehavior.SnapshotAndReplace);
    }

    /// <summary>上下漂浮: 在 ±amplitude 间往复, 无限循环。关闭动效时不执行。</summary>
    public static void Float(FrameworkElement el, double seconds = 6.0, double amplitude = 4.0)
    {
        if (!App.Settings.EnableAnimations) return;
        // A `TranslateTransform` already on the element is reused, so the float shares the Y
        // property with any other animation on that transform.
        if (el.RenderTransform is not TranslateTransform tt)
            { tt = new TranslateTransform(); el.RenderTransform = tt; }
        // Example: the defaults swing from -4 to +4 in 3 s and back in 3 s. The element jumps to
        // -amplitude when the animation starts.
        var anim = new DoubleAnimation(-amplitude, amplitude, TimeSpan.FromSeconds(seconds / 2))
        {
            AutoReverse = true, RepeatBehavior = RepeatBehavior.Forever, EasingFunction = new SineEase { EasingMode = EasingMode.EaseInOut },
        };
        tt.BeginAnimation(TranslateTransform.YProperty, anim, HandoffBehavior.SnapshotAndReplace);
    }

    /// <summary>大标题。</summary>
    public static TextBlock Title(string text, double size = 22) => new()
    {
        Text = text, Foreground = Text, FontSize = size, FontWeight = FontWeights.Bold,
    };

    /// <summary>
    /// Secondary wrapped text in the muted `TextSub` brush.
    /// </summary>
    public static TextBlock Sub(string text, double size = 12.5) => new()
    {
        Text = text, Foreground = TextSub, FontSize = size, TextWrapping = TextWrapping.Wrap,
    };

    /// <summary>
    /// Wrapped body text. `bold` uses SemiBold rather than Bold.
    /// </summary>
    public static TextBlock Body(string text, double size = 13.5, bool bold = false) => new()
    {
        Text = text, Foreground = Text, FontSize = size,
        FontWeight = bold ? FontWeights.SemiBold : FontWeights.Normal, TextWrapping = TextWrapping.Wrap,
    };

    // ---- 编辑式页眉: eyebrow + 大标题 + 副标题 ----
    private static readonly Dictionary<string, string> Eyebrows = new(StringComparer.Ordinal)
    {
        ["主页"] = "HOME", ["实例"] = "INSTANCES", ["下载"] = "DOWNLOAD CENTER", ["资源市场"] = "RESOURCE MARKET",
        ["联机大厅"] = "MULTIPLAYER", ["Calrobex 自研 AI"] = "AI ASSISTANT", ["AI 助手"] = "AI ASSISTANT",
        ["账号"] = "ACCOUNTS", ["控制台"] = "CONSOLE", ["百宝箱"] = "TOOLBOX", ["设置"] = "SETTINGS",
    };

    /// <summary>页面头: eyebrow + 主标题 + 副标题 + 右侧操作区, 左侧一条强调色竖线。</summary>
    public static FrameworkElement PageHead(string title, string? sub = null, params UIElement[] right)
    {
        // The title column stacks three lines: the caption, the title, and an optional subtitle.
        var head = new StackPanel { Orientation = Orientation.Vertical, VerticalAlignment = VerticalAlignment.Center };
        // eyebrow: 全大写强调色小字行 = 编辑式页眉签名
        head.Children.Add(new TextBlock
        {
            Text = Eyebrows.GetValueOrDefault(title, "NOVA LAUNCHER"), Foreground = Accent,
            FontSize = 9.5, FontWeight = FontWeights.Bold, Opacity = 0.85,
            Margin = new Thickness(1, 0, 0, 0)
        });
        // `CharacterEllipsis` keeps a long title on one line instead of pushing the action area
        // aside.
        head.Children.Add(new TextBlock
        {
            Text = title, Foreground = Text, FontSize = 26, FontWeight = FontWeights.Bold,
            TextTrimming = TextTrimming.CharacterEllipsis, Margin = new Thickness(0, 1, 0, 0)
        });
        // Null and empty subtitles both leave the line out, so the head is shorter.
        if (!string.IsNullOrEmpty(sub))
            head.Children.Add(new TextBlock
            {
                Text = sub, Foreground = TextSub, FontSize = 12.5, Margin = new Thickness(0, 3, 0, 0),
                TextWrapping = TextWrapping.Wrap
            });
        // 左侧竖线贴着标题区(不另起一行,省空间), 高 42px
        var row = new Grid();
        // The Auto column fits the 3 px bar plus its 12 px right margin, and the star column gives
        // the rest to the text stack.
        row.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });
        row.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1, GridUnitType.Star) });
        // The bar takes its gradient from `AccentBarBrush`, which `ApplyAccent` writes.
        var accent = new Border
        {
            Width = 3, Height = 42, CornerRadius = new CornerRadius(2),
            Background = (Brush)Application.Current.Resources["AccentBarBrush"]!,
            Margin = new Thickness(0, 4, 12, 0),
            VerticalAlignment = VerticalAlignment.Top,
            Opacity = 0.9
        };
        row.Children.Add(accent);
        Grid.SetColumn(head, 1);
        row.Children.Add(head);
        // `LastChildFill` lets the title row, added last, take whatever width the right-docked
        // actions leave.
        var header = new DockPanel { LastChildFill = true };
        var actions = new StackPanel { Orientation = Orientation.Horizontal, VerticalAlignment = VerticalAlignment.Center };
        // Every action after the first gets an 8 px left margin, replacing any margin it had. An
        // element that is not a `FrameworkElement` keeps its own spacing.
        for (int i = 0; i < right.Length; i++)
        {
            if (i > 0 && right[i] is FrameworkElement fe) fe.Margin = new Thickness(8, 0, 0, 0);
            actions.Children.Add(right[i]);
        }
        // The actions are docked before they are added, so the panel lays them out against the
        // right edge.
        DockPanel.SetDock(actions, Dock.Right);
        header.Children.Add(actions);
        header.Children.Add(row);
        // The wrapper's 22 px bottom margin sets the gap between the page head and the page
        // content.
        return new Border { Child = header, Margin = new Thickness(0, 0, 0, 22) };
    }

    /// <summary>章节头: 标题(14.5/600) + 可选副说明(11.5 muted)。</summary>
    public static FrameworkElement SectionHead(string text, string? sub = null)
    {
        // A small left and top inset with a 10 px bottom gap separates the section title from the
        // section body.
        var p = new StackPanel { Orientation = Orientation.Vertical, Margin = new Thickness(2, 4, 0, 10) };
        p.Children.Add(new TextBlock { Text = text, Foreground = Text, FontSize = 14.5, FontWeight = FontWeights.SemiBold });
        if (!string.IsNullOrEmpty(sub))
            p.Children.Add(new TextBlock { Text = sub, Foreground = TextSub, FontSize = 11.5, Margin = new Thickness(0, 2, 0, 0) });
        return p;
    }

    /// <summary>
    /// `onClick` may be null, so a button can be built now and wired up later.
    /// </summary>
    public static Button Soft(string text, RoutedEventHandler? onClick, double fontSize = 12.5)
    { var b = new Button { Content = text, Style = SoftBtn, FontSize = fontSize }; if (onClick != null) b.Click += onClick; return b; }

    public static Button Ghost(string text, RoutedEventHandler? onClick, double fontSize = 12.5)
    { var b = new Button { Content = text, Style = GhostBtn, FontSize = fontSize }; if (onClick != null) b.Click += onClick; return b; }

    /// <summary> 次级"危险"按钮: 平时弱化(灰字,不抢戏), 悬停才变红 —— 免得每行列表/帮助面板上都满屏红字。</summary>
    public static Button GhostDanger(string text, RoutedEventHandler? onClick, double fontSize = 12.5)
    {
        // The ghost style is reused, and the foreground set here overrides the style's color until
        // the mouse enters.
        var b = Ghost(text, onClick, fontSize);
        b.Foreground = TextSub;
        b.MouseEnter += (_, _) => b.Foreground = Danger;
        b.MouseLeave += (_, _) => b.Foreground = TextSub;
        return b;
    }

    public static Button Primary(string text, RoutedEventHandler? onClick, double fontSize = 13)
    { var b = new Button { Content = text, Style = PrimaryBtn, FontSize = fontSize }; if (onClick != null) b.Click += onClick; return b; }

    public static Button Seg(string text, RoutedEventHandler onClick, bool active = false)
    {
        var b = new Button { Content = text, Style = SegBtn, };
        // The string `Tag` is what the `SegButtonStyle` triggers read. Changing the selected state
        // later means setting `Tag` to "1" or "0".
        b.Tag = active ? "1" : "0"; // 样式触发器按 Tag 区分选中态
        b.Click += onClick;
        return b;
    }

    /// <summary>搜索框: 可选放大镜图标 + 占位提示(输入后隐藏), 外层圆角描边框。</summary>
    public static FrameworkElement SearchField(TextBox box, string placeholder, double minWidth = 240, bool withIcon = true)
    {
        // The box's `Style`, background, border, alignment and margin are overwritten, so the
        // outer border supplies the visible frame.
        box.Style = (Style)Application.Current.Resources["NovaInputStyle"]!;
        box.Background = System.Windows.Media.Brushes.Transparent;
        box.BorderThickness = new Thickness(0);
        box.VerticalContentAlignment = VerticalAlignment.Center;
        // With the icon the text sits 4 px after it; without it the text starts at the left edge.
        // The 10 px right margin keeps text off the rounded corner.
        box.Margin = new Thickness(withIcon ? 4 : 0, 0, 10, 0);
        var grid = new Grid();
        grid.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });
        grid.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1, GridUnitType.Star) });
        // `col` picks the column shared by the box and the hint: 1 beside the icon, 0 without it.
        int col = 0;
        if (withIcon)
        {
            var ic = Icon("search", TextSub, 15); ic.Margin = new Thickness(11, 0, 0, 0);
            grid.Children.Add(ic); Grid.SetColumn(ic, 0); col = 1;
        }
        // The hint is added after the box in the same cell, so it draws on top.
        // `IsHitTestVisible=false` lets clicks fall through to the box.
        grid.Children.Add(box); Grid.SetColumn(box, col);
        var hint = new TextBlock
        {
            Text = placeholder, Foreground = TextSub, Opacity = 0.55, FontSize = 12.5,
            VerticalAlignment = VerticalAlignment.Center, IsHitTestVisible = false, TextTrimming = TextTrimming.CharacterEllipsis,
            // A box that already holds text starts with the hint hidden.
            Visibility = box.Text.Length == 0 ? Visibility.Visible : Visibility.Collapsed
        };
        // The hint shares the box's column, so it lines up with where typed text starts.
        Grid.SetColumn(hint, col);
        grid.Children.Add(hint);
        // The hint's visibility follows every text change, including text set from code.
        box.TextChanged += (_, _) => hint.Visibility = box.Text.Length == 0 ? Visibility.Visible : Visibility.Collapsed;
        // 外框: 输入底色 + 1px 分隔描边 + 8px 圆角
        return new Border
        {
            Background = InputBg,
            BorderBrush = Divider, BorderThickness = new Thickness(1),
            CornerRadius = new CornerRadius(8), MinWidth = minWidth, VerticalAlignment = VerticalAlignment.Center,
            Child = grid
        };
    }

    /// <summary>
    /// 在每个 '\' 后插入零宽空格 \u200B, 让长路径能在分隔符处换行。
    /// </summary>
    public static string BreakablePath(string path)
    {
        // Null and empty input both become an empty string, so callers always get a non-null
        // string.
        if (string.IsNullOrEmpty(path)) return "";
        // Example: a path with three separators gets three invisible break points, one after each
        // backslash. The visible text is unchanged.
        return path.Replace("\\", "\\\u200B");
    }

    // 已解析并冻结的图标几何缓存(仅 StartupFast 路径使用)。
    private static readonly Dictionary<string, Geometry> _iconGeometryCache = new(StringComparer.Ordinal);
    /// <summary>
    /// Maps icon keys to SVG-style path strings parsed by `Geometry.Parse`. Keys compare ordinally,
    /// so case must match exactly.
    /// </summary>
    public static readonly Dictionary<string, string> Icons = new(StringComparer.Ordinal)
    {
        ["dot"] = "M8,8 m-1,0 a1,1 0 1,0 2,0 a1,1 0 1,0 -2,0",
        ["home"] = "M2,10 L2,4.5 L9,1 L16,4.5 L16,10 M5,10 L5,15 L13,15 L13,10",
        ["download"] = "M9,2 L9,11 M5.5,8 L9,11.5 L12.5,8 M2,14 L16,14",
        ["box"] = "M2,6 L6,2 L14,2 L18,6 L18,15 L2,15 Z M6,2 L6,7 L14,7 L14,2",
        ["folder"] = "M2,14 L2,4 L7,4 L9,6 L16,6 L16,14 Z",
        ["user"] = "M4,14 C4,11 6.5,9 9,9 C11.5,9 14,11 14,14 M9,9 C6.8,9 5.5,7.2 5.5,5.5 C5.5,3.7 7,2.5 9,2.5 C11,2.5 12.5,3.7 12.5,5.5 C12.5,7.2 11.2,9 9,9",
        ["users"] = "M3,14 C3,10.5 5.5,8 9,8 C12.5,8 15,10.5 15,14 M9,8 C6.9,8 5.8,6.3 5.8,4.8 C5.8,3.1 7.2,2 9,2 C10.8,2 12.2,3.1 12.2,4.8 C12.2,6.3 11.1,8 9,8 M13.8,12.4 C14.2,10.2 15.4,7.4 14.8,5.6 M16.6,3.6 C17.4,3.8 18.2,4.2 18.6,4.6",
        ["console"] = "M2,3 L16,3 L16,13 L2,13 Z M5,6.5 L7.5,8 L5,9.5 M9.5,10 L12.5,10",
        ["settings"] = "M9,6 C7.3,6 6,7.3 6,9 C6,10.7 7.3,12 9,12 C10.7,12 12,10.7 12,9 C12,7.3 10.7,6 9,6 Z M9,1.5 L10,3.6 L12.4,3.2 L12.9,5.6 L15.2,6.6 L14,8.7 L15.6,10.6 L13.6,12 L13.9,14.4 L11.6,14.4 L10.4,16.5 L8.6,15.2 L6.4,16.3 L5.5,14.1 L3.2,13.6 L3.6,11.3 L2,9.7 L3.7,8.2 L3.2,5.9 L5.6,5.7 L6.8,3.7 L9,4.6 Z",
        ["play"] = "M4,2.5 L14,8 L4,13.5 Z",
        ["search"] = "M11.5,11.5 L14.5,14.5 M7,12 C4.2,12 2,9.8 2,7 C2,4.2 4.2,2 7,2 C9.8,2 12,4.2 12,7 C12,9.8 9.8,12 7,12 Z",
        ["refresh"] = "M14,4.5 C12.8,2.9 10.5,2 8.5,2.6 M4,13.5 C5.2,15.1 7.5,16 9.5,15.4 M2.5,8 C2.5,4.9 5,2.5 8,2.5 L11,2.5 M15.5,10 C15.5,13.1 13,15.5 10,15.5 L7,15.5 M15.5,5.5 L15.5,9 L12,9 M2.5,12.5 L2.5,9 L6,9",
        ["plus"] = "M9,3 L9,15 M3,9 L15,9",
        ["trash"] = "M3,4.5 L15,4.5 M6,4.5 L6,3 L12,3 L12,4.5 M4.5,4.5 L5,14 C5,14.6 5.4,15 6,15 L12,15 C12.6,15 13,14.6 13,14 L13.5,4.5 M7.2,7 L7.2,12 M10.8,7 L10.8,12",
        ["backup"] = "M9,2 L9,10 M6,7.5 L9,10.5 L12,7.5 M3,12 L3,14.5 L15,14.5 L15,12",
        ["restore"] = "M9,10 L9,2 M6,4.5 L9,1.5 L12,4.5 M3,8 L3,14.5 L15,14.5 L15,8",
        ["check"] = "M3,9 L7,13 L15,4",
        ["x"] = "M4,4 L14,14 M14,4 L4,14",
        ["warn"] = "M9,2 L16,14.5 L2,14.5 Z M9,6.5 L9,10 M9,12 L9,12.2",
        ["info"] = "M9,2.5 C5.4,2.5 2.5,5.4 2.5,9 C2.5,12.6 5.4,15.5 9,15.5 C12.6,15.5 15.5,12.6 15.5,9 C15.5,5.4 12.6,2.5 9,2.5 Z M9,7.5 L9,12 M9,5 L9,5.2",
        ["power"] = "M9,2 L9,8 M5,4.5 C3.5,5.9 2.8,7.4 2.8,9 C2.8,12.4 5.6,15.2 9,15.2 C12.4,15.2 15.2,12.4 15.2,9 C15.2,7.4 14.5,5.9 13,4.5",
        ["globe"] = "M9,2.5 C5.4,2.5 2.5,5.4 2.5,9 C2.5,12.6 5.4,15.5 9,15.5 C12.6,15.5 15.5,12.6 15.5,9 C15.5,5.4 12.6,2.5 9,2.5 Z M2.5,9 L15.5,9 M9,2.5 C7.2,4.3 6.3,6.6 6.3,9 C6.3,11.4 7.2,13.7 9,15.5 C10.8,13.7 11.7,11.4 11.7,9 C11.7,6.6 10.8,4.3 9,2.5 Z",
        ["wrench"] = "M11.5,5.5 C11.5,3.6 13,2 15,2 L15,5 L12.5,5.2 L12.3,7.7 L15,7.7 L15,10.2 C13,10.2 11.5,8.6 11.5,6.7 M11,7 L3,15 M3,15 L4.5,16.5",
        ["mod"] = "M5,2 L13,2 L13,5 L16,5 L16,13 L13,13 L13,16 L5,16 L5,13 L2,13 L2,5 L5,5 Z",
        ["cpu"] = "M5,5 L13,5 L13,13 L5,13 Z M7,2 L7,5 M9,2 L9,5 M11,2 L11,5 M7,13 L7,16 M9,13 L9,16 M11,13 L11,16 M2,7 L5,7 M2,9 L5,9 M2,11 L5,11 M13,7 L16,7 M13,9 L16,9 M13,11 L16,11",
        ["eye"] = "M2,9 C4,5.5 6.5,4 9,4 C11.5,4 14,5.5 16,9 C14,12.5 11.5,14 9,14 C6.5,14 4,12.5 2,9 Z M9,11.2 C7.8,11.2 6.8,10.2 6.8,9 C6.8,7.8 7.8,6.8 9,6.8 C10.2,6.8 11.2,7.8 11.2,9 C11.2,10.2 10.2,11.2 9,11.2 Z",
        ["copy"] = "M6,6 L14,6 L14,14 L6,14 Z M4,12 L4,4 L12,4",
        ["star"] = "M9,2 L11,6.5 L16,7 L12.5,10.5 L13.5,15 L9,12.7 L4.5,15 L5.5,10.5 L2,7 L7,6.5 Z",
        ["shield"] = "M9,2 L15,4 L15,9 C15,12 12.5,14.5 9,16 C5.5,14.5 3,12 3,9 L3,4 Z",
        ["clock"] = "M9,2.5 C5.4,2.5 2.5,5.4 2.5,9 C2.5,12.6 5.4,15.5 9,15.5 C12.6,15.5 15.5,12.6 15.5,9 C15.5,5.4 12.6,2.5 9,2.5 Z M9,5.5 L9,9 L12,11",
        ["moon"] = "M21,12.79 A9,9 0 1 1 11.21,3 A7,7 0 0 0 21,12.79 Z",
        ["menu"] = "M3,5 L15,5 M3,9 L15,9 M3,13 L15,13",
        ["chevron-left"] = "M11,4 L5,9 L11,14",
        ["chevron-right"] = "M7,4 L13,9 L7,14",
        ["chart"] = "M3,14 L3,9 M7,14 L7,5 M11,14 L11,8 M15,14 L15,3 M2,16 L16,16",
        ["link"] = "M7,11 L11,7 M6.5,8 L4.5,10 C3.3,11.2 3.3,13.2 4.5,14.4 C5.7,15.6 7.7,15.6 8.9,14.4 L10.9,12.4 M11.5,10 L13.5,8 C14.7,6.8 14.7,4.8 13.5,3.6 C12.3,2.4 10.3,2.4 9.1,3.6 L7.1,5.6",
        ["java"] = "M9,2 C11,4 12,5.5 12,7.5 C12,9.5 10.5,11 9,11 C7.5,11 6,9.5 6,7.5 M4,13 L14,13 M5,15.5 L13,15.5",
        ["save"] = "M3,3 L12,3 L15,6 L15,15 L3,15 Z M6,3 L6,7 L11,7 L11,3 M6,11 L12,11 L12,15",
        ["grid"] = "M2.5,2.5 L7.5,2.5 L7.5,7.5 L2.5,7.5 Z M10.5,2.5 L15.5,2.5 L15.5,7.5 L10.5,7.5 Z M2.5,10.5 L7.5,10.5 L7.5,15.5 L2.5,15.5 Z M10.5,10.5 L15.5,10.5 L15.5,15.5 L10.5,15.5 Z",
    };

    /// <summary>
    /// 图标钥匙 → 几何矢量图标。钥匙见 Icons 表, 未知钥匙回退 dot。
    /// </summary>
    public static Path Icon(string key, Brush? stroke = null, double size = 16, double strokeThickness = 1.6)
    {
        Geometry geo;
        // Outside the fast-startup mode, every call parses a new geometry that is not frozen.
        if (!App.StartupFast)
        {
            // An unknown key falls back to the "dot" entry instead of throwing.
            geo = Geometry.Parse(Icons.GetValueOrDefault(key, Icons["dot"]));
        }
        else
        {
            // The lock makes the check-then-add on the cache atomic if icons are built from more
            // than one thread.
            lock (_iconGeometryCache)
            {
                // 启动路径: 每个钥匙只解析一次, 冻结后复用
                if (!_iconGeometryCache.TryGetValue(key, out geo!))
                {
                    // The cache is keyed by the requested key, so an unknown key is stored holding
                    // the dot geometry.
                    geo = Geometry.Parse(Icons.GetValueOrDefault(key, Icons["dot"]));
                    // Frozen geometry cannot change and can be shared by many `Path`s.
                    geo.Freeze();
                    _iconGeometryCache[key] = geo;
                }
            }
        }
        // Each call returns a new `Path`, while the shared geometry is reused as its `Data`.
        var p = new Path { Data = geo };
        p.Stroke = stroke ?? TextSub;
        p.StrokeThickness = strokeThickness;
        p.StrokeLineJoin = PenLineJoin.Round; p.StrokeStartLineCap = PenLineCap.Round; p.StrokeEndLineCap = PenLineCap.Round;
        // `Stretch.Uniform` scales the geometry to fit the size × size box whatever its coordinate
        // range. Round joins and caps keep thick strokes smooth at small sizes.
        p.Width = size; p.Height = size; p.Stretch = Stretch.Uniform; p.VerticalAlignment = VerticalAlignment.Center;
        return p;
    }

    /// <summary>
    /// 换肤: 覆盖强调色画笔资源, 并推导派生画笔:
    /// ① 强调色上放的文字(黑/白中对比度更高者), 按钮底色必要时加深/提亮到 4.5:1;
    /// ② 导航当前项文字色: 浅色主题用加深版保证对比度, 深色主题用提亮版。
    /// </summary>
    public static void ApplyAccent(string hex)
    {
        // The 90° angle runs the gradient from top to bottom. Brushes are frozen before they are
        // stored in the resources.
        LinearGradientBrush Gradient(Color top, Color bottom)
        {
            var b = new LinearGradientBrush(top, bottom, 90);
            b.Freeze();
            return b;
        }

        // 颜色操作: Shade 正值混白提亮, 负值混黑加深; Soft 类画笔为带透明度的强调色。
        try
        {
            // Without a running `Application` there are no resources to write, so the call does
            // nothing.
            var app = Application.Current;
            if (app == null) return;
            // An unparseable string throws here, and the catch at the end leaves every existing
            // accent brush as it was.
            var c = (Color)ColorConverter.ConvertFromString(hex);
            // Derived colors depend on the theme at call time, so `ApplyAccent` must run again
            // after a theme switch for them to follow.
            bool light = IsLightTheme();
            var r = app.Resources;

            // Example: channel 100 with t=0.22 gives 100+155×0.22 ≈ 134, which moves 22% of the
            // way to white.
            var vivid = Shade(c, 0.22); // 提亮版强调色
            // Light themes darken the nav text by 30% (channel 100 → 70). Dark themes lighten it
            // by 16%.
            var nav   = light ? Shade(c, -0.30) : Shade(c, 0.16);
            // A very light accent can stay too bright after one darkening, so a light theme
            // darkens it by another 30% when luma is still above 0.72.
            if (light && Luma(nav) > 0.72) nav = Shade(nav, -0.30);
            // A very dark accent on a dark theme is lightened by 40% more when its luma stays
            // below 0.30.
            if (!light && Luma(nav) < 0.30) nav = Shade(nav, 0.40);

            // These five surfaces are the same shades used below for the normal, hover and pressed
            // button colors, so the text color is judged against every state.
            Color[] buttonSurfaces =
            {
                Shade(c, 0.10), c, Shade(c, 0.20), Shade(c, 0.06), Shade(c, -0.16)
            };
            // Despite their names these hold the worst-case (minimum) contrast of black and of
            // white over the five surfaces.
            var blackAverage = buttonSurfaces.Min(surface => ContrastRatio(surface, Colors.Black));
            var whiteAverage = buttonSurfaces.Min(surface => ContrastRatio(surface, Colors.White));
            // Black wins ties. The same color is later stored as `AccentTextBrush`.
            var foreground = blackAverage >= whiteAverage ? Colors.Black : Colors.White;
            // Moves one surface until it reaches 4.5:1 against the chosen text color. With black
            // text each step lightens by 2.5% toward white; with white text each step darkens by
            // 2.5%.
            Color EnsureButtonContrast(Color surface)
            {
                bool darkenForWhite = foreground == Colors.Black;
                // At most 40 steps, so a surface that has not reached 4.5:1 by then keeps its last
                // shade.
                for (int i = 0; i < 40 && ContrastRatio(surface, foreground) < 4.5; i++)
                    surface = Shade(surface, darkenForWhite ? 0.025 : -0.025);
                return surface;
            }

            // Each button shade is adjusted on its own, so the normal, hover and pressed colors
            // keep their order while each reaches the contrast target.
            var normalTop = EnsureButtonContrast(Shade(c, 0.10));
            var normalBottom = EnsureButtonContrast(c);
            var hoverTop = EnsureButtonContrast(Shade(c, 0.20));
            var hoverBottom = EnsureButtonContrast(Shade(c, 0.06));
            var pressed = EnsureButtonContrast(Shade(c, -0.16));

            // Each assignment replaces the dictionary entry with a new frozen brush.
            // `DynamicResource` users refresh, while code that copied the old brush keeps it.
            r["AccentBrush"]          = BrushOf(c);
            r["AccentBrushVivid"]     = BrushOf(vivid);
            // The soft accent is the accent at low alpha: 24/255 on light themes and 36/255 on
            // dark.
            r["AccentSoftBrush"]      = BrushOf(WithAlpha(c, (byte)(light ? 24 : 36)));
            r["AccentSoftHoverBrush"] = BrushOf(WithAlpha(c, (byte)(light ? 42 : 52)));
            // Both states are vertical gradients from a lighter top shade to the bottom shade.
            r["AccentButtonBrush"]        = Gradient(normalTop, normalBottom);
            r["AccentButtonHoverBrush"]   = Gradient(hoverTop, hoverBottom);
            r["AccentButtonPressedBrush"] = BrushOf(pressed);
            // 文字对比: 按五种按钮底色的最低对比度在黑/白中取更优者;
            // AccentBarBrush = accent → 半透明 accent 的渐变;
            // NavActive: 浅色主题用大幅提亮的实色, 深色主题用低透明度强调色
            r["AccentTextBrush"]         = BrushOf(foreground);
            // The bar fades from the solid accent to the accent at alpha 85.
            r["AccentBarBrush"]          = Gradient(c, WithAlpha(c, 85));
            r["NavAccentTextBrush"]      = BrushOf(nav);
            // On light themes the active nav background is the accent moved 78% toward white; on
            // dark themes it is the accent at alpha 36.
            r["NavActiveBrush"]          = BrushOf(light ? Shade(c, 0.78) : WithAlpha(c, 36));
        }
        catch { /* 色值非法 — 忽略,保留上次强调色 */ }
    }

    /// <summary>当前是否浅色主题: 优先用户设置(light/dark), 否则跟随系统「应用使用浅色主题」, 读不到时视为浅色。</summary>
    // Luma 用于导航高亮该加深还是提亮的分支判据; RelativeLuminance 用于 WCAG 对比度。
    public static bool IsLightTheme()
    {
        // An explicit setting of "light" or "dark" wins. Any other value, including null settings,
        // follows the system.
        var mode = App.Settings?.ThemeMode;
        if (mode == "light") return true;
        if (mode == "dark")  return false;
        try // 跟随系统: 读注册表
        {
            // `GetValue` returns the supplied default 1 when the value is missing, and null when
            // the key is missing. Only an int result decides the theme.
            if (Microsoft.Win32.Registry.GetValue(
                    @"HKEY_CURRENT_USER\Software\Microsoft\Windows\CurrentVersion\Themes\Personalize",
                    "AppsUseLightTheme", 1) is int v) return v != 0;
        }
        catch { }
        // A missing key, a value of another type, or a registry error all count as light.
        return true;
    }

    // ---- 色彩小助手 (供强调色派生导航/按钮等色值) ----
    private static double Luma(Color c) => (0.299 * c.R + 0.587 * c.G + 0.114 * c.B) / 255.0;

    /// <summary>
    /// sRGB relative luminance as WCAG defines it: each channel is linearized, then weighted by
    /// 0.2126 red, 0.7152 green and 0.0722 blue.
    /// </summary>
    private static double RelativeLuminance(Color c)
    {
        static double Linear(byte channel)
        {
            var value = channel / 255.0;
            // Small values use the linear segment. Larger ones follow the gamma curve, so channel
            // 128 gives about 0.216, not 0.5.
            return value <= 0.04045 ? value / 12.92 : Math.Pow((value + 0.055) / 1.055, 2.4);
        }
        // The result runs from 0 for black to 1 for white.
        return 0.2126 * Linear(c.R) + 0.7152 * Linear(c.G) + 0.0722 * Linear(c.B);
    }

    /// <summary>
    /// WCAG contrast ratio, from 1 for identical luminance up to 21 for black on white:
    /// (1+0.05)/(0+0.05) = 21.
    /// </summary>
    private static double ContrastRatio(Color a, Color b)
    {
        var lighter = Math.Max(RelativeLuminance(a), RelativeLuminance(b));
        var darker = Math.Min(RelativeLuminance(a), RelativeLuminance(b));
        // The 0.05 offsets keep the ratio finite when the darker color is pure black.
        return (lighter + 0.05) / (darker + 0.05);
    }

    /// <summary>
    /// Positive t mixes toward white by that fraction; negative t scales toward black. Any t in
    /// -1..1 keeps channels within 0..255.
    /// </summary>
    private static Color Shade(Color c, double t)
    {
        // The byte cast truncates. Example: t=-0.16 on channel 50 gives 42, not 42.0 rounded.
        byte Mix(byte v) => (byte)MathCompat.Clamp(t >= 0 ? v + (255 - v) * t : v * (1 + t), 0, 255);
        return Color.FromRgb(Mix(c.R), Mix(c.G), Mix(c.B));
    }

    /// <summary>
    /// RGB stays the same; only alpha is replaced.
    /// </summary>
    private static Color WithAlpha(Color c, byte a) => Color.FromArgb(a, c.R, c.G, c.B);

    /// <summary>
    /// Frozen brushes cannot be modified and can be shared between elements and across threads, and
    /// every brush written by `ApplyAccent` is frozen this way.
    /// </summary>
    private static SolidColorBrush BrushOf(Color c)
    {
        // A new brush is made on each call, so brushes are never shared by reference through this
        // helper.
        var b = new SolidColorBrush(c);
        b.Freeze();
        return b;
    }

    /// <summary>小胶囊标签: 次要文字色 + ChipBrush 底。</summary>
    public static FrameworkElement Chip(string text)
    {
        // The neutral chip uses muted text at 11 px on the shared `ChipBrush` background.
        var tb = new TextBlock { Text = text, Foreground = TextSub, FontSize = 11, VerticalAlignment = VerticalAlignment.Center };
        // A 999 px corner radius is larger than any chip height, so the ends are always fully
        // round.
        var chip = new Border
        {
            Background = (Brush)Application.Current.Resources["ChipBrush"]!,
            CornerRadius = new CornerRadius(999),
            Padding = new Thickness(10, 4, 10, 4),
            Child = tb
        };
        // The right and bottom margins space out chips that sit next to each other or wrap in a
        // row.
        chip.Margin = new Thickness(0, 0, 6, 6);
        return chip;
    }

    /// <summary>彩色胶囊标签: 指定底色与文字色。</summary>
    public static FrameworkElement Chip(Brush bg, Brush fg, string text)
    {
        // The colored variant uses SemiBold text so tinted text stays legible on a soft
        // background.
        var tb = new TextBlock { Text = text, Foreground = fg, FontSize = 11, FontWeight = FontWeights.SemiBold, VerticalAlignment = VerticalAlignment.Center };
        var chip = new Border { Background = bg, CornerRadius = new CornerRadius(999), Padding = new Thickness(10, 4, 10, 4), Child = tb };
        chip.Margin = new Thickness(0, 0, 6, 6);
        return chip;
    }

    /// <summary>按 ok/warn/danger/accent/nova 语义色键返回对应配色的胶囊;
    /// 其他取值回退中性 ChipBrush 胶囊。</summary>
    public static FrameworkElement ChipToned(string tone, string text) => tone switch
    {
        "ok"      => Chip(OkSoft, Ok, text),
        "warn"    => Chip(WarnSoft, Warn, text),
        "danger"  => Chip(DangerSoft, Danger, text),
        "accent"  => Chip(AccentSoft, (Brush)Application.Current.Resources["NavAccentTextBrush"]!, text),
        "nova"    => Chip(NovaSoft, Nova, text),
        _         => Chip(text),                       // fallback 中性 ChipBrush
    };

    /// <summary>空状态: 柔色方块图标 + 标题 + 可选引导句。</summary>
    public static FrameworkElement EmptyState(string iconKey, string title, string? sub = null)
    {
        // The vertical margins center the block with space above and below inside a list area.
        var p = new StackPanel
        {
            Orientation = Orientation.Vertical, HorizontalAlignment = HorizontalAlignment.Center,
            Margin = new Thickness(0, 46, 0, 46)
        };
        // The icon sits in a 56 px rounded square filled with the soft accent and stroked in the
        // accent.
        var box = new Border
        {
            Width = 56, Height = 56, CornerRadius = new CornerRadius(16), Background = AccentSoft,
            Child = Icon(iconKey, Accent, 26, 1.5), HorizontalAlignment = HorizontalAlignment.Center
        };
        p.Children.Add(box);
        p.Children.Add(new TextBlock
        {
            Text = title, Foreground = Text, FontSize = 15, FontWeight = FontWeights.SemiBold,
            HorizontalAlignment = HorizontalAlignment.Center, Margin = new Thickness(0, 14, 0, 0)
        });
        // The guide sentence wraps and centers, so long hints stay under the title.
        if (!string.IsNullOrEmpty(sub))
            p.Children.Add(new TextBlock
            {
                Text = sub, Foreground = TextSub, FontSize = 12, HorizontalAlignment = HorizontalAlignment.Center,
                Margin = new Thickness(0, 4, 0, 0), TextWrapping = TextWrapping.Wrap, TextAlignment = TextAlignment.Center
            });
        return p;
    }

    /// <summary>按钮行快捷: 右对齐, 间距 8。统一垂直居中,避免 Ghost/Primary/Soft 高低不齐。</summary>
    public static StackPanel ButtonRow(params FrameworkElement[] items)
    {
        // The row aligns to the right of its container. Buttons are centered vertically so that
        // styles of different heights line up.
        var sp = new StackPanel { Orientation = Orientation.Horizontal, HorizontalAlignment = HorizontalAlignment.Right, VerticalAlignment = VerticalAlignment.Center };
        for (int i = 0; i < items.Length; i++)
        {
            // Each item's vertical alignment and, after the first, its margin are overwritten.
            items[i].VerticalAlignment = VerticalAlignment.Center;
            if (i > 0) items[i].Margin = new Thickness(8, 0, 0, 0);
            sp.Children.Add(items[i]);
        }
        return sp;
    }

    /// <summary>统一 ButtonRow 间距: 除第一个外一律 gap。</summary>
    public static void SpaceRow(StackPanel row, double gap = 8)
    {
        // Reapplies the gap after children are added or reordered. The first child's margin is
        // left as it is.
        for (int i = 0; i < row.Children.Count; i++)
            if (row.Children[i] is FrameworkElement fe && i > 0) fe.Margin = new Thickness(gap, 0, 0, 0);
    }

    /// <summary>
    /// `Row` and `Column` add the elements in the order given, with no spacing.
    /// </summary>
    public static StackPanel Row(params UIElement[] elements)
    {
        var sp = new StackPanel { Orientation = Orientation.Horizontal };
        foreach (var e in elements) sp.Children.Add(e);
        return sp;
    }

    public static StackPanel Column(params UIElement[] elements)
    {
        var sp = new StackPanel { Orientation = Orientation.Vertical };
        foreach (var e in elements) sp.Children.Add(e);
        return sp;
    }

    /// <summary>
    /// Returns the grid to host the page, and hands out the content stack to fill and the viewer so
    /// callers can scroll it.
    /// </summary>
    public static Grid BuildPage(out StackPanel content, out ScrollViewer scroll)
    {
        var g = new Grid();
        // The content is capped at 1040 px and left-aligned, so wide windows leave empty space on
        // the right instead of stretching rows.
        content = new StackPanel { Margin = PagePad, MaxWidth = 1040, HorizontalAlignment = HorizontalAlignment.Left };
        scroll = Scrollable(content);
        // The 6 px right padding keeps the content clear of the scrollbar.
        scroll.Padding = new Thickness(0, 0, 6, 0); // 右侧给滚动条留出空隙
        g.Children.Add(scroll);
        return g;
    }

    /// <summary>
    /// The star column lets the title and description take the remaining width and wrap, while the
    /// Auto column fits the control.
    /// </summary>
    public static FrameworkElement SettingRow(string title, string? sub, FrameworkElement control)
    {
        var leftText = new StackPanel { Orientation = Orientation.Vertical, VerticalAlignment = VerticalAlignment.Center };
        leftText.Children.Add(new TextBlock { Text = title, Foreground = Text, FontSize = 13.5 });
        if (!string.IsNullOrEmpty(sub)) leftText.Children.Add(new TextBlock { Text = sub, Foreground = TextSub, FontSize = 11.5, Margin = new Thickness(0, 2, 0, 0), TextWrapping = TextWrapping.Wrap });
        // 控件用 Border 包一层, 纵向居中对齐左侧文字
        var ctl = new Border { Child = control, VerticalAlignment = VerticalAlignment.Center };
        // Columns are set before the children are added. Either order gives the same layout.
        var g = new Grid();
        g.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1, GridUnitType.Star) });
        g.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });
        Grid.SetColumn(leftText, 0); Grid.SetColumn(ctl, 1);
        g.Children.Add(leftText); g.Children.Add(ctl);
        return g;
    }

    /// <summary>
    /// 设置项「上块下控」排布: 标题 + 说明在上,控件在下。
    /// 控件较宽(如路径框 + 浏览按钮)时用, 代替右对齐的 SettingRow。
    /// </summary>
    public static FrameworkElement SettingBlock(string title, string? sub, FrameworkElement control)
    {
        // Title, optional description, then the control at full width below them.
        var p = new StackPanel { Orientation = Orientation.Vertical };
        p.Children.Add(new TextBlock { Text = title, Foreground = Text, FontSize = 13.5 });
        if (!string.IsNullOrEmpty(sub)) p.Children.Add(new TextBlock { Text = sub, Foreground = TextSub, FontSize = 11.5, Margin = new Thickness(0, 2, 0, 0), TextWrapping = TextWrapping.Wrap });
        // The control's margin is replaced to put 10 px between the text and the control.
        control.Margin = new Thickness(0, 10, 0, 0);
        p.Children.Add(control);
        return p;
    }

    /// <summary>统计项: 可选图标 + 大号数字, 下方小字标签。</summary>
    public static FrameworkElement Stat(string value, string label, string? iconKey = null)
    {
        // The value row sits above a smaller muted label.
        var sp = new StackPanel { Orientation = Orientation.Vertical };
        var vRow = new StackPanel { Orientation = Orientation.Horizontal };
        // The icon uses `NavAccentTextBrush`, the theme-adjusted accent that `ApplyAccent` writes.
        if (iconKey != null) vRow.Children.Add(Icon(iconKey, (Brush)Application.Current.Resources["NavAccentTextBrush"]!, 14));
        // The 7 px left margin applies only when an icon precedes the number, so a value without
        // an icon sits flush left.
        vRow.Children.Add(new TextBlock { Text = value, Foreground = Text, FontSize = 20, FontWeight = FontWeights.Bold, Margin = new Thickness(iconKey != null ? 7 : 0, 0, 0, 0) });
        sp.Children.Add(vRow);
        sp.Children.Add(new TextBlock { Text = label, Foreground = TextSub, FontSize = 11.5, Margin = new Thickness(0, 1, 0, 0) });
        return sp;
    }
}
