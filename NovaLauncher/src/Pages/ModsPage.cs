/*
 * Builds the resource market page: category tabs, a debounced search box, a card grid with a
 * skeleton or empty-state overlay, and a status row with a progress bar and a load-more button.
 * Searches go through LoadAsync to Core.Modrinth.Search in pages of 24, and each card's button
 * runs InstallResource, which picks a version file and downloads it into the selected instance's
 * folders or, for modpacks, hands it to LocalInstallService. Searches and installs share the _busy
 * flag so they do not overlap, while _searchGen lets a newer search supersede an older one. The
 * tab row also offers mod diagnostics, update checking and rollback for the selected instance,
 * each driven through message boxes.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Media;
using System.Windows.Media.Imaging;
using System.Windows.Threading;
using NovaLauncher.Models;
using NovaLauncher.Services;

namespace NovaLauncher.Pages;

/// <summary>
/// Each TypeMap key becomes a tab whose Tag is that key; clicking it sets _type, and LoadAsync and
/// InstallResource branch on _type.
/// </summary>
public class ModsPage : Page
{
    // 资源类型 -> (图标 EMoji, 中文名, modrinth project_type)
    private static readonly Dictionary<string, (string Icon, string Title, string Type)> TypeMap =
        new()
        {
            ["modpack"] = ("🗂", "整合包", "modpack"),
            ["mod"] = ("🧩", "模组", "mod"),
            ["resourcepack"] = ("🖼", "资源包", "resourcepack"),
            ["shader"] = ("✨", "光影", "shader"),
        };

    /// <summary>
    /// Its Tag is set to the box itself, and LoadAsync and CheckMods read the query through that
    /// Tag.
    /// </summary>
    private readonly TextBox _search;
    private readonly StackPanel _tabs;
    private readonly WrapPanel _grid;
    private readonly StackPanel _emptyHost; // 承载骨架或空状态
    private readonly TextBlock _status;
    private readonly ProgressBar _progress;
    /// <summary>
    /// Starts as "modpack", a TypeMap key, so the first load lists modpacks and that tab is
    /// highlighted.
    /// </summary>
    private string _type = "modpack";

    // 分页：当前已加载偏移 + 总结果。
    private int _offset;
    private int _total;
    /// <summary>
    /// Shown only while fewer results are loaded than the server reports; clicking it appends the
    /// next page.
    /// </summary>
    private Button _moreBtn;
    /// <summary>
    /// Set by both LoadAsync and InstallResource; while it is set, installs are ignored and
    /// searches follow the rule at the top of LoadAsync.
    /// </summary>
    private bool _busy;
    /// <summary>
    /// Set while a search holds _busy. Each fresh search takes the next number, and a search whose
    /// number is no longer the latest drops its results.
    /// </summary>
    private bool _searching;
    /// <summary>
    /// Each fresh search increments this; appends reuse the current value.
    /// </summary>
    private int _searchGen;
    /// <summary>
    /// Every keystroke stops and restarts this 350 ms timer, so a burst of typing with gaps under
    /// 350 ms causes one search when typing pauses.
    /// </summary>
    private readonly DispatcherTimer _debounce;

    public ModsPage()
    {
        Background = Brushes.Transparent;
        var root = new Grid { Margin = Ui.PagePad };
        root.RowDefinitions.Add(new RowDefinition { Height = GridLength.Auto }); // head
        root.RowDefinitions.Add(new RowDefinition { Height = GridLength.Auto }); // tabs
        root.RowDefinitions.Add(new RowDefinition { Height = GridLength.Auto }); // search
        root.RowDefinitions.Add(new RowDefinition { Height = new GridLength(1, GridUnitType.Star) }); // grid
        root.RowDefinitions.Add(new RowDefinition { Height = GridLength.Auto }); // status

        var head = Ui.PageHead("资源市场", "数据来源 Modrinth · 支持 .mrpack / CurseForge .zip 整合包，自动安装依赖并生成实例");
        root.Children.Add(head);
        Grid.SetRow(head, 0);

        _tabs = new StackPanel { Orientation = Orientation.Horizontal };
        _grid = new WrapPanel();
        _emptyHost = new StackPanel { HorizontalAlignment = HorizontalAlignment.Center, VerticalAlignment = VerticalAlignment.Center, Visibility = Visibility.Collapsed };
        foreach (var (key, (icon, title, _)) in TypeMap)
        {
            var tab = new Border
            {
                CornerRadius = new CornerRadius(8), Padding = new Thickness(13, 5, 13, 5),
                Margin = new Thickness(0, 0, 8, 0), Tag = key, Cursor = Cursors.Hand,
                Child = new TextBlock { Text = icon + " " + title, FontSize = 12.5 }
            };
            // Picking a tab immediately starts a fresh search for that category with the current
            // query.
            tab.MouseLeftButtonDown += (_, _) =>
            {
                _type = key;
                RefreshTabs();
                Core.SafeFire(() => LoadAsync(false));
            };
            _tabs.Children.Add(tab);
        }
        RefreshTabs();
        _search = new TextBox();
        _debounce = new DispatcherTimer { Interval = TimeSpan.FromMilliseconds(350) };
        _debounce.Tick += (s, e) =>
        {
            // Stopped in the tick so it fires once per pause rather than every 350 ms.
            _debounce.Stop();
            Core.SafeFire(() => LoadAsync(false));
        };
        // The three action buttons are appended to _tabs after the category tabs; they are
        // Buttons, not Borders, so RefreshTabs skips them.
        var checkMods = Ui.Soft("Mod 体检", (_, _) => CheckMods(), 12.5);
        checkMods.Margin = new Thickness(12, 0, 0, 0);
        _tabs.Children.Add(checkMods);
        var checkUpdates = Ui.Soft("检查更新", (_, _) => Core.SafeFire(CheckModUpdatesAsync), 12.5);
        checkUpdates.Margin = new Thickness(8, 0, 0, 0);
        _tabs.Children.Add(checkUpdates);
        var rollbackUpdates = Ui.Soft("回滚更新", (_, _) => Core.SafeFire(RollbackModUpdatesAsync), 12.5);
        rollbackUpdates.Margin = new Thickness(8, 0, 0, 0);
        _tabs.Children.Add(rollbackUpdates);
        root.Children.Add(_tabs);
        Grid.SetRow(_tabs, 1);

        // 搜索栏：把 Tag 绑定到搜索框（LoadAsync 用 _search.Tag 作为 TextBox）。
        var searchBar = new StackPanel { Margin = new Thickness(0, 10, 0, 8) };
        _search.Text = "";
        // Restarting rather than just starting the timer pushes the search back to 350 ms after
        // the latest change.
        _search.TextChanged += (s, e) => { _debounce.Stop(); _debounce.Start(); };
        var searchField = Ui.SearchField(_search, "搜索 Mod / 整合包 / 光影…", 320);
        searchField.Margin = new Thickness(0, 0, 0, 8);
        searchField.HorizontalAlignment = HorizontalAlignment.Left;
        searchBar.Children.Add(searchField);
        _search.Tag = _search;
        root.Children.Add(searchBar);
        Grid.SetRow(searchBar, 2);

        // grid / 空状态 叠加在同一格
        var host = new Grid();
        host.Children.Add(Ui.Scrollable(_grid));
        host.Children.Add(_emptyHost);
        root.Children.Add(host);
        Grid.SetRow(host, 3);

        _status = new TextBlock();
        _progress = new ProgressBar();
        var statusRow = Ui.Row(_progress, _status);
        // The row built just before is cleared and refilled below so that it holds this configured
        // bar, the one SetStatus drives through _progress.
        _progress = new ProgressBar { Height = 6, Minimum = 0, Maximum = 1, Foreground = Ui.Accent, Background = Ui.Panel, BorderThickness = new Thickness(0), Width = 260, VerticalAlignment = VerticalAlignment.Center, Visibility = Visibility.Collapsed };
        _status.Foreground = Ui.TextSub; _status.FontSize = 11.5;
        statusRow.Children.Clear();
        statusRow.Children.Add(_progress);
        statusRow.Children.Add(new TextBlock { Text = " ", FontSize = 6 });
        statusRow.Children.Add(_status);
        _moreBtn = Ui.Soft("加载更多", (_, _) => Core.SafeFire(() => LoadAsync(true)), 12.5);
        _moreBtn.Margin = new Thickness(12, 0, 0, 0);
        _moreBtn.Visibility = Visibility.Collapsed;
        statusRow.Children.Add(_moreBtn);
        root.Children.Add(statusRow);
        Grid.SetRow(statusRow, 4);

        // 进入页面时内容依次柔和上浮
        int row = 0;
        // Staggers the five root children: delays are 40, 100, 160, 220 and 280 ms, in the order
        // head, tabs, search bar, grid host, status row.
        foreach (var child in root.Children.OfType<UIElement>())
            Ui.RiseIn(child, delayMs: 40 + row++ * 60);

        Content = root;

        // Runs on every Loaded event, so returning to the page starts a fresh search.
        Loaded += (_, _) => Core.SafeFire(() => LoadAsync(false));
    }

    private void RefreshTabs()
    {
        foreach (var child in _tabs.Children.OfType<Border>())
        {
            // A tab is active when its Tag key equals _type; items not created as category tabs
            // have no string Tag and never match.
            bool active = child.Tag as string == _type;
            child.Background = active ? Ui.Accent : Ui.Panel;
            if (child.Child is TextBlock tb) tb.Foreground = active ? Ui.AccentText : Ui.Text;
        }
    }

    /// <summary>
    /// Runs its work through Dispatcher.BeginInvoke, so worker-thread progress callbacks can call
    /// it; updates apply in queue order.
    /// </summary>
    private void SetStatus(string text, double? p = null, bool error = false)
    {
        Dispatcher.BeginInvoke(new Action(() =>
        {
            _status.Text = text;
            _status.Foreground = error ? Ui.Danger : Ui.TextSub;
            // Null p hides the bar; p of 0 or less shows it indeterminate; larger values are
            // clamped to 0..1, so 0.2 shows 20% and 1.5 shows a full bar.
            if (p.HasValue)
            {
                _progress.Visibility = Visibility.Visible;
                _progress.IsIndeterminate = p <= 0;
                _progress.Value = MathCompat.Clamp(p.Value, 0, 1);
            }
            else _progress.Visibility = Visibility.Collapsed;
        }));
    }

    private async Task LoadAsync(bool append = false)
    {
        // A fresh search replaces a search still running, whose results are then dropped. A page
        // load, or any search during an install, returns at once without queuing.
        if (_busy && (append || !_searching))
        {
            // 不重试、直接让位：用户用下拉换了类型 / 连续输入时，丢弃过期请求。
            return;
        }
        // Example: search A takes gen 1 and waits; new text starts search B with gen 2; when A's
        // results arrive, 1 differs from 2 and they are dropped.
        int gen = append ? _searchGen : ++_searchGen;
        _busy = true;
        // Appends also set this, so while a page is being appended a fresh search can still
        // replace it.
        _searching = true;
        try
        {
            if (!append)
            {
                // A fresh search restarts paging, so offset 0 is requested again.
                _offset = 0; _total = 0;
            }
            SetStatus(append ? Loc.T("加载更多…") : Loc.T("搜索中…"), 0.2);
            if (!append)
            {
                // Skeleton cards fill the overlay while the request runs, and the old cards and
                // load-more button vanish at once.
                _grid.Children.Clear();
                if (_moreBtn != null) _moreBtn.Visibility = Visibility.Collapsed;
                _emptyHost.Children.Clear();
                _emptyHost.Children.Add(BuildSkeleton());
                _emptyHost.Visibility = Visibility.Visible;
            }

            string query = (_search.Tag as TextBox)?.Text ?? "";
            // Requests 24 items from the current offset; the total is the server's full match
            // count, used for the counter and the load-more button.
            var (_, results, total) = await Core.Modrinth.Search(query, _type, limit: 24, offset: _offset);
            // Applied on the UI thread; a superseded generation leaves the page untouched.
            Dispatcher.BeginInvoke(new Action(() =>
            {
                if (gen != _searchGen) return;
                // Cleared again when results apply, so only this search's cards remain.
                if (!append) _grid.Children.Clear();
                _total = total;
                // On an append with no items, the loaded cards stay and only the load-more button
                // is hidden.
                if (results == null || results.Count == 0)
                {
                    if (!append)
                    {
                        _emptyHost.Children.Clear();
                        var empty = Ui.EmptyState("mod", "没有找到模组", "换个关键词或分类再试试");
                        var stateCard = Ui.Card_(empty, new Thickness(22), true);
                        _emptyHost.Children.Add(stateCard);
                        _emptyHost.Visibility = Visibility.Visible;
                    }
                    if (!append) SetStatus(Loc.T("没有结果或网络失败"), null, true);
                    if (_moreBtn != null) _moreBtn.Visibility = Visibility.Collapsed;
                    return;
                }

                _emptyHost.Visibility = Visibility.Collapsed;
                foreach (var item in results)
                {
                    var card = BuildCard(item);
                    _grid.Children.Add(card);
                }
                // The offset advances by the count actually received, so the next append continues
                // after the last shown item.
                _offset += results.Count;
                // Math.Max keeps the counter from showing more loaded than total: with 48 loaded
                // and a reported total of 40 it reads 48 / 48.
                SetStatus(string.Format(Loc.T("已显示 {0} / {1} 个结果"), _offset, Math.Max(_total, _offset)));
                // Example: after two pages, 48 < 130 keeps the button visible; once the offset
                // reaches 130 it hides.
                if (_moreBtn != null)
                    _moreBtn.Visibility = (_offset < _total) ? Visibility.Visible : Visibility.Collapsed;
            }));
        }
        catch (Exception ex)
        {
            // A superseded search reports nothing, so a newer search's skeleton or results are not
            // replaced by this error card.
            if (gen != _searchGen) return;
            _emptyHost.Children.Clear();
            _emptyHost.Children.Add(Ui.Card_(Ui.EmptyState("mod", "搜索失败", "检查网络后重试：" + ex.Message), new Thickness(22), true));
            _emptyHost.Visibility = Visibility.Visible;
            SetStatus(Loc.T("搜索失败: ") + ex.Message, null, true);
        }
        finally
        {
            // Cleared in finally so a failed search never leaves the page locked against later
            // searches and installs. Only the latest search clears them.
            if (gen == _searchGen) { _busy = false; _searching = false; }
        }
    }

    private async Task RollbackModUpdatesAsync()
    {
        // Rolls back the selected instance from its newest backup after checking it exists, is not
        // running and the user confirms.
        var inst = Core.SelectedInstance;
        if (inst == null)
        {
            NovaMessageBox.Show("请先在首页或实例页选择一个实例。", "回滚 Mod", MessageBoxButton.OK, MessageBoxImage.Information);
            return;
        }
        if (Core.IsInstanceRunning(inst.Id))
        {
            NovaMessageBox.Show("实例正在运行，请先关闭游戏再回滚 Mod。", "回滚 Mod", MessageBoxButton.OK, MessageBoxImage.Warning);
            return;
        }
        // An empty or null result means there is nothing to restore, and the method stops before
        // asking.
        string backup = ModUpdateService.LatestBackupDir(inst);
        if (backup.IsNullOrEmpty())
        {
            NovaMessageBox.Show("没有可回滚的 Mod 备份。", "回滚 Mod", MessageBoxButton.OK, MessageBoxImage.Information);
            return;
        }
        var confirm = NovaMessageBox.Show(
            "将回滚到最近一次更新前（备份 " + System.IO.Path.GetFileName(backup) + "）。\n\n是否继续？",
            "回滚 Mod", MessageBoxButton.YesNo, MessageBoxImage.Question);
        if (confirm != MessageBoxResult.Yes) return;

        SetStatus(Loc.T("正在回滚 Mod"), 0.2);
        // The restore runs on a worker thread; its progress callback reaches the UI only through
        // SetStatus. Example: p = 0.5 formats as about 50 % and sets the bar halfway.
        var (ok, failed, message) = await Task.Run(() => ModUpdateService.RestoreLatest(inst, (text, p) =>
        {
            SetStatus($"{text} {p:P0}", p);
        }));
        // The status is marked as an error, and the box shows a warning, when at least one file
        // failed to restore.
        SetStatus(message, null, failed > 0);
        NovaMessageBox.Show(message, "回滚 Mod", MessageBoxButton.OK, failed > 0 ? MessageBoxImage.Warning : MessageBoxImage.Information);
    }

    /// <summary>
    /// Checks the selected, non-running instance for mod updates, lets the user pick them in
    /// ModUpdateWindow, then applies the picks with progress.
    /// </summary>
    private async Task CheckModUpdatesAsync()
    {
        var inst = Core.SelectedInstance;
        if (inst == null)
        {
            NovaMessageBox.Show("请先在首页或实例页选择一个实例。", "Mod 更新", MessageBoxButton.OK, MessageBoxImage.Information);
            return;
        }
        if (Core.IsInstanceRunning(inst.Id))
        {
            NovaMessageBox.Show("实例正在运行，请先关闭游戏再更新 Mod。", "Mod 更新", MessageBoxButton.OK, MessageBoxImage.Warning);
            return;
        }

        SetStatus(Loc.T("正在检查 Mod 更新"), 0.2);
        try
        {
            // A failed check shows its error text in both the status row and a warning box, then
            // stops.
            var (ok, updates, error) = await ModUpdateService.CheckAsync(inst);
            if (!ok)
            {
                SetStatus(error, null, true);
                NovaMessageBox.Show(error, "Mod 更新", MessageBoxButton.OK, MessageBoxImage.Warning);
                return;
            }
            if (updates.Count == 0)
            {
                SetStatus(Loc.T("所有 Mod 已是最新"), 1);
                NovaMessageBox.Show("当前实例的 Mod 已全部是最新版本。", "Mod 更新", MessageBoxButton.OK, MessageBoxImage.Information);
                return;
            }

            // The dialog title falls back to the instance Id when the display name is empty.
            var dialog = new ModUpdateWindow(inst.DisplayName.IsNullOrEmpty() ? inst.Id : inst.DisplayName, updates)
            {
                Owner = MainWindow.Instance
            };
            // Closing the dialog without confirming, or confirming with nothing selected, both
            // count as cancelled.
            if (dialog.ShowDialog() != true || dialog.Selected.Count == 0)
            {
                SetStatus(Loc.T("已取消 Mod 更新"));
                return;
            }

            var selected = dialog.Selected;
            SetStatus(Loc.T("正在更新 Mod"), 0.1);
            var (updated, updateFailed) = await ModUpdateService.ApplyAsync(inst, selected, (msg, p) =>
            {
                SetStatus($"{msg} {p:P0}", p);
            });
            // The status counts successes and failures and is styled as an error if any update
            // failed.
            SetStatus(string.Format(Loc.T("更新完成：成功 {0}，失败 {1}"), updated, updateFailed), 1, updateFailed > 0);
            NovaMessageBox.Show(
                $"已更新 {updated} 个 Mod" + (updateFailed > 0 ? $"，失败 {updateFailed} 个。" : "。") +
                "\n\n旧版本已备份到 mods/.nova-backup。",
                "Mod 更新", MessageBoxButton.OK, updateFailed > 0 ? MessageBoxImage.Warning : MessageBoxImage.Information);
        }
        catch (Exception ex)
        {
            SetStatus(Loc.T("Mod 更新失败"), null, true);
            NovaMessageBox.Show("Mod 更新失败：" + ex.Message, "Mod 更新", MessageBoxButton.OK, MessageBoxImage.Error);
        }
    }

    /// <summary>
    /// Scans the selected instance on the UI thread, shows the report, then offers separate
    /// confirmed fixes for duplicates, loader mismatches and missing dependencies, in that order.
    /// </summary>
    private void CheckMods()
    {
        var inst = Core.SelectedInstance;
        if (inst == null)
        {
            NovaMessageBox.Show("请先在首页或实例页选择一个实例。", "Mod 体检", MessageBoxButton.OK, MessageBoxImage.Information);
            return;
        }
        var r = ModDiagnosticsService.Scan(inst);
        string report = r.ToReport();
        if (r.HasProblems)
        {
            // The advice is appended only when the scan found problems; a clean scan shows the
            // report alone with an information icon.
            report += "\n\n建议：先备份 mods 目录，再停用重复/加载器不匹配的 Mod；缺失依赖可从资源市场安装。";
        }
        NovaMessageBox.Show(report, "Mod 体检 · " + inst.DisplayName, MessageBoxButton.OK,
            r.HasProblems ? MessageBoxImage.Warning : MessageBoxImage.Information);

        // Each fix is offered only when its list is non-empty, and each asks its own question, so
        // the user can accept any subset.
        if (r.DuplicateGroups.Count > 0)
        {
            var dup = NovaMessageBox.Show("是否自动停用重复项（每个 ID 保留第一个）？", "Mod 体检",
                MessageBoxButton.YesNo, MessageBoxImage.Question);
            if (dup == MessageBoxResult.Yes)
            {
                int d = ModDiagnosticsService.DisableDuplicates(r);
                NovaMessageBox.Show($"已停用 {d} 个重复 Mod。", "Mod 体检", MessageBoxButton.OK, MessageBoxImage.Information);
            }
        }
        if (r.MismatchedFiles.Count > 0)
        {
            var mm = NovaMessageBox.Show($"检测到 {r.MismatchedFiles.Count} 个加载器不匹配的 Mod，是否自动停用？", "Mod 体检",
                MessageBoxButton.YesNo, MessageBoxImage.Question);
            if (mm == MessageBoxResult.Yes)
            {
                int d = ModDiagnosticsService.DisableMismatched(r);
                NovaMessageBox.Show($"已停用 {d} 个加载器不匹配的 Mod。", "Mod 体检", MessageBoxButton.OK, MessageBoxImage.Information);
            }
        }
        if (r.MissingDependencies.Count > 0)
        {
            // The message lists at most the first six missing dependencies, but the search uses
            // only the first.
            var miss = NovaMessageBox.Show(
                "缺失依赖：" + string.Join("、", r.MissingDependencies.Take(6)) + "\n\n是否到资源市场搜索第一个缺失依赖？",
                "Mod 体检", MessageBoxButton.YesNo, MessageBoxImage.Question);
            if (miss == MessageBoxResult.Yes)
            {
                // Switches to the mod tab and highlights it before searching, so the query runs
                // against mods.
                _type = "mod";
                RefreshTabs();
                // Setting the text also restarts the debounce timer, so a second fresh search for
                // the same query follows 350 ms later and supersedes this one.
                if (_search.Tag is TextBox tb) tb.Text = r.MissingDependencies[0];
                Core.SafeFire(() => LoadAsync(false));
            }
        }
    }

    /// <summary>
    /// Nine placeholder cards, sized and spaced like BuildCard's 230 x 236 cards, so the layout
    /// keeps its shape when real cards replace them.
    /// </summary>
    private FrameworkElement BuildSkeleton()
    {
        var box = new WrapPanel();
        for (int i = 0; i < 9; i++)
        {
            var cardContent = new StackPanel();
            var cardHeader = new Grid { Height = 48 };
            cardHeader.Children.Add(new Border { Width = 48, Height = 48, CornerRadius = new CornerRadius(12), Background = Ui.InputBg, HorizontalAlignment = HorizontalAlignment.Left });
            var cardMeta = new StackPanel { Margin = new Thickness(58, 0, 0, 0), VerticalAlignment = VerticalAlignment.Center };
            cardMeta.Children.Add(new Border { Height = 13, Width = 110, CornerRadius = new CornerRadius(4), Background = Ui.InputBg, HorizontalAlignment = HorizontalAlignment.Left });
            cardMeta.Children.Add(new Border { Height = 10, Width = 70, CornerRadius = new CornerRadius(4), Background = Ui.InputBg, HorizontalAlignment = HorizontalAlignment.Left, Margin = new Thickness(0, 6, 0, 0), Opacity = .7 });
            cardHeader.Children.Add(cardMeta);
            cardContent.Children.Add(cardHeader);
            cardContent.Children.Add(new Border { Height = 11, CornerRadius = new CornerRadius(4), Background = Ui.InputBg, Margin = new Thickness(0, 12, 0, 0), Opacity = .85 });
            cardContent.Children.Add(new Border { Height = 11, Width = 168, CornerRadius = new CornerRadius(4), Background = Ui.InputBg, Margin = new Thickness(0, 7, 0, 0), Opacity = .6 });
            var chipRow = new StackPanel { Orientation = Orientation.Horizontal, Margin = new Thickness(0, 10, 0, 0) };
            chipRow.Children.Add(new Border { Height = 22, Width = 64, CornerRadius = new CornerRadius(7), Background = Ui.InputBg, Margin = new Thickness(0, 0, 6, 0), Opacity = .8 });
            chipRow.Children.Add(new Border { Height = 22, Width = 52, CornerRadius = new CornerRadius(7), Background = Ui.InputBg, Opacity = .6 });
            cardContent.Children.Add(chipRow);
            var cardRoot = new Grid();
            cardRoot.RowDefinitions.Add(new RowDefinition { Height = new GridLength(1, GridUnitType.Star) });
            cardRoot.RowDefinitions.Add(new RowDefinition { Height = GridLength.Auto });
            cardRoot.Children.Add(cardContent);
            var installButton = new Border { Height = 36, CornerRadius = new CornerRadius(8), Background = Ui.InputBg, Opacity = .9 };
            Grid.SetRow(installButton, 1);
            cardRoot.Children.Add(installButton);
            var card = Ui.Card_(cardRoot, new Thickness(16));
            card.Height = 236;
            card.Width = 230;
            card.Margin = new Thickness(0, 0, 12, 12);
            box.Children.Add(card);
        }
        return box;
    }

    /// <summary>
    /// Lays out one result as a fixed-size card: icon and title, a two-line description, download
    /// and category chips, and the get button pinned in the bottom row.
    /// </summary>
    private FrameworkElement BuildCard(ModrinthSearchResultItem item)
    {
        var stack = new StackPanel();

        // 头部：图标 + 标题
        var head = new Grid { Height = 56 };
        var img = new Image { Width = 48, Height = 48, HorizontalAlignment = HorizontalAlignment.Left };
        // The icon load is not awaited, so cards appear at once and icons fill in as their
        // downloads finish.
        _ = LoadIcon(img, item.IconUrl);
        head.Children.Add(img);
        var meta = new StackPanel { Margin = new Thickness(58, 0, 0, 0), VerticalAlignment = VerticalAlignment.Center };
        meta.Children.Add(new TextBlock { Text = item.Title, Foreground = Ui.Text, FontSize = 13.5, FontWeight = FontWeights.SemiBold, TextTrimming = TextTrimming.CharacterEllipsis });
        meta.Children.Add(new TextBlock { Text = "by " + item.Author, Foreground = Ui.TextSub, FontSize = 11 });
        head.Children.Add(meta);
        stack.Children.Add(head);

        stack.Children.Add(new TextBlock
        {
            Text = item.Description, Foreground = Ui.TextSub, FontSize = 11.5,
            TextWrapping = TextWrapping.Wrap, MaxHeight = 34, Margin = new Thickness(0, 6, 0, 0),
            TextTrimming = TextTrimming.CharacterEllipsis
        });

        var chips = new WrapPanel { Orientation = Orientation.Horizontal, Margin = new Thickness(0, 8, 0, 0) };
        chips.Children.Add(Ui.Chip(item.DownloadsDisplay));
        // At most two categories are shown, and a null list yields none.
        foreach (var cat in (item.Categories ?? new List<string>()).Take(2))
            chips.Children.Add(Ui.Chip(cat));
        stack.Children.Add(chips);

        // The click does not await the install; its progress and errors surface only through
        // SetStatus.
        var installBtn = Ui.Primary("获取", (s, e) => _ = InstallResource(item), 13);
        installBtn.Margin = new Thickness(0, 10, 0, 0);
        installBtn.Height = 36;

        var cardRoot = new Grid();
        cardRoot.RowDefinitions.Add(new RowDefinition { Height = new GridLength(1, GridUnitType.Star) });
        cardRoot.RowDefinitions.Add(new RowDefinition { Height = GridLength.Auto });
        cardRoot.Children.Add(stack);
        Grid.SetRow(installBtn, 1);
        cardRoot.Children.Add(installBtn);

        var card = Ui.Card_(cardRoot, new Thickness(16));
        // 统一卡片高度
        card.Height = 236;
        card.Margin = new Thickness(0, 0, 12, 12);
        card.Width = 230;
        card.MouseEnter += (_, _) => { card.Background = Ui.CardHover; };
        card.MouseLeave += (_, _) => { card.Background = Ui.Card; };
        return card;
    }

    /// <summary>
    /// Downloads the icon bytes and decodes them on the UI dispatcher; an empty URL or any download
    /// or decode failure leaves the image blank.
    /// </summary>
    private static async Task LoadIcon(Image img, string url)
    {
        if (url.IsNullOrEmpty()) return;
        try
        {
            byte[] bytes = await Http.Client.GetByteArrayAsync(url);
            Application.Current?.Dispatcher.Invoke(() =>
            {
                try
                {
                    var bmp = new BitmapImage();
                    using var ms = new MemoryStream(bytes);
                    bmp.BeginInit();
                    // OnLoad decodes the whole stream during EndInit, which lets the MemoryStream
                    // be disposed when the lambda ends.
                    bmp.CacheOption = BitmapCacheOption.OnLoad;
                    bmp.StreamSource = ms;
                    bmp.EndInit();
                    img.Source = bmp;
                }
                catch { }
            });
        }
        catch { }
    }

    /// <summary>
    /// Resolves an instance, picks a file from the project's versions filtered by that instance,
    /// downloads it, and for modpacks installs the pack as an instance.
    /// </summary>
    private async Task InstallResource(ModrinthSearchResultItem item)
    {
        // Ignored while a search or another install holds _busy; since _searching stays false
        // here, LoadAsync also refuses new searches until this ends.
        if (_busy) return;
        _busy = true;
        try
        {
            SetStatus(Loc.T("正在获取版本信息…"), 0.1);
            var inst = Core.SelectedInstance;
            if (inst == null)
            {
                // 没主实例时自动用"最近实例"兜底
                var insts = VersionResolver.ListInstances(Core.GamePath);
                // Prefers the instance whose Id matches App.Settings.LastInstanceId, otherwise the
                // first listed; the pick also becomes the selected instance for the rest of the
                // app.
                var pick = insts.FirstOrDefault(i => i.Id == App.Settings.LastInstanceId) ?? insts.FirstOrDefault();
                Core.SelectedInstance = inst = pick;
            }
            // Only mods require an instance here; other types go on with a null instance and then
            // no version filter.
            if (_type == "mod" && inst == null)
            {
                SetStatus(Loc.T("还没有游戏实例：请先去下载页安装一个版本，再安装模组"), null, true);
                return;
            }

            // 仅在"有实例"时带版本/加载器过滤；过滤后取不到文件时
            // 再退回"无过滤"取任意文件。
            string gameVer = inst?.GameVersion;
            // Only the four known loader names map to a filter, compared case-insensitively; any
            // other or missing loader gives null, so no loader filter. Example: "Fabric" becomes
            // "fabric".
            string loader = (inst?.LoaderName?.ToLowerInvariant()) switch
            {
                "fabric" => "fabric",
                "forge" => "forge",
                "neoforge" => "neoforge",
                "quilt" => "quilt",
                _ => null
            };

            // The game version filter applies to every type when an instance exists, but the
            // loader filter only to mods.
            var (_, versions) = await Core.Modrinth.GetVersions(
                item.ProjectId,
                gameVer: gameVer,
                loader: _type == "mod" ? loader : null);

            // 取首个版本的 primary 文件；没有 primary 就退回第一个文件
            var file = versions?.FirstOrDefault()?.Files
                ?.FirstOrDefault(f => f.Primary) ??
                versions?.FirstOrDefault()?.Files
                ?.FirstOrDefault();

            // 兜底：过滤版本号/加载器后仍然一个文件都没有，再退一次"完全无过滤"。
            if (file == null && gameVer != null)
            {
                (_, versions) = await Core.Modrinth.GetVersions(item.ProjectId);
                // The retry runs only when a game version was part of the filter, and it takes the
                // first file without looking for a primary one.
                file = versions?.FirstOrDefault()?.Files?.FirstOrDefault();
            }

            if (file == null)
            {
                SetStatus(Loc.T("找不到匹配当前所选实例版本的文件（可在实例页先选择版本）"), null, true);
                return;
            }

            SetStatus(string.Format(Loc.T("下载 {0}…"), file.Filename), 0.15);

            // Modpacks download to a temporary NovaLauncher folder for installation, while mods,
            // resource packs and shaders download straight into the instance folder for their
            // type.
            string tempDir = _type switch
            {
                "modpack" => Path.Combine(Path.GetTempPath(), "NovaLauncher"),
                "mod" => Core.ModsDirFor(inst),
                "resourcepack" => Core.ResourcePacksDirFor(inst),
                "shader" => Core.ShaderPacksDirFor(inst),
                _ => Core.GamePath
            };
            Directory.CreateDirectory(tempDir);

            if (_type == "modpack")
            {
                string zipPath = Path.Combine(tempDir, file.Filename);
                // The sha1 value, if the file lists one, is passed along with the URL; progress
                // lines show the step, the second callback value and the percentage.
                await Core.Modrinth.DownloadSimple(file.Url, zipPath, file.Hashes?.GetValueOrDefault("sha1"),
                    (step, p, d) => SetStatus($"{step} {d} {p:P0}", p));

            SetStatus(Loc.T("解析并安装整合包"), 0.4);
            // The pack archive from the temp folder is parsed and installed as an instance, and
            // its result message becomes the final status.
            var r = await LocalInstallService.InstallAsync(zipPath, progress: (msg, p) =>
                SetStatus($"{msg} {p:P0}", p));
            SetStatus(r.Ok ? r.Message + Loc.T(" — 实例列表可查看") : r.Message, 1, !r.Ok);
            // A failed pack install returns here, skipping the main window's ready message.
            if (!r.Ok) return;
            }
            else
            {
                await Core.Modrinth.DownloadSimple(file.Url, Path.Combine(tempDir, file.Filename),
                    file.Hashes?.GetValueOrDefault("sha1"),
                    (step, p, d) => SetStatus($"{step} {d} {p:P0}", p));
                SetStatus($"{Loc.T("已安装到 ")}{tempDir}", 1);
            }

            // Reached only after the downloads finished without an exception, and not after a
            // pack install that reported failure.
            MainWindow.Instance?.SetStatus(Loc.T("资源已就绪"), true);
        }
        catch (Exception ex)
        {
            // Any exception, including a failed download, ends the install with its message in the
            // status row.
            SetStatus(Loc.T("安装失败: ") + ex.Message, null, true);
        }
        finally
        {
            // Always released, so a failed or early-returning install does not block later
            // searches and installs.
            _busy = false;
        }
    }
}
