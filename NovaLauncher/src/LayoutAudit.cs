/*
 * Drives the main window and a set of dialogs through a scripted layout check and writes the
 * findings to a log file named for the theme and language. RunAsync switches theme, language and
 * animations in the live settings. It then resizes the main window through four sizes and visits
 * each page, waiting until loading text is gone before Report measures the page. AuditDialogs
 * opens each dialog with long sample content, reports it and closes it. Report walks the visual
 * tree through the All extension, clips element bounds to scroll viewports and to the window, and
 * logs OUT and OVERLAP lines. At the end the settings are restored in memory and in the settings
 * file, and the application shuts down.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using System.Windows.Media;
using System.IO;

namespace NovaLauncher
{
    /// <summary>
    /// Headless layout QA. Run: NovaLauncher.exe --layoutaudit=dark,zh-CN  (comma list: light, dark, zh-CN, en-US)
    /// Walks every page at representative window sizes under the requested theme/language,
    /// plus the modal dialogs, and reports content that is off-window or overlapping.
    /// Writes a report into the app data dir and exits with the window closed.
    /// </summary>
    public static class LayoutAudit
    {
        /// <summary>
        /// Window sizes as width by height, from smallest to largest. Every page is measured at
        /// each size, so the ten pages give forty page reports.
        /// </summary>
        static readonly (double W, double H)[] Sizes = {(900, 600), (1020, 660), (1180, 740), (1400, 900)};

        public static async Task RunAsync(string[] args)
        {
            // Only the first argument with this prefix counts, matched case-insensitively. With no
            // such argument the audit runs dark with zh-CN.
            string arg = args.FirstOrDefault(a => a.StartsWith("--layoutaudit=", StringComparison.OrdinalIgnoreCase));
            string raw = arg?.Substring("--layoutaudit=".Length) ?? "dark,zh-CN";
            var parts = raw.Split(',', StringSplitOptions.RemoveEmptyEntries).Select(p => p.Trim()).ToArray();
            // Light is chosen if the token appears anywhere in the list; otherwise the theme is
            // dark.
            bool light = parts.Any(p => p.Equals("light", StringComparison.OrdinalIgnoreCase));
            // The first token that is neither light nor dark becomes the language, taken as
            // written. For example, "light,en-US" gives light and en-US, and "dark" alone gives
            // dark and zh-CN.
            string lang = parts.FirstOrDefault(p => !p.Equals("light", StringComparison.OrdinalIgnoreCase) && !p.Equals("dark", StringComparison.OrdinalIgnoreCase)) ?? "zh-CN";

            App.UiTestMode = true;
            // The three settings the audit overwrites are captured first so they can be put back
            // after the run.
            string originalTheme = App.Settings.ThemeMode;
            string originalLang = App.Settings.Language;
            bool originalAnimations = App.Settings.EnableAnimations;
            App.Settings.ThemeMode = light ? "light" : "dark";
            // Animations are switched off so the fixed waits below measure layouts that are not
            // mid-transition.
            App.Settings.EnableAnimations = false;
            var dicts = Application.Current.Resources.MergedDictionaries;
            // Slot 0 of the merged dictionaries is treated as the theme slot and replaced. With no
            // merged dictionaries the theme resources stay as they are, even though ThemeMode now
            // names the requested theme.
            if (dicts.Count > 0) dicts[0] = new ResourceDictionary { Source = new Uri("pack://application:,,,/Themes/" + (light ? "Light" : "Dark") + ".xaml", UriKind.Absolute) };
            // Translations are loaded before Set selects the language that the labels and loading
            // markers are looked up in.
            Services.Loc.LoadAll();
            Services.Loc.Set(lang);
            App.Settings.Language = lang;

            // For example, layout-audit-dark-zh-CN.log in the app data directory. WriteAllText
            // replaces any earlier log for the same combination, and every later write appends to
            // it.
            string log = System.IO.Path.Combine(Services.SettingsService.AppDataDir, $"layout-audit-{(light ? "light" : "dark")}-{lang}.log");
            System.IO.File.WriteAllText(log, $"=== layout-audit {(light ? "light" : "dark")}-{lang} {DateTime.Now:u}\n");

            // The window starts at a fixed spot and stays off the taskbar. The 1400 ms wait gives
            // the first page time to load before any resizing.
            var win = new MainWindow { Width = 1180, Height = 740, WindowStartupLocation = WindowStartupLocation.Manual, Left = 40, Top = 40, ShowInTaskbar = false };
            win.Show();
            win.RefreshAccountCard();
            await Task.Delay(1400);

            string[] pages = { "home", "instances", "download", "mods", "multi", "ai", "accounts", "console", "tools", "settings" };
            foreach (var (wW, wH) in Sizes)
            {
                // The window state is reset to Normal on each pass so the new Width and Height
                // take effect even if the window was maximized. The position is reset as well.
                win.WindowState = WindowState.Normal; win.Left = 40; win.Top = 40;
                win.Width = wW; win.Height = wH;
                await Task.Delay(500);
                foreach (var p in pages)
                {
                    // Each page gets a fixed 650 ms, then WaitSettled polls for loading text. The
                    // report tag reads like "900x600 page:home".
                    win.Navigate(p);
                    await Task.Delay(650);
                    await WaitSettled(win);
                    Report(win, log, $"{wW:0}x{wH:0} page:{p}");
                }
            }

            // Dialogs are audited while the main window is still open, because several of them use
            // it as their owner.
            await AuditDialogs(win, log);

            win.Close();
            // The in-memory settings are restored first, and the file on disk is then patched
            // separately. The audit changed ThemeMode, Language and EnableAnimations, and they may
            // have been saved to disk along the way.
            App.Settings.ThemeMode = originalTheme;
            App.Settings.Language = originalLang;
            App.Settings.EnableAnimations = originalAnimations;
            // Loc is switched back as well, since changing the setting alone does not change the
            // active language here.
            Services.Loc.Set(originalLang);

            // restore persisted settings theme/lang
            try
            {
                // Failures while patching the file are swallowed, so the DONE marker and the
                // shutdown still happen.
                RestoreThemeFields(originalTheme, originalLang, originalAnimations);
            }
            catch { }

            System.IO.File.AppendAllText(log, "=== DONE\n");
            // The exit code is 0 whatever the report contains.
            Application.Current.Shutdown(0);
        }

        /// <summary>
        /// Edits the settings JSON as text instead of reserializing it, so every other field and
        /// its formatting stay as they are on disk. A missing file is left alone, and the file is
        /// rewritten only when at least one value differs.
        /// </summary>
        static void RestoreThemeFields(string theme, string lang, bool animations)
        {
            string path = Services.SettingsService.SettingsPath;
            if (!System.IO.File.Exists(path)) return;
            string json = System.IO.File.ReadAllText(path);
            bool changed = false;
            json = ReplaceJsonStringField(json, "ThemeMode", theme, ref changed);
            json = ReplaceJsonStringField(json, "Language", lang, ref changed);
            // EnableAnimations is a JSON bool, so it is put back through its own match.
            var anim = System.Text.RegularExpressions.Regex.Match(json, "\"EnableAnimations\"\\s*:\\s*(?<v>true|false)").Groups["v"];
            // The value is spliced in by the group's index and length. For example, with false on
            // disk and animations true, the five characters "false" become "true".
            if (anim.Success && anim.Value != (animations ? "true" : "false"))
            { json = json[..anim.Index] + (animations ? "true" : "false") + json[(anim.Index + anim.Length)..]; changed = true; }
            if (changed) System.IO.File.WriteAllText(path, json);
        }

        /// <summary>
        /// Matches the first "field": "value" pair, with any whitespace around the colon and a
        /// value without quotes inside. It returns the text unchanged when the field is absent or
        /// already equal. Otherwise it rewrites the whole match in a fixed format, so "Language" :
        /// "en-US" with value zh-CN becomes "Language": "zh-CN".
        /// </summary>
        static string ReplaceJsonStringField(string json, string field, string value, ref bool changed)
        {
            var m = System.Text.RegularExpressions.Regex.Match(json, "\"" + field + "\"\\s*:\\s*\"(?<v>[^\"]*)\"");
            if (!m.Success) return json;
            if (m.Groups["v"].Value == value) return json;
            changed = true;
            return json.Substring(0, m.Index) + $"\"{field}\": \"{value}\"" + json.Substring(m.Index + m.Length);
        }

        static async Task AuditDialogs(Window owner, string log)
        {
            // Any language other than en-US and zh-Hant gets the simplified Chinese name.
            string longName = Services.Loc.Current == "en-US" ? "Long-name test instance Fabric 26.4 snapshot" :
                              Services.Loc.Current == "zh-Hant" ? "超長名稱測試實例 Fabric 26.4-snapshot" : "超长名称测试实例 Fabric 26.4-snapshot";
            // Five updates with long file and version strings, to test how the update list wraps
            // and truncates at the dialog's width.
            var updates = new List<Services.ModUpdateInfo>
            {
                new Services.ModUpdateInfo { FileName = "sodium-fabric-0.6.13+mc1.21.very-long-name-example.jar", LatestVersion = "0.6.13+mc1.21.4", LatestFileName = "sodium-fabric-0.6.13+mc1.21.4-very-long-refreshed.jar", Size = 1234567, FilePath = "x" },
                new Services.ModUpdateInfo { FileName = "fabric-api-0.119.4.jar", LatestVersion = "0.120.0", LatestFileName = "fabric-api-0.120.0+1.21.4.jar", Size = 2400000, FilePath = "x" },
                new Services.ModUpdateInfo { FileName = "iris-1.8.8+mc1.21.4.jar", LatestVersion = "1.9.0", LatestFileName = "iris-1.9.0+mc1.21.4-neoforge-and-fabric-double.jar", Size = 980000, FilePath = "x" },
                new Services.ModUpdateInfo { FileName = "lithium-fabric-0.15.4-mc26.4-snapshot-long.jar", LatestVersion = "0.15.5", LatestFileName = "lithium-fabric-0.15.5-mc26.4-snapshot-long-refresh.jar", Size = 660000, FilePath = "x" },
                new Services.ModUpdateInfo { FileName = "mod-menu-13.0.3.jar", LatestVersion = "13.0.4", LatestFileName = "mod-menu-13.0.4.jar", Size = 812345, FilePath = "x" },
            };
            await ShowAuditClose(new Pages.ModUpdateWindow(longName, updates) { WindowStartupLocation = WindowStartupLocation.Manual, Left = 260, Top = 100, ShowInTaskbar = false, Owner = owner }, log, "ModUpdateWindow");

            // The login window is driven inline rather than through ShowAuditClose because it is
            // reported in three modes before it closes.
            var lw = new LoginWindow { WindowStartupLocation = WindowStartupLocation.Manual, Left = 200, Top = 60, ShowInTaskbar = false, Topmost = false, Owner = owner };
            lw.Show();
            await Task.Delay(700);
            Report(lw, log, "LoginWindow:login");
            // SetMode is private and is found through reflection. If it is not found, only the
            // login mode is reported.
            var setMode = typeof(LoginWindow).GetMethod("SetMode", System.Reflection.BindingFlags.NonPublic | System.Reflection.BindingFlags.Instance);
            if (setMode != null)
            {
                setMode.Invoke(lw, new object[] { "register" });
                await Task.Delay(350);
                Report(lw, log, "LoginWindow:register");
                setMode.Invoke(lw, new object[] { "apikey" });
                await Task.Delay(350);
                Report(lw, log, "LoginWindow:apikey");
            }
            lw.Close();

            string longMsg = Services.Loc.Current == "en-US" ? "This instance cannot be restored after deletion. Continue?" : "删除实例后无法恢复，确定继续吗？";
            // This message dialog is given no owner and relies only on its manual position.
            await ShowAuditClose(new NovaDialogWindow(longMsg, Services.Loc.Current == "en-US" ? "Delete instance" : "删除实例", MessageBoxButton.YesNo, MessageBoxImage.Warning) { WindowStartupLocation = WindowStartupLocation.Manual, Left = 300, Top = 200, ShowInTaskbar = false }, log, "NovaMessageBox:short");
            // Twenty-eight long lines, so the message must scroll while the buttons stay inside
            // the dialog.
            string bigText = Services.Loc.Current == "en-US"
                ? string.Join("\n", Enumerable.Range(1, 28).Select(i => $"Line {i}: This diagnostic message is intentionally long to test scrolling and layout, ensuring buttons remain within the dialog bounds."))
                : string.Join("\n", Enumerable.Range(1, 28).Select(i => $"第 {i} 行：这是一段足够长的诊断输出文本，用来验证超长内容下的滚动与布局表现，避免按钮被挤出弹窗边界。"));
            await ShowAuditClose(new NovaDialogWindow(bigText, Services.Loc.Current == "en-US" ? "Mod check · long-name test instance" : "Mod 体检 · 超长名称测试实例", MessageBoxButton.OK, MessageBoxImage.Information) { WindowStartupLocation = WindowStartupLocation.Manual, Left = 300, Top = 80, ShowInTaskbar = false }, log, "NovaMessageBox:long");

            // Instance detail (overview + each tab) with a representative long-name instance
            var inst = new Models.InstanceInfo
            {
                Id = "26.4-snapshot-test",
                DisplayName = Services.Loc.Current == "en-US" ? "Long-name test instance Fabric 26.4 Snapshot" : "超长实例名称测试 Fabric 26.4 Snapshot 集成包",
                GameVersion = "26.4", LoaderName = "Fabric", LoaderVersion = "0.20.6", IsolatedOverride = "true",
                CreatedTime = DateTime.Now.AddDays(-30), LastPlayed = DateTime.Now.AddHours(-5), TimePlayed = 7325
            };
            // Path is assigned inside the argument, so it is already set before CreateDirectory
            // runs and stays set if creating the directory fails.
            try { System.IO.Directory.CreateDirectory(inst.Path = System.IO.Path.Combine(App.Settings.GamePath, "versions", inst.Id)); } catch { }
            var dw = new Pages.InstanceDetailWindow(inst) { WindowStartupLocation = WindowStartupLocation.Manual, Left = 240, Top = 40, ShowInTaskbar = false, Owner = owner };
            dw.Show();
            await Task.Delay(900);
            Report(dw, log, "InstanceDetail:overview");
            // ShowTab is also private. Errors from each tab switch are swallowed, and the tab is
            // still reported in whatever state it reached.
            var showTab = typeof(Pages.InstanceDetailWindow).GetMethod("ShowTab", System.Reflection.BindingFlags.NonPublic | System.Reflection.BindingFlags.Instance);
            if (showTab != null)
            {
                foreach (var tab in new[] { "launch", "runs", "mods", "resourcepack", "shader", "worlds" })
                {
                    try { showTab.Invoke(dw, new object[] { tab }); } catch { }
                    await Task.Delay(450);
                    Report(dw, log, "InstanceDetail:" + tab);
                }
            }
            dw.Close();

            // A null GameFolders list is replaced with an empty one first. A copy of the current
            // entries is kept so the same list object can be refilled afterwards.
            var gfList = App.Settings.GameFolders ?? (App.Settings.GameFolders = new List<Models.GameFolderEntry>());
            var savedFolders = gfList.ToList();
            string tempDir = System.IO.Path.Combine(System.IO.Path.GetTempPath(), "NovaAudit-非常长的文件夹名称用来测试截断与折行-0123456789");
            try { System.IO.Directory.CreateDirectory(tempDir); } catch { }
            gfList.Clear();
            gfList.Add(new Models.GameFolderEntry { Path = App.Settings.GamePath, LastUsed = DateTime.Now });
            gfList.Add(new Models.GameFolderEntry { Path = tempDir, Name = "超长自定义名称非常长的测试文件夹名称abcdefghijklmnop", LastUsed = DateTime.Now.AddDays(-1) });
            // This path is not created by the audit, so the entry normally points at a folder that
            // does not exist.
            gfList.Add(new Models.GameFolderEntry { Path = "C:\\NovaAudit\\不存在的文件夹路径", Name = "缺失文件夹", LastUsed = DateTime.Now.AddDays(-9) });
            await ShowAuditClose(new Pages.GameFolderWindow { WindowStartupLocation = WindowStartupLocation.Manual, Left = 260, Top = 60, ShowInTaskbar = false, Owner = owner }, log, "GameFolderWindow");
            // The temporary folder is deleted and the original entries are put back into the same
            // list instance.
            try { System.IO.Directory.Delete(tempDir, true); } catch { }
            gfList.Clear();
            foreach (var g in savedFolders) gfList.Add(g);

            await ShowAuditClose(new Pages.RunningInstancesWindow { WindowStartupLocation = WindowStartupLocation.Manual, Left = 260, Top = 80, ShowInTaskbar = false, Owner = owner }, log, "RunningInstancesWindow");
            await ShowAuditClose(new Pages.InputWindow(Services.Loc.T("重命名文件夹"), "很长很长的预填名称——用来检查输入框与按钮在窄弹窗里的排布0123456789") { WindowStartupLocation = WindowStartupLocation.Manual, Left = 260, Top = 120, ShowInTaskbar = false }, log, "InputWindow");
            await ShowAuditClose(new Pages.EngineChoiceWindow { WindowStartupLocation = WindowStartupLocation.Manual, Left = 200, Top = 80, ShowInTaskbar = false, Owner = owner }, log, "EngineChoiceWindow");
            // The same engine window is audited with each of its two arguments under separate
            // tags.
            await ShowAuditClose(new Pages.RustEngineWindow("horizon") { WindowStartupLocation = WindowStartupLocation.Manual, Left = 260, Top = 100, ShowInTaskbar = false, Owner = owner }, log, "RustEngineWindow:horizon");
            await ShowAuditClose(new Pages.RustEngineWindow("nova") { WindowStartupLocation = WindowStartupLocation.Manual, Left = 260, Top = 100, ShowInTaskbar = false, Owner = owner }, log, "RustEngineWindow:nova");
        }

        /// <summary>
        /// Shows the window, waits 650 ms and reports it. If showing fails, one ERROR line is
        /// logged instead. Close is always attempted, and a 150 ms pause separates it from the next
        /// dialog.
        /// </summary>
        static async Task ShowAuditClose(Window w, string log, string tag)
        {
            try { w.Show(); await Task.Delay(650); Report(w, log, tag); }
            catch (Exception ex) { System.IO.File.AppendAllText(log, $"  ERROR {tag}: {ex.Message}\n"); }
            finally { try { w.Close(); } catch { } await Task.Delay(150); }
        }

        static Task Delay(int ms) => Task.Delay(ms);

        /// <summary>
        /// Polls up to 33 times at 300 ms intervals, about 10 seconds in total, and then returns
        /// even if loading text remains. It returns at once when no TextBlock shows a marker.
        /// </summary>
        static async Task WaitSettled(Window w)
        {
            for (int i = 0; i < 33; i++)
            {
                // Under another language the markers are the translations of the texts that the
                // pages show while loading.
                var loading = w.All<TextBlock>().Any(t => { var s = t.Text ?? ""; return s.Contains("搜索中") || s.Contains("加载中") || s.Contains("正在获取")
                    || new[] { "搜索中…", "正在获取版本信息…", "正在获取版本列表…", "正在获取加载器版本…" }.Any(m => s.Contains(Services.Loc.T(m))); });
                if (!loading) return;
                await Task.Delay(300);
            }
        }

        /// <summary>
        /// Depth-first walk of the visual tree with an explicit stack, yielded lazily. The root
        /// itself is never yielded. When a node is popped, its children are yielded from the last
        /// index to the first and then pushed, so the walk descends into child 0 first. Only
        /// elements that are in the visual tree are found.
        /// </summary>
        static IEnumerable<T> All<T>(this DependencyObject root) where T : DependencyObject
        {
            if (root == null) yield break;
            var stack = new Stack<DependencyObject>();
            stack.Push(root);
            while (stack.Count > 0)
            {
                var n = stack.Pop();
                int cnt = VisualTreeHelper.GetChildrenCount(n);
                for (int i = cnt - 1; i >= 0; i--)
                {
                    var c = VisualTreeHelper.GetChild(n, i);
                    if (c is T t) yield return t;
                    stack.Push(c);
                }
            }
        }

        // Returns true when `node` is a descendant of `ancestor`
        static bool IsAncestor(DependencyObject ancestor, DependencyObject node)
        {
            // The walk starts at the parent, so a node is not counted as its own ancestor.
            var p = VisualTreeHelper.GetParent(node);
            while (p != null) { if (ReferenceEquals(p, ancestor)) return true; p = VisualTreeHelper.GetParent(p); }
            return false;
        }

        /// <summary>
        /// Each edge has 1.5 px of slack. For example, an inner right edge at 101.4 still counts as
        /// inside an outer right edge at 100.
        /// </summary>
        static bool Contains(Rect outer, Rect inner) => inner.Left >= outer.Left - 1.5 && inner.Right <= outer.Right + 1.5 && inner.Top >= outer.Top - 1.5 && inner.Bottom <= outer.Bottom + 1.5;
        static string Fmt(Rect r) => $"{r.Left:0},{r.Top:0},{r.Width:0}x{r.Height:0}";
        /// <summary>
        /// Only content that is a string or a TextBlock yields text. Other content gives an empty
        /// label, and Report then skips that control.
        /// </summary>
        static string ContentText(ContentControl cc) => cc.Content is string s ? s : (cc.Content is TextBlock t ? t.Text : "");

        public static void Report(Window w, string log, string tag)
        {
            var lines = new List<string>();
            try
            {
                // Every scroll viewer is moved to its origin so that bounds are measured from the
                // top-left. This leaves the user-visible scroll positions changed.
                foreach (var sv in w.All<ScrollViewer>()) { sv.ScrollToVerticalOffset(0); sv.ScrollToHorizontalOffset(0); }
                w.UpdateLayout();
                double W = w.ActualWidth, H = w.ActualHeight;
                var items = new List<Item>();
                foreach (var el in w.All<FrameworkElement>())
                {
                    // Hidden, nearly transparent, or smaller than 2 by 2 elements are skipped, and
                    // so are elements with any hidden or nearly transparent visual ancestor.
                    if (el.Visibility != Visibility.Visible || el.Opacity < 0.05 || el.ActualWidth < 2 || el.ActualHeight < 2) continue;
                    bool visibleAncestors = true;
                    for (DependencyObject p = VisualTreeHelper.GetParent(el); p != null && visibleAncestors; p = VisualTreeHelper.GetParent(p))
                        if (p is UIElement u && (u.Visibility != Visibility.Visible || u.Opacity < 0.05)) visibleAncestors = false;
                    if (!visibleAncestors) continue;
                    // Only these control kinds are measured. Panels and borders are walked through
                    // but never reported themselves.
                    if (!(el is TextBlock || el is Button || el is TextBox || el is PasswordBox || el is CheckBox || el is ComboBox || el is System.Windows.Controls.RadioButton || el is System.Windows.Controls.Primitives.ToggleButton || el is Slider || el is ProgressBar)) continue;
                    // ComboBox is not a ContentControl, so it reaches its own branch. Slider and
                    // ProgressBar are labelled with their type name.
                    string label = el is TextBlock tb ? (tb.Text ?? "").Trim()
                                 : el is ContentControl cc ? ContentText(cc).Trim()
                                 : el is TextBox tbx ? "输入:" + (tbx.Text ?? "").Trim()
                                 : el is PasswordBox ? "密码框"
                                 : el is ComboBox cb ? "下拉:" + (cb.Text ?? "").Trim() : el.GetType().Name;
                    if (string.IsNullOrWhiteSpace(label)) continue;
                    // Labels longer than 44 characters are cut to 44 characters plus an ellipsis.
                    if (label.Length > 44) label = label.Substring(0, 44) + "…";
                    Rect r;
                    // Elements whose bounds cannot be mapped into window coordinates are skipped.
                    try { r = el.TransformToAncestor(w).TransformBounds(new Rect(0, 0, el.ActualWidth, el.ActualHeight)); } catch { continue; }
                    // Clamp to the viewport of every enclosing ScrollViewer and then to the visible window so
                    // content the user can simply scroll to isn't reported as broken.
                    bool scrolled = false;
                    // Each enclosing scroll viewer narrows the rectangle in turn. If one leaves
                    // nothing, the element counts as scrolled out of view and is dropped.
                    for (DependencyObject p = VisualTreeHelper.GetParent(el); p != null; p = VisualTreeHelper.GetParent(p))
                    {
                        if (p is ScrollViewer sv && sv.ActualWidth > 2 && sv.ActualHeight > 2)
                        {
                            Rect vp;
                            try { vp = sv.TransformToAncestor(w).TransformBounds(new Rect(0, 0, sv.ActualWidth, sv.ActualHeight)); } catch { continue; }
                            var clippedVp = Rect.Intersect(r, vp);
                            if (clippedVp.IsEmpty) { r = Rect.Empty; break; }
                            r = clippedVp; scrolled = true;
                        }
                    }
                    // Elements that lie wholly outside the window are dropped, as are those left
                    // empty by clipping.
                    if (r.IsEmpty || r.Left >= W || r.Top >= H || r.Right <= 0 || r.Bottom <= 0) continue;
                    items.Add(new Item { El = el, R = r, Label = label, Scrolled = scrolled, HitTest = el.IsHitTestVisible });
                }
                lines.Add($"=== {tag}  [{w.Title}]  {W:0}x{H:0}");
                foreach (var it in items)
                {
                    var r = it.R;
                    // Outside uses a 1.5 px tolerance, but a line is logged only when the right or
                    // bottom edge overruns by more than 2 px. Overflow past the left or top edge
                    // alone is not logged. Example: an element spanning 880 to 960 in a 900-wide
                    // window gives overR=60 and vis=25%.
                    bool outside = r.Right > W + 1.5 || r.Bottom > H + 1.5 || r.Left < -1.5 || r.Top < -1.5;
                    if (outside)
                    {
                        var clipped = Rect.Intersect(r, new Rect(0, 0, W, H));
                        // Math.Max(1, ...) keeps the division from using a width or height below
                        // 1.
                        double visPct = clipped.Width / Math.Max(1, r.Width);
                        double visPctH = clipped.Height / Math.Max(1, r.Height);
                        double overR = r.Right - W, overB = r.Bottom - H;
                        if (overR > 2 || overB > 2) lines.Add($"  OUT {it.Label} ({Fmt(r)}) overR={overR:0} overB={overB:0} vis={visPct:P0}/{visPctH:P0}");
                    }
                }
                // overlap between non-ancestor siblings that both have hit-testable content
                for (int i = 0; i < items.Count; i++)
                    for (int j = i + 1; j < items.Count; j++)
                    {
                        var a = items[i].R; var b = items[j].R;
                        double ox = Math.Min(a.Right, b.Right) - Math.Max(a.Left, b.Left);
                        double oy = Math.Min(a.Bottom, b.Bottom) - Math.Max(a.Top, b.Top);
                        // A pair counts only if it overlaps by more than 4 px on both axes. When
                        // the two are apart, ox or oy is negative.
                        if (ox <= 4 || oy <= 4) continue;
                        // Full containment, for example a TextBlock inside its Button, is not
                        // reported as an overlap.
                        if (Contains(a, b) || Contains(b, a)) continue;
                        if (IsAncestor(items[i].El, items[j].El) || IsAncestor(items[j].El, items[i].El)) continue;
                        // A pair is reported only when both elements are hit-testable.
                        if (!items[i].HitTest || !items[j].HitTest) continue;
                        lines.Add($"  OVERLAP {items[i].Label} ({Fmt(a)}) <> {items[j].Label} ({Fmt(b)})");
                    }
            }
            catch (Exception ex) { lines.Add("  AUDIT-ERROR " + ex.Message); }
            // All lines are appended in one call at the end. The header is written even when
            // nothing was found, and a caught error appears as an AUDIT-ERROR line.
            System.IO.File.AppendAllLines(log, lines);
        }

        /// <summary>
        /// One measured element with its rectangle, clipped to scroll viewports, and its label.
        /// Scrolled records whether any viewport clipped the rectangle.
        /// </summary>
        sealed class Item { public FrameworkElement El = null!; public Rect R; public string Label = ""; public bool Scrolled; public bool HitTest = true; }
    }
}
