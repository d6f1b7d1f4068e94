/*
 * Builds the launcher's toolbox page: a header, a grid of shortcut tiles, a grid of maintenance
 * tiles and a closing tip, all inside a scroll wrapper. Every tile comes from Tile, which turns a
 * press and release without much pointer movement into one queued call of its action through
 * Trigger. The actions are the static methods further down. Each reads shared launcher state from
 * Core, Settings and the main window at click time, not when the page is built, and reports its
 * outcome through NovaMessageBox. Cleanup actions refuse to run while a game is running and ask
 * for confirmation before deleting anything.
 */
using System.Diagnostics;
using System.IO;
using System.Windows;
using System.Windows.Controls;
using Brush = System.Windows.Media.Brush;
using Brushes = System.Windows.Media.Brushes;
using Color = System.Windows.Media.Color;
using ColorConverter = System.Windows.Media.ColorConverter;
using SolidColorBrush = System.Windows.Media.SolidColorBrush;
using UniformGrid = System.Windows.Controls.Primitives.UniformGrid;
using NovaLauncher.Services;

namespace NovaLauncher.Pages;

/// <summary>工具箱：常用操作的快捷入口。</summary>
public class ToolsPage : Page
{
    /// <summary>
    /// The whole visual tree is built once here; nothing on the page is rebuilt later, so tile
    /// texts and colors are fixed for the page's lifetime.
    /// </summary>
    public ToolsPage()
    {
        // A transparent background lets whatever sits behind the page show through instead of a
        // default fill.
        Background = Brushes.Transparent;

        var root = new StackPanel { Margin = Ui.PagePad, MaxWidth = 1120 };
        root.Children.Add(Ui.PageHead("百宝箱", "常用工具、系统维护和诊断都放在这里"));
        root.Children.Add(Section("常用"));

        // Navigation tiles go through MainWindow.Instance with a null-conditional call, so a click
        // does nothing when no main window instance is set.
        var grid = Grid();
        grid.Children.Add(Tile("user", "账号管理", "离线 / 微软正版登录", "#8E6BF0",
            () =>
            {
                // Only the route key is passed here; which view that key opens is decided inside
                // Navigate.
                MainWindow.Instance?.Navigate("accounts");
            }));
        grid.Children.Add(Tile("mod", "资源市场", "整合包 · 模组 · 光影 · 材质", "#8E6BF0",
            () =>
            {
                MainWindow.Instance?.Navigate("mods");
            }));
        grid.Children.Add(Tile("console", "控制台", "完整启动日志与崩溃分析", "#8E6BF0",
            () =>
            {
                MainWindow.Instance?.Navigate("console");
            }));
        grid.Children.Add(Tile("download", "下载游戏", "原版 / Fabric / Forge / NeoForge", "#8E6BF0",
            () =>
            {
                MainWindow.Instance?.Navigate("download");
            }));
        // Core.GamePath is read inside the lambda, so the path current at click time is opened; an
        // empty path is reported by OpenDir rather than failing.
        grid.Children.Add(Tile("folder", "实例目录", "打开当前游戏的根目录", "#4890F5",
            () => OpenDir(Core.GamePath)));
        grid.Children.Add(Tile("folder", "切换文件夹", "在多套游戏目录之间切换", "#8E6BF0",
            () => GameFolderWindow.ShowSwitcher(null)));
        // OpenSubDir checks the game path first, then combines it with the folder name.
        grid.Children.Add(Tile("eye", "截图查看", "打开 screenshots 文件夹", "#4890F5",
            () => OpenSubDir("screenshots")));
        grid.Children.Add(Tile("users", "联机大厅", "陶瓦联机 / 房间码直连", "#8E6BF0",
            () =>
            {
                MainWindow.Instance?.Navigate("multi");
            }));
        // Passed as a method group; OpenSite swallows its own failures, so nothing from it reaches
        // the tile's error box.
        grid.Children.Add(Tile("globe", "官方网站", "launcher.example:8443", "#4890F5", OpenSite));
        root.Children.Add(grid);

        root.Children.Add(Section("系统维护"));
        var maintenance = Grid();
        // Most maintenance actions are async void; Tile's try/catch sees only what they throw
        // before their first await.
        maintenance.Children.Add(Tile("star", "AI 自动优化", "按内存 / 模组 / Java 生成推荐并应用", "#8E6BF0",
            AutoOptimize));
        maintenance.Children.Add(Tile("cpu", "内存优化", "压缩工作集，释放启动器占用", "#0FB9B1",
            OptimizeMemory));
        maintenance.Children.Add(Tile("trash", "清理缓存", "日志、校验缓存与旧更新包", "#E5484D",
            CleanCache));
        maintenance.Children.Add(Tile("refresh", "清理临时文件", "Java / 加载器 / 更新临时目录", "#8E6BF0",
            CleanTemp));
        maintenance.Children.Add(Tile("globe", "网络诊断", "服务连通性、DNS 与延迟", "#0FB9B1",
            NetworkDiagnostics));
        maintenance.Children.Add(Tile("link", "端口检测", "检查 25565 等常用端口占用", "#F08C2E",
            PortCheck));
        maintenance.Children.Add(Tile("java", "Java 检测", "扫描运行时并推荐 Java 21", "#18A872",
            JavaDiagnostics));
        maintenance.Children.Add(Tile("save", "导出诊断", "日志、系统与 Java 信息打包", "#6C5CE7",
            ExportDiagnostics));
        // Opens the launcher's own data folder rather than the game folder; OpenDir still reports
        // it if the folder is missing.
        maintenance.Children.Add(Tile("folder", "打开数据目录", "settings / accounts / 缓存位置", "#E8558D",
            () => OpenDir(SettingsService.AppDataDir)));
        root.Children.Add(maintenance);
        root.Children.Add(new TextBlock
        {
            Text = "提示：内存优化会暂时把启动器的工作集交还给系统，之后首次切回页面可能稍慢一点；游戏运行中不会执行清理。",
            Foreground = Ui.TextSub, FontSize = 11.5, TextWrapping = TextWrapping.Wrap,
            Margin = new Thickness(4, 14, 0, 0)
        });
        // The stack is handed to Ui.Scrollable, so content taller than the window scrolls instead
        // of being clipped.
        Content = Ui.Scrollable(root);
    }

