/*
 * Builds a WPF page that lists game versions from a version manifest, narrows them by a type chip
 * and by search text, and opens an install overlay for the chosen version. LoadAsync fills
 * _versions from Core.ManifestCache, fetching the manifest when the cache is empty or a refresh is
 * forced. Every change of filter, search text, page size or install state goes through
 * ApplyFilter, which queues RenderList on the dispatcher. RenderList rebuilds the rows from
 * BuildOrderedList after a fresh scan of the versions folder. While the install overlay is open,
 * SetBusy disables row buttons, the search box and the chips, and the overlay's Installed and
 * Closed events re-render the list so installed badges stay current. April-fools versions are
 * recognised by id, by type or by release date, and are placed ahead of the other matches.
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
using System.Windows.Media.Animation;
using NovaLauncher.Models;
using NovaLauncher.Services;
using Path = System.IO.Path;
using Ctrl = System.Windows.Controls;
using FrameworkElement = System.Windows.FrameworkElement;

namespace NovaLauncher.Pages
{
    /// <summary>
    /// Owns all list state as fields; the page structure is built once in the constructor, and
    /// afterwards only the children of _list are rebuilt and the chips repainted.
    /// </summary>
    public class DownloadPage : Page
    {
        /// <summary>
        /// Rows shown per step; _visibleCount starts here, grows by this amount with each "load
        /// more" click, and drops back to it whenever ApplyFilter runs with resetPage true.
        /// </summary>
        private const int PageSize = 60;
        private readonly WrapPanel _chipRow = new() { Orientation = Orientation.Horizontal };
        private readonly StackPanel _list = new();
        private readonly List<FilterButton> _filters = new();
        /// <summary>
        /// Install, reinstall and open buttons of the rows currently rendered, kept so SetBusy can
        /// toggle them; cleared on every render together with the rows.
        /// </summary>
        private readonly List<Button> _rowButtons = new();
        private Grid _overlayHost = new();
        /// <summary>
        /// Static, so the last chosen chip carries over to a new DownloadPage in the same process;
        /// BuildFilterRow resets an unknown value to "all".
        /// </summary>
        private static string s_lastTypeFilter = "all";
        private string _typeFilter = s_lastTypeFilter;
        /// <summary>
        /// Incremented by each ApplyFilter call; a queued RenderList only does work if its captured
        /// number still equals this one, so a burst of keystrokes ends in one rebuild for the
        /// latest request.
        /// </summary>
        private int _filterVersion;
        private TextBox _searchBox;
        private List<ManifestVersion> _versions = new();
        /// <summary>
        /// Names of subfolders of Core.VersionsDir, compared case-insensitively, for exact-name
        /// lookups; rebuilt before each render and after install events.
        /// </summary>
        private HashSet<string> _installedIds = new(StringComparer.OrdinalIgnoreCase);
        /// <summary>
        /// The same folder names as a list, scanned by prefix to find loader installs of a version.
        /// </summary>
        private List<string> _installedDirs = new();
        private int _visibleCount = PageSize;
        /// <summary>
        /// _busy is set only by SetBusy and makes LoadAsync return at once, so the list is not
        /// reloaded behind the install overlay; _loading keeps a second load from starting while
        /// one is awaiting the fetch.
        /// </summary>
        private bool _busy;
        private bool _loading;
        /// <summary>
        /// Incremented at the start of each load; a load whose captured number no longer matches
        /// discards both its result and its error message.
        /// </summary>
        private int _loadGen;
        private bool _overlayOpen;

        /// <summary>
        /// Display labels per manifest type; TypeLabel only reaches this map for types its own
        /// switch does not name, and shows the raw type string when no entry exists here either.
        /// </summary>
        private static readonly Dictionary<string, string> TypeMap = new()
        {
            ["release"] = "正式版", ["snapshot"] = "快照", ["old_beta"] = "Beta", ["old_alpha"] = "Alpha",
        };

        /// <summary>
        /// Accent colours keyed by manifest type or by "april"; BuildRow looks up "april" for every
        /// April-fools version regardless of its real type, and uses the release blue for types
        /// missing here.
        /// </summary>
        private static readonly Dictionary<string, Color> TypeColors = new()
        {
            ["release"] = Color.FromRgb(46, 124, 246),
            ["snapshot"] = Color.FromRgb(245, 166, 35),
            ["old_beta"] = Color.FromRgb(167, 139, 250),
            ["old_alpha"] = Color.FromRgb(96, 165, 250),
            ["april"] = Color.FromRgb(139, 92, 246),
            ["special"] = Color.FromRgb(139, 92, 246),
        };

        /// <summary>
        /// Ids that count as April-fools regardless of type or release date, matched ignoring case.
        /// </summary>
        private static readonly HashSet<string> AprilFoolsIds = new(StringComparer.OrdinalIgnoreCase)
        {
            "2.0", "2.0_red", "2.0_blue", "2.0_purple", "2point0_red", "2point0_blue", "2point0_purple",
            "15w14a", "1.rv-pre1", "3d shareware v1.34", "20w14infinite", "20w14∞",
            "22w13oneblockatatime", "23w13a_or_b", "24w14potato", "25w14craftmine", "26w14a",
        };

        /// <summary>
        /// Builds the three-row layout (header, chip and search row, list) inside a surface grid
        /// that also holds the hidden overlay host; version data is not loaded here but on each
        /// Loaded event.
        /// </summary>
        public DownloadPage()
        {
            Background = Brushes.Transparent;

            // ---- 页面结构 ----
            var surface = new Grid();

            var layout = new Grid { Margin = Ui.PagePad };
            layout.RowDefinitions.Add(new RowDefinition { Height = GridLength.Auto });
            layout.RowDefinitions.Add(new RowDefinition { Height = GridLength.Auto });
            // Header and search row size to their content, and the list row takes the remaining
            // height.
            layout.RowDefinitions.Add(new RowDefinition { Height = new GridLength(1, GridUnitType.Star) });

            // header
            var header = Ui.PageHead("下载", "镜像加速 · 原版 / Fabric / Forge / NeoForge 一站式安装",
                Ui.Soft("刷新列表", (_, _) => Core.SafeFire(() => LoadAsync(force: true)), 12.5));
            // The header's refresh action calls LoadAsync with force, so the manifest is fetched
            // again even when Core.ManifestCache is already filled.
            layout.Children.Add(header);
            Grid.SetRow(header, 0);

            // filter row
            BuildFilterRow();

            // search row
            var searchRow = new Grid { Margin = new Thickness(0, 0, 0, 12) };
            searchRow.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1, GridUnitType.Star) });
            searchRow.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });
            // Chips fill the star column on the left, while the fixed 300-wide search box sits in
            // the auto column on the right.
            Grid.SetColumn(_chipRow, 0);
            searchRow.Children.Add(_chipRow);

            var searchWrapper = new Border
            {
                Child = BuildSearchBox(),
                Width = 300,
                HorizontalAlignment = HorizontalAlignment.Right,
                VerticalAlignment = VerticalAlignment.Center,
            };
            Grid.SetColumn(searchWrapper, 1);
            searchRow.Children.Add(searchWrapper);
            layout.Children.Add(searchRow);
            Grid.SetRow(searchRow, 1);

            // version list
            layout.Children.Add(Ui.Scrollable(_list));
            // The scroll wrapper is the third child added to layout, so index 2 addresses it;
            // adding another child before it would shift this index and the RiseIn call below.
            Grid.SetRow(layout.Children[2], 2);

            surface.Children.Add(layout);

            // overlay host for install page
            _overlayHost = new Grid { Visibility = Visibility.Collapsed };
            // The overlay shares the surface cell with layout and the higher z-index draws it
            // above the list; Collapsed keeps it out of layout and input until ShowInstallPage
            // shows it.
            Panel.SetZIndex(_overlayHost, 50);
            surface.Children.Add(_overlayHost);

            // page-enter animation
            Ui.RiseIn(layout.Children[0], 40, 14);       // header
            Ui.RiseIn(searchRow, 110, 14);               // filter + search
            Ui.RiseIn(layout.Children[2], 180, 14);      // list

            Content = surface;
            // Runs on every load of the page; without force it reuses Core.ManifestCache, so
            // coming back to the page does not fetch again but still rescans installed folders
            // when rendering.
            Loaded += (_, _) => Core.SafeFire(() => LoadAsync());
        }

        // ====================================================================
        //  Search box – leading search icon + placeholder, looks like the
        //  real TextBox: box-like background, align-middle text
        // ====================================================================
        private FrameworkElement BuildSearchBox()
        {
            var icon = Ui.Icon("search", Ui.TextSub, 15, 1.6);

            var tb = new TextBox
            {
                FontSize = 12.5,
                VerticalContentAlignment = VerticalAlignment.Center,
                BorderThickness = new Thickness(0),
                Background = Brushes.Transparent,
            };
            // Every keystroke calls ApplyFilter, which goes back to the first page; the version
            // counter there folds quick typing into one render.
            tb.TextChanged += (_, _) => ApplyFilter();
            // Stored for BuildOrderedList and SetBusy, which both reach it through a null check.
            _searchBox = tb;

            var stack = new Grid();
            stack.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });
            stack.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1, GridUnitType.Star) });
            stack.Children.Add(icon);
            Grid.SetColumn(tb, 1);
            stack.Children.Add(tb);

            // placeholder overlay
            var hint = new TextBlock
            {
                Text = "搜索版本…",
                Foreground = Ui.TextSub,
                Opacity = 0.55,
                FontSize = 12.5,
                VerticalAlignment = VerticalAlignment.Center,
                IsHitTestVisible = false,
            };
            // Same column as the TextBox and not hit-testable, so it lies over the empty text area
            // while clicks still reach the box.
            Grid.SetColumn(hint, 1);
            stack.Children.Add(hint);

            tb.TextChanged += (_, _) =>
            {
                // A second handler on the same event; it only toggles the placeholder, independent
                // of filtering.
                hint.Visibility = tb.Text.Length == 0 ? Visibility.Visible : Visibility.Collapsed;
            };

            var box = new Border
            {
                Background = Ui.InputBg,
                CornerRadius = new CornerRadius(8),
                Padding = new Thickness(10, 0, 8, 0),
                Height = 36,
                Child = stack,
            };
            // icon margin
            icon.Margin = new Thickness(0, 0, 8, 0);

            return box;
        }

        // ====================================================================
        //  Filter row – each chip = vector icon + text
        // ====================================================================
        private void BuildFilterRow()
        {
            // Clearing both collections first keeps _filters in step with the chips on screen,
            // since MakeFilterButton appends to _filters.
            _chipRow.Children.Clear();
            _filters.Clear();
            _chipRow.Children.Add(MakeFilterButton("release", "正式版", "star"));
            _chipRow.Children.Add(MakeFilterButton("snapshot", "快照", "clock"));
            _chipRow.Children.Add(MakeFilterButton("old", "旧版", "backup"));
            _chipRow.Children.Add(MakeFilterButton("april", "愚人节", "info"));
            _chipRow.Children.Add(MakeFilterButton("all", "全部", "grid"));
            // ensure persisted filter is valid
            if (_typeFilter is not ("release" or "snapshot" or "old" or "april" or "all"))
                _typeFilter = "all";
            // Paints the selection after _typeFilter has been checked against the five chip keys.
            RefreshFilterVisuals();
        }

        /// <summary>
        /// Creates one chip and registers it in _filters; the key is both the Border's Tag and the
        /// value MatchesFilter switches on.
        /// </summary>
        private UIElement MakeFilterButton(string key, string label, string iconKey)
        {
            var icon = Ui.Icon(iconKey, Ui.TextSub, 14, 1.6);
            var textLabel = new TextBlock
            {
                Text = label,
                FontSize = 12.5,
                Margin = new Thickness(8, 0, 0, 0),
                VerticalAlignment = VerticalAlignment.Center
            };

            var content = new StackPanel
            {
                Orientation = Orientation.Horizontal,
                VerticalAlignment = VerticalAlignment.Center
            };
            content.Children.Add(icon);
            content.Children.Add(textLabel);

            var host = new Border
            {
                CornerRadius = new CornerRadius(8),
                Padding = new Thickness(12, 6, 12, 6),
                Margin = new Thickness(0, 0, 8, 0),
                Cursor = Cursors.Hand,
                Tag = key,
                Background = Ui.Card,
                BorderBrush = Ui.Divider,
                BorderThickness = new Thickness(1),
                Child = content
            };

            _filters.Add(new FilterButton { Host = host, Icon = icon, Label = textLabel, Key = key });
            host.MouseLeftButtonDown += (_, _) =>
            {
                if (_typeFilter == key) return;     // no-op if already selected
                _typeFilter = key;
                // Writing the static too makes this choice the starting filter of the next
                // DownloadPage.
                s_lastTypeFilter = key;
                RefreshFilterVisuals();
                ApplyFilter();
            };
            host.MouseEnter += (_, _) =>
            {
                // Hover only recolours unselected chips, so the selected chip keeps the background
                // set by RefreshFilterVisuals.
                if (_typeFilter != key)
                    host.Background = Ui.CardHover;
            };
            host.MouseLeave += (_, _) =>
            {
                if (_typeFilter != key)
                    host.Background = Ui.Card;
            };
            return host;
        }

        /// <summary>
        /// Repaint chip visuals without rebuilding – background/border/icon colour
        /// depends on whether the chip is the selected filter.
        /// </summary>
        private void RefreshFilterVisuals()
        {
            // Selected text and icon use this application resource brush, while background and
            // border use the Ui accent brushes; every chip is repainted, so the previous selection
            // loses its highlight.
            var accentBrush = (System.Windows.Media.Brush)System.Windows.Application.Current.Resources["NavAccentTextBrush"];
            foreach (var f in _filters)
            {
                var isSel = f.Key == _typeFilter;
                f.Host.Background = isSel ? Ui.AccentSoft : Ui.Card;
                f.Host.BorderBrush = isSel ? Ui.Accent : Ui.Divider;
                f.Host.BorderThickness = new Thickness(isSel ? 1.5 : 1);
                f.Label.Foreground = isSel ? accentBrush : Ui.TextSub;
                f.Icon.Stroke = isSel ? accentBrush : Ui.TextSub;
            }
        }

        // ====================================================================
        //  Load version manifest
        // ====================================================================
        private async Task LoadAsync(bool force = false)
        {
            // Returns without loading while the install overlay holds the page busy or while
            // another load is still running.
            if (_busy || _loading) return;
            _loading = true;
            int gen = ++_loadGen;
            try
            {
                // force=true 时绕过缓存重新拉取（否则「刷新列表」永远是同一个数据）；
                // 首次进入（缓存为空）也会走这里。
                if (Core.ManifestCache == null || force)
                {
                    // The loading placeholder only replaces the list when nothing has been loaded
                    // yet; on a forced refresh the current rows stay visible until new data
                    // arrives.
                    if (_versions.Count == 0)
                    {
                        _list.Children.Clear();
                        _list.Children.Add(Ui.EmptyState("download", "正在获取版本列表…", "请稍候，网络较慢时请稍后重试"));
                    }
                    var manifest = await VersionManifestService.Fetch(Core.Settings.UseMirror, default);
                    // A null fetch result leaves any earlier cache in place, so a failed forced
                    // refresh keeps showing the previous list; the failure state below appears
                    // only when no cache exists at all.
                    if (manifest != null) Core.ManifestCache = manifest;
                }

                // 有更新的加载请求已经发出 → 丢弃这条过期结果（防止旧请求把新结果覆盖成空列表）。
                if (gen != _loadGen) return;

                if (Core.ManifestCache == null)
                {
                    _list.Children.Clear();
                    _list.Children.Add(Ui.EmptyState("warn", "获取版本列表失败", "请在「设置 → 下载源」切换官方/镜像后重试"));
                    return;
                }
                // Drops entries with blank ids, keeps the first entry per id ignoring case in
                // manifest order, then sorts newest first; a null Versions list gives an empty
                // list, which renders as the no-match state.
                _versions = Core.ManifestCache.Versions
                    ?.Where(v => !string.IsNullOrWhiteSpace(v.Id))
                    .GroupBy(v => v.Id, StringComparer.OrdinalIgnoreCase)
                    .Select(g => g.First())
                    .OrderByDescending(v => v.ReleaseTime)
                    .ToList() ?? new List<ManifestVersion>();
                ApplyFilter();
            }
            catch (Exception ex)
            {
                // An error from a superseded load shows nothing, so it cannot overwrite the newer
                // load's list.
                if (gen != _loadGen) return;
                Dispatcher.BeginInvoke(() =>
                {
                    _list.Children.Clear();
                    _list.Children.Add(Ui.EmptyState("warn", "获取版本列表失败", ex.Message + " · 请在「设置 → 下载源」切换官方/镜像后重试"));
                });
            }
            finally { _loading = false; }
        }

        // ====================================================================
        //  Filter logic (single source of truth)
        // ====================================================================
        private bool MatchesFilter(ManifestVersion v)
        {
            // April-fools versions match only the "april" and "all" chips; each typed chip
            // excludes them, so an April-fools snapshot appears under "april" and not under
            // snapshots. "pending" counts as a snapshot, and both old types share one chip.
            bool isApril = IsAprilFools(v);
            // An empty key matches everything, and any other key is compared directly with the
            // manifest type.
            return _typeFilter switch
            {
                "release" => v.Type == "release" && !isApril,
                "snapshot" => !isApril && v.Type is "snapshot" or "pending",
                "old" => !isApril && v.Type is "old_beta" or "old_alpha",
                "april" => isApril,
                "all" => true,
                "" => true,
                _ => v.Type == _typeFilter,
            };
        }

        private List<ManifestVersion> BuildOrderedList()
        {
            // Search text is trimmed and matched as a case-insensitive substring of the id, so "
            // w14 " finds both 20w14infinite and 24w14potato.
            var query = _searchBox?.Text?.Trim() ?? "";
            var filtered = _versions.Where(MatchesFilter);

            if (query.Length > 0)
                filtered = filtered.Where(v => v.Id.Contains(query, StringComparison.OrdinalIgnoreCase));

            var ordered = filtered.OrderByDescending(v => v.ReleaseTime).ToList();

            var result = new List<ManifestVersion>(ordered.Count);
            // Two passes over the sorted list put all April-fools matches first and the rest
            // after, each group still newest first, because Where keeps the source order.
            result.AddRange(ordered.Where(IsAprilFools));
            result.AddRange(ordered.Where(v => !IsAprilFools(v)));
            return result;
        }

        private void ApplyFilter(bool resetPage = true)
        {
            // 搜索/切换筛选时回到第一页（「加载更多」只当前这一轮保留，切换后不会一直往下撑）
            if (resetPage) _visibleCount = PageSize;
            // Each call takes a new number and queues the render instead of running it, so in a
            // burst of calls only the last queued render does any work.
            var version = ++_filterVersion;
            _ = Dispatcher.BeginInvoke(() => RenderList(version));
        }

        private void RenderList(int version)
        {
            // Stale requests stop here, before touching the list or the file system.
            if (version != _filterVersion)
                return;

            var ordered = BuildOrderedList();

            // Rescanning on each render keeps badges and buttons in step with installs made
            // outside this page.
            RefreshInstalledCache();

            _list.Children.Clear();
            _rowButtons.Clear();

            // Only the first _visibleCount entries become rows; with 150 matches and the default
            // 60 the button below reads 90 remaining, and one click raises the count to 120,
            // leaving 30.
            var page = ordered.Take(_visibleCount).ToList();
            if (page.Any(IsAprilFools))
            {
                // The group header appears only when the shown page holds an April-fools row, but
                // its count covers all matches, including any beyond the current page.
                _list.Children.Add(BuildGroupHeader("愚人节特辑",
                    $"官方每年 4 月 1 日的整活版本 · 共 {ordered.Count(IsAprilFools)} 个"));
            }

            foreach (var v in page)
            {
                _list.Children.Add(BuildRow(v));
            }

            var remaining = ordered.Count - page.Count;
            if (remaining > 0)
            {
                var more = Ui.Soft($"加载更多（还有 {remaining} 个）", (_, _) =>
                {
                    // Grows the page without resetting it; resetPage false keeps the new count
                    // through ApplyFilter.
                    _visibleCount += PageSize;
                    ApplyFilter(resetPage: false);
                }, 12);
                more.MinWidth = 220;
                more.HorizontalAlignment = HorizontalAlignment.Center;     // center inside the scroll content
                more.Margin = new Thickness(0, 6, 0, 6);
                _list.Children.Add(more);
            }
            else if (page.Count == 0)
            {
                // Shown only when nothing matched at all; a full list with nothing remaining gets
                // no footer.
                _list.Children.Add(Ui.EmptyState("search", "没有匹配的版本", "换个关键词或筛选条件试试"));
            }
        }

        private void RefreshInstalledCache()
        {
            try
            {
                // A missing versions folder means nothing counts as installed.
                if (!Directory.Exists(Core.VersionsDir))
                {
                    _installedDirs = new List<string>();
                    _installedIds = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
                    return;
                }
                // GetFileName on a directory path returns its last segment, so only the folder
                // names are kept.
                _installedDirs = Directory.GetDirectories(Core.VersionsDir)
                    .Select(Path.GetFileName)
                    .Where(n => !string.IsNullOrEmpty(n))
                    .Select(n => n!)
                    .ToList();
                _installedIds = new HashSet<string>(_installedDirs, StringComparer.OrdinalIgnoreCase);
            }
            catch
            {
                // Any error while listing the folder is treated as no installs instead of stopping
                // the render.
                _installedDirs = new List<string>();
                _installedIds = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
            }
        }

        /// <summary>
        /// Collects loader names from folders named after the id followed by a dash, for example
        /// 1.20.1-forge-47.2.0 gives Forge for id 1.20.1; the dash keeps id 1.20 from matching
        /// folders of 1.20.1, and each name is added once.
        /// </summary>
        private List<string> InstalledLoadersFor(string id)
        {
            var loaders = new List<string>();
            foreach (var d in _installedDirs)
            {
                if (!d.StartsWith(id + "-", StringComparison.OrdinalIgnoreCase)) continue;
                var dl = d.ToLowerInvariant();
                // NeoForge is tested before Forge because "neoforge" also contains "forge";
                // folders matching none of the four names add nothing.
                string? loader =
                    dl.Contains("neoforge") ? "NeoForge" :
                    dl.Contains("fabric") ? "Fabric" :
                    dl.Contains("quilt") ? "Quilt" :
                    dl.Contains("forge") ? "Forge" : null;
                if (loader != null && !loaders.Contains(loader)) loaders.Add(loader);
            }
            return loaders;
        }

        private bool IsInstalled(string id)
        {
            // A version counts as installed when a folder has its exact name or starts with the id
            // and a dash, so a loader-only install also marks the plain version row as installed.
            if (_installedIds.Contains(id)) return true;
            return _installedDirs.Any(d => d.StartsWith(id + "-", StringComparison.OrdinalIgnoreCase));
        }

        // ====================================================================
        //  Busy state — disables buttons during install/overlay
        // ====================================================================
        private void SetBusy(bool busy)
        {
            // Rows built later copy !_busy into their buttons, so this loop only covers rows
            // already rendered; chips are Borders, not buttons, so they are blocked through hit
            // testing instead.
            _busy = busy;
            foreach (var b in _rowButtons) b.IsEnabled = !busy;
            if (_searchBox != null) _searchBox.IsEnabled = !busy;
            foreach (var f in _filters) f.Host.IsHitTestVisible = !busy;
        }

        // ====================================================================
        //  Helpers
        // ====================================================================
        private static bool IsAprilFools(ManifestVersion v)
        {
            // Listed ids and the "special" type always count; after that only snapshot and pending
            // types can qualify by date, so a release published on the first of April does not.
            if (AprilFoolsIds.Contains(v.Id) || string.Equals(v.Type, "special", StringComparison.OrdinalIgnoreCase))
                return true;
            if (v.Type is not ("snapshot" or "pending"))
                return false;

            // An unspecified time is taken as UTC rather than converted as local time, so the
            // result does not depend on the machine's time zone.
            var d = v.ReleaseTime.Kind == DateTimeKind.Unspecified
                ? DateTime.SpecifyKind(v.ReleaseTime, DateTimeKind.Utc)
                : v.ReleaseTime.ToUniversalTime();
            // Checks the calendar date in UTC+8: a snapshot stamped 2020-03-31 17:00 UTC becomes
            // April 1 01:00 and counts, while one stamped 2020-04-01 18:00 UTC becomes April 2 and
            // does not.
            d = d.AddHours(8);
            return d.Month == 4 && d.Day == 1;
        }

        private static string TypeLabel(ManifestVersion v)
        {
            // The April check comes first, so an April-fools snapshot gets the April label instead
            // of the snapshot label.
            if (IsAprilFools(v)) return "愚人节";
            return v.Type switch
            {
                "release" => "正式版",
                "snapshot" or "pending" => "快照",
                "old_beta" => "Beta",
                "old_alpha" => "Alpha",
                _ => TypeMap.GetValueOrDefault(v.Type, v.Type),
            };
        }

        private static string TypeIconKey(ManifestVersion v)
        {
            // Same precedence as TypeLabel: April-fools rows get the star before any type-based
            // icon.
            if (IsAprilFools(v)) return "star";
            return v.Type switch
            {
                "snapshot" or "pending" => "clock",
                "old_beta" or "old_alpha" => "backup",
                _ => "shield",
            };
        }

        /// <summary>
        /// Builds the icon, title and subtitle line that RenderList places above the April-fools
        /// rows.
        /// </summary>
        private FrameworkElement BuildGroupHeader(string title, string sub)
        {
            var icon = Ui.Icon("star", Ui.Warn, 15, 1.7);
            var titleBlock = new TextBlock
            {
                Text = title,
                Foreground = Ui.Text,
                FontSize = 13.5,
                FontWeight = FontWeights.SemiBold,
                Margin = new Thickness(8, 0, 0, 0),
                VerticalAlignment = VerticalAlignment.Center
            };
            var subBlock = new TextBlock
            {
                Text = sub,
                Foreground = Ui.TextSub,
                FontSize = 11,
                Margin = new Thickness(8, 1, 0, 0),
                VerticalAlignment = VerticalAlignment.Center
            };
            var content = new StackPanel
            {
                Orientation = Orientation.Horizontal,
                VerticalAlignment = VerticalAlignment.Center
            };
            content.Children.Add(icon);
            content.Children.Add(titleBlock);
            content.Children.Add(subBlock);

            return new Border
            {
                Child = content,
                Margin = new Thickness(2, 6, 0, 8)
            };
        }

        /// <summary>
        /// Gradients and other non-solid brushes yield Transparent, which BuildRow would then use
        /// as an animation endpoint.
        /// </summary>
        private static Color BrushColor(Brush b)
            => b is SolidColorBrush s ? s.Color : Colors.Transparent;

        /// <summary>
        /// Animate a SolidColorBrush color property to a target color with ease-out.
        /// </summary>
        private static void AnimateColor(SolidColorBrush brush, Color to, int ms)
        {
            // With no From value the animation starts at the brush's current colour, and
            // BeginAnimation replaces any running one, so quick hover in and out reverses smoothly
            // instead of jumping.
            var anim = new ColorAnimation(to, TimeSpan.FromMilliseconds(ms))
            {
                EasingFunction = new CubicEase { EasingMode = EasingMode.EaseOut }
            };
            brush.BeginAnimation(SolidColorBrush.ColorProperty, anim);
        }

        /// <summary>
        /// Build a coloured badge with optional leading vector icon.
        /// </summary>
        private static FrameworkElement MakeBadge(string text, Brush fg, Brush bg, string? iconKey = null)
        {
            var content = new StackPanel
            {
                Orientation = Orientation.Horizontal,
                VerticalAlignment = VerticalAlignment.Center,
            };

            // The optional icon uses the same brush as the text and is placed before it.
            if (iconKey != null)
            {
                var icon = Ui.Icon(iconKey, fg, 11, 1.5);
                icon.Margin = new Thickness(0, 0, 4, 0);
                content.Children.Add(icon);
            }

            content.Children.Add(new TextBlock
            {
                Text = text,
                Foreground = fg,
                FontSize = 10.5,
                FontWeight = FontWeights.SemiBold,
                VerticalAlignment = VerticalAlignment.Center,
            });

            // A corner radius far larger than the badge height gives fully rounded ends.
            return new Border
            {
                Background = bg,
                CornerRadius = new CornerRadius(999),
                Padding = new Thickness(8, 3, 8, 3),
                Margin = new Thickness(0, 0, 6, 0),
                Child = content,
            };
        }

        /// <summary>
        /// Builds one version row: tinted type icon, id with an installed badge, type badge, date
        /// and installed loaders, then the action buttons, which are registered in _rowButtons for
        /// SetBusy.
        /// </summary>
        private FrameworkElement BuildRow(ManifestVersion v)
        {
            var isApril = IsAprilFools(v);
            var installed = IsInstalled(v.Id);
            var tint = TypeColors.GetValueOrDefault(isApril ? "april" : v.Type, Color.FromRgb(46, 124, 246));
            // The icon colour is the type colour lightened by 55 per channel and clamped at 255,
            // so release blue (46,124,246) becomes (101,179,255); the icon background below is the
            // plain colour at alpha 42.
            var tintBrush = new SolidColorBrush(Color.FromArgb(255,
                (byte)Math.Min(255, tint.R + 55), (byte)Math.Min(255, tint.G + 55), (byte)Math.Min(255, tint.B + 55)));
            var tintSoftBg = new SolidColorBrush(Color.FromArgb(42, tint.R, tint.G, tint.B));

            var grid = new Grid();
            grid.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });
            grid.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1, GridUnitType.Star) });
            grid.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });

            // icon badge
            var iconBg = new Border
            {
                Width = 38, Height = 38,
                CornerRadius = new CornerRadius(8),
                Background = tintSoftBg,
                VerticalAlignment = VerticalAlignment.Center,
                Margin = new Thickness(0, 0, 13, 0),
                Child = Ui.Icon(TypeIconKey(v), tintBrush, 19, 1.8),
            };
            Grid.SetColumn(iconBg, 0);
            grid.Children.Add(iconBg);

            // text area
            var stack = new StackPanel { VerticalAlignment = VerticalAlignment.Center };

            var nameRow = new StackPanel { Orientation = Orientation.Horizontal, VerticalAlignment = VerticalAlignment.Center };
            nameRow.Children.Add(new TextBlock
            {
                Text = v.Id,
                Foreground = Ui.Text,
                FontSize = 14,
                FontWeight = FontWeights.SemiBold,
                VerticalAlignment = VerticalAlignment.Center,
            });
            if (installed)
            {
                var localBadge = MakeBadge("已安装",
                    Ui.Ok, Ui.OkSoft, "check");
                localBadge.Margin = new Thickness(8, 0, 0, 0);
                nameRow.Children.Add(localBadge);
            }
            stack.Children.Add(nameRow);

            var metaRow = new StackPanel { Orientation = Orientation.Horizontal, Margin = new Thickness(0, 5, 0, 0) };

            // type badge
            var typeBg = new SolidColorBrush(Color.FromArgb(36, tint.R, tint.G, tint.B));
            metaRow.Children.Add(MakeBadge(TypeLabel(v),
                new SolidColorBrush(tint), typeBg));

            // release date
            metaRow.Children.Add(new TextBlock
            {
                Text = v.ReleaseTime.ToString("yyyy-MM-dd"),
                Foreground = Ui.TextSub,
                FontSize = 11,
                VerticalAlignment = VerticalAlignment.Center,
                Margin = new Thickness(8, 0, 0, 0),
            });

            // Based only on loader-named folders, so it can list loaders for a version whose plain
            // folder does not exist.
            var loaders = InstalledLoadersFor(v.Id);
            if (loaders.Count > 0)
            {
                metaRow.Children.Add(new TextBlock
                {
                    Text = "已装 " + string.Join(" / ", loaders),
                    Foreground = Ui.Ok,
                    FontSize = 11,
                    VerticalAlignment = VerticalAlignment.Center,
                    Margin = new Thickness(8, 0, 0, 0),
                });
            }
            stack.Children.Add(metaRow);
            Grid.SetColumn(stack, 1);
            grid.Children.Add(stack);

            // action buttons ─ 「安装 / 重装」每一行都有；已安装的额外带「打开文件夹」
            var installBtn = installed
                ? Ui.Soft("重装", (_, _) => ShowInstallPage(v), 12.5)
                : Ui.Primary("安装", (_, _) => ShowInstallPage(v), 12.5);
            // Install and reinstall both open the same overlay; IsInstalled only decides the
            // button style and label.
            installBtn.MinWidth = 78;
            installBtn.Margin = new Thickness(14, 0, 0, 0);
            installBtn.VerticalAlignment = VerticalAlignment.Center;
            // New rows honour the busy state, so a re-render during an install keeps their buttons
            // disabled.
            installBtn.IsEnabled = !_busy;
            _rowButtons.Add(installBtn);

            // The open button needs a folder with the exact id under Core.GamePath's versions
            // folder, so a row marked installed only through a loader folder shows just the
            // reinstall button.
            if (installed && Directory.Exists(Path.Combine(Core.GamePath, "versions", v.Id)))
            {
                var openBtn = Ui.Ghost("打开",
                    (_, _) => ShellHelper.OpenFolder(Path.Combine(Core.GamePath, "versions", v.Id)), 11.5);
                openBtn.MinWidth = 52;
                openBtn.Margin = new Thickness(8, 0, 0, 0);
                openBtn.VerticalAlignment = VerticalAlignment.Center;
                openBtn.IsEnabled = !_busy;
                _rowButtons.Add(openBtn);

                var actionsPanel = new StackPanel
                {
                    Orientation = Orientation.Horizontal,
                    VerticalAlignment = VerticalAlignment.Center,
                };
                actionsPanel.Children.Add(installBtn);
                actionsPanel.Children.Add(openBtn);
                Grid.SetColumn(actionsPanel, 2);
                grid.Children.Add(actionsPanel);
            }
            else
            {
                Grid.SetColumn(installBtn, 2);
                grid.Children.Add(installBtn);
            }

            // Row card
            var baseColor = BrushColor(Ui.InputBg);
            var hoverColor = BrushColor(Ui.Card);
            // Each row owns its brush, so animating one row's hover colour leaves the shared Ui
            // brushes and other rows untouched.
            var cardBg = new SolidColorBrush(baseColor);

            var row = new Border
            {
                Background = cardBg,
                CornerRadius = new CornerRadius(8),
                BorderBrush = Ui.Divider,
                BorderThickness = new Thickness(1),
                Padding = new Thickness(14, 10, 12, 10),
                Margin = new Thickness(0, 0, 0, 8),
                Child = grid,
            };

            row.MouseEnter += (_, _) => AnimateColor(cardBg, hoverColor, 180);
            row.MouseLeave += (_, _) => AnimateColor(cardBg, baseColor, 260);

            return row;
        }

        // ====================================================================
        //  Install page overlay
        // ====================================================================
        private void ShowInstallPage(ManifestVersion v)
        {
            // Only one overlay at a time; a second request while one is open does nothing, and
            // SetBusy also disables the row buttons.
            if (_overlayOpen) return;
            _overlayOpen = true;
            SetBusy(true);

            var page = new DownloadInstallPage(v);
            // Fires while the overlay is still open, so the list behind it already shows the new
            // install; _busy stays true, so the re-rendered buttons stay disabled.
            page.Installed += () =>
            {
                RefreshInstalledCache();
                ApplyFilter(resetPage: false);
            };
            page.Closed += () =>
            {
                // Closing removes the page, unlocks the controls and re-renders while keeping the
                // current page size.
                _overlayHost.Children.Clear();
                _overlayHost.Visibility = Visibility.Collapsed;
                _overlayOpen = false;
                SetBusy(false);
                RefreshInstalledCache();
                ApplyFilter(resetPage: false);
            };
            _overlayHost.Children.Add(page);
            _overlayHost.Visibility = Visibility.Visible;
        }

        // ====================================================================
        //  Lightweight bookkeeping
        // ====================================================================
        private sealed class FilterButton
        {
            /// <summary>
            /// References to one chip's parts, kept so RefreshFilterVisuals can restyle it without
            /// rebuilding; Key holds the same values as _typeFilter.
            /// </summary>
            public string Key = "";
            public Border Host = null!;
            public Ctrl.TextBlock Label = null!;
            public System.Windows.Shapes.Path Icon = null!;
        }
    }
}
