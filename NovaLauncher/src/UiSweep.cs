/*
 * Renders the main window's pages and a set of dialogs to PNG files for visual inspection.
 * RunAsync reads theme and language from the --uasweep argument and applies them in memory with
 * animations off. It then walks every page at three window sizes and captures an empty server
 * list, the folder manager with long, Chinese and missing entries, and the input,
 * running-instance, mod-update, message and instance-detail dialogs. Fixed delays let layout
 * settle before each capture, and Shot does the rendering. Afterwards it restores settings in
 * memory, patches three fields in the settings file and shuts the application down.
 */
using System.IO;
using System.Windows;
using System.Windows.Media;
using System.Windows.Threading;
using NovaLauncher.Models;
using NovaLauncher.Pages;
using NovaLauncher.Services;

namespace NovaLauncher;

/// <summary>无窗口的 UI 扫描：--uasweep=dark|light ，遍历页面与典型弹窗，
/// 逐个渲染到 NovaData\shots\ 下，用于肉眼检查空状态、较差窗口大小与弹窗布局。
/// 仅改运行时主题/语言，不落盘设置；结束后恢复设置并退出。</summary>
public static class UiSweep
{
    /// <summary>
    /// Every page is shot once per size, so each size adds ten images to the folder.
    /// </summary>
    private static readonly (double W, double H)[] Sizes = { (1020, 700), (1180, 740), (1400, 900) };