    /// <summary>
    /// Wraps Ui.SectionHead with a null second argument and fixed spacing: 14 above and 8 below,
    /// each heading indented by 2.
    /// </summary>
    static FrameworkElement Section(string text)
    {
        var h = Ui.SectionHead(text, null);
        h.Margin = new Thickness(2, 14, 0, 8);
        return h;
    }

    /// <summary>
    /// Four equal columns; the -12 right margin cancels the 12 right margin every tile carries, so
    /// the last column lines up with the page edge.
    /// </summary>
    static UniformGrid Grid() => new() { Columns = 4, Margin = new Thickness(0, 0, -12, 0) };

    /// <summary>
    /// Builds one card: a tinted icon box, a title and a wrapping description. It also wires hover
    /// styling and a press-and-release click that runs onClick once through Trigger.
    /// </summary>
    static FrameworkElement Tile(string iconKey, string title, string desc, string hex, Action onClick)
    {
        // hex must be a color string ColorConverter accepts; a bad value makes this cast throw
        // while the page is being built.
        var tone = (Color)ColorConverter.ConvertFromString(hex);
        var toneBrush = new SolidColorBrush(tone);
        // The icon box reuses the tone's RGB with alpha 31 of 255 (about 12% opacity), so the tile
        // color shows as a faint tint behind the full-tone icon.
        var box = new Border
        {
            Width = 44, Height = 44, CornerRadius = new CornerRadius(12),
            Background = new SolidColorBrush(Color.FromArgb(31, tone.R, tone.G, tone.B)),
            HorizontalAlignment = System.Windows.HorizontalAlignment.Left,
            Child = Ui.Icon(iconKey, toneBrush, 20, 1.8)
        };
        var body = new StackPanel();
        body.Children.Add(box);
        body.Children.Add(new TextBlock
        {
            Text = title, Foreground = Ui.Text,
            FontSize = 13.5, FontWeight = FontWeights.SemiBold, Margin = new Thickness(0, 10, 0, 2)
        });
        body.Children.Add(new TextBlock
        {
            Text = desc, Foreground = Ui.TextSub, FontSize = 11,
            TextWrapping = TextWrapping.Wrap
        });
        // A render transform moves the card without changing layout, so lifting one tile never
        // shifts its neighbours in the grid.
        var lift = new System.Windows.Media.TranslateTransform(0, 0);
        var card = new Border
        {
            Background = Ui.Card, BorderBrush = Ui.Divider, BorderThickness = new Thickness(1),
            CornerRadius = new CornerRadius(16), Padding = new Thickness(16, 16, 16, 14),
            Margin = new Thickness(0, 0, 12, 12), Cursor = System.Windows.Input.Cursors.Hand,
            Child = body, RenderTransform = lift
        };
        // 悬浮：卡片整体上浮 3px + 描边换为功能色
        card.MouseEnter += (_, _) =>
        {
            // Colors switch even with animations off; only the movement depends on the setting.
            card.Background = Ui.CardHover; card.BorderBrush = toneBrush;
            // With animations off the transform stays at 0, because nothing else ever animates it.
            if (App.Settings.EnableAnimations)
            {
                lift.BeginAnimation(System.Windows.Media.TranslateTransform.YProperty,
                    new System.Windows.Media.Animation.DoubleAnimation(-3, TimeSpan.FromMilliseconds(150))
                        { EasingFunction = new System.Windows.Media.Animation.CubicEase { EasingMode = System.Windows.Media.Animation.EasingMode.EaseOut } });
            }
        };
        card.MouseLeave += (_, _) =>
        {
            // Restores the resting brushes, undoing what MouseEnter set.
            card.Background = Ui.Card; card.BorderBrush = Ui.Divider;
            if (App.Settings.EnableAnimations)
            {
                // Animating back to 0 from wherever the lift currently is lets a quick enter and
                // leave reverse smoothly.
                lift.BeginAnimation(System.Windows.Media.TranslateTransform.YProperty,
                    new System.Windows.Media.Animation.DoubleAnimation(0, TimeSpan.FromMilliseconds(180))
                        { EasingFunction = new System.Windows.Media.Animation.CubicEase { EasingMode = System.Windows.Media.Animation.EasingMode.EaseOut } });
            }
        };
        // 用鼠标释放而不是 Click：点击后游戏/对话框同步弹出时，原生按钮点击流程容易截留下一次鼠标事件。
        var pressed = new System.Windows.Point();
        // armed means a press began on this card and has not moved too far; pending means an
        // action is queued or running. Both live per card in this closure.
        var armed = false;
        var pending = false;
        card.MouseLeftButtonDown += (_, e) =>
        {
            // The press point is kept so the release can be compared against it.
            pressed = e.GetPosition(card);
            armed = true;
            // Capturing the mouse makes the release arrive here even if the pointer leaves the
            // card first.
            card.CaptureMouse();
            e.Handled = true;
        };
        card.MouseMove += (_, e) =>
        {
            // After disarming, further moves are ignored until the next press.
            if (!armed) return;
            var p = e.GetPosition(card);
            // Moving more than 6 px on either axis turns the press into a drag: pressing at
            // (20,20) and moving to (27,20) gives dx = 7 > 6, so the release will do nothing.
            if (Math.Abs(p.X - pressed.X) > 6 || Math.Abs(p.Y - pressed.Y) > 6) armed = false;
        };
        card.MouseLeftButtonUp += (_, e) =>
        {
            // armed is read and cleared first, so every release disarms, whatever happens next.
            var wasArmed = armed;
            armed = false;
            // Capture is released before any early return, so the card never keeps the mouse after
            // a release.
            if (card.IsMouseCaptured) card.ReleaseMouseCapture();
            // pending blocks a second release from queueing the action again while the first one
            // is still waiting or running.
            if (!wasArmed || pending) return;
            var p = e.GetPosition(card);
            // The release point is checked again because a fast press and release may bring no
            // MouseMove to do it.
            if (Math.Abs(p.X - pressed.X) > 6 || Math.Abs(p.Y - pressed.Y) > 6) return;
            e.Handled = true;
            // pending is set before queueing and cleared in the wrapper's finally, so it resets
            // even when onClick throws.
            pending = true;
            Trigger(card, () =>
            {
                // Synchronous failures of the action appear as a warning box titled with the
                // toolbox name instead of propagating into the dispatcher.
                try { onClick(); }
                catch (Exception ex) { NovaMessageBox.Show(ex.Message, "百宝箱", MessageBoxButton.OK, MessageBoxImage.Warning); }
                finally { pending = false; }
            });
        };
        // If capture is taken away, for example by a dialog or another window, the press is
        // dropped and the following release does nothing.
        card.LostMouseCapture += (_, _) => armed = false;
        // The title doubles as the automation name, because the card itself has no text property
        // for accessibility tools to read.
        System.Windows.Automation.AutomationProperties.SetName(card, title);
        return card;
    }

