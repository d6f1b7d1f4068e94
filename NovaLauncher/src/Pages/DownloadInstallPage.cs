/*
 * Drives a single game-version install from a page that slides in over the version list. On this
 * page the user picks a loader and, for non-vanilla loaders, a loader version that is fetched on
 * demand. Starting the install swaps the setup view for the progress view and runs the installer
 * on the thread pool. The installer's progress and byte callbacks write into lock-protected fields
 * and an interlocked counter. A 100 ms UI timer (Flush) snapshots those fields and renders stage,
 * percentage, smoothed speed and ETA. A failed or cancelled run removes the version directories it
 * created. Closing plays a slide-out first, and raises Closed only once the background install has
 * ended.
 */
using System.IO;
using System.Security.Cryptography;
using System.Text;
using System.Text.Json;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using System.Windows.Media;
using System.Windows.Media.Animation;
using System.Windows.Threading;
using NovaLauncher.Models;
using NovaLauncher.Services;

namespace NovaLauncher.Pages;

/// <summary>
/// 版本列表内的下载安装页。<para/>
/// 顶部先选加载器和 MC 版本，再开始安装；安装中显示进度。
/// 设计：
/// ① 进入滑动由 _entered 门控，避免 Loaded 重复触发导致的快速跳动；<para/>
/// ② 速度与剩余时间每 100ms 更新，按实时样本滑动计算。
/// </summary>
public class DownloadInstallPage : Grid
{
    /// <summary>
    /// The single token shared by every install task and by both cancel paths; FinishClose disposes
    /// it, so the page cannot run a second install after closing.
    /// </summary>
    private readonly CancellationTokenSource _cts = new();
    private readonly object _sync = new();
    private readonly ManifestVersion _version;
    private readonly TranslateTransform _slide = new();
    /// <summary>
    /// Time-stamped progress values from roughly the last 6 seconds, used by Flush to compute the
    /// ETA as a sliding average.
    /// </summary>
    private readonly Queue<(DateTime T, double P)> _samples = new();
    private readonly List<RadioButton> _loaderRadios = [];
    private readonly HashSet<string> _beforeDirs;                       // 安装前已有版本目录（清理用）
    private readonly DispatcherTimer _timer;

    // ===== 视图 =====
    private Grid _setupView = null!, _progressView = null!;

    // 加载器
    private string _loader = "vanilla";         // vanilla | fabric | forge | neoforge
    private ComboBox _loaderCombo = null!;

    // 进度
    private TextBlock _title = null!, _stageText = null!, _percentText = null!;
    private TextBlock _speedText = null!, _etaText = null!, _fileText = null!, _errorText = null!;
    private TextBlock _setupStatus = null!;
    private Button _startBtn = null!, _cancelBtn = null!, _doneBtn = null!;
    private ProgressBar _bar = null!;

    // ===== 共享状态（安装线程写，UI 线程读）=====
    private string _stage = "准备中", _detail = "", _error = "";
    private double _progress;
    /// <summary>
    /// Only _failed, _finished and _cancelled are read and written under _sync; _running, _closing,
    /// _closedFired and _entered are mostly touched on the UI thread.
    /// </summary>
    private bool _failed, _finished, _cancelled, _running, _closing, _closedFired, _entered;
    /// <summary>
    /// Bytes reported by the installer since the last Flush; added with Interlocked.Add off the UI
    /// thread and drained with Interlocked.Exchange.
    /// </summary>
    private long _bytesPending;
    private DateTime _startedAt;
    private DateTime _lastTick, _lastByteAt;
    private double _lastP, _speed;
    /// <summary>
    /// A negative value means the ETA is unknown; FormatEta renders it as "--:--".
    /// </summary>
    private TimeSpan _eta = TimeSpan.FromSeconds(-1);

    /// <summary>页面已离场（滑动去完成），外部此时才可摘除/回退。</summary>
    public event Action? Closed;

    /// <summary>安装成功（完成页已显示，外部可以开始刷新版本列表了）。</summary>
    public event Action? Installed;

    /// <summary>
    /// The version directory snapshot is taken here, before any install can run, so CleanupAsync
    /// can tell pre-existing directories from ones this page created.
    /// </summary>
    public DownloadInstallPage(ManifestVersion version)
    {
        _version = version;
        _beforeDirs = SnapshotVersionDirs();

        Background = Ui.Panel;
        ClipToBounds = true;
        RenderTransform = _slide;
        _slide.X = 2400;              // OnLoaded 再算真实宽度

        // Background priority keeps the 100 ms refresh below input and layout work; the timer only
        // runs while an install is in progress.
        _timer = new DispatcherTimer(DispatcherPriority.Background)
        { Interval = TimeSpan.FromMilliseconds(100) };
        _timer.Tick += (_, _) => Flush();

        BuildLayout();
        Loaded += OnLoaded;
        // Detaching from the tree stops the refresh; OnLoaded restarts it if the install is still
        // running.
        Unloaded += (_, _) => _timer.Stop();
    }

