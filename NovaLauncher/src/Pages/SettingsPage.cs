/*
 * Builds the launcher's settings screen as one scrollable column of cards. Each card groups rows
 * that read their value from Core.Settings when built and write it back through setter lambdas,
 * usually followed by Core.SaveAll and a MainWindow refresh. Every card is registered together
 * with its trailing spacer in _filterGroups, so the search box can hide or show card-and-gap pairs
 * by walking each card's visual tree for matching TextBlock text. Sliders batch their saves behind
 * per-slider DispatcherTimers, while toggles, number boxes and buttons save on each commit. The
 * Java list is rescanned asynchronously on Loaded, and update checking and settings export/import
 * run as self-contained button flows.
 */
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.IO;
using System.IO.Compression;
using System.Linq;
using System.Net.Http;
using System.Runtime.InteropServices;
using System.Text.Json;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Automation;
using System.Windows.Controls;
using System.Windows.Media;
using Microsoft.Win32;
using NovaLauncher.Models;
using NovaLauncher.Services;

namespace NovaLauncher.Pages;

/// <summary>设置页：外观 / 下载源 / 游戏 / Java / 更新。</summary>
public class SettingsPage : Page
{
    // 自定义强调色输入框（切预设时同步刷新）
    private TextBox? _accentCustomBox;

    // 设置搜索（本地过滤，切页即重建，无需额外清理）
    private readonly List<(FrameworkElement card, FrameworkElement gap)> _filterGroups = new();
    /// <summary>
    /// Shown only when a non-empty query hides every card; _filterResultHint is its counterpart,
    /// shown when at least one card matches.
    /// </summary>
    private Border? _noMatchHint;
    private TextBlock? _filterResultHint;
    private TextBox? _settingsSearch;

    /// <summary>
    /// Update-flow controls assigned by BuildUpdateRow while BuildContent runs; RunUpdateCheck uses
    /// _updateNote and _updateBar directly, so it can only run after construction.
    /// </summary>
    private TextBlock? _updateNote;
    private Border? _updateBar;
    private Button? _updateBtn;
    /// <summary>
    /// Re-entrancy flag for RunUpdateCheck: set at entry, cleared in its finally block, so a second
    /// click during a check or download returns at once.
    /// </summary>
    private bool _updating;
    /// <summary>
    /// Counts clicks on the version text; the seventh click toggles easter-egg mode and resets it
    /// to zero. Clicks have no time window and accumulate for the life of the page.
    /// </summary>
    private int _versionClicks;
    private StackPanel? _javaContainer;
    /// <summary>
    /// Receives the per-Java rows rebuilt by RefreshJavaList; stays null until BuildJavaSection
    /// runs, which is why RefreshJavaList checks it first.
    /// </summary>
    private StackPanel? _javaList;
    /// <summary>
    /// Created once as a field so EngineRow's local Render can rewrite its text on every engine
    /// change without rebuilding the surrounding panel.
    /// </summary>
    private readonly TextBlock _engineStatus = new TextBlock();

    public SettingsPage()
    {
        Background = Brushes.Transparent;
        var content = BuildContent();
        // The whole column is wrapped in a scroll container, because the cards together are taller
        // than the window.
        Content = Ui.Scrollable(content);
        // The Java scan is deferred to Loaded so building the page does not wait on disk scanning.
        // Loaded is raised each time the page enters the visual tree, so returning to the page
        // rescans.
        Loaded += (_, _) => RefreshJavaList();
    }