    /// <summary>
    /// Shows a wait cursor, then queues the action at Background priority, so the current mouse
    /// event finishes and the cursor can repaint before the work starts. The finally restores the
    /// hand cursor; for an async action that happens at its first await, not when it completes.
    /// </summary>
    static void Trigger(FrameworkElement host, Action onClick)
    {
        host.Cursor = System.Windows.Input.Cursors.Wait;
        host.Dispatcher.BeginInvoke(new Action(() =>
        {
            try { onClick(); }
            finally { host.Cursor = System.Windows.Input.Cursors.Hand; }
        }), System.Windows.Threading.DispatcherPriority.Background);
    }

    /// <summary>
    /// Returns true only for a non-blank game path; otherwise it shows an informational box and
    /// returns false.
    /// </summary>
    static bool EnsureGamePath()
    {
        if (!string.IsNullOrWhiteSpace(Core.GamePath)) return true;
        NovaMessageBox.Show("还没有设置游戏目录，请先到设置页指定。", "百宝箱",
            MessageBoxButton.OK, MessageBoxImage.Information);
        return false;
    }

    static void OpenSubDir(string name)
    {
        if (!EnsureGamePath()) return;
        OpenDir(System.IO.Path.Combine(Core.GamePath, name));
    }

    /// <summary>
    /// All failures, including the Process.Start call, end up in a message box; nothing is thrown
    /// to the caller.
    /// </summary>
    static void OpenDir(string path)
    {
        try
        {
            if (string.IsNullOrWhiteSpace(path))
            {
                NovaMessageBox.Show("还没有设置游戏目录，请先到设置页指定。", "百宝箱",
                    MessageBoxButton.OK, MessageBoxImage.Information);
                return;
            }
            if (!Directory.Exists(path))
            {
                NovaMessageBox.Show("目录还不存在，先安装或启动一次游戏吧。", "百宝箱",
                    MessageBoxButton.OK, MessageBoxImage.Information);
                return;
            }
            // The path is wrapped in quotes so explorer receives a folder name that contains
            // spaces as one argument.
            Process.Start(new ProcessStartInfo("explorer.exe", $"\"{path}\"") { UseShellExecute = true });
        }
        catch (Exception ex) { NovaMessageBox.Show(ex.Message, "百宝箱", MessageBoxButton.OK, MessageBoxImage.None); }
    }