    public static async Task RunAsync(string[] args)
    {
        string? arg = args.FirstOrDefault(a => a.StartsWith("--uasweep=", StringComparison.OrdinalIgnoreCase));
        // The text after the prefix is split on commas, for example "--uasweep=light,en" gives
        // ["light", "en"]; with no argument the list is just ["dark"].
        string[] combos = (arg?["--uasweep=".Length..] ?? "dark")
            .Split(',', StringSplitOptions.RemoveEmptyEntries).Select(s => s.Trim()).ToArray(); // e.g. light,en
        // Light wins whenever "light" appears, so "dark,light" still sweeps in light.
        bool light = combos.Any(c => c.Equals("light", StringComparison.OrdinalIgnoreCase));
        // The first token that is neither "light" nor "dark" is the language: "light,en" gives
        // "en" and combo "light-en", while a bare "dark" falls back to "zh-CN" and combo
        // "dark-zh-CN".
        string lang = combos.FirstOrDefault(c => !c.Equals("light", StringComparison.OrdinalIgnoreCase) && !c.Equals("dark", StringComparison.OrdinalIgnoreCase)) ?? "zh-CN"; // light-zh-CN,light-en
        string combo = (light ? "light" : "dark") + "-" + lang;

        App.UiTestMode = true;
        // The original values are captured before anything changes, so the end of the method can
        // put them back.
        string originalTheme = App.Settings.ThemeMode;
        string originalLang = App.Settings.Language;
        bool originalAnimations = App.Settings.EnableAnimations;
        App.Settings.ThemeMode = light ? "light" : "dark";
        App.Settings.EnableAnimations = false;
        // 真正切换主题资源（主窗口的 DynamicResource 才会变）
        var merged = Application.Current.Resources.MergedDictionaries;
        // Only the first merged dictionary is replaced with the theme file; with no merged
        // dictionaries the current theme resources stay in place.
        if (merged.Count > 0)
            merged[0] = new ResourceDictionary { Source = new Uri("pack://application:,,,/Themes/" + (light ? "Light" : "Dark") + ".xaml", UriKind.Absolute) };
        // Translations are loaded before Set picks the language, so Set has tables to choose from.
        Loc.LoadAll();
        Loc.Set(lang);
        App.Settings.Language = lang; // 顺带校验语言绑定与非 ASCII 标签截断

        // Each theme and language combo writes into its own folder, so sweeps with different
        // combos do not overwrite each other's images.
        string dir = Path.Combine(SettingsService.AppDataDir, "shots", "sweep-" + combo);
        Directory.CreateDirectory(dir);

        var win = new MainWindow { Width = 1180, Height = 740, WindowStartupLocation = WindowStartupLocation.Manual, Left = 40, Top = 40, ShowInTaskbar = false };
        win.Show();
        win.RefreshAccountCard();
        // Gives the freshly shown window time to load and lay out before the first capture.
        await Task.Delay(1400);

        string[] pages = { "home", "instances", "download", "mods", "multi", "ai", "accounts", "console", "tools", "settings" };

        // 窗口尺寸较差场景：最小 / 默认 / 较大
        foreach (var (w, h) in Sizes)
        {
            win.WindowState = WindowState.Normal;
            win.Left = 40; win.Top = 40; // 防出屏
            win.Width = w; win.Height = h;
            // Lets the resize take effect before the pages are walked at the new size.
            await Task.Delay(500);
            foreach (var p in pages)
            {
                win.Navigate(p);
                await Task.Delay(1100);
                Shot(win, Path.Combine(dir, $"{w:0}x{h:0}-{p}.png"));
            }
        }

        // 空状态：主页服务器列表为空
        {
            // The server list and sort are saved so the empty list is only shown for this one
            // capture.
            var saved = App.Settings.Servers;
            var savedSort = App.Settings.ServerSort;
            App.Settings.Servers = new List<SavedServer>();
            win.WindowState = WindowState.Normal; win.Width = 1180; win.Height = 740;
            win.Navigate("home");
            await Task.Delay(1100);
            Shot(win, Path.Combine(dir, "1180x740-home-empty-servers.png"));
            App.Settings.Servers = saved;
            App.Settings.ServerSort = savedSort;
        }

        // 文件夹管理：超长 / 中文名 + 不存在的文件夹 + 临时文件夹
        var fs = App.Settings;
        // A null folder list is replaced by an empty one, so the Clear and Add calls below always
        // have a list.
        var folders = fs.GameFolders ??= new List<GameFolderEntry>();
        var savedFolders = folders.ToList(); // 同进程会写盘，关掉窗口后还原
        string tempDir = Path.Combine(Path.GetTempPath(), "NovaSweep-非常长的文件夹名称用来测试截断与折行-0123456789");
        // A failure to create the temporary folder is ignored, and the dialog then shows it as an
        // ordinary entry whose path may not exist.
        try { Directory.CreateDirectory(tempDir); } catch { }
        folders.Clear();
        // Three entries with different LastUsed ages, today, one day and nine days back, exercise
        // the dialog's ordering and labels.
        folders.Add(new GameFolderEntry { Path = App.Settings.GamePath, LastUsed = DateTime.Now });
        folders.Add(new GameFolderEntry { Path = tempDir, Name = "超长自定义名称非常长的测试文件夹名称abcdefghijklmnop", LastUsed = DateTime.Now.AddDays(-1) });
        folders.Add(new GameFolderEntry { Path = @"C:\NovaSweep\不存在的文件夹路径", Name = "缺失文件夹", LastUsed = DateTime.Now.AddDays(-9) });
        var gf = new GameFolderWindow { WindowStartupLocation = WindowStartupLocation.Manual, Left = 200, Top = 60, ShowInTaskbar = false, Owner = win };
        gf.Show(); await Task.Delay(1200);
        Shot(gf, Path.Combine(dir, "dlg-gamefolder.png"));
        gf.Width = 560; gf.Height = 500; await Task.Delay(500); // 较差尺寸
        Shot(gf, Path.Combine(dir, "dlg-gamefolder-narrow.png"));
        gf.Close();
        folders.Clear();
        // Puts back the entries copied before the sweep, in their original order.
        foreach (var f in savedFolders) folders.Add(f);

        // 输入框与结构化弹窗（超长预填值）
        var iw = new InputWindow(Loc.T("重命名文件夹"), "很长很长的预填名称——用来检查输入框与按钮在窄弹窗里的排布0123456789")
            { WindowStartupLocation = WindowStartupLocation.Manual, Left = 240, Top = 120, ShowInTaskbar = false };
        iw.Show(); await Task.Delay(700);
        Shot(iw, Path.Combine(dir, "dlg-input.png"));
        iw.Close();

        var rw = new RunningInstancesWindow { WindowStartupLocation = WindowStartupLocation.Manual, Left = 260, Top = 80, ShowInTaskbar = false, Owner = win };
        rw.Show(); await Task.Delay(900);
        Shot(rw, Path.Combine(dir, "dlg-running-empty.png")); // 无运行实例的空态
        rw.Close();

        // 更新模组：预览态（纯查询不落盘）
        var updates = new List<ModUpdateInfo>
        {
            new() { FileName = "sodium-fabric-0.6.13+mc1.21.very-long-name-example.jar", LatestVersion = "0.6.13+mc1.21.4", LatestFileName = "sodium-fabric-0.6.13+mc1.21.4-very-long-refreshed.jar", Size = 1234567, FilePath = "x" },
            new() { FileName = "fabric-api-0.119.4.jar", LatestVersion = "0.120.0", LatestFileName = "fabric-api-0.120.0+1.21.4.jar", Size = 2400000, FilePath = "x" },
        };
        var muw = new ModUpdateWindow("超长名称测试实例 Fabric 26.4-snapshot", updates) { WindowStartupLocation = WindowStartupLocation.Manual, Left = 260, Top = 100, ShowInTaskbar = false, Owner = win };
        muw.Show(); await Task.Delay(900);
        Shot(muw, Path.Combine(dir, "dlg-modupdate.png"));
        muw.Close();

        // 全局消息框：短文本 + 长文本
        await MsgBox(dir, () => new NovaDialogWindow("删除实例后无法恢复，确定继续吗？", "删除实例", MessageBoxButton.YesNo, MessageBoxImage.Warning), "dlg-msg-short.png");
        string longText = string.Join("\n", Enumerable.Range(1, 28).Select(i => $"第 {i} 行：这是一段足够长的诊断输出文本，用来验证超长内容下的滚动与布局表现。"));
        await MsgBox(dir, () => new NovaDialogWindow(longText, "Mod 体检 · 超长名称测试实例", MessageBoxButton.OK, MessageBoxImage.Information), "dlg-msg-long.png");

        // 实例详情（离线伪实例）
        var inst = new InstanceInfo
        {
            Id = "26.4-snapshot-test", DisplayName = "超长实例名称测试 Fabric 26.4 Snapshot 集成包",
            GameVersion = "26.4", LoaderName = "Fabric", LoaderVersion = "0.20.6", IsolatedOverride = "true",
            CreatedTime = DateTime.Now.AddDays(-30), LastPlayed = DateTime.Now.AddHours(-5), TimePlayed = 7325
        };
        // Path is assigned before CreateDirectory runs, so the instance keeps its path even if
        // creating the directory throws. A folder that the sweep made is removed after the dialog.
        bool instExisted = Directory.Exists(Path.Combine(App.Settings.GamePath, "versions", inst.Id));
        try { Directory.CreateDirectory(inst.Path = Path.Combine(App.Settings.GamePath, "versions", inst.Id)); } catch { }
        var dw = new InstanceDetailWindow(inst) { WindowStartupLocation = WindowStartupLocation.Manual, Left = 240, Top = 40, ShowInTaskbar = false, Owner = win };
        dw.Show(); await Task.Delay(1000);
        Shot(dw, Path.Combine(dir, "dlg-detail-overview.png"));
        // ShowTab is a non-public instance method reached through reflection; if it cannot be
        // found, no tab captures are taken.
        var showTab = dw.GetType().GetMethod("ShowTab", System.Reflection.BindingFlags.NonPublic | System.Reflection.BindingFlags.Instance);
        if (showTab != null)
            foreach (var t in new[] { "launch", "runs", "mods", "resourcepack", "shader", "worlds" })
            {
                // A tab that throws is ignored, and the capture below is still taken of whatever
                // the window shows.
                try { showTab.Invoke(dw, new object[] { t }); } catch { }
                await Task.Delay(700);
                Shot(dw, Path.Combine(dir, "dlg-detail-" + t + ".png"));
            }
        dw.Close();
        // Only a version folder that did not exist before the sweep is deleted, so a real instance
        // with the same id is kept.
        if (!instExisted) try { Directory.Delete(inst.Path, true); } catch { }
        try { Directory.Delete(tempDir, true); } catch { }
        win.Close();

        // 恢复设置
        App.Settings.ThemeMode = originalTheme;
        App.Settings.Language = originalLang;
        App.Settings.EnableAnimations = originalAnimations;
        Loc.Set(originalLang);
        // Errors while writing the file are ignored, so shutdown still runs.
        try { RestoreThemeFields(originalTheme, originalLang, originalAnimations); } catch { }
        Application.Current.Shutdown();
    }