    private FrameworkElement BuildContent()
    {
        // MaxWidth 900 keeps the rows from stretching across very wide windows.
        var panel = new StackPanel { Margin = Ui.PagePad, MaxWidth = 900 };
        panel.Children.Add(Ui.PageHead("设置", "所有设置保存在本地（%LOCALAPPDATA%\\NovaLauncher）"));

        // ── 设置搜索（本地过滤）──
        _settingsSearch = new TextBox();
        // The field is given zero margin and stretch alignment so it fills the star column of
        // searchRow and leaves the clear button on the right.
        var searchBar = Ui.SearchField(_settingsSearch, "搜索设置…", width: 320);
        searchBar.Margin = new Thickness(0);
        searchBar.HorizontalAlignment = HorizontalAlignment.Stretch;

        // 搜索框 + 右侧清空按钮（同一行）
        var searchRow = new Grid { Margin = new Thickness(0, 0, 0, 8) };
        // Star column for the search field, auto column sized to the clear button.
        searchRow.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1, GridUnitType.Star) });
        searchRow.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });
        Grid.SetColumn(searchBar, 0);
        searchRow.Children.Add(searchBar);
        // 清空按钮：无内容时禁用
        var clearSearch = Ui.Ghost(Loc.T("清空"), (_, __) => _settingsSearch.Clear(), size: 12.5);
        AutomationProperties.SetName(clearSearch, Loc.T("清空"));
        clearSearch.MinWidth = 64;
        clearSearch.Height = 34;
        clearSearch.Margin = new Thickness(8, 0, 0, 0);
        // Starts disabled because the search box starts empty; the TextChanged handler keeps this
        // in step afterwards.
        clearSearch.IsEnabled = false;
        Grid.SetColumn(clearSearch, 1);
        searchRow.Children.Add(clearSearch);

        // Every keystroke re-filters all cards, then enables the clear button only while there is
        // text.
        _settingsSearch.TextChanged += (s, e) =>
        {
            ApplySettingsFilter();
            clearSearch.IsEnabled = !string.IsNullOrEmpty(_settingsSearch.Text);
        };
        panel.Children.Add(searchRow);

        // Starts empty and collapsed; ApplySettingsFilter fills and shows it only while a query
        // matches at least one card.
        _filterResultHint = Ui.Sub(string.Empty, 11.5);
        _filterResultHint.Margin = new Thickness(4, 0, 0, 8);
        _filterResultHint.Visibility = Visibility.Collapsed;
        panel.Children.Add(_filterResultHint);

        // Placeholder card for a query that matches nothing; it sits above all cards, so it
        // appears at the top when they are all collapsed.
        _noMatchHint = Ui.Card_(Ui.Sub(Loc.T("没有匹配的设置") + " · " + Loc.T("换个关键词试试"), 12.5), new Thickness(16));
        _noMatchHint.Visibility = Visibility.Collapsed;
        panel.Children.Add(_noMatchHint);

        // ── 外观 ───────────────────────────────────────────
        var appearance = Ui.Card_(ColumnGroup(
            Ui.SectionHead("外观", "主题 / 语言 / 透明度"),
            LanguageRow(),
            SliderRow("毛玻璃密度", 0.05, 1.0, () => Core.Settings.AcrylicOpacity, v => Core.Settings.AcrylicOpacity = v),
            SliderRow("内容透明度", 0.35, 1.0, () => Core.Settings.ContentOpacity, v => Core.Settings.ContentOpacity = v),
            ThemeRow(), ThemeStyleRow(), HueRow(), SatRow(), LightRow(), AccentRow(),
            BackgroundPathRow(), BackgroundOpacityRow(), BackgroundBlurRow(), BackgroundColorfulRow(),
            NameRow(), LateNightRow()
        ), new Thickness(16));
        // Every card goes through AddFilterGroup; a card appended to panel directly would have no
        // gap recorded and would never be hidden by the search.
        AddFilterGroup(panel, appearance);

        // ── 游戏 ───────────────────────────────────────────
        var maxMem = NumRow("最大内存 (MB)", () => Core.Settings.MaxMemory, v => { if (v >= 256) Core.Settings.MaxMemory = v; });
        // Same pattern with a floor of 128: 100 is ignored, 128 and above are stored.
        var minMem = NumRow("最小内存 (MB)", () => Core.Settings.MinMemory, v => { if (v >= 128) Core.Settings.MinMemory = v; });
        // Width and height take any integer the box parses, with 0 meaning the game's default size
        // per the label.
        var gw = NumRow("自定义宽度 (0=默认)", () => Core.Settings.GameWidth, v => Core.Settings.GameWidth = v);
        var gh = NumRow("自定义高度 (0=默认)", () => Core.Settings.GameHeight, v => Core.Settings.GameHeight = v);
        // Only 1 to 8 inclusive is stored; 0 or 9 is dropped and the box snaps back to the
        // previous count.
        var maxConc = NumRow("最大同时运行数", () => Core.Settings.MaxConcurrentInstances, v => { if (v >= 1 && v <= 8) Core.Settings.MaxConcurrentInstances = v; });
        var game = Ui.Card_(ColumnGroup(
            Ui.SectionHead("游戏", "目录 / 引擎 / 隔离 / 内存 / 多开 / 窗口尺寸"),
            PathRow(), EngineRow(),
            ToggleRow("版本隔离（默认开启）", "开启后每个实例的存档 / 配置 / 模组相互独立；单实例也可在「实例详情」里单独覆盖", () => Core.Settings.IsolateDefault, v => Core.Settings.IsolateDefault = v),
            ToggleRow("启动时强制简体中文", "启动前自动把 options.txt 的 lang 改为 zh_cn，在后台静默完成", () => Core.Settings.ForceChinese, v => Core.Settings.ForceChinese = v),
            ToggleRow("允许多开", "开启后可同时运行多个不同实例；同一实例仍不能重复启动。实例页会出现「多开启动」", () => Core.Settings.AllowMultiInstance, v => Core.Settings.AllowMultiInstance = v),
            maxConc,
            ToggleRow("启动加速", "并行校验资源、跳过重复扫描，减少启动前的等待时间", () => Core.Settings.FastLaunch, v => Core.Settings.FastLaunch = v),
            maxMem, minMem,
            gw, gh,
            ToggleRow("全屏启动", "启动游戏时直接进入全屏（旧版本通过 --fullscreen 参数，新版本按游戏特性处理）", () => Core.Settings.FullScreen, v => Core.Settings.FullScreen = v)
        ), new Thickness(16));
        // Game card: engine choice, isolation, memory limits and window size, all saved through
        // the row helpers.
        AddFilterGroup(panel, game);

        // The Java card is built empty; its list of detected runtimes is filled later by
        // RefreshJavaList.
        var java = Ui.Card_(BuildJavaSection(), new Thickness(16));
        AddFilterGroup(panel, java);

        // ── 下载 ───────────────────────────────────────────
        var net = NetRow();               // 镜像源
        // The net toggle is created before the card so it appears first inside it, followed by the
        // explanatory note.
        var download = Ui.Card_(ColumnGroup(
            Ui.SectionHead("下载源", "镜像与官方自动切换"),
            net,
            new TextBlock
            {
                Text = "镜像优先：BMCLAPI（服务器可随时在启动器目录 sources.json 中替换成你自己的服务器）；关闭则优先直连官方。",
                Foreground = Ui.TextSub, FontSize = 11.5, TextWrapping = TextWrapping.Wrap, Margin = new Thickness(0, 4, 0, 0)
            }
        ), new Thickness(16));
        // Download card joins the search groups like the others.
        AddFilterGroup(panel, download);

        // ── 账号安全 ───────────────────────────────────────
        var security = Ui.Card_(ColumnGroup(
            Ui.SectionHead("账号与安全", "OAuth / Passkey 快速登录"),
            OAuthRow(), PasskeyRow(),
            new TextBlock
            {
                Text = "OAuth 使用 Microsoft 设备码授权；Passkey 使用 Windows Hello 验证本机身份，验证通过后解锁已保存的 Nova 登录。",
                Foreground = Ui.TextSub, FontSize = 11.5, TextWrapping = TextWrapping.Wrap, Margin = new Thickness(0, 4, 0, 0)
            }
        ), new Thickness(16));
        // Account card; both of its buttons only start flows owned by other pages and services.
        AddFilterGroup(panel, security);

        // The easter-egg setter saves and calls ApplyAll itself so the change shows at once;
        // ToggleRow then calls SaveAll again after the setter returns.
        var fun = Ui.Card_(ColumnGroup(
            Ui.SectionHead("彩蛋", "愚人节 / 隐藏玩法"),
            ToggleRow("彩蛋模式", "愚人节文案与标题彩蛋（连点版本号 7 次也可切换）",
                () => Core.Settings.EasterEggs, v => { Core.Settings.EasterEggs = v; Core.SaveAll(); MainWindow.Instance?.ApplyAll(); }),
            Ui.Sub("4 月 1 日启动时会自动开启；不喜欢可以在上面关掉。", 12.5)
        ), new Thickness(16));
        // Easter-egg card; the same flag can also be flipped by seven clicks on the version line
        // in the about card.
        AddFilterGroup(panel, fun);

        // ── 关于 ───────────────────────────────────────────
        var about = Ui.Card_(ColumnGroup(
            Ui.SectionHead("关于", "版本与更新"),
            VersionClickable(),
            Ui.Sub("C# WPF · 单文件自包含 · 绿色免安装", 12.5),
            BuildUpdateRow()
        ), new Thickness(16));
        // About card holds the clickable version line and the update row built by BuildUpdateRow.
        AddFilterGroup(panel, about);

        // ── 快捷键 ─────────────────────────────────────────
        var shortcuts = Ui.Card_(ColumnGroup(
            Ui.SectionHead("快捷键", "自定义全局快捷键"),
            ShortcutRow()
        ), new Thickness(16));
        // Shortcut card is a read-only list built by ShortcutRow.
        AddFilterGroup(panel, shortcuts);

        // ── 高级设置（实验性功能）──────────────────────────
        var advanced = Ui.Card_(ColumnGroup(
            Ui.SectionHead("高级 / 实验性", "谨慎启用，可能影响稳定性"),
            ToggleRow("启用实验性功能", "开启尚未完全稳定的实验性功能（如新的渲染管线、实验性 UI 等）",
                () => Core.Settings.ExperimentalFeatures, v => Core.Settings.ExperimentalFeatures = v),
            ToggleRow("启用调试日志", "在控制台输出详细调试信息（可能影响性能）",
                () => Core.Settings.DebugLogging, v => Core.Settings.DebugLogging = v),
            ToggleRow("启用预览版渲染管线", "使用新的渲染管线（可能不稳定，仅供测试）",
                () => Core.Settings.PreviewRenderPipeline, v => Core.Settings.PreviewRenderPipeline = v),
            ToggleRow("启用实验性 AI 助手", "启用实验性的 AI 助手功能（需要配置 API Key）",
                () => Core.Settings.ExperimentalAI, v => Core.Settings.ExperimentalAI = v),
            ToggleRow("启用实验性模组自动更新", "自动检测并更新模组（实验性，可能不稳定）",
                () => Core.Settings.ExperimentalModAutoUpdate, v => Core.Settings.ExperimentalModAutoUpdate = v)
        ), new Thickness(16));
        // Each experimental toggle only stores its flag through ToggleRow; nothing on this page
        // reads them back.
        AddFilterGroup(panel, advanced);

        // ── 导入 / 导出设置 ──────────────────────────────
        var importExport = Ui.Card_(ColumnGroup(
            Ui.SectionHead("导入 / 导出", "备份与恢复设置、账号、实例列表"),
            Ui.Row(
                Ui.Primary("导出设置", (_, __) => ExportSettings()),
                Ui.Ghost("导入设置", (_, __) => ImportSettings(), size: 12.5)
            )
        ), new Thickness(16));
        // Import/export is the last card, so it is also the last pair in _filterGroups.
        AddFilterGroup(panel, importExport);

        // 逐个淡入上移，错开时机
        var ridx = 0;
        // All direct children animate, including the header, search row, hints, cards and spacer
        // gaps. Child n waits 40 + 55·n ms, so index 0 starts at 40 ms and index 4 at 260 ms.
        foreach (var ch in panel.Children.OfType<UIElement>())
        {
            Ui.RiseIn(ch, delayMs: 40 + ridx * 55);
            ridx++;
        }

        // The finished column goes to the constructor, which wraps it for scrolling.
        return panel;
    }

    /// <summary>
    /// Appends the card and a 16-px spacer after it, and records the pair so the filter collapses
    /// both together; hiding only the card would leave stacked empty gaps.
    /// </summary>
    private void AddFilterGroup(StackPanel content, FrameworkElement card)
    {
        var gap = Gap();
        content.Children.Add(card);
        content.Children.Add(gap);
        _filterGroups.Add((card, gap));
    }

    // ───────────────────────── 设置搜索（本地过滤）─────────────────────────

    private void ApplySettingsFilter()
    {
        // Trimming means a query of only spaces counts as empty and shows every card.
        var query = (_settingsSearch?.Text ?? "").Trim();
        // Counts visible cards for the "x / y" hint and for deciding between the result hint and
        // the no-match card.
        int matched = 0;
        foreach (var (card, gap) in _filterGroups)
        {
            // An empty query shows the card without walking its tree; otherwise the card stays
            // visible only if some TextBlock inside it contains the query.
            var show = query.Length == 0 || GroupMatches(card, query);
            card.Visibility = show ? Visibility.Visible : Visibility.Collapsed;
            gap.Visibility = show ? Visibility.Visible : Visibility.Collapsed;
            if (show) matched++;
        }

        var filtering = query.Length > 0;
        if (_filterResultHint != null)
        {
            // The pattern is localized first, then the placeholders are replaced, so translations
            // may reorder {0} and {1}. Example: 3 of the 10 cards match, giving "已显示 3 / 10 个结果".
            _filterResultHint.Text = filtering ? Loc.T("已显示 {0} / {1} 个结果").Replace("{0}", matched.ToString()).Replace("{1}", _filterGroups.Count.ToString()) : string.Empty;
            // The count line and the no-match card are mutually exclusive: the count shows while
            // filtering with matches, the no-match card only when filtering finds none.
            _filterResultHint.Visibility = (filtering && matched > 0) ? Visibility.Visible : Visibility.Collapsed;
        }
        if (_noMatchHint != null)
            _noMatchHint.Visibility = (filtering && matched == 0) ? Visibility.Visible : Visibility.Collapsed;
    }

    /// <summary>
    /// Depth-first walk that stops at the first hit. Only TextBlock.Text is compared, as a
    /// case-insensitive substring. Only elements already realized in the visual tree are seen, and
    /// text typed into TextBoxes is not searched.
    /// </summary>
    private static bool GroupMatches(DependencyObject node, string q)
    {
        // A null node, which VisualTreeHelper can yield at a leaf, ends that branch as "no match".
        if (node is null) return false;
        if (node is TextBlock tb && !string.IsNullOrEmpty(tb.Text) && tb.Text.IndexOf(q, StringComparison.OrdinalIgnoreCase) >= 0)
            return true;
        // Children are read from the visual tree rather than the logical one, so text produced by
        // control templates, such as button captions, is included.
        var n = VisualTreeHelper.GetChildrenCount(node);
        for (int i = 0; i < n; i++)
        {
            if (GroupMatches(VisualTreeHelper.GetChild(node, i), q)) return true;
        }
        return false;
    }

    /// <summary>
    /// Fill inside the update progress track; RunUpdateCheck sets its width to 140 × progress,
    /// matching the track width.
    /// </summary>
    private Border? _updateBarFill;

    /// <summary>
    /// Lays out the update button, a progress track that stays collapsed until a download starts,
    /// and a status line that RunUpdateCheck writes into.
    /// </summary>
    private FrameworkElement BuildUpdateRow()
    {
        _updateNote = new TextBlock { Foreground = Ui.TextSub, FontSize = 11.5, Margin = new Thickness(0, 2, 0, 0) };
        var row = new StackPanel { Orientation = Orientation.Horizontal, Margin = new Thickness(0, 6, 0, 0) };
        // The task is discarded on purpose; RunUpdateCheck catches its own exceptions and reports
        // them in the status line.
        _updateBtn = Ui.Primary("检查更新", (_, __) => _ = RunUpdateCheck());
        row.Children.Add(_updateBtn);
        var bar = new StackPanel { Orientation = Orientation.Vertical, VerticalAlignment = VerticalAlignment.Center, Margin = new Thickness(12, 0, 0, 0) };
        // The track is a fixed 140 px wide, the same factor RunUpdateCheck uses to size the fill,
        // so 100% fills it exactly.
        var track = new Border { Width = 140, Height = 6, CornerRadius = new CornerRadius(3), Background = Ui.InputBg, Visibility = Visibility.Collapsed, HorizontalAlignment = HorizontalAlignment.Left };
        _updateBarFill = new Border { Height = 6, CornerRadius = new CornerRadius(3), Background = Ui.Accent, Width = 0, HorizontalAlignment = HorizontalAlignment.Left };
        track.Child = _updateBarFill;
        _updateBar = track;
        bar.Children.Add(track);
        var note = new StackPanel { Margin = new Thickness(12, 0, 0, 0), VerticalAlignment = VerticalAlignment.Center };
        note.Children.Add(_updateNote);
        row.Children.Add(bar);
        row.Children.Add(note);
        return row;
    }

    /// <summary>
    /// Runs check → version compare → download with progress → user confirmation → apply and exit.
    /// Every early return and every exception passes through the finally block, which clears
    /// _updating and re-enables the button.
    /// </summary>
    private async Task RunUpdateCheck()
    {
        // Second entry while a run is active does nothing.
        if (_updating) return;
        _updating = true;
        if (_updateBtn != null) _updateBtn.IsEnabled = false;
        var note = _updateNote;
        var bar = _updateBar;
        note.Text = "检查中…";
        try
        {
            // A null result means the update server could not be reached; the flow stops with a
            // message.
            var info = await UpdateService.CheckAsync();
            if (info is null) { note.Text = "暂时无法连接更新服务器"; return; }
            // When the fetched version is not newer, the current version is reported and nothing
            // is downloaded.
            if (!UpdateService.IsNewer(info)) { note.Text = $"已是最新版本（{info.Version}）"; return; }

            // Installer builds and single-file builds are labelled differently in both status
            // messages.
            var channel = info.Installer ? "安装版" : "单文件版";
            // Size is in bytes and divided by 1024·1024. Example: 52428800 bytes shows "50MB",
            // 1572864 bytes shows "1.5MB".
            note.Text = $"发现新版本 {info.Version}（{channel}，{info.Size / 1048576.0:0.#}MB），正在下载…";
            bar.Visibility = Visibility.Visible;
            // The progress callback is posted through Dispatcher.BeginInvoke so the fill and text
            // are changed only on the UI thread, whichever thread reports. With p = 0.37 the fill
            // becomes 51.8 px and the text "下载中 37%".
            var (ok, path, detail) = await UpdateService.PrepareAsync(info,
                (p, _) => Dispatcher.BeginInvoke(() =>
                {
                    if (_updateBarFill != null) _updateBarFill.Width = 140 * MathCompat.Clamp(p, 0, 1);
                    note.Text = $"下载中 {p * 100:0}%";
                }));
            // The track is hidden as soon as the download ends, whether or not it succeeded.
            bar.Visibility = Visibility.Collapsed;
            // detail carries the service's failure text and is shown after the prefix.
            if (!ok) { note.Text = "更新失败: " + detail; return; }

            note.Text = "下载完成";
            // Only an explicit OK proceeds; Cancel or closing the box leaves the downloaded file
            // unused and the launcher running.
            if (NovaMessageBox.Show($"已下载新版 {info.Version}（{channel}，{info.Size / 1048576.0:0.#}MB）。\n现在安装并重启启动器吗？",
                "更新", MessageBoxButton.OKCancel, MessageBoxImage.Question) != MessageBoxResult.OK)
            { note.Text = "已取消更新"; return; }

            // When ApplyUpdate reports success, the app shuts down and Environment.Exit(0) ends
            // the process; on false the launcher keeps running and points the user to a manual
            // download.
            if (UpdateService.ApplyUpdate(info, path))
            {
                note.Text = "正在重启…";
                new System.Threading.Thread(() => System.Threading.Thread.Sleep(300)) { IsBackground = true }.Start();
                System.Windows.Application.Current.Shutdown();
                System.Environment.Exit(0);
            }
            else note.Text = "更新启动失败，请手动到官网下载安装包";
        }
        catch (Exception ex) { bar.Visibility = Visibility.Collapsed; note.Text = "更新失败: " + ex.Message; }
        finally { _updating = false; if (_updateBtn != null) _updateBtn.IsEnabled = true; }
    }

    // ───────────────────────── 组件 ─────────────────────────

    private static FrameworkElement Gap() => new Border { Height = 16 };

    /// <summary>
    /// Puts a 6-px spacer after every item, including the last, so card contents keep even vertical
    /// rhythm.
    /// </summary>
    private FrameworkElement ColumnGroup(params FrameworkElement[] items)
    {
        var col = new StackPanel { Margin = new Thickness(0) };
        foreach (var it in items)
        {
            col.Children.Add(it);
            col.Children.Add(new Border { Height = 6 });
        }
        return col;
    }

    // ── 滑块（全局统一样式 NovaSlider）
    private FrameworkElement SliderRow(string label, double min, double max, Func<double> get, Action<double> set)
    {
        // Three columns: a fixed 110-px label, the slider filling the rest, and a 52-px value
        // readout.
        var row = new Grid { Margin = new Thickness(0, 4, 0, 0) };
        row.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(110) });
        row.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1, GridUnitType.Star) });
        row.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(52) });

        var lab = new TextBlock { Text = label, Foreground = Ui.Text, FontSize = 12.5, VerticalAlignment = VerticalAlignment.Center };
        var s = new Slider
        {
            Minimum = min, Maximum = max, Value = get(),
            Style = (Style)System.Windows.Application.Current.Resources["NovaSlider"],
            VerticalAlignment = VerticalAlignment.Center,
            IsSnapToTickEnabled = false,
        };
        var valueText = new TextBlock { Foreground = Ui.TextSub, FontSize = 11, VerticalAlignment = VerticalAlignment.Center, HorizontalAlignment = HorizontalAlignment.Right, Margin = new Thickness(10, 0, 0, 0), Text = FormatSliderValue(s.Value, max) };
        // 节流落盘：拖动时 ValueChanged 频繁触发，停止 300ms 后才写入 settings.json
        var saveTimer = new System.Windows.Threading.DispatcherTimer { Interval = TimeSpan.FromMilliseconds(300) };
        saveTimer.Tick += (_, _) => { saveTimer.Stop(); Core.SaveAll(); };
        // The value is written to settings and the window opacity refreshed on every change, so
        // the effect is live even though saving waits for the timer.
        s.ValueChanged += (_, _) =>
        {
            set(s.Value);
            MainWindow.Instance?.OpacityChanged();
            saveTimer.Stop(); saveTimer.Start();
        };
        // Drag end, mouse release and key release also restart the timer, so a final nudge is
        // saved 300 ms after the user lets go.
        s.AddHandler(System.Windows.Controls.Primitives.Thumb.DragCompletedEvent,
            new System.Windows.Controls.Primitives.DragCompletedEventHandler((_, __) => { saveTimer.Stop(); saveTimer.Start(); }));
        s.PreviewMouseLeftButtonUp += (_, __) => { saveTimer.Stop(); saveTimer.Start(); };
        s.KeyUp += (_, __) => { saveTimer.Stop(); saveTimer.Start(); };
        // If the slider is unloaded while a save is still pending, the save runs at once, so
        // leaving the page within 300 ms of a change does not lose it.
        s.Unloaded += (_, __) => { if (saveTimer.IsEnabled) { saveTimer.Stop(); Core.SaveAll(); } };
        // A separate handler refreshes the readout with the same formatting rule as its initial
        // text.
        s.ValueChanged += (_, _) => valueText.Text = FormatSliderValue(s.Value, max);

        row.Children.Add(lab);
        Grid.SetColumn(s, 1);
        row.Children.Add(s);
        Grid.SetColumn(valueText, 2);
        row.Children.Add(valueText);
        return row;
    }

    // 透明度 / 模糊等滑块的数值格式化（<=1 显示百分比，>1 显示数值）
    private static string FormatSliderValue(double v, double max) => max <= 1 ? $"{Math.Round(v * 100)}%" : $"{Math.Round(v)}";

    /// <summary>
    /// The counter lives on the page, so seven clicks toggle the flag, save, log the new state and
    /// reapply the window. Clicks one to six only count.
    /// </summary>
    private FrameworkElement VersionClickable()
    {
        var t = Ui.Body("Nova Launcher " + AppInfo.Version, 12.5, false);
        t.Cursor = System.Windows.Input.Cursors.Hand;
        t.MouseLeftButtonUp += (_, __) =>
        {
            _versionClicks++;
            // Clicks one through six return here; the seventh falls through.
            if (_versionClicks < 7) return;
            _versionClicks = 0;
            Core.Settings.EasterEggs = !Core.Settings.EasterEggs;
            Core.SaveAll();
            LogBus.Push(Core.Settings.EasterEggs ? "彩蛋模式已开启" : "彩蛋模式已关闭");
            MainWindow.Instance?.ApplyAll();
        };
        return t;
    }

    // ── 主题：浅色 / 深色 / 跟随系统（选中 = 强调色浅底 + 强调色字）
    private FrameworkElement ThemeRow()
    {
        // Render rebuilds every chip from the current ThemeMode and is called again after a click,
        // so the highlight always follows the stored value.
        var chips = new StackPanel { Orientation = Orientation.Horizontal };

        void Render()
        {
            chips.Children.Clear();
            // Stored values are "light", "dark" and "auto"; the first item of each pair is only
            // the label.
            var modes = new[] { ("浅色", "light"), ("深色", "dark"), ("跟随系统", "auto") };
            foreach (var (label, mode) in modes)
            {
                // Exactly one chip is highlighted when ThemeMode holds one of the three values,
                // none otherwise.
                var sel = Core.Settings.ThemeMode == mode;
                var b = Ui.Seg(label, (_, __) =>
                {
                    Core.Settings.ThemeMode = mode;
                    Core.SaveAll();
                    MainWindow.Instance?.ApplyAll();
                    Render();
                }, sel);
                if (sel)
                {
                    // 按 Tag 标记选中态
                    b.Tag = "0";
                    b.Background = Ui.AccentSoft;
                    b.Foreground = Ui.Accent;
                    b.FontWeight = FontWeights.SemiBold;
                }
                chips.Children.Add(b);
            }
        }
        Render();
        return Ui.SettingRow("主题模式", "更改后立即生效，跟随系统会按 Windows 深浅色自动切换", chips);
    }

    /// <summary>
    /// Lists ThemeService presets plus a trailing "custom" entry, each as a chip beside a colour
    /// bar. Choosing one writes both ThemeStyle and AccentColor.
    /// </summary>
    private FrameworkElement ThemeStyleRow()
    {
        var wrap = new WrapPanel();

        void Render()
        {
            wrap.Children.Clear();
            var presets = new List<(string key, string name, string hex)>();
            foreach (var (key, name, hex) in ThemeService.Presets)
                presets.Add((key, name, hex));
            // The custom entry's colour is read from AccentColor at render time, so choosing
            // "custom" keeps the colour last applied from the hex box.
            presets.Add(("custom", "自定义", Core.Settings.AccentColor));

            foreach (var (key, name, hex) in presets)
            {
                var sel = Core.Settings.ThemeStyle == key;
                var b = Ui.Seg(name, (_, __) =>
                {
                    // Clicking the already selected style does nothing, so reselecting a preset
                    // does not overwrite a hand-tuned AccentColor.
                    if (Core.Settings.ThemeStyle == key) return;
                    Core.Settings.ThemeStyle = key;
                    // A preset replaces AccentColor with its own hex, discarding any custom
                    // colour.
                    Core.Settings.AccentColor = hex;
                    Core.SaveAll();
                    MainWindow.Instance?.ApplyAll();
                    // 同步自定义输入框显示
                    if (_accentCustomBox != null) _accentCustomBox.Text = hex;
                    // Rebuilding moves the highlight to the chosen chip and refreshes the custom
                    // swatch colour.
                    Render();
                }, sel);
                if (sel)
                {
                    b.Background = Ui.AccentSoft;
                    b.Foreground = Ui.Accent;
                    b.FontWeight = FontWeights.SemiBold;
                }

                var k = new StackPanel { Orientation = Orientation.Horizontal, Margin = new Thickness(0, 0, 8, 6) };
                // An 8×20 bar previews the entry's colour, parsed from its hex string, beside the
                // chip.
                k.Children.Add(new Border
                {
                    Width = 8, Height = 20,
                    CornerRadius = new CornerRadius(4),
                    Background = new SolidColorBrush((Color)ColorConverter.ConvertFromString(hex)),
                    VerticalAlignment = VerticalAlignment.Center,
                    Opacity = 0.9, Margin = new Thickness(0),
                });
                k.Children.Add(b);
                wrap.Children.Add(k);
            }
        }
        Render();
        return Ui.SettingBlock("主题风格", "预设色板，可再微调色相 / 饱和度 / 亮度", wrap);
    }

    // ── 色相 / 饱和度 / 亮度
    // 拖动时实时写入设置，停止 260ms 后落盘并应用
    private FrameworkElement StyleSlider(string label, double min, double max, Func<double> get, Action<double> set, int decimals)
    {
        // Same three-column layout as SliderRow, except the value column is auto-sized.
        var row = new Grid { Margin = new Thickness(0, 4, 0, 0) };
        row.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(110) });
        row.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1, GridUnitType.Star) });
        row.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });

        row.Children.Add(new TextBlock { Text = label, Foreground = Ui.Text, FontSize = 12.5, VerticalAlignment = VerticalAlignment.Center });
        var s = new Slider
        {
            Minimum = min, Maximum = max, Value = get(),
            Style = (Style)System.Windows.Application.Current.Resources["NovaSlider"],
            VerticalAlignment = VerticalAlignment.Center,
            IsSnapToTickEnabled = false,
        };
        s.SetValue(Grid.ColumnProperty, 1);
        var value = new TextBlock { Foreground = Ui.TextSub, FontSize = 11, VerticalAlignment = VerticalAlignment.Center, Margin = new Thickness(10, 0, 0, 0) };
        value.SetValue(Grid.ColumnProperty, 2);
        // Rounds to the requested decimals; only the label "饱和度" gets a percent sign, so the
        // suffix depends on that exact label text. Example: 123.6 with 0 decimals shows "124%".
        void Refresh() => value.Text = Math.Round(s.Value, decimals) + (label == "饱和度" ? "%" : "");
        Refresh();

        // 260-ms debounce whose Tick both saves and reapplies the whole window theme, so the heavy
        // ApplyAll runs once after dragging stops rather than on each step.
        var saveTimer = new System.Windows.Threading.DispatcherTimer { Interval = TimeSpan.FromMilliseconds(260) };
        saveTimer.Tick += (_, __) => { saveTimer.Stop(); Core.SaveAll(); MainWindow.Instance?.ApplyAll(); };
        // The readout and the setting update on every change; only saving and applying wait for
        // the timer.
        s.ValueChanged += (_, __) =>
        {
            Refresh();
            set(s.Value);
            saveTimer.Stop(); saveTimer.Start();
        };

        row.Children.Add(s);
        row.Children.Add(value);
        return row;
    }

    /// <summary>
    /// Hue shift spans 0–360 and shows whole numbers.
    /// </summary>
    private FrameworkElement HueRow() => StyleSlider("色相偏移", 0, 360, () => Core.Settings.HueShift, v => Core.Settings.HueShift = v, 0);
    /// <summary>
    /// Saturation spans 40–160 and is the one row shown with a percent sign.
    /// </summary>
    private FrameworkElement SatRow() => StyleSlider("饱和度", 40, 160, () => Core.Settings.SatLevel, v => Core.Settings.SatLevel = v, 0);
    /// <summary>
    /// Lightness spans −30 to 30, so the centre of the slider is 0.
    /// </summary>
    private FrameworkElement LightRow() => StyleSlider("亮度", -30, 30, () => Core.Settings.LightLevel, v => Core.Settings.LightLevel = v, 0);

    // ── 背景 ───────────────────────────────────────────
    private FrameworkElement BackgroundPathRow()
    {
        // Three buttons on one line with a read-only path display beneath; each button saves at
        // once and updates the display.
        var wrap = new StackPanel();
        // 只读路径显示框
        var pathBox = new TextBox { Text = Core.Settings.BackgroundPath, FontSize = 11.5, Height = 36, IsReadOnly = true, Margin = new Thickness(0, 8, 0, 0), Style = (Style)System.Windows.Application.Current.Resources["NovaInputStyle"], VerticalContentAlignment = VerticalAlignment.Center, Padding = new Thickness(8, 0, 0, 0), ToolTip = "文件夹模式：每次启动随机使用其中一张图片" };
        var row = new StackPanel { Orientation = Orientation.Horizontal };
        // A folder choice triggers RepickBackground, while a single image or clearing triggers
        // ApplyBackground.
        var folderBtn = Ui.Soft("选择文件夹", (_, __) =>
        {
            var dlg = new OpenFolderDialog
            {
                Title = "选择背景图片文件夹（每次启动随机使用其中一张）",
                Multiselect = false,
            };
            // Cancelling the dialog leaves the setting and the displayed path unchanged.
            if (dlg.ShowDialog() != true) return;
            Core.Settings.BackgroundPath = dlg.FolderName;
            Core.SaveAll();
            MainWindow.Instance?.RepickBackground();
            pathBox.Text = dlg.FolderName;
        }, size: 12.5);
        var fileBtn = Ui.Soft("单张图片", (_, __) =>
        {
            var dlg = new OpenFileDialog
            {
                Title = "选择背景图片",
                Filter = "图片|*.png;*.jpg;*.jpeg;*.bmp",
            };
            if (dlg.ShowDialog() != true) return;
            Core.Settings.BackgroundPath = dlg.FileName;
            Core.SaveAll();
            MainWindow.Instance?.ApplyBackground();
            pathBox.Text = dlg.FileName;
        }, size: 12.5);
        fileBtn.Margin = new Thickness(8, 0, 0, 0);
        // Clearing stores an empty path, saves and reapplies the background.
        var clearBtn = Ui.Ghost("清除", (_, __) =>
        {
            Core.Settings.BackgroundPath = "";
            Core.SaveAll();
            MainWindow.Instance?.ApplyBackground();
            pathBox.Text = "";
        }, size: 12.5);
        clearBtn.Margin = new Thickness(8, 0, 0, 0);
        row.Children.Add(folderBtn);
        row.Children.Add(fileBtn);
        row.Children.Add(clearBtn);
        wrap.Children.Add(row);
        wrap.Children.Add(pathBox);
        return Ui.SettingBlock("背景图片", "壁纸文件夹（每天随机）或单张图片；设置后自动转为半透明", wrap);
    }

    /// <summary>
    /// Opacity range 0.05–1 has max ≤ 1, so it is shown as a percentage, e.g. 0.4 → "40%"; the blur
    /// row's max of 40 shows plain numbers, e.g. "12".
    /// </summary>
    private FrameworkElement BackgroundOpacityRow() => SliderRow("背景不透明度", 0.05, 1.0, () => Core.Settings.BackgroundOpacity, v => { Core.Settings.BackgroundOpacity = v; MainWindow.Instance?.ApplyBackground(); });
    /// <summary>
    /// The setter reapplies the background on each change, so the blur preview is live while
    /// dragging.
    /// </summary>
    private FrameworkElement BackgroundBlurRow() => SliderRow("背景模糊", 0, 40, () => Core.Settings.BackgroundBlur, v => { Core.Settings.BackgroundBlur = v; MainWindow.Instance?.ApplyBackground(); });
    /// <summary>
    /// The filter toggle saves through ToggleRow after reapplying the background.
    /// </summary>
    private FrameworkElement BackgroundColorfulRow() => ToggleRow("炫彩滤镜", "在壁纸上叠加一层主题色渐变，让画面更协调", () => Core.Settings.BackgroundColorful, v => { Core.Settings.BackgroundColorful = v; MainWindow.Instance?.ApplyBackground(); });

    // ── 自定义强调色（HEX）
    private FrameworkElement AccentRow()
    {
        // Hex input plus apply button; the box is kept in the _accentCustomBox field so
        // ThemeStyleRow can write a chosen preset's hex into it.
        var wrap = new StackPanel();
        var row = new StackPanel { Orientation = Orientation.Horizontal };
        // The box starts with the current AccentColor. ThemeStyleRow is built earlier but only
        // reads this field inside click handlers, which run after it is set.
        _accentCustomBox = new TextBox { Text = Core.Settings.AccentColor, Width = 110, Height = 36, FontSize = 12, Style = (Style)System.Windows.Application.Current.Resources["NovaInputStyle"], VerticalContentAlignment = VerticalAlignment.Center, Padding = new Thickness(8, 0, 0, 0) };
        var apply = Ui.Soft("应用", (_, __) =>
        {
            var hex = _accentCustomBox.Text?.Trim() ?? "";
            // A missing "#" is added first, so "3a7bd5" is accepted as "#3a7bd5". Input that still
            // fails to parse, or a failure to apply it, is reported to the user.
            if (!hex.StartsWith("#")) hex = "#" + hex;
            try
            {
                // The parse only validates and its result is discarded; Apply stores the text with
                // its "#" added, so "3a7bd5" is saved as "#3a7bd5".
                _ = (Color)ColorConverter.ConvertFromString(hex);
                Apply(hex);
            }
            catch (Exception ex) { NovaMessageBox.Show("无法应用该颜色：" + ex.Message, "自定义强调色", icon: MessageBoxImage.Warning); }
        }, size: 12.5);
        apply.Margin = new Thickness(8, 0, 0, 0);
        row.Children.Add(_accentCustomBox);
        row.Children.Add(apply);
        row.Children.Add(new TextBlock { Text = "会覆盖上方预设的色相 / 饱和度 / 亮度微调", Foreground = Ui.TextSub, FontSize = 11, VerticalAlignment = VerticalAlignment.Center, Margin = new Thickness(10, 0, 0, 0) });
        wrap.Children.Add(row);
        return Ui.SettingBlock("自定义强调色", "在预设之外直接指定品牌色（HEX）", wrap);

        // Stores the colour, switches ThemeStyle to "custom" so no preset stays selected, then
        // saves and reapplies the window.
        void Apply(string hex)
        {
            Core.Settings.AccentColor = hex;
            Core.Settings.ThemeStyle = "custom";
            Core.SaveAll();
            MainWindow.Instance?.ApplyAll();
            _accentCustomBox.Text = hex; // 应用后保持输入框同步
        }
    }

    // ── 启动器名称
    private FrameworkElement NameRow()
    {
        // Name box starts with the stored name; nothing is saved until the button is pressed.
        var box = new TextBox
        {
            Text = Core.Settings.LauncherName, Width = 180, Height = 36, FontSize = 12.5,
            Style = (Style)System.Windows.Application.Current.Resources["NovaInputStyle"],
            VerticalContentAlignment = VerticalAlignment.Center,
            Padding = new Thickness(8, 0, 0, 0),
        };
        var row = new StackPanel { Orientation = Orientation.Horizontal };
        row.Children.Add(box);
        var save = Ui.Primary("保存", (_, __) =>
        {
            var n = box.Text?.Trim() ?? "";
            // Empty or whitespace-only input falls back to "Nova Launcher" instead of storing a
            // blank name.
            Core.Settings.LauncherName = string.IsNullOrEmpty(n) ? "Nova Launcher" : n;
            Core.SaveAll();
            MainWindow.Instance?.ApplyAll();
        });
        save.Margin = new Thickness(8, 0, 0, 0);
        row.Children.Add(save);
        return Ui.SettingRow("启动器名称", "显示在标题栏与关于页", row);
    }

    // ── 深夜提醒
    private FrameworkElement LateNightRow()
    {
        // Three columns: text on the left, the switch, then the preview button.
        var grid = new Grid { Margin = new Thickness(0, 8, 0, 0) };
        grid.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1, GridUnitType.Star) });
        grid.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });
        grid.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });
        grid.Children.Add(Ui.Column(
            new TextBlock { Text = "深夜提醒", Foreground = Ui.Text, FontSize = 13 },
            new TextBlock { Text = "23:00–05:00 启动或回来时提醒早点休息；游戏运行中不会打断", Foreground = Ui.TextSub, FontSize = 11.5, TextWrapping = TextWrapping.Wrap }
        ));
        // Uses the same switch style as ToggleRow but wires its own Click handler.
        var toggle = new CheckBox { IsChecked = Core.Settings.LateNightReminder, Style = (Style)System.Windows.Application.Current.Resources["NovaSwitch"], HorizontalAlignment = HorizontalAlignment.Right, VerticalAlignment = VerticalAlignment.Center };
        toggle.Click += (_, __) =>
        {
            Core.Settings.LateNightReminder = toggle.IsChecked == true;
            // Turning the reminder on calls ResetTonight before saving; turning it off skips that
            // call.
            if (Core.Settings.LateNightReminder) LateNightReminder.ResetTonight();
            Core.SaveAll();
        };
        Grid.SetColumn(toggle, 1);
        grid.Children.Add(toggle);

        // 预览按钮
        var preview = Ui.Ghost("预览", (_, __) => MainWindow.Instance?.ShowLateNightOverlay(true), 12.5);
        // Preview calls ShowLateNightOverlay(true) directly, whatever the switch state or time.
        preview.Height = 28;
        preview.Padding = new Thickness(10, 0, 10, 0);
        preview.Margin = new Thickness(8, 0, 0, 0);
        preview.VerticalAlignment = VerticalAlignment.Center;
        Grid.SetColumn(preview, 2);
        grid.Children.Add(preview);

        return grid;
    }

    // ── 自定义开关行（带文字说明）
    private FrameworkElement ToggleRow(string label, string subText, Func<bool> get, Action<bool> set)
    {
        // Generic label-plus-switch row; the caller's setter runs first and SaveAll follows.
        var grid = new Grid { Margin = new Thickness(0, 4, 0, 0) };
        grid.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1, GridUnitType.Star) });
        grid.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });
        grid.Children.Add(Ui.Column(new TextBlock { Text = label, Foreground = Ui.Text, FontSize = 13 }, new TextBlock { Text = subText, Foreground = Ui.TextSub, FontSize = 11.5 }));

        // The switch is bound to Click rather than Checked, so only user toggling writes back;
        // setting IsChecked from code raises no Click.
        var toggle = new CheckBox { IsChecked = get(), Style = (Style)System.Windows.Application.Current.Resources["NovaSwitch"], HorizontalAlignment = HorizontalAlignment.Right, VerticalAlignment = VerticalAlignment.Center };
        toggle.Click += (_, __) =>
        {
            set(toggle.IsChecked == true);
            Core.SaveAll();
        };
        toggle.SetValue(Grid.ColumnProperty, 1);
        grid.Children.Add(toggle);
        return grid;
    }

    // ── 带标签的数字输入
    private FrameworkElement NumRow(string label, Func<int> get, Action<int> set)
    {
        // Right-aligned 110-px numeric box; range checks live in the caller's setter.
        var box = new TextBox
        {
            Text = get().ToString(), Width = 110, Height = 36, FontSize = 12.5,
            Style = (Style)System.Windows.Application.Current.Resources["NovaInputStyle"],
            VerticalContentAlignment = VerticalAlignment.Center,
            Padding = new Thickness(8, 0, 0, 0),
            HorizontalAlignment = HorizontalAlignment.Right,
        };
        // Input that fails to parse skips the setter but still saves and rewrites the box from the
        // getter. Typing "abc" therefore restores the stored number, and so does a value the
        // setter rejects.
        void Commit()
        {
            if (int.TryParse((box.Text ?? "").Trim(), out var v)) set(v);   // 取值范围由 setter 闭包自行校验
            Core.SaveAll();
            box.Text = get().ToString();
        }
        // Both leaving the box and Enter commit; Enter is marked handled so it triggers nothing
        // else.
        box.LostFocus += (_, __) => Commit();
        box.KeyDown += (_, e) => { if (e.Key == System.Windows.Input.Key.Enter) { Commit(); e.Handled = true; } };
        return RowLabel(label, box);
    }

    /// <summary>
    /// Label in a 1.6-star column with the control in an auto column on the right.
    /// </summary>
    private FrameworkElement RowLabel(string label, FrameworkElement right)
    {
        var row = new Grid { Margin = new Thickness(0, 4, 0, 0) };
        row.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1.6, GridUnitType.Star) });
        row.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });
        row.Children.Add(new TextBlock { Text = label, Foreground = Ui.Text, FontSize = 12.5, VerticalAlignment = VerticalAlignment.Center });
        right.SetValue(Grid.ColumnProperty, 1);
        row.Children.Add(right);
        return row;
    }

    /// <summary>
    /// The box shows the game path captured when the page was built and cannot be edited; changing
    /// folders goes through GameFolderWindow.
    /// </summary>
    private FrameworkElement PathRow()
    {
        var col = new StackPanel { Children = { new TextBlock { Text = Loc.T("实例文件夹"), Foreground = Ui.Text, FontSize = 12.5, Margin = new Thickness(0, 0, 0, 4) } } };
        var box = new TextBox
        {
            Text = Core.Settings.GamePath, FontSize = 12, Height = 36, MinWidth = 220,
            Style = (Style)System.Windows.Application.Current.Resources["NovaInputStyle"],
            VerticalContentAlignment = VerticalAlignment.Center,
            Padding = new Thickness(8, 0, 0, 0), IsReadOnly = true,
            ToolTip = Core.Settings.GamePath,
            HorizontalAlignment = HorizontalAlignment.Stretch,
        };
        var btn = Ui.Soft(Loc.T("切换文件夹…"), (_, __) =>
        {
            GameFolderWindow.ShowSwitcher(MainWindow.Instance);
        }, size: 12.5);
        btn.Margin = new Thickness(8, 0, 0, 0);
        btn.VerticalAlignment = VerticalAlignment.Center;
        // Opens Core.GamePath in the shell.
        var open = Ui.Soft("打开目录", (_, __) => ShellHelper.OpenFolder(Core.GamePath), size: 12.5);
        open.Margin = new Thickness(8, 0, 0, 0);
        open.VerticalAlignment = VerticalAlignment.Center;
        var inner = new Grid { Margin = new Thickness(0) };
        inner.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1, GridUnitType.Star) });
        inner.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });
        inner.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });
        inner.Children.Add(box);
        Grid.SetColumn(btn, 1); inner.Children.Add(btn);
        Grid.SetColumn(open, 2); inner.Children.Add(open);
        col.Children.Add(inner);
        col.Children.Add(new TextBlock
        {
            Text = Loc.T("每个文件夹都是一整套独立的版本、模组与存档；切换后实例页、主页会立即刷新。"),
            Foreground = Ui.TextSub, FontSize = 11.5, TextWrapping = TextWrapping.Wrap, Margin = new Thickness(0, 6, 0, 0)
        });
        return col;
    }

    // ── 语言
    private FrameworkElement LanguageRow()
    {
        // Builds a combo of every language Loc reports, labelled with native names where known.
        var row = new Grid();
        row.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });
        row.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1, GridUnitType.Star) });
        var lab = new TextBlock { Text = "语言", Foreground = Ui.Text, FontSize = 12.5, VerticalAlignment = VerticalAlignment.Center };
        row.Children.Add(lab);
        // Languages missing from this table are shown by their code alone.
        var names = new Dictionary<string, string>
        {
            ["zh-CN"] = "简体中文", ["zh-Hant"] = "繁體中文", ["en-US"] = "English", ["ja-JP"] = "日本語",
            ["ko-KR"] = "한국어", ["de-DE"] = "Deutsch", ["es-ES"] = "Español", ["fr-FR"] = "Français", ["ru-RU"] = "Русский",
        };
        var cb = new System.Windows.Controls.ComboBox { FontSize = 12.5, Height = 36, Foreground = Ui.Text, VerticalContentAlignment = VerticalAlignment.Center, Margin = new Thickness(8, 0, 0, 0), Style = (Style)System.Windows.Application.Current.Resources["NovaComboBox"] };
        // zh-CN is always listed first, even if Loc.AllLanguages lacks it. Later entries keep
        // Loc's order, and zh-CN is skipped there so it is not listed twice.
        var orderedLangs = new List<string> { "zh-CN" };
        foreach (var lang in Loc.AllLanguages)
        {
            if (lang != "zh-CN") orderedLangs.Add(lang);
        }
        foreach (var lang in orderedLangs)
        {
            // Example: "ja-JP" shows as "日本語  (ja-JP)", while an unknown code such as "it-IT"
            // shows as "it-IT".
            var display = names.TryGetValue(lang, out var n) ? n + "  (" + lang + ")" : lang;
            cb.Items.Add(new ComboBoxItem { Content = display, Tag = lang });
        }
        // 选中当前语言
        foreach (var item in cb.Items.OfType<ComboBoxItem>())
        {
            // The stored language is selected before SelectionChanged is attached, so this initial
            // selection does not re-apply the language.
            if ((string)item.Tag == Core.Settings.Language) { cb.SelectedItem = item; break; }
        }
        cb.SelectionChanged += (_, __) =>
        {
            if (cb.SelectedItem is not ComboBoxItem item) return;
            var lang = item.Tag as string;
            // A selection equal to the current language, or an item without a string Tag, is
            // ignored.
            if (lang is not null && lang != Core.Settings.Language) ApplyLanguage(lang);
        };
        row.Children.Add(cb);
        Grid.SetColumn(cb, 1);
        return row;

        // Saves first, then Loc.Set switches the language so the status prefix below is already
        // translated before the window reapplies.
        void ApplyLanguage(string lang)
        {
            Core.Settings.Language = lang;
            Core.SaveAll();
            Loc.Set(lang);
            MainWindow.Instance?.SetStatus(Loc.T("语言已切换为 ") + (names.TryGetValue(lang, out var n) ? n : lang), true);
            MainWindow.Instance?.ApplyAll();
        }
    }

    // ── 游戏引擎
    private FrameworkElement EngineRow()
    {
        // Renders two engine chips; Apply stores the choice and Render refreshes both the chips
        // and the status text.
        var chips = new StackPanel { Orientation = Orientation.Horizontal };

        void Apply(string kind)
        {
            // Re-clicking the current engine does nothing.
            if (Core.Settings.GameEngine == kind) return;
            Core.Settings.GameEngine = kind;
            // EngineChosen records that the user picked an engine explicitly.
            Core.Settings.EngineChosen = true;
            Core.SaveAll();
            Render();
            // Picking an engine other than vanilla with nothing installed for it opens the engine
            // manager for that kind.
            if (kind != "vanilla" && RustEngineService.Active(kind) is null)
                RustEngineWindow.Show(MainWindow.Instance, kind);
            // Any kind other than "horizon" gets the vanilla message; with the two chips shown
            // that maps one to one.
            MainWindow.Instance?.SetStatus(kind == "horizon" ? "游戏引擎已切换为 Horizon Rust 版（下次启动生效）" : "游戏引擎已切换为原版 MC（Java）", true);
        }

        void Render()
        {
            chips.Children.Clear();
            var engines = new[] { ("原版 MC", "vanilla"), ("Horizon Rust 版", "horizon") };
            foreach (var (label, kind) in engines)
            {
                var sel = Core.Settings.GameEngine == kind;
                var b = Ui.Seg(label, (_, __) => Apply(kind), sel);
                if (sel)
                {
                    // 按 Tag 标记选中态
                    b.Tag = "0";
                    b.Background = Ui.AccentSoft;
                    b.Foreground = Ui.Accent;
                    b.FontWeight = FontWeights.SemiBold;
                }
                chips.Children.Add(b);
            }
            // Status lines describe the installed horizon build, or how to get one, plus a note
            // that changes take effect on the next launch.
            var installed = RustEngineService.Active("horizon");
            var note = new List<string>
            {
                installed is not null
                    ? $"Horizon Rust 版：已安装 {installed.Version}（{installed.Platform}），支持游戏版本 {(installed.GameVersion.IsNullOrEmpty() ? "未声明" : installed.GameVersion)}。"
                    : "Horizon Rust 版：未安装。点「管理 Rust 引擎」下载，或从本地 zip 导入。",
                "可随时切换，切换后下次启动生效。",
            };
            // Written into the shared field so the text below the chips updates in place.
            _engineStatus.Text = string.Join("\n", note);
        }

        Render();
        // The manager button always opens for "horizon", whatever engine is selected.
        var manage = Ui.Soft("管理 Rust 引擎…", (_, __) => RustEngineWindow.Show(MainWindow.Instance, "horizon"), size: 12.5);
        manage.Margin = new Thickness(0, 2, 0, 0);
        manage.HorizontalAlignment = HorizontalAlignment.Left;
        return new StackPanel { Children =
        {
            Ui.SettingRow("游戏引擎", "原版 MC（Java）跑全部模组与整合包；Horizon Rust 版启动更快、FPS 更高。切换后下次启动生效", chips),
            _engineStatus,
            manage,
            Ui.Sub("也可以直接编辑 %LOCALAPPDATA%\\NovaLauncher\\settings.json 里的 GameEngine（vanilla / horizon）与 RustEngineId。", 12.5),
        } };
    }

    // ── Java 管理（自动扫描安装版 + 便携版；按版本要求自动选用）
    private FrameworkElement BuildJavaSection()
    {
        // Header, note, action buttons and an empty list that RefreshJavaList fills later.
        var card = new StackPanel();
        _javaContainer = card;
        card.Children.Add(Ui.SectionHead("Java 管理", "自动扫描 + 便携版，按版本要求自动选用"));
        card.Children.Add(ResetNote());

        // Install buttons run through Core.SafeFire; rescan and adding a folder call page methods
        // directly.
        var btnRow = Ui.Row(
            Ui.Soft("重新扫描", (_, __) => RefreshJavaList(), size: 12.5),
            Ui.Soft("安装 Java 21", (_, __) => Core.SafeFire(() => InstallJavaAsync(21)), size: 12.5),
            Ui.Soft("安装 Java 17", (_, __) => Core.SafeFire(() => InstallJavaAsync(17)), size: 12.5),
            Ui.Soft("添加便携 Java 目录", (_, __) => AddPortableDir(), size: 12.5)
        );
        btnRow.Margin = new Thickness(0, 6, 0, 0);
        card.Children.Add(btnRow);

        // Filled on Loaded and after install, add or default change.
        _javaList = new StackPanel { Margin = new Thickness(0, 8, 0, 0) };
        card.Children.Add(_javaList);
        return card;
    }

    /// <summary>
    /// Prepares the requested major version with progress reported in the status bar. An empty or
    /// null path counts as failure and ends without rescanning.
    /// </summary>
    private async Task InstallJavaAsync(int major)
    {
        MainWindow.Instance?.SetStatus(string.Format(Loc.T("正在准备 Java {0}…"), major), true);
        var path = await JavaService.EnsureJavaAsync(major, Core.Settings,
            (m, p) => MainWindow.Instance?.SetStatus(m, true));
        if (string.IsNullOrEmpty(path))
        {
            MainWindow.Instance?.SetStatus(string.Format(Loc.T("Java {0} 安装失败，请检查网络或手动添加"), major), false);
            return;
        }
        var s = Core.Settings;
        // After install the list is rescanned and stored before the page list is refreshed.
        s.Javas = await JavaService.ScanJavas(Core.Settings);   // 安装后立刻重扫，刷新偏好与状态
        Core.SaveAll();
        RefreshJavaList();
        MainWindow.Instance?.SetStatus(string.Format(Loc.T("Java {0} 已安装"), major), true);
    }

    private FrameworkElement ResetNote() => new TextBlock
    {
        Text = "自动扫描安装版/便携版。便携版放到启动器旁的 javas\\ 文件夹即可被识别。",
        Foreground = Ui.TextSub, FontSize = 11.5, TextWrapping = TextWrapping.Wrap
    };

    /// <summary>
    /// Puts a placeholder in the list, scans on the thread pool, stores the result in settings and
    /// saves, then rebuilds the rows. A failed scan shows the error and leaves the stored list
    /// untouched.
    /// </summary>
    private async void RefreshJavaList()
    {
        if (_javaList is null) return;
        _javaList.Children.Clear();
        _javaList.Children.Add(new TextBlock { Text = "扫描中…", Foreground = Ui.TextSub, FontSize = 12 });

        // Starts empty so the count check below has a list even when the scan assigns nothing
        // else.
        List<JavaVersionEntry> javas = [];
        try
        {
            // ScanJavas returns a task, which Task.Run unwraps, so the awaited value is the list
            // itself.
            javas = await Task.Run(() => JavaService.ScanJavas(Core.Settings));
        }
        catch (Exception ex)
        {
            // The error replaces the placeholder; the method returns before saving anything.
            Dispatcher.BeginInvoke(() =>
            {
                _javaList.Children.Clear();
                _javaList.Children.Add(new TextBlock { Text = "扫描失败: " + ex.Message, Foreground = Ui.Danger, FontSize = 12 });
            });
            return;
        }

        // Each successful scan overwrites the stored list, including with an empty one.
        Core.Settings.Javas = javas;
        Core.SaveAll();

        Dispatcher.BeginInvoke(() =>
        {
            _javaList.Children.Clear();
            // An empty result shows a hint instead of rows.
            if (javas.Count == 0)
            {
                _javaList.Children.Add(new TextBlock { Text = "未找到 Java —— 请安装 Java 或把便携版目录加进来", Foreground = Ui.Danger, FontSize = 12, TextWrapping = TextWrapping.Wrap });
                return;
            }
            foreach (var j in javas)
            {
                // The default is recognised by exact path equality with JavaPath.
                var isDefault = j.JavaPath == Core.Settings.JavaPath;
                var row = UivRow(j, isDefault);
                _javaList.Children.Add(row);
            }
        });
    }

    /// <summary>
    /// The default row gets a button with an empty handler; other rows get one that stores their
    /// path as JavaPath, saves and rescans.
    /// </summary>
    private FrameworkElement UivRow(JavaVersionEntry j, bool isDefault)
    {
        var grid = new Grid();
        grid.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1, GridUnitType.Star) });
        grid.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });
        var left = Ui.Column(new TextBlock { Text = j.Display, Foreground = Ui.Text, FontSize = 12.5, TextTrimming = TextTrimming.CharacterEllipsis });
        grid.Children.Add(left);
        var btn = isDefault ? Ui.Soft("默认 Java", (_, __) => { }, size: 11) : Ui.Soft("设为默认", (_, __) => { Core.Settings.JavaPath = j.JavaPath; Core.SaveAll(); RefreshJavaList(); }, size: 11);
        btn.SetValue(Grid.ColumnProperty, 1);
        grid.Children.Add(btn);
        var card = (FrameworkElement)Ui.Card_(grid, new Thickness(12, 8, 12, 8), true);
        card.Margin = new Thickness(0, 3, 0, 3);
        return card;
    }

    /// <summary>
    /// Adds the chosen folder to PortableJavaDirs, saves, and starts the rescan without awaiting
    /// it.
    /// </summary>
    private void AddPortableDir()
    {
        var dlg = new OpenFolderDialog();
        if (dlg.ShowDialog() == true)
        {
            // A folder already in PortableJavaDirs is not stored a second time.
            if (!Core.Settings.PortableJavaDirs.Contains(dlg.FolderName, StringComparer.OrdinalIgnoreCase))
                Core.Settings.PortableJavaDirs.Add(dlg.FolderName);
            Core.SaveAll();
            // The task is discarded; ReScanPortable handles its own scan errors.
            _ = ReScanPortable(dlg.FolderName);
        }
    }

    /// <summary>
    /// Shows the added folder in the status bar, runs a scan with any exception ignored, then
    /// RefreshJavaList scans again and rebuilds the rows.
    /// </summary>
    private async Task ReScanPortable(string AddedDir)
    {
        MainWindow.Instance?.SetStatus(Loc.T("已加入 Java 目录: ") + AddedDir, true);
        try { await JavaService.ScanJavas(Core.Settings); } catch { }
        RefreshJavaList();
    }

    // ── 镜像源开关 ─────────────────────────────────────
    private FrameworkElement NetRow()
    {
        // Mirror toggle built by hand in the same layout as ToggleRow.
        var grid = new Grid { Margin = new Thickness(0, 4, 0, 0) };
        grid.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1, GridUnitType.Star) });
        grid.Children.Add(Ui.Column(new TextBlock { Text = "镜像优先 (BMCLAPI)", Foreground = Ui.Text, FontSize = 13 }, new TextBlock { Text = "国内下载速度更快；断线时自动回退官方源", Foreground = Ui.TextSub, FontSize = 11.5 }));
        var toggle = new CheckBox { IsChecked = Core.Settings.UseMirror, Style = (Style)System.Windows.Application.Current.Resources["NovaSwitch"], HorizontalAlignment = HorizontalAlignment.Right, VerticalAlignment = VerticalAlignment.Center };
        toggle.Click += (_, __) =>
        {
            Core.Settings.UseMirror = toggle.IsChecked == true;
            Core.SaveAll();
        };
        // The auto column is added after the text block; Grid resolves columns at layout time, so
        // the order of these calls does not matter.
        grid.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });
        toggle.SetValue(Grid.ColumnProperty, 1);
        grid.Children.Add(toggle);
        return grid;
    }

    // ── 账号区纯按钮（Row 布局是 label-right-aligned 两列 Grid）
    private FrameworkElement OAuthRow()
    {
        // Only navigates to the accounts page, where the sign-in flow lives.
        var btn = Ui.Soft("Microsoft OAuth 登录", (_, __) =>
        {
            MainWindow.Instance?.Navigate("accounts");
        }, size: 12.5);
        btn.Height = 30;
        btn.Padding = new Thickness(12, 0, 12, 0);
        return RowLabel("OAuth 登录", btn);
    }

    private FrameworkElement PasskeyRow()
    {
        // Without a Nova token the user is told to sign in and sent to the accounts page before
        // any Windows Hello prompt.
        var btn = Ui.Soft("使用 Passkey", async (_, __) =>
        {
            if (!PlatformService.HasToken)
            {
                NovaMessageBox.Show("请先登录 Nova 账号，再使用 Passkey 快速解锁。", "Passkey", icon: MessageBoxImage.Information);
                MainWindow.Instance?.Navigate("accounts");
                return;
            }
            (var ok, var msg) = await PasskeyService.VerifyAsync("使用 Windows Hello 验证 Passkey");
            if (ok)
            {
                // A successful check clears the platform's Offline flag, then confirms in both the
                // status bar and a message box; a failure shows the service's message.
                PlatformService.Offline = false;
                MainWindow.Instance?.SetStatus(Loc.T("Passkey 验证成功，已解锁当前账号"), true);
                NovaMessageBox.Show("验证成功，当前 Nova 账号已解锁。", "Passkey", icon: MessageBoxImage.Information);
            }
            else
            {
                NovaMessageBox.Show(msg, "Passkey", icon: MessageBoxImage.Warning);
            }
        }, size: 12.5);
        btn.Height = 30;
        btn.Padding = new Thickness(12, 0, 12, 0);
        return RowLabel("Passkey 登录", btn);
    }

    // ── 快捷键
    private FrameworkElement ShortcutRow()
    {
        var col = new StackPanel();
        col.Children.Add(new TextBlock { Text = "快捷键设置（重启后生效）", Foreground = Ui.TextSub, FontSize = 11.5, Margin = new Thickness(0, 0, 0, 8) });
        // Static reference list; nothing here reads or changes key bindings.
        var shortcuts = new List<(string key, string desc)>
        {
            ("Ctrl+1~9", "切换对应页面（主页/实例/下载/模组/联机/AI/账号/控制台/百宝箱/设置）"),
            ("Ctrl+0", "切换第 10 个页面"),
            ("Ctrl+Tab", "下一个页面"),
            ("Ctrl+Shift+Tab", "上一个页面"),
            ("Ctrl+E", "打开/关闭控制台"),
            ("Ctrl+L", "聚焦搜索框"),
            ("F11", "全屏切换"),
            ("Esc", "关闭弹窗 / 取消操作"),
            ("Ctrl+Shift+R", "重载当前页面"),
            ("Ctrl+Shift+I", "切换开发者工具（调试用）"),
        };
        foreach (var (key, desc) in shortcuts)
        {
            var row = new StackPanel { Orientation = Orientation.Horizontal, Margin = new Thickness(0, 2, 0, 2) };
            // Consolas with a fixed 140-px width keeps the descriptions aligned in one column.
            row.Children.Add(new TextBlock { Text = key + "  ", Foreground = Ui.TextSub, FontSize = 11.5, FontFamily = new FontFamily("Consolas"), Width = 140 });
            row.Children.Add(new TextBlock { Text = desc, Foreground = Ui.TextSub, FontSize = 11.5, TextWrapping = TextWrapping.Wrap });
            col.Children.Add(row);
        }
        return Ui.SettingBlock("快捷键", "重启后生效；暂不支持自定义，后续版本支持自定义", col);
    }

    /// <summary>
    /// Writes settings, accounts and servers to a user-chosen file as indented JSON. The default
    /// file name embeds a yyyyMMdd_HHmmss timestamp, and any failure is shown in a message box.
    /// </summary>
    private void ExportSettings()
    {
        try
        {
            var dlg = new SaveFileDialog
            {
                Title = "导出 Nova Launcher 设置",
                Filter = "Nova Settings|*.nls|JSON 文件|*.json",
                FileName = $"NovaLauncher_Settings_{DateTime.Now:yyyyMMdd_HHmmss}.nls",
            };
            if (dlg.ShowDialog() != true) return;
            // Property names are lowercase so ImportData, which uses the same names, can read the
            // file back; servers are written both inside settings and on their own.
            var export = new
            {
                version = 1,
                exportedAt = DateTime.Now.ToString("O"),
                settings = App.Settings,
                accounts = App.Accounts.Accounts,
                servers = App.Settings.Servers,
            };
            // Indented output keeps the exported file readable by hand.
            var json = System.Text.Json.JsonSerializer.Serialize(export, new System.Text.Json.JsonSerializerOptions { WriteIndented = true });
            File.WriteAllText(dlg.FileName, json);
            MainWindow.Instance?.SetStatus("设置已导出到 " + dlg.FileName, true);
        }
        catch (Exception ex)
        {
            NovaMessageBox.Show("导出失败：" + ex.Message, "导出失败", icon: MessageBoxImage.Error);
        }
    }

    /// <summary>
    /// Each section of the file is optional and applied only when present; any read or parse error
    /// is shown in a message box and nothing further runs.
    /// </summary>
    private void ImportSettings()
    {
        try
        {
            var dlg = new OpenFileDialog
            {
                Title = "导入 Nova Launcher 设置",
                Filter = "Nova Settings|*.nls|JSON 文件|*.json",
                Multiselect = false,
            };
            if (dlg.ShowDialog() != true) return;
            var json = File.ReadAllText(dlg.FileName);
            // System.Text.Json matches property names case-sensitively by default, so the file
            // must use the exact lowercase names written by ExportSettings.
            var data = System.Text.Json.JsonSerializer.Deserialize<ImportData>(json);
            // Imported settings replace the current object as a whole.
            if (data?.settings is not null)
            {
                App.Settings = data.settings;
                Core.SaveAll();
            }
            if (data?.accounts is not null)
            {
                // Only the Accounts list is copied from the imported object, then saved through
                // SettingsService.
                Core.Accounts.Accounts = data.accounts.Accounts;
                SettingsService.SaveAccounts(Core.Accounts);
            }
            if (data?.servers is not null)
            {
                // Applied after settings, so a separate servers section overrides the Servers list
                // inside the imported settings.
                App.Settings.Servers = data.servers;
                Core.SaveAll();
            }
            // 全局刷新 + 留在设置页
            Core.SaveAll();
            MainWindow.Instance?.ApplyAll();
            // After the whole window is reapplied, the user is sent back to the settings page and
            // the status bar names the imported file.
            MainWindow.Instance?.Navigate("settings");
            MainWindow.Instance?.SetStatus("设置已从 " + dlg.FileName + " 导入", true);
        }
        catch (Exception ex)
        {
            NovaMessageBox.Show("导入失败：" + ex.Message, "导入失败", icon: MessageBoxImage.Error);
        }
    }

    // 导入文件的数据结构
    private class ImportData
    {
        /// <summary>
        /// Lowercase property names mirror the anonymous object written by ExportSettings.
        /// </summary>
        public LauncherSettings? settings { get; set; }
        public LauncherAccounts? accounts { get; set; }
        public List<SavedServer>? servers { get; set; }
        public List<InstanceInfo>? instances { get; set; }
    }
}