    /// <summary>
    /// UseShellExecute hands the address to the system's default handler, normally the browser; any
    /// failure is ignored.
    /// </summary>
    static void OpenSite()
    {
        try { Process.Start(new ProcessStartInfo("https://launcher.example:8443") { UseShellExecute = true }); }
        catch { /* 打不开浏览器就算了 */ }
    }

    /// <summary>
    /// Resolves an instance: the selected one first, else the one whose Id matches LastInstanceId
    /// in the game folder's list. inst may stay null, in which case the recommendation is still
    /// built and applied without an instance.
    /// </summary>
    internal static async void AutoOptimize()
    {
        try
        {
            var inst = Core.SelectedInstance;
            if (inst == null && !string.IsNullOrWhiteSpace(Core.GamePath))
            {
                inst = VersionResolver.ListInstances(Core.GamePath).FirstOrDefault(i => i.Id == Core.Settings.LastInstanceId);
            }
            // A running instance is refused before any recommendation is built, so nothing is
            // changed while that game is open.
            if (inst != null && Core.IsInstanceRunning(inst.Id))
            {
                NovaMessageBox.Show("该实例正在运行，请先关闭游戏再应用自动优化。", "AI 自动优化",
                    MessageBoxButton.OK, MessageBoxImage.Warning);
                return;
            }
            // Building may await; the user sees the summary and must answer Yes before Apply
            // changes any setting.
            var rec = await AutoTuneService.BuildAsync(inst, Core.Settings);
            var go = NovaMessageBox.Show(rec.Summary() + "\n\n是否应用这些设置？", "AI 自动优化",
                MessageBoxButton.YesNo, MessageBoxImage.Question);
            if (go != MessageBoxResult.Yes) return;
            AutoTuneService.Apply(rec, inst, Core.Settings);
            MainWindow.Instance?.SetStatus(Loc.T("AI 自动优化已应用"), true);
            // The confirmation always names the memory size; the Java label appears only when not
            // empty, and the JVM part only when an instance was found.
            NovaMessageBox.Show(
                $"已应用：{rec.MaxMemory} MB 内存" + (string.IsNullOrEmpty(rec.JavaLabel) ? "" : " · " + rec.JavaLabel) + (inst == null ? "" : " · JVM 参数已合并"),
                "AI 自动优化", MessageBoxButton.OK, MessageBoxImage.Information);
        }
        catch (Exception ex)
        {
            // Any failure from lookup, building or applying ends here with a warning prefixed by
            // the failure text.
            NovaMessageBox.Show("自动优化失败：" + ex.Message, "AI 自动优化", MessageBoxButton.OK, MessageBoxImage.Warning);
        }
    }