    private void OnLoaded(object sender, RoutedEventArgs e)
    {
        // Loaded can fire again when the page is re-attached, so the slide-in only plays the first
        // time.
        if (!_entered)
        {
            _entered = true;
            _slide.X = SlideWidth();
            var anim = new DoubleAnimation(0, TimeSpan.FromMilliseconds(250))
            { EasingFunction = new CubicEase { EasingMode = EasingMode.EaseOut } };
            _slide.BeginAnimation(TranslateTransform.XProperty, anim);
        }

        if (_running)
        {
            // Resetting both timestamps and discarding bytes queued while detached keeps the first
            // Flush after re-attach from dividing a large backlog by a tiny dt and showing a speed
            // spike.
            _lastTick = _lastByteAt = DateTime.UtcNow;
            Interlocked.Exchange(ref _bytesPending, 0);
            _timer.Start();
        }
    }

    // ================= 布局 =================
    private void BuildLayout()
    {
        var root = new Grid { Margin = Ui.PagePad };
        root.RowDefinitions.Add(new RowDefinition { Height = GridLength.Auto });
        root.RowDefinitions.Add(new RowDefinition { Height = new GridLength(1, GridUnitType.Star) });

        // 头部
        var head = new Grid { Margin = new Thickness(0, 0, 0, 16) };
        head.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });
        head.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1, GridUnitType.Star) });
        // The back button goes through RequestBack, so while installing it cancels instead of
        // leaving.
        var back = Ui.Ghost("← 返回", (_, _) => RequestBack(), 13);
        back.VerticalAlignment = VerticalAlignment.Center;
        back.Margin = new Thickness(0, 0, 14, 0);
        Grid.SetColumn(back, 0);
        head.Children.Add(back);
        var titleCol = new StackPanel { VerticalAlignment = VerticalAlignment.Center };
        _title = new TextBlock { Text = "安装 " + _version.Id, Foreground = Ui.Text, FontSize = 22, FontWeight = FontWeights.Bold };
        titleCol.Children.Add(_title);
        titleCol.Children.Add(new TextBlock { Text = "下载并安装游戏文件，安装期间请保持网络连接",
            Foreground = Ui.TextSub, FontSize = 12.5, Margin = new Thickness(0, 3, 0, 0) });
        Grid.SetColumn(titleCol, 1);
        head.Children.Add(titleCol);
        root.Children.Add(head);

        // 双视图：设置视图 / 进度视图
        var host = new Grid();
        _setupView = BuildSetupView();
        _progressView = BuildProgressView();
        // Both views share one host cell; only one is visible at a time, and StartInstall and the
        // failure path swap them.
        _progressView.Visibility = Visibility.Collapsed;
        host.Children.Add(_setupView);
        host.Children.Add(_progressView);

        var scroller = new ScrollViewer { VerticalScrollBarVisibility = ScrollBarVisibility.Auto,
            HorizontalScrollBarVisibility = ScrollBarVisibility.Disabled, Content = host };
        Grid.SetRow(scroller, 1);
        root.Children.Add(scroller);

        Children.Add(root);
    }

    private Grid BuildSetupView()
    {
        var g = new Grid();
        var col = new StackPanel { MaxWidth = 820, HorizontalAlignment = HorizontalAlignment.Center, VerticalAlignment = VerticalAlignment.Center };

        col.Children.Add(Ui.SectionHead("选择加载器", "可以直接安装原版，也可以同时安装模组加载器"));

        var loaderWrap = new WrapPanel { Margin = new Thickness(0, 0, 0, 4) };
        var loaderOptions = new (string Key, string Label)[]
        {
            ("vanilla", "原版"), ("fabric", "Fabric"), ("forge", "Forge"), ("neoforge", "NeoForge")
        };
        // Each entry adds one card-style radio; the vanilla card is pre-checked inside
        // MakeLoaderRadio.
        foreach (var (key, label) in loaderOptions)
            loaderWrap.Children.Add(MakeLoaderRadio(key, label));
        col.Children.Add(loaderWrap);

        // Hidden until LoadLoaderOptionsAsync fills it with at least one loader version.
        _loaderCombo = new ComboBox { Height = 36, FontSize = 13, Visibility = Visibility.Collapsed,
            Margin = new Thickness(0, 8, 0, 0), Style = (Style)Application.Current.Resources["NovaComboBox"] };
        col.Children.Add(_loaderCombo);
        col.Children.Add(new TextBlock { Text = "该加载器版本将自动搭配此 MC 版本",
            Foreground = Ui.TextSub, FontSize = 11, Margin = new Thickness(0, 6, 0, 0) });
        _setupStatus = new TextBlock { Foreground = Ui.TextSub, FontSize = 12, Margin = new Thickness(0, 10, 0, 0),
            TextWrapping = TextWrapping.Wrap };
        col.Children.Add(_setupStatus);

        var btns = new StackPanel { Orientation = Orientation.Horizontal, Margin = new Thickness(0, 20, 0, 0) };
        _startBtn = Ui.Primary("开始安装", (_, _) => StartInstall(), 13);
        _startBtn.MinWidth = 120;
        btns.Children.Add(_startBtn);
        // On the setup view, cancel just closes the page, since nothing is running yet.
        var cancel = Ui.Ghost("取消", (_, _) => ClosePage(), 13);
        cancel.Margin = new Thickness(10, 0, 0, 0);
        btns.Children.Add(cancel);
        col.Children.Add(btns);

        g.Children.Add(col);
        return g;
    }

    private Grid BuildProgressView()
    {
        var g = new Grid();
        var card = new Border { Background = Ui.Card, BorderBrush = Ui.Divider, BorderThickness = new Thickness(1),
            CornerRadius = new CornerRadius(12), Padding = new Thickness(22, 18, 22, 18), MaxWidth = 820, HorizontalAlignment = HorizontalAlignment.Left };
        var body = new StackPanel();

        // 阶段 + 百分比
        var row = new Grid();
        row.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1, GridUnitType.Star) });
        row.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });
        _stageText = new TextBlock { Text = "准备中", Foreground = Ui.Text, FontSize = 16, FontWeight = FontWeights.SemiBold,
            VerticalAlignment = VerticalAlignment.Center, TextTrimming = TextTrimming.CharacterEllipsis };
        Grid.SetColumn(_stageText, 0);
        row.Children.Add(_stageText);
        _percentText = new TextBlock { Text = "0%", Foreground = Ui.Accent, FontSize = 20, FontWeight = FontWeights.Bold,
            VerticalAlignment = VerticalAlignment.Center, Margin = new Thickness(12, 0, 0, 0) };
        Grid.SetColumn(_percentText, 1);
        row.Children.Add(_percentText);
        body.Children.Add(row);

        // The range is 0..100, and Flush feeds it the clamped progress fraction times 100.
        _bar = new ProgressBar { Minimum = 0, Maximum = 100, Height = 6, Margin = new Thickness(0, 14, 0, 0) };
        body.Children.Add(_bar);

        // 速度 / 剩余
        var metric = new StackPanel { Orientation = Orientation.Horizontal, Margin = new Thickness(0, 14, 0, 0) };
        // MakeMeta hands back the value TextBlock through its out parameter, so Flush can update
        // it later.
        metric.Children.Add(MakeMeta("速度", out _speedText));
        metric.Children.Add(MakeMeta("剩余时间", out _etaText));
        body.Children.Add(metric);

        _fileText = new TextBlock { Foreground = Ui.TextSub, FontSize = 11.5, Margin = new Thickness(0, 10, 0, 0),
            TextTrimming = TextTrimming.CharacterEllipsis, Visibility = Visibility.Collapsed };
        body.Children.Add(_fileText);
        _errorText = new TextBlock { Foreground = Ui.Danger, FontSize = 12.5, Margin = new Thickness(0, 12, 0, 0),
            TextWrapping = TextWrapping.Wrap, Visibility = Visibility.Collapsed };
        body.Children.Add(_errorText);

        var btns = new StackPanel { Orientation = Orientation.Horizontal, Margin = new Thickness(0, 18, 0, 0) };
        // CancelInstall falls back to ClosePage when nothing is running or a cancel is already in
        // progress.
        _cancelBtn = Ui.Ghost("取消安装", (_, _) => CancelInstall(), 13);
        btns.Children.Add(_cancelBtn);
        _doneBtn = Ui.Primary("返回版本列表", (_, _) => ClosePage(), 13);
        _doneBtn.Margin = new Thickness(10, 0, 0, 0);
        _doneBtn.Visibility = Visibility.Collapsed;
        btns.Children.Add(_doneBtn);
        body.Children.Add(btns);

        card.Child = body;
        g.Children.Add(card);
        return g;
    }

    /// <summary>指标块：返回外层容器，value 出参填入数值文本。</summary>
    private static FrameworkElement MakeMeta(string label, out TextBlock value)
    {
        var panel = new StackPanel { Margin = new Thickness(0, 0, 34, 0) };
        panel.Children.Add(new TextBlock { Text = label, Foreground = Ui.TextSub, FontSize = 11 });
        value = new TextBlock { Text = "—", Foreground = Ui.Text, FontSize = 15, FontWeight = FontWeights.SemiBold, Margin = new Thickness(0, 2, 0, 0) };
        panel.Children.Add(value);
        return panel;
    }

    // ================= 加载器候选 =================
    private FrameworkElement MakeLoaderRadio(string key, string label)
    {
        // The description is keyed by loader id; keys without a case get an empty description.
        string desc = key switch
        {
            "vanilla" => "纯净原版，最稳",
            "fabric" => "轻量，模组生态活跃",
            "forge" => "老牌，大型模组多",
            "neoforge" => "Forge 现代分支",
            "quilt" => "Fabric 兼容分支",
            _ => ""
        };

        var top = new StackPanel { Orientation = Orientation.Horizontal };
        top.Children.Add(LoaderBadge(key));
        top.Children.Add(new TextBlock
        {
            Text = label,
            Foreground = Ui.Text,
            FontSize = 13.5,
            FontWeight = FontWeights.SemiBold,
            Margin = new Thickness(9, 0, 0, 0),
            VerticalAlignment = VerticalAlignment.Center
        });

        var content = new StackPanel { Orientation = Orientation.Vertical };
        content.Children.Add(top);
        content.Children.Add(new TextBlock
        {
            Text = desc,
            Foreground = Ui.TextSub,
            FontSize = 10.5,
            Margin = new Thickness(0, 4, 0, 0)
        });

        // The group name includes the version id so the radios of separate pages do not uncheck
        // each other; Tag keeps the loader key.
        var radio = new RadioButton
        {
            Content = content,
            GroupName = "dlLoader" + _version.Id,
            Margin = new Thickness(0, 0, 12, 12),
            Tag = key,
            Style = (Style)Application.Current.Resources["NovaCardRadio"],
            MinWidth = 196
        };
        _loaderRadios.Add(radio);
        radio.Checked += (_, _) =>
        {
            _loader = key;
            // When the vanilla card is pre-checked during BuildSetupView, _loaderCombo is not yet
            // assigned, so this guard skips the fetch at construction time.
            if (_loaderCombo != null && _setupStatus != null)
                Core.SafeFire(LoadLoaderOptionsAsync);
        };
        if (key == "vanilla")
            radio.IsChecked = true;
        return radio;
    }

    /// <summary>各加载器选项的前置小图标。</summary>
    private static FrameworkElement LoaderBadge(string key)
    {
        // Letter and tint per loader key; any unmatched key falls back to the vanilla entry.
        var (letter, color) = key switch
        {
            "fabric" => ("F", Color.FromRgb(0xDB, 0xBD, 0x8A)),
            "forge" => ("F", Color.FromRgb(0x8E, 0x9A, 0xB0)),
            "neoforge" => ("N", Color.FromRgb(0xF0, 0x9A, 0x2E)),
            "quilt" => ("Q", Color.FromRgb(0xC6, 0xA0, 0xF6)),
            _ => ("V", Color.FromRgb(0x2E, 0x7C, 0xF6))  // vanilla
        };
        var brush = new SolidColorBrush(color);

        FrameworkElement inner;
        // Vanilla shows an icon glyph; every other key shows its letter in the loader color.
        if (key != "vanilla")
        {
            inner = new TextBlock
            {
                Text = letter,
                Foreground = brush,
                FontSize = 11,
                FontWeight = FontWeights.Bold,
                HorizontalAlignment = HorizontalAlignment.Center,
                VerticalAlignment = VerticalAlignment.Center
            };
        }
        else
        {
            inner = Ui.Icon("box", brush, 13, 1.6);
        }

        if (inner is System.Windows.Shapes.Path innerPath)
            innerPath.HorizontalAlignment = HorizontalAlignment.Center;

        // The badge background reuses the loader color with a fixed alpha, giving a translucent
        // tint behind the glyph.
        return new Border
        {
            Width = 20,
            Height = 20,
            CornerRadius = new CornerRadius(4),
            Background = new SolidColorBrush(Color.FromArgb(0x33, color.R, color.G, color.B)),
            Child = inner,
            VerticalAlignment = VerticalAlignment.Center
        };
    }

    /// <summary>
    /// Fills the loader-version combo for the currently checked loader. Vanilla clears the combo
    /// and status and returns without any request.
    /// </summary>
    private async Task LoadLoaderOptionsAsync()
    {
        if (_loaderCombo == null || _setupStatus == null) return;
        var choice = _loader;
        // The old list is cleared first, so stale versions from the previous loader cannot stay
        // selectable while the fetch runs.
        _loaderCombo.ItemsSource = null;
        _loaderCombo.Visibility = Visibility.Collapsed;
        if (choice == "vanilla")
        {
            _setupStatus.Text = "";
            return;
        }

        try
        {
            _setupStatus.Text = "正在获取加载器版本…";
            var inst = Core.NewInstall();
            string mc = _version.Id;
            // Fabric versions come from the meta endpoint in GetFabricVersionsAsync; Forge and
            // NeoForge lists come from the install service.
            List<string> list = choice switch
            {
                "fabric" => await GetFabricVersionsAsync(mc),
                "forge" => await inst.GetForgeVersions(mc),
                "neoforge" => await inst.GetNeoForgeVersions(mc),
                _ => []
            };
            if (_loader != choice || _loaderCombo == null) return;
            _loaderCombo.ItemsSource = list;
            // An empty list leaves the combo hidden, so StartInstall then rejects Forge and
            // NeoForge for lack of a selection.
            if (list.Count == 0)
            {
                _setupStatus.Text = "该 MC 版本暂无此加载器";
                return;
            }
            _loaderCombo.SelectedIndex = 0;
            _loaderCombo.Visibility = Visibility.Visible;
            _setupStatus.Text = $"共 {list.Count} 个加载器版本";
        }
        catch (Exception ex)
        {
            // Errors are only shown if the user is still on the loader that failed.
            if (_loader == choice && _setupStatus != null)
                _setupStatus.Text = "加载器获取失败：" + ex.Message;
        }
    }

    /// <summary>
    /// Returns at most 12 non-empty loader version strings, in the order the JSON lists them. A
    /// failed request, empty body or unparsable JSON yields an empty list rather than an exception.
    /// </summary>
    private static async Task<List<string>> GetFabricVersionsAsync(string mc)
    {
        var (ok, json) = await DownloadService.GetString(
            SourcesService.Config.FabricMetaBase + "/v2/versions/loader/" + mc, Core.Settings.UseMirror);
        var list = new List<string>();
        if (!ok || json.IsNullOrEmpty()) return list;
        try
        {
            var arr = JsonSerializer.Deserialize<List<FabricListDto>>(json);
            if (arr != null)
                foreach (var it in arr) list.Add(it.Loader?.Version ?? "");
            return list.Where(v => !v.IsNullOrEmpty()).Take(12).ToList();
        }
        catch
        {
            // On a parse error this returns whatever was collected before the throw, which is
            // normally empty.
            return list;
        }
    }

    // ================= 安装主流程 =================
    private void StartInstall()
    {
        // Guards against a second click while an install is already running.
        if (_running) return;
        // Forge and NeoForge need a chosen loader version; Fabric may proceed with none and passes
        // null to InstallFabric.
        if (_loader is "forge" or "neoforge" && _loaderCombo?.SelectedItem is not string)
        {
            if (_setupStatus != null) _setupStatus.Text = "请选择加载器版本";
            return;
        }

        // All UI-thread speed and ETA trackers are reset before the timer starts, so a retry after
        // a failure starts from a clean state.
        _running = true;
        _startedAt = _lastTick = _lastByteAt = DateTime.UtcNow;
        _lastP = 0; _speed = 0; _eta = TimeSpan.FromSeconds(-1);
        _samples.Clear();
        // The shared fields are reset under the lock because the installer callbacks of this run
        // write the same fields from another thread.
        lock (_sync)
        {
            _stage = "准备中"; _detail = ""; _progress = 0;
            _failed = false; _error = ""; _finished = false; _cancelled = false;
        }

        _title.Text = "正在安装 " + _version.Id;
        _setupView.Visibility = Visibility.Collapsed;
        _progressView.Visibility = Visibility.Visible;
        _cancelBtn.Visibility = Visibility.Visible;
        _cancelBtn.IsEnabled = true;
        _cancelBtn.Content = "取消安装";
        _doneBtn.Visibility = Visibility.Collapsed;
        _bar.Value = 0;
        _bar.Foreground = Ui.Accent;
        // Loader inputs stay disabled for the whole run, so RunInstallAsync can read _loader and
        // the combo selection without them changing.
        foreach (var r in _loaderRadios) r.IsEnabled = false;
        if (_loaderCombo != null) _loaderCombo.IsEnabled = false;
        if (_startBtn != null) _startBtn.IsEnabled = false;
        _timer.Start();

        Core.SafeFire(RunInstallAsync);
    }

    /// <summary>
    /// Runs the chosen installer on the thread pool and then settles one of three outcomes:
    /// cancelled, failed or succeeded. Each outcome finishes its UI work through
    /// Dispatcher.BeginInvoke, because this continuation is not assumed to be on the UI thread.
    /// </summary>
    private async Task RunInstallAsync()
    {
        var ct = _cts.Token;
        var install = Core.NewInstall();
        // The progress callback forwards to DownloadCenter and records stage, detail and a
        // progress fraction clamped to 0..1 for Flush to pick up.
        Action<string, double, string, bool> onProg = (step, p, detail, err) =>
        {
            DownloadCenter.Report("安装 " + _version.Id, step, p, err);
            lock (_sync)
            {
                // A blank step keeps the previous stage text rather than blanking the label.
                if (!string.IsNullOrWhiteSpace(step)) _stage = step;
                _detail = detail ?? "";
                _progress = Math.Clamp(p, 0, 1);
                if (err)
                {
                    _failed = true;
                    // The error text prefers the detail and falls back to the step name when the
                    // detail is blank.
                    _error = string.IsNullOrWhiteSpace(detail) ? step : detail;
                }
            }
        };
        // Byte counts only accumulate here; Flush turns them into a speed.
        Action<long> onBytes = n => Interlocked.Add(ref _bytesPending, n);
        install.OnProgress += onProg;
        install.OnBytes += onBytes;

        bool ok = false;
        try
        {
            // The loader and its version are read once, up front, before the installer starts.
            string loader = _loader;
            string? loaderVersion = _loaderCombo?.SelectedItem as string;
            // The Forge and NeoForge installers return a result object whose Ok flag is used; the
            // Fabric and vanilla installers return the success flag directly.
            ok = loader switch
            {
                "fabric" => await Task.Run(() => install.InstallFabric(_version.Id, loaderVersion, ct), ct),
                "forge"  => (await Task.Run(() => install.InstallForge(_version.Id, loaderVersion ?? "", ct), ct)).Ok,
                "neoforge" => (await Task.Run(() => install.InstallNeoForge(_version.Id, loaderVersion ?? "", ct), ct)).Ok,
                _ => await Task.Run(() => install.InstallVanilla(_version, ct), ct)
            };
        }
        catch (OperationCanceledException) when (ct.IsCancellationRequested || _cts.IsCancellationRequested)
        {
            // The catch filter routes a cancellation raised by this page's own token here, so it
            // counts as a user cancel rather than a failure.
            lock (_sync) _cancelled = true;
        }
        catch (OperationCanceledException)
        {
            // Any other OperationCanceledException, one not caused by this page's token, is
            // reported as a timeout or network failure.
            lock (_sync) { _failed = true; _error = "下载超时或网络中断，请重试"; }
        }
        catch (Exception ex)
        {
            lock (_sync) { _failed = true; _error = ex.Message; }
        }
        finally
        {
            // Handlers are detached in every outcome so the installer cannot write into this page
            // after the run ends.
            install.OnProgress -= onProg;
            install.OnBytes -= onBytes;
            DownloadCenter.Finish();
        }

        bool cancelled;
        lock (_sync)
        {
            cancelled = _cancelled;
            // Success overrides any error flag raised along the way and pins progress to 1.
            if (ok)
            {
                _finished = true;
                _failed = false;
                _progress = 1;
            }
            else if (!cancelled && !_failed)
            {
                // A false result with no recorded error or cancel still counts as a failure, with
                // a generic message.
                _failed = true;
                if (string.IsNullOrWhiteSpace(_error)) _error = "下载或校验失败，请检查网络或切换下载源后重试";
            }
        }

        // The cancel path cleans up, then either completes a close already in progress or starts
        // one.
        if (cancelled && !ok)
        {
            await CleanupAsync();
            _running = false;
            Dispatcher.BeginInvoke(() =>
            {
                // If ClosePage ran during the install, its slide-out finished while _running was
                // true and skipped FinishClose, so FinishClose is called here instead.
                if (_closing) FinishClose();
                else ClosePage();
            });
            return;
        }
        if (!ok)
        {
            // Failure cleanup runs before the UI update, so the setup view only reappears after
            // partial files are gone.
            await CleanupAsync();
            Dispatcher.BeginInvoke(() =>
            {
                // This final Flush renders the failed state, then the view returns to setup so the
                // user can pick again and retry.
                _running = false;
                _timer.Stop();
                Flush();
                _cancelBtn.Visibility = Visibility.Collapsed;
                _doneBtn.Visibility = Visibility.Visible;
                _doneBtn.Content = "返回";
                _setupView.Visibility = Visibility.Visible;
                _progressView.Visibility = Visibility.Collapsed;
                if (_startBtn != null) _startBtn.IsEnabled = true;
                foreach (var r in _loaderRadios) r.IsEnabled = true;
                if (_loaderCombo != null) _loaderCombo.IsEnabled = true;
                _title.Text = "安装失败，请重试";
                // The progress view that showed the error is hidden, so the setup view shows it.
                lock (_sync) _setupStatus.Text = _error;
            });
            return;
        }

        // The success path keeps the progress view with its completed state and only swaps the
        // cancel button for the done button.
        Dispatcher.BeginInvoke(() =>
        {
            _running = false;
            // A close requested during the install is completed here, and Installed is not raised.
            if (_closing) { FinishClose(); return; }
            _timer.Stop();
            Flush();                      // 末状态立刻打满
            _cancelBtn.Visibility = Visibility.Collapsed;
            _doneBtn.Visibility = Visibility.Visible;
            // Installed is raised on the UI thread after the completed state has been rendered.
            Installed?.Invoke();
            // 成功页停留至用户返回。
        });
    }

    /// <summary>安装失败/取消后删掉本轮产生的目录和临时文件。放到线程池里，不摁住 UI。</summary>
    private async Task CleanupAsync()
    {
        // Only the version id, the constructor snapshot and paths are captured, so the thread-pool
        // work does not touch UI objects.
        string baseId = _version.Id;
        var before = _beforeDirs;
        string vdir = Core.VersionsDir;
        // The nova-temp folder under the game path is removed as a whole, whatever it holds.
        string temp = Path.Combine(Core.GamePath, "nova-temp");
        await Task.Run(() =>
        {
            try { if (Directory.Exists(temp)) Directory.Delete(temp, true); } catch { }
            try
            {
                if (!Directory.Exists(vdir)) return;
                foreach (var dir in Directory.GetDirectories(vdir))
                {
                    string name = Path.GetFileName(dir);
                    // A directory counts as this install's when its name equals the version id or
                    // starts with the id plus a dash. For example, with id 1.20.1, both "1.20.1"
                    // and "1.20.1-forge" match, while "1.20.10" does not.
                    bool ours = name.Equals(baseId, StringComparison.OrdinalIgnoreCase) ||
                                name.StartsWith(baseId + "-", StringComparison.OrdinalIgnoreCase);
                    if (!ours) continue;
                    // Leftover partial download files are removed even from directories that
                    // existed before the install.
                    foreach (var t in Directory.EnumerateFiles(dir, "*.nx-download*", SearchOption.AllDirectories))
                        try { File.Delete(t); } catch { }
                    // A matching directory is deleted only if it was absent from the snapshot, so
                    // versions installed earlier are kept.
                    if (!before.Contains(dir))
                        try { Directory.Delete(dir, true); } catch { }
                }
            }
            catch { }
        });
    }

    /// <summary>
    /// Records the full paths of the existing version directories, compared case-insensitively. A
    /// missing directory or an IO error yields an empty or partial set.
    /// </summary>
    private static HashSet<string> SnapshotVersionDirs()
    {
        var set = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
        try
        {
            if (!Directory.Exists(Core.VersionsDir)) return set;
            foreach (var d in Directory.GetDirectories(Core.VersionsDir)) set.Add(d);
        }
        catch { }
        return set;
    }

    // ================= 关闭 =================
    private void RequestBack()
    {
        // Once the slide-out has begun, further back presses are ignored.
        if (_closing) return;
        // 安装时按“取消”优先，不弹确认框打扰用户
        if (_running && !_cancelled) { CancelInstall(); return; }
        // A cancel is already in progress; the page closes itself once RunInstallAsync finishes.
        if (_running) return;          // 已在取消中
        ClosePage();
    }

    /// <summary>取消安装：触发取消，线程自然结束后清理本轮文件。</summary>
    private void CancelInstall()
    {
        // With nothing running, or a cancel already requested, this simply closes the page.
        if (!_running || _cancelled) { ClosePage(); return; }
        // The flag is set on the UI thread before the token fires; RunInstallAsync sets its own
        // _cancelled under _sync when the cancellation exception arrives.
        _cancelled = true;
        try { _cts.Cancel(); } catch { }
        // The stage text changes at once, so the next Flush shows the cancel state before the
        // installer stops.
        lock (_sync) _stage = "正在取消";
        _cancelBtn.IsEnabled = false;
        _cancelBtn.Content = "正在取消…";
        MainWindow.Instance?.SetStatus(Loc.T("正在取消安装"), false);
    }

    /// <summary>滑出动画结束后外部才摘除，先滑再摘。</summary>
    private void ClosePage()
    {
        // Only the first call animates; _closing also tells RunInstallAsync to finish the close
        // itself.
        if (_closing) return;
        _closing = true;
        _timer.Stop();
        if (_running)                  // 仅边角：安装中坚持返回兜底取消，避免后台线程孤儿
            try { _cts.Cancel(); } catch { }

        // The slide-out animates back to the full slide width; the animation is not waited on, so
        // callers return immediately.
        var anim = new DoubleAnimation(SlideWidth(), TimeSpan.FromMilliseconds(250))
        { EasingFunction = new CubicEase { EasingMode = EasingMode.EaseOut } };
        anim.Completed += (_, _) =>
        {
            // While the install is still unwinding, Closed is held back; RunInstallAsync calls
            // FinishClose once it ends.
            if (_running)
                return;
            FinishClose();
        };
        _slide.BeginAnimation(TranslateTransform.XProperty, anim);
    }

    private void FinishClose()
    {
        // Closed is raised at most once, even though both the animation and RunInstallAsync can
        // reach this method.
        if (_closedFired) return;
        _closedFired = true;
        try { _cts.Dispose(); } catch { }
        Closed?.Invoke();
    }

    private double SlideWidth()
    {
        // The slide distance is the larger of this page's width and the main window's width, but
        // at least 800, so the page starts and ends fully off-screen even before layout has run.
        double w = Application.Current.MainWindow?.ActualWidth ?? 0;
        return Math.Max(Math.Max(ActualWidth, w), 800);
    }

    // ================= 进度读出 =================
    /// <summary>每 100ms 快照一次状态，更新速度/剩余时间与进度条。</summary>
    private void Flush()
    {
        // Reads every field the installer writes in one lock, then does all timing and rendering
        // outside it on the UI thread.
        string stage, detail, err;
        double p;
        bool failed, finished, cancelled;
        lock (_sync)
        {
            stage = _stage; detail = _detail; err = _error;
            p = _progress; failed = _failed; finished = _finished; cancelled = _cancelled;
        }

        var now = DateTime.UtcNow;
        // A zero or negative interval falls back to 0.1 s, the timer period, to avoid dividing by
        // zero.
        double dt = (now - _lastTick).TotalSeconds; if (dt <= 0) dt = 0.1;
        _lastTick = now;

        // 网速：下载回调汇成字节数，定时读出后平滑，避免数字乱跳
        long recv = Interlocked.Exchange(ref _bytesPending, 0);
        if (recv > 0)
        {
            double instant = recv / dt;
            // Exponential smoothing keeps 70% of the old speed. For example, an old 1,000,000 B/s
            // and 200,000 bytes over 0.1 s (2,000,000 B/s) give 1,300,000 B/s.
            _speed = _speed <= 0 ? instant : _speed * 0.7 + instant * 0.3;
            _lastByteAt = now;
        }
        else if ((now - _lastByteAt).TotalSeconds > 1.2)
        {
            // After 1.2 s with no bytes, the speed decays by 35% per tick and snaps to 0 once
            // below 256 B/s, so the display falls to "—" instead of freezing.
            _speed *= 0.65;
            if (_speed < 256) _speed = 0;
        }

        // 剩余时间：约 6 秒内的进度样本滑动算平均速度
        if (p > _lastP + 0.0002) { _samples.Enqueue((now, p)); _lastP = p; }
        while (_samples.Count > 0 && (now - _samples.Peek().T).TotalSeconds > 6) _samples.Dequeue();

        // A sample is only enqueued when progress rises by more than 0.0002, and samples older
        // than 6 s are then dropped.
        if (finished || p >= 0.999)
            _eta = TimeSpan.Zero;
        else if (_samples.Count >= 2)
        {
            // With at least two samples, the rate runs from the oldest to the newest sample. For
            // example, 0.40 at t and 0.48 at t+4 s give 0.02 per second, so at p=0.48 the ETA is
            // 0.52/0.02 = 26 s.
            var (f, l) = (_samples.Peek(), _samples.Last());
            double avg = (l.P - f.P) / Math.Max(0.05, (l.T - f.T).TotalSeconds);
            // A rate at or below 0.00005 per second marks the ETA unknown; longer estimates are
            // capped at 360000 s, which FormatEta also shows as "--:--".
            _eta = avg > 0.00005 ? TimeSpan.FromSeconds(Math.Min(360000, (1 - p) / avg)) : TimeSpan.FromSeconds(-1);
        }
        else if (p > 0.01)
        {
            // Without enough samples, the ETA uses the average rate since start. For example, 30 s
            // elapsed at p=0.2 gives 30*0.8/0.2 = 120 s.
            double e = (now - _startedAt).TotalSeconds;
            _eta = TimeSpan.FromSeconds(Math.Min(360000, e * (1 - p) / p));
        }
        else _eta = TimeSpan.FromSeconds(-1);

        // 渲染
        double pct = Math.Clamp(p, 0, 1) * 100;
        _bar.Value = pct;
        _percentText.Text = $"{pct:0}%";
        // The stage label checks finished first, then failed, then cancelled, and falls back to
        // the stage text or "准备中" when that is blank.
        _stageText.Text = finished ? "安装完成" : failed ? "安装失败" : cancelled ? "已取消" : (string.IsNullOrWhiteSpace(stage) ? "准备中" : stage);
        _stageText.Foreground = failed ? Ui.Danger : Ui.Text;
        _speedText.Text = FormatSpeed(_speed);
        // After success the ETA is shown as zero regardless of the computed value.
        _etaText.Text = finished ? "00:00" : FormatEta(_eta);
        _fileText.Text = detail.Length > 0 ? "当前文件：" + detail : "";
        _fileText.Visibility = detail.Length > 0 ? Visibility.Visible : Visibility.Collapsed;

        // The error line only appears in the failed state, with a generic message when no error
        // text was recorded.
        _errorText.Text = failed ? (string.IsNullOrWhiteSpace(err) ? "安装失败，请检查网络或切换下载源后重试" : err) : "";
        _errorText.Visibility = failed ? Visibility.Visible : Visibility.Collapsed;

        // The bar color follows the outcome: danger when failed, ok when finished, accent
        // otherwise.
        _bar.Foreground = failed ? Ui.Danger : finished ? Ui.Ok : Ui.Accent;
    }

    private static string FormatSpeed(double bytesPerSecond)
    {
        // Zero or negative speed shows a dash. Units use 1024 steps, so 1,572,864 B/s shows as
        // "1.5 MB/s".
        if (bytesPerSecond <= 0) return "—";
        if (bytesPerSecond >= 1024 * 1024) return $"{bytesPerSecond / 1048576.0:0.0} MB/s";
        if (bytesPerSecond >= 1024) return $"{bytesPerSecond / 1024.0:0.0} KB/s";
        return $"{bytesPerSecond:0} B/s";
    }

    private static string FormatEta(TimeSpan eta)
    {
        // A negative ETA (unknown) or one above 359999 s shows "--:--".
        if (eta.TotalSeconds < 0 || eta.TotalSeconds > 359999) return "--:--";
        // Seconds are rounded up, so an ETA never reads 00:00 while any time remains. For example,
        // 3725.2 s becomes 3726, shown as "1:02:06"; under an hour the format is mm:ss.
        int s = (int)Math.Ceiling(eta.TotalSeconds);
        if (s < 3600) return $"{s / 60:00}:{s % 60:00}";
        return $"{s / 3600}:{s % 3600 / 60:00}:{s % 60:00}";
    }

    /// <summary>
    /// These DTOs map only the "loader" object and its "version" string from each Fabric meta
    /// entry; all other JSON fields are ignored.
    /// </summary>
    private sealed class FabricListDto { [System.Text.Json.Serialization.JsonPropertyName("loader")] public FabricLoaderDto? Loader { get; set; } }
    private sealed class FabricLoaderDto { [System.Text.Json.Serialization.JsonPropertyName("version")] public string Version { get; set; } = ""; }
}