    /// <summary>
    /// Writes the original theme, language and animations flag back into the settings file on
    /// disk, because the sweep changed them at runtime. Only these three fields are touched; the
    /// rest of the file stays as the process left it.
    /// </summary>
    private static void RestoreThemeFields(string theme, string lang, bool animations)
    {
        string path = SettingsService.SettingsPath;
        // Without a settings file there is nothing to patch.
        if (!File.Exists(path)) return;
        string json = File.ReadAllText(path);
        bool changed = false;
        json = ReplaceJsonStringField(json, "ThemeMode", theme, ref changed);
        json = ReplaceJsonStringField(json, "Language", lang, ref changed);
        // EnableAnimations is a JSON bool, so it is put back through its own match.
        var anim = System.Text.RegularExpressions.Regex.Match(json, "\"EnableAnimations\"\\s*:\\s*(?<v>true|false)").Groups["v"];
        // The bool is rewritten only when it differs, and changed marks that the file needs
        // writing.
        if (anim.Success && anim.Value != (animations ? "true" : "false"))
        { json = json[..anim.Index] + (animations ? "true" : "false") + json[(anim.Index + anim.Length)..]; changed = true; }
        // The file is written only when at least one of the three fields actually changed.
        if (changed) File.WriteAllText(path, json);
    }