    /// <summary>
    /// Optimize runs on a pool thread; its before and after numbers are formatted for display.
    /// </summary>
    static async void OptimizeMemory()
    {
        var result = await Task.Run(MemoryOptimizer.Optimize);
        var message =
            "内存优化完成\n\n" +
            "工作集：" + MemoryOptimizer.FormatBytes(result.BeforeWorkingSet) + " → " +
            MemoryOptimizer.FormatBytes(result.AfterWorkingSet) + "\n" +
            "释放：" + MemoryOptimizer.FormatBytes(result.Released) + "\n" +
            "托管内存：" + MemoryOptimizer.FormatBytes(result.ManagedBefore) + " → " +
            MemoryOptimizer.FormatBytes(result.ManagedAfter);
        // A release under 1 MiB (1,048,576 bytes) adds a note that little could be reclaimed.
        if (result.Released < 1024L * 1024L)
        {
            message += "\n\n当前占用已经比较低，暂时没有太多可回收的内存。";
        }
        NovaMessageBox.Show(message, "内存优化", MessageBoxButton.OK, MessageBoxImage.Information);
    }

    /// <summary>
    /// Targets are the verify cache file in the data folder and the files directly inside the
    /// game's logs folder; GetFiles does not descend into subfolders.
    /// </summary>
    static async void CleanCache()
    {
        var targets = new List<string>();
        var verify = Path.Combine(SettingsService.AppDataDir, "verify-cache.json");
        if (File.Exists(verify)) targets.Add(verify);
        // 游戏目录下的部分缓存也可清理（日志）
        if (!string.IsNullOrWhiteSpace(Core.GamePath))
        {
            var logs = Path.Combine(Core.GamePath, "logs");
            if (Directory.Exists(logs))
                foreach (var f in Directory.GetFiles(logs)) targets.Add(f);
        }
        // Size is summed before the empty check; an empty list sums to 0 and leaves through the
        // next branch.
        var size = targets.Sum(SizeOf);
        if (targets.Count == 0)
        {
            NovaMessageBox.Show("没有找到可清理的缓存。", "清理缓存",
                MessageBoxButton.OK, MessageBoxImage.Information); return;
        }
        // The running-game check comes after the empty check, so "nothing to clean" can still be
        // shown while a game runs.
        if (Core.HasRunningGame)
        {
            NovaMessageBox.Show("游戏正在运行，先关闭游戏再清理缓存。", "清理缓存",
                MessageBoxButton.OK, MessageBoxImage.Warning); return;
        }
        var ok = NovaMessageBox.Show(
            $"将清理 {targets.Count} 个文件，约 {MemoryOptimizer.FormatBytes(size)}。\n\n包括游戏 logs 与启动器校验缓存，不会删除存档、模组或账号。是否继续？",
            "清理缓存", MessageBoxButton.YesNo, MessageBoxImage.Question);
        if (ok != MessageBoxResult.Yes) return;
        string? error = null;
        // Deletion runs off the UI thread; each file is tried even after a failure, and only the
        // first error message is kept.
        await Task.Run(() =>
        {
            foreach (var f in targets)
            {
                try { if (File.Exists(f)) File.Delete(f); }
                catch (Exception ex) { error ??= ex.Message; }
            }
        });
        // The success text reuses the size estimated before deletion, not a recount.
        if (error != null)
            NovaMessageBox.Show("部分文件未能删除：" + error, "清理缓存", MessageBoxButton.OK, MessageBoxImage.Warning);
        else
            NovaMessageBox.Show($"清理完成，释放约 {MemoryOptimizer.FormatBytes(size)}。", "清理缓存",
                MessageBoxButton.OK, MessageBoxImage.Information);
    }

    /// <summary>
    /// Here the running-game check comes first, before the temp folder is scanned.
    /// </summary>
    static async void CleanTemp()
    {
        if (Core.HasRunningGame)
        {
            NovaMessageBox.Show("游戏正在运行，先关闭游戏再清理临时文件。", "清理临时文件",
                MessageBoxButton.OK, MessageBoxImage.Warning);
            return;
        }
        // ToList fixes one snapshot, so the count, the size and the deleted set all refer to the
        // same paths.
        var targets = TempTargets().ToList();
        var size = targets.Sum(SizeOf);
        if (targets.Count == 0)
        {
            NovaMessageBox.Show("没有找到 Nova 的临时文件。", "清理临时文件",
                MessageBoxButton.OK, MessageBoxImage.Information);
            return;
        }
        var ok = NovaMessageBox.Show(
            $"将清理 {targets.Count} 个临时文件 / 目录，约 {MemoryOptimizer.FormatBytes(size)}。\n\n" +
            "只删除 Nova 自己的更新、Java、加载器临时目录，不影响其他程序。是否继续？",
            "清理临时文件", MessageBoxButton.YesNo, MessageBoxImage.Question);
        if (ok != MessageBoxResult.Yes) return;
        string? error = null;
        await Task.Run(() =>
        {
            // Directories are removed recursively; a path that vanished since the scan matches
            // neither branch and is skipped without error.
            foreach (var path in targets)
            {
                try
                {
                    if (Directory.Exists(path)) Directory.Delete(path, recursive: true);
                    else if (File.Exists(path)) File.Delete(path);
                }
                catch (Exception ex) { error ??= ex.Message; }
            }
        });
        if (error != null)
            NovaMessageBox.Show("部分临时文件未能删除：" + error, "清理临时文件", MessageBoxButton.OK, MessageBoxImage.Warning);
        else
            NovaMessageBox.Show($"清理完成，释放约 {MemoryOptimizer.FormatBytes(size)}。", "清理临时文件",
                MessageBoxButton.OK, MessageBoxImage.Information);
    }