    private static string ReplaceJsonStringField(string json, string field, string value, ref bool changed)
    {
        // Only the first quoted string value without embedded quotes is matched; a field that is
        // missing or not a string leaves the JSON as it was.
        var match = System.Text.RegularExpressions.Regex.Match(json, "\"" + field + "\"\\s*:\\s*\"(?<v>[^\"]*)\"");
        if (!match.Success || match.Groups["v"].Value == value) return json;
        changed = true;
        // The whole match is replaced, so the field comes back as "field": "value" with
        // single-space formatting whatever spacing it had before.
        return json[..match.Index] + $"\"{field}\": \"{value}\"" + json[(match.Index + match.Length)..];
    }

    /// <summary>渲染全局消息框并截图。</summary>
    private static async Task MsgBox(string dir, Func<Window> make, string name)
    {
        // Any failure building, showing or capturing the dialog is ignored, so the sweep moves on
        // to the next step.
        try
        {
            var w = make();
            w.WindowStartupLocation = WindowStartupLocation.Manual;
            w.Left = 300; w.Top = 140; w.ShowInTaskbar = false;
            w.Show();
            await Task.Delay(700);
            Shot(w, Path.Combine(dir, name));
            w.Close();
        }
        catch { }
        // A short pause after closing lets the next dialog open on a settled window.
        await Task.Delay(150);
    }

    internal static void Shot(Window w, string path)
    {
        try
        {
            // Only the window content is rendered, not the window frame; content that is not a
            // Visual produces no file.
            if (w.Content is not Visual v) return;
            // Forces a layout pass so ActualWidth and ActualHeight are current before the bitmap
            // is sized.
            w.UpdateLayout();
            var dpi = VisualTreeHelper.GetDpi(w);
            // The bitmap size is the window size rounded up and never below 1, for example 1179.4
            // wide becomes 1180, and it is rendered at the window's DPI.
            var rtb = new System.Windows.Media.Imaging.RenderTargetBitmap(
                Math.Max(1, (int)Math.Ceiling(w.ActualWidth)), Math.Max(1, (int)Math.Ceiling(w.ActualHeight)),
                dpi.PixelsPerInchX, dpi.PixelsPerInchY, System.Windows.Media.PixelFormats.Pbgra32);
            rtb.Render(v);
            var enc = new System.Windows.Media.Imaging.PngBitmapEncoder();
            enc.Frames.Add(System.Windows.Media.Imaging.BitmapFrame.Create(rtb));
            // File.Create overwrites any earlier image at the same path.
            using var fs = File.Create(path);
            enc.Save(fs);
        }
        catch { }
    }
}