    /// <summary>
    /// Each pattern is queried twice under the temp folder, once for folders and once for files.
    /// "NovaUpdate" has no wildcard, so it matches only that exact name.
    /// </summary>
    static IEnumerable<string> TempTargets()
    {
        var temp = Path.GetTempPath();
        // Nova 临时目录按前缀识别，不误删系统其它程序的创建在 TEMP 下的内容
        string[] prefixes = ["NovaUpdate", "nova-update-*", "nova-java-*", "nova-loader-*", "nova-terracotta-*"];
        foreach (var pattern in prefixes)
        {
            // The enumeration is lazy, so these lookups only run when CleanTemp calls ToList.
            foreach (var dir in SafeEnumerate(() => Directory.GetDirectories(temp, pattern))) yield return dir;
            foreach (var file in SafeEnumerate(() => Directory.GetFiles(temp, pattern))) yield return file;
        }
    }

    static IEnumerable<string> SafeEnumerate(Func<string[]> get)
    {
        // Any exception from the lookup, such as an unreadable temp folder, becomes an empty
        // result, so one failing pattern does not stop the others.
        try { return get(); } catch { return Array.Empty<string>(); }
    }

    /// <summary>
    /// Returns a file's length, or the recursive total for a directory, and 0 for a missing path.
    /// Unreadable files count as 0 instead of failing the sum.
    /// </summary>
    static long SizeOf(string path)
    {
        try
        {
            if (File.Exists(path)) return new FileInfo(path).Length;
            if (!Directory.Exists(path)) return 0;
            return Directory.EnumerateFiles(path, "*", SearchOption.AllDirectories)
                .Sum(f => { try { return new FileInfo(f).Length; } catch { return 0L; } });
        }
        catch { return 0; }
    }

    /// <summary>
    /// Two independent checks: a GET to BaseUrl plus "/healthz" with an 8-second timeout, then a
    /// DNS lookup of the base address's host. A failure in one is recorded and the other still
    /// runs.
    /// </summary>
    static async void NetworkDiagnostics()
    {
        var sb = new System.Text.StringBuilder();
        var baseUrl = PlatformService.BaseUrl;
        sb.AppendLine("Nova 服务：" + baseUrl);
        using var http = new System.Net.Http.HttpClient { Timeout = TimeSpan.FromSeconds(8) };
        var sw = Stopwatch.StartNew();
        try
        {
            // The measured time covers the wait for response headers; any status code counts as
            // reachable and is shown as a number, for example "HTTP 200 · 85 ms".
            using var r = await http.GetAsync(baseUrl + "/healthz");
            sw.Stop();
            sb.AppendLine($"健康检查：HTTP {(int)r.StatusCode} · {sw.ElapsedMilliseconds} ms");
        }
        catch (Exception ex) { sw.Stop(); sb.AppendLine("健康检查失败：" + ex.Message); }
        try
        {
            // A malformed base address throws here and is reported as a DNS failure.
            var uri = new Uri(baseUrl);
            var dnsWatch = Stopwatch.StartNew();
            var addrs = await System.Net.Dns.GetHostAddressesAsync(uri.Host);
            dnsWatch.Stop();
            sb.AppendLine($"DNS：{string.Join(", ", addrs.Select(a => a.ToString()))} · {dnsWatch.ElapsedMilliseconds} ms");
        }
        catch (Exception ex) { sb.AppendLine("DNS 解析失败：" + ex.Message); }
        sb.AppendLine($"本机时间：{DateTime.Now:yyyy-MM-dd HH:mm:ss}");
        sb.AppendLine();
        sb.AppendLine("如果延迟偏高，可以在「设置 → 下载源」切换镜像，或检查代理 / DNS。");
        NovaMessageBox.Show(sb.ToString(), "网络诊断", MessageBoxButton.OK, MessageBoxImage.Information);
    }

    static void PortCheck()
    {
        // Only active TCP listeners are checked, on any local address; nothing is bound or
        // connected, so "free" just means no listener was found at that moment.
        int[] ports = [25565, 25566, 25577, 3333];
        var listening = System.Net.NetworkInformation.IPGlobalProperties.GetIPGlobalProperties().GetActiveTcpListeners();
        var sb = new System.Text.StringBuilder();
        foreach (var port in ports)
        {
            var used = listening.Any(l => l.Port == port);
            sb.AppendLine($"{port}：{(used ? "已被占用" : "空闲")}");
        }
        sb.AppendLine();
        sb.AppendLine("25565 是 Minecraft 默认端口；如果联机失败，先确认端口没有被其他程序占用。");
        NovaMessageBox.Show(sb.ToString(), "端口检测", MessageBoxButton.OK, MessageBoxImage.Information);
    }

    /// <summary>
    /// Scans for runtimes only when the list is empty, storing the result in settings and saving. A
    /// failed scan leaves the list empty, and the report below says so.
    /// </summary>
    static async void JavaDiagnostics()
    {
        if (Core.Settings.Javas.Count == 0)
        {
            try
            {
                var settings = Core.Settings;
                settings.Javas = await Task.Run(() => JavaService.ScanJavas(Core.Settings));
                Core.SaveAll();
            }
            catch { /* 忽略，下面会显示空 */ }
        }
        var sb = new System.Text.StringBuilder();
        if (Core.Settings.Javas.Count == 0)
        {
            sb.AppendLine("没有检测到 Java 运行时。");
            sb.AppendLine();
            sb.AppendLine("可以到「设置 → Java 运行时」自动安装 Java 21，或手动指定 java.exe。");
        }
        else
        {
            sb.AppendLine("已检测到 " + Core.Settings.Javas.Count + " 个 Java：");
            foreach (var j in Core.Settings.Javas)
            {
                sb.AppendLine();
                sb.AppendLine("· " + j.Display);
                sb.AppendLine("  " + j.JavaPath);
            }
            // Asks for the best runtime of version 21 or above; a null result becomes the warning
            // line.
            var best = JavaService.BestJavaFor(Core.Settings.Javas, 21, null);
            sb.AppendLine();
            sb.AppendLine(best == null ? "没有找到 Java 21+，部分新版本可能无法启动。" : "推荐用于新版本：" + best);
        }
        NovaMessageBox.Show(sb.ToString(), "Java 检测", MessageBoxButton.OK, MessageBoxImage.Information);
    }

    /// <summary>
    /// Writes a plain-text report to the desktop: app, system and runtime versions, the game
    /// folder, the known Java runtimes and the last 240 log lines.
    /// </summary>
    static async void ExportDiagnostics()
    {
        string? saved = null;
        string? error = null;
        try
        {
            var sb = new System.Text.StringBuilder();
            sb.AppendLine("Nova 诊断报告");
            sb.AppendLine("时间：" + DateTime.Now.ToString("yyyy-MM-dd HH:mm:ss"));
            sb.AppendLine("版本：" + AppInfo.Version);
            sb.AppendLine("系统：" + System.Runtime.InteropServices.RuntimeInformation.OSDescription);
            sb.AppendLine(".NET：" + Environment.Version);
            sb.AppendLine("游戏目录：" + Core.GamePath);
            sb.AppendLine("Java：");
            if (Core.Settings.Javas.Count == 0) sb.AppendLine("  （未检测到）");
            foreach (var j in Core.Settings.Javas) sb.AppendLine("  · " + j.Display + " — " + j.JavaPath);
            sb.AppendLine();
            sb.AppendLine("最近日志：");
            var logs = await Task.Run(LogBus.Snapshot);
            // Keeps only the last 240 lines: with 1000 lines it skips 760; with 100 it skips none.
            foreach (var line in logs.Skip(Math.Max(0, logs.Count - 240))) sb.AppendLine(line);

            // The file name carries the time down to the second, so two exports within the same
            // second would target one file name.
            var path = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.DesktopDirectory),
                $"nova-diagnostics-{DateTime.Now:yyyyMMdd-HHmmss}.txt");
            await Task.Run(() => File.WriteAllText(path, sb.ToString(), System.Text.Encoding.UTF8));
            saved = path;
        }
        catch (Exception ex) { error = ex.Message; }
        // Any error reached in the try, including a failed write, is shown instead of the saved
        // path.
        if (error != null)
            NovaMessageBox.Show(error, "导出诊断", MessageBoxButton.OK, MessageBoxImage.None);
        else
            NovaMessageBox.Show("诊断报告已保存到：\n" + saved, "导出诊断",
                MessageBoxButton.OK, MessageBoxImage.Information);
    }
}
