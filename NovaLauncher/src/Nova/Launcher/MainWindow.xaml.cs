/*
 * Drives the main launcher window: it locates the client folder, verifies and updates client files
 * through Updater and ClientCheck, loads news and realm status from PortalClient, signs in through
 * the browser and starts the game. OnLoaded runs the client check, portal setup and launcher
 * self-update in parallel. The field cancellation acts as the single lock for a check or update:
 * while it is non-null, PrimaryClick, CheckClient and UpdateClient return at once, and SetBusy
 * switches the buttons around it. Verified-file results are cached per folder under settingsDir
 * and reused by the next check or update, and account sessions are stored through AccountVault.
 */
using System.Collections.ObjectModel;
using System.ComponentModel;
using System.Diagnostics;
using System.IO;
using System.Net;
using System.Security.Cryptography;
using System.Text.Json;
using System.Windows;
using System.Windows.Input;
using System.Windows.Controls;
using System.Windows.Media;
using System.Text;
using Microsoft.Win32;
using Nova.Core;

namespace Nova.Launcher;

public partial class MainWindow : Window
{
    /// <summary>
    /// Loaded in the constructor, replaced in PreferenceChanged and changed in place by
    /// ClientDefaultsClick.
    /// </summary>
    private LauncherPreferences preferences = new();
    /// <summary>
    /// Cancelled once in OnClosing; portal requests, the check's linked token, the game login and
    /// the game-exit wait all derive from it.
    /// </summary>
    private readonly CancellationTokenSource portalLifetime = new();
    private readonly ObservableCollection<NewsItem> newsItems = [];
    /// <summary>
    /// Ids already shown, so an item repeated on a later page is not added twice.
    /// </summary>
    private readonly HashSet<int> newsIds = [];
    private int nextNewsPage = 1;
    private string newsCategory = "news";
    /// <summary>
    /// settingCategories suppresses CategoryChanged while the category list is set in code;
    /// moreNews says whether another page exists; newsLoadFailed stops scroll-triggered loading
    /// until a refresh.
    /// </summary>
    private bool newsLoading, realmsLoading, settingCategories, moreNews, newsLoadFailed;
    /// <summary>
    /// Non-null only while a client check or update runs; OnClosing also uses it to decide whether
    /// to cancel instead of closing.
    /// </summary>
    private CancellationTokenSource? cancellation;
    /// <summary>
    /// True only after a clean check or a finished update; PrimaryClick plays when it is set and
    /// updates otherwise.
    /// </summary>
    private bool ready;
    private readonly PauseGate pause = new();
    /// <summary>
    /// Tick count of the last progress report shown during an update, used for the 150 ms throttle.
    /// </summary>
    private long lastProgress;
    /// <summary>
    /// A null total means the size is unknown and makes the bar indeterminate; transferEstimated
    /// marks figures that came from CheckTransfer rather than from a running update.
    /// </summary>
    private long? transferTotal;
    private long transferDone;
    private bool transferEstimated;
    private SavedAccount? savedAccount;
    private string? accountApi;
    private bool accountAuthenticated;
    /// <summary>
    /// Set during PlayClick; blocks checks, updates and a second launch.
    /// </summary>
    private bool gameLaunching;
    private CancellationTokenSource? gameLoginCancellation;
    private bool accountBusy;
    /// <summary>
    /// Set only while LoginClick waits, so CancelLoginClick can stop it.
    /// </summary>
    private CancellationTokenSource? browserLoginCancellation;

    private readonly string settingsDir = Path.Combine(
        Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "NovaLauncher");
    private bool installRequired = true;
    /// <summary>
    /// Default name until RefreshLocalClient or a check reports the executable the client actually
    /// uses.
    /// </summary>
    private string gameExecutable = "Wow.exe";

    public MainWindow()
    {
        InitializeComponent();
        NewsItems.ItemsSource = newsItems;
        InitializePreferences();
        EnsureClientFolder();
        // The initial categories are assigned with settingCategories set, so the first selection
        // does not start a news load; LoadNews later replaces them with the portal's list.
        settingCategories = true;
        NewsCategoryBox.ItemsSource = new[] { new NewsCategory(1, "news", "Новости"), new NewsCategory(2, "updates", "Изменения") };
        NewsCategoryBox.SelectedIndex = 0;
        settingCategories = false;
    }

    protected override void OnPreviewKeyDown(KeyEventArgs e)
    {
        // Escape closes both overlays and is marked handled, whatever control has focus.
        if (e.Key == Key.Escape) { AccountOverlay.Visibility = SettingsOverlay.Visibility = Visibility.Collapsed; e.Handled = true; }
        base.OnPreviewKeyDown(e);
    }

    private void MinimizeWindow(object sender, RoutedEventArgs e) => WindowState = WindowState.Minimized;
    private void MaximizeWindow(object sender, RoutedEventArgs e) => WindowState = WindowState == WindowState.Maximized ? WindowState.Normal : WindowState.Maximized;
    private void CloseWindow(object sender, RoutedEventArgs e) => Close();
    private void ToggleAccount(object sender, RoutedEventArgs e)
    {
        SettingsOverlay.Visibility = Visibility.Collapsed;
        AccountOverlay.Visibility = AccountOverlay.Visibility == Visibility.Visible ? Visibility.Collapsed : Visibility.Visible;
        if (AccountOverlay.Visibility == Visibility.Visible && LoginForm.Visibility == Visibility.Visible) LoginButton.Focus();
    }
    private void ToggleSettings(object sender, RoutedEventArgs e)
    {
        AccountOverlay.Visibility = Visibility.Collapsed;
        SettingsOverlay.Visibility = SettingsOverlay.Visibility == Visibility.Visible ? Visibility.Collapsed : Visibility.Visible;
        // Opening settings always refreshes the toggles, starts on the account tab and reloads the
        // dashboard without awaiting it.
        if (SettingsOverlay.Visibility == Visibility.Visible)
        {
            SettingsMessage.Text = "";
            RefreshSettings();
            SelectSettingsTab("account");
            AccountTabButton.Focus();
            _ = RefreshAccountDashboard();
        }
    }
    /// <summary>
    /// Routes through ExternalLink with a throwaway button whose Tag selects the support entry.
    /// </summary>
    private void OpenSupport(object sender, RoutedEventArgs e) => ExternalLink(new Button { Tag = "support" }, e);
    private void ExternalLink(object sender, RoutedEventArgs e)
    {
        // The link name comes from the clicked button's Tag and falls back to site; an unknown
        // name also maps to the site address below.
        var name = (sender as Button)?.Tag as string ?? "site";
        var links = new Dictionary<string, string>
        {
            ["site"] = "https://portal.example/", ["forum"] = "https://portal.example/forum/", ["account"] = "https://portal.example/account",
            ["vk"] = "https://vk.com/", ["telegram"] = "https://t.me/", ["discord"] = "https://discord.com/",
            ["youtube"] = "https://www.youtube.com/", ["mmotop"] = "https://mmotop.ru/", ["support"] = "https://portal.example/contact"
        };
        try
        {
            var url = links.GetValueOrDefault(name, links["site"]);
            // A string under Links in the bundled configuration overrides the built-in address of
            // the same name.
            using var config = JsonDocument.Parse(BundledConfiguration.Read());
            if (config.RootElement.TryGetProperty("Links", out var configuredLinks) &&
                configuredLinks.TryGetProperty(name, out var configured) && configured.ValueKind == JsonValueKind.String)
                url = configured.GetString() ?? url;
            // Only absolute https addresses without user info are opened; anything else, a failing
            // configuration read or a failing shell start shows the message in the settings
            // overlay instead.
            if (!Uri.TryCreate(url, UriKind.Absolute, out var target) || target.Scheme != Uri.UriSchemeHttps ||
                target.UserInfo != "") throw new IOException("Неверная ссылка");
            Process.Start(new ProcessStartInfo(target.AbsoluteUri) { UseShellExecute = true });
        }
        catch
        {
            LinkState.Text = "Не удалось открыть ссылку. Попробуйте позже.";
            SettingsOverlay.Visibility = Visibility.Visible;
        }
    }
    private void SelectCategory(object sender, RoutedEventArgs e)
    {
        // Ignored while news is loading; setting SelectedItem raises CategoryChanged, which does
        // the load.
        if (!newsLoading && sender is Button { Tag: NewsCategory category })
            NewsCategoryBox.SelectedItem = category;
    }
    private void CategoryChipLoaded(object sender, RoutedEventArgs e)
    {
        if (sender is Button { Tag: NewsCategory category } button)
        {
            // Certain chips get fixed widths by id or title and the rest get NaN, which means
            // automatic width; the chip matching the current category gets the lighter background.
            button.Width = category.Id == 0 ? 60 : category.Title == "События" ? 137 : category.Title == "Изменения" ? 122 : double.NaN;
            button.Background = new SolidColorBrush(category.Slug == newsCategory
                ? Color.FromRgb(49, 51, 57) : Color.FromRgb(21, 23, 30));
        }
    }

    private async void OnLoaded(object sender, RoutedEventArgs e)
    {
        try
        {
            // Restores the saved client folder from client.txt before anything reads Folder.Text.
            Directory.CreateDirectory(settingsDir);
            var statePath = Path.Combine(settingsDir, "client.txt");
            if (File.Exists(statePath))
                Folder.Text = File.ReadAllText(statePath);
            RefreshLocalClient();
            VersionText.Text = "V " + LauncherSelfUpdate.Version;

            // Без встроенной конфигурации лаунчер всё равно обязан проверить свою
            // версию. Все три проверки независимы: сбой одной из них оставляет остальные активными.
            await Task.WhenAll(
                CheckClient(false),
                InitializePortal(),
                UpdateLauncher());
        }
        catch (Exception ex) { ShowError(ex); }
    }

    private async Task UpdateLauncher()
    {
        try
        {
            // Three callbacks go to LauncherSelfUpdate.Check: a Yes/No prompt that defaults to No,
            // a status display where a null percent hides the bar, and a check that refuses the
            // restart while a client check, update or launch is active or the game is still
            // running.
            var updated = await LauncherSelfUpdate.Check(release => MessageBox.Show(this,
                $"Доступна версия {release.Version}. Скачать и установить её? После загрузки лаунчер перезапустится.",
                "Обновление лаунчера", MessageBoxButton.YesNo, MessageBoxImage.Question, MessageBoxResult.No) == MessageBoxResult.Yes,
                (message, percent) =>
                {
                    LauncherUpdatePanel.Visibility = Visibility.Visible;
                    LauncherUpdateText.Text = message;
                    LauncherUpdateProgress.Visibility = percent is null ? Visibility.Collapsed : Visibility.Visible;
                    LauncherUpdateProgress.Value = percent ?? 0;
                }, () =>
                {
                    if (cancellation != null || gameLaunching) return false;
                    try { Updater.EnsureGameStopped(); return true; }
                    catch { return false; }
                }, portalLifetime.Token);
            // True means a new version was installed and a restart is pending; forceExit keeps
            // close-to-tray from holding this instance open.
            if (updated)
            {
                forceExit = true;
                Close();
            }
        }
        catch (OperationCanceledException) { }
        catch (Exception exception)
        {
            // Failures are only logged, so a broken self-update never blocks the rest of the
            // window.
            Log("Обновление лаунчера: " + exception.Message);
        }
    }

    private async Task InitializePortal()
    {
        try
        {
            // Title and account text are set before the address test so they appear in either
            // case; without an API address portal stays null and news, realms and login stay
            // disabled, while the client check still works.
            var config = JsonSerializer.Deserialize<Config>(BundledConfiguration.Read(), Format.Json) ??
                throw new InvalidDataException("Нет встроенной конфигурации");
            Title = config.Title;
            AccountState.Text = "Вход в аккаунт пока недоступен.";
            if (string.IsNullOrWhiteSpace(config.ApiUrl))
            {
                NewsState.Text = "Источник новостей пока не подключён.";
                RealmsState.Text = "Статус миров пока недоступен.";
                return;
            }
            // portal is assigned before the three loads start, because each of them returns at
            // once while it is null.
            portal = new PortalClient(config.ApiUrl, config.SiteOrigin);
            accountApi = config.ApiUrl;
            AccountState.Text = "Введите логин и пароль игрового аккаунта.";
            // Новости, миры и сохранённая сессия проверяются независимо. Сбой одного источника
            // не должен мешать проверке клиента, входу или работе остальных блоков.
            await Task.WhenAll(LoadNews(reset: true), LoadRealms(), RestoreAccount());
        }
        catch (Exception)
        {
            NewsState.Text = "Не удалось подключить новости.";
            RealmsState.Text = "Не удалось подключить миры.";
        }
    }

    private async Task RestoreAccount()
    {
        AccountBusy(true);
        try
        {
            // The stored session is used only when it was issued for the same API address; the Me
            // call confirms it is still valid.
            savedAccount = AccountVault.Load("NovaLauncher/Account/v1");
            if (savedAccount is null || savedAccount.Api != accountApi) { savedAccount = null; return; }
            portal!.RestoreSession(savedAccount.Session);
            var account = await portal.Me(portalLifetime.Token);
            accountAuthenticated = true;
            AccountName.Text = account.Account.Username;
            LoginForm.Visibility = Visibility.Collapsed;
            AccountPanel.Visibility = Visibility.Visible;
            AccountState.Text = "Вход выполнен автоматически.";
        }
        catch (PortalAccountException ex) when (ex.Status is HttpStatusCode.Unauthorized or HttpStatusCode.Forbidden)
        {
            // Only an explicit 401 or 403 deletes the stored session; network errors keep it for
            // the next start.
            savedAccount = null;
            AccountVault.Clear("NovaLauncher/Account/v1");
            AccountState.Text = "Войдите в аккаунт снова.";
        }
        catch { AccountState.Text = "Не удалось восстановить вход. Проверьте подключение."; }
        finally { AccountBusy(false); }
    }

    private string CheckCachePath(string root)
    {
        // Путь входит в ключ, поэтому кэш Public Test не может засчитаться для Live.
        var normalised = Path.TrimEndingDirectorySeparator(Path.GetFullPath(root)).ToUpperInvariant();
        var key = Convert.ToHexStringLower(SHA256.HashData(Encoding.UTF8.GetBytes(normalised)));
        return Path.Combine(settingsDir, "checks", key + ".json");
    }

    private async Task SaveCheckCache(string root, ClientCheckCache cache, CancellationToken token)
    {
        var path = CheckCachePath(root);
        // Writes to a uniquely named temporary file and moves it over the target, so a reader
        // never sees half-written JSON; the finally removes the temporary file when the move did
        // not happen.
        var temporary = path + "." + Guid.NewGuid().ToString("N") + ".tmp";
        try
        {
            Directory.CreateDirectory(Path.GetDirectoryName(path)!);
            await File.WriteAllTextAsync(temporary, JsonSerializer.Serialize(cache, Format.Json), token);
            File.Move(temporary, path, true);
        }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException)
        {
            // Кэш только ускоряет следующую проверку. Игра не ждёт и не отказывает запуск,
            // если файл занят антивирусом, индексом Windows или недоступен только для записи.
            Log("Не удалось сохранить результаты проверки.");
        }
        finally
        {
            try { if (File.Exists(temporary)) File.Delete(temporary); }
            catch (IOException) { }
            catch (UnauthorizedAccessException) { }
        }
    }

    private async Task CheckClient(bool full = false)
    {
        // Does nothing while a check or update already holds cancellation, during a game launch,
        // or when no folder is set.
        if (cancellation != null || gameLaunching || string.IsNullOrWhiteSpace(Folder.Text)) return;
        // Видимое состояние и длительная проверка имеют один жизненный цикл с кнопкой «Пауза».
        cancellation = CancellationTokenSource.CreateLinkedTokenSource(portalLifetime.Token);
        // The progress callback compares against this captured source, so late reports from a
        // finished run cannot overwrite the display of a newer run.
        var checking = cancellation;
        var token = cancellation.Token;
        // A pause left over from an earlier run would otherwise stall the new check.
        pause.Resume();
        ready = false;
        transferEstimated = false;
        transferTotal = null;
        transferDone = 0;
        Bar.Value = 0;
        Transfer.Text = "";
        SetBusy(true);
        CancelButton.Content = "Пауза";
        StatusText.Text = "Получаем список файлов игры…";
        var root = Folder.Text;
        try
        {
            var config = JsonSerializer.Deserialize<Config>(BundledConfiguration.Read(), Format.Json) ??
                throw new InvalidDataException("Нет настроек.");
            // An inline PEM in the configuration wins; otherwise the key file is resolved inside
            // the application folder through SafePath.
            var key = config.PublicKeyPem ?? File.ReadAllText(
                SafePath.Resolve(AppContext.BaseDirectory, config.PublicKeyFile));
            using var updater = new Updater(config.UpdateUrl, key, BundledTools.ExtractXdelta(),
                manifestPath: config.ManifestPath, fallbackUrl: config.FallbackUrl, pause: pause, requireMpqMembers: true);
            var release = await updater.ReadRelease(token);
            var cachePath = CheckCachePath(root);
            ClientCheckCache cache;
            try
            {
                // Any read or parse failure falls back to an empty cache, so the check then has
                // nothing earlier to reuse.
                cache = JsonSerializer.Deserialize<ClientCheckCache>(File.ReadAllText(cachePath), Format.Json) ?? new ClientCheckCache();
                if (cache.Files == null) cache = new ClientCheckCache();
                // Путь убирает соседство Game.exe/game.exe в кэше Windows-версии.
                cache.Files = new Dictionary<string, CheckedFile>(cache.Files, StringComparer.OrdinalIgnoreCase);
            }
            catch { cache = new ClientCheckCache(); }
            // Reports are dropped while paused, cancelled or superseded; a quick check replaces
            // the phase text with a simple counter, while a full check keeps ApplyClientProgress's
            // wording.
            var progress = new Progress<Status>(s =>
            {
                if (cancellation != checking || token.IsCancellationRequested || pause.IsPaused) return;
                ApplyClientProgress(s);
                if (!full) StatusText.Text = $"Проверяем клиент: {s.FilesChecked} из {s.FilesTotal}";
            });
            // The run receives the cache and the negated full flag; the cache is saved right
            // after, whether or not the client turned out clean.
            var result = await Task.Run(() => ClientCheck.Run(root, release, progress, token, cache, !full, pause),
                token);
            await SaveCheckCache(root, cache, token);
            // Only an unclean client needs a download estimate; these figures stay marked as
            // estimated until a real update reports its own.
            if (!result.IsClean)
            {
                StatusText.Text = "Рассчитываем объём загрузки…";
                var transfer = await Task.Run(() => updater.CheckTransfer(root, release, cache, token), token);
                transferTotal = transfer.Total;
                transferDone = transfer.Done;
                transferEstimated = true;
            }
            gameExecutable = result.GameExecutable;
            ready = result.IsClean;
            // Install is offered only when neither the Data folder nor the game executable exists;
            // a client with either of them is offered an update.
            installRequired = !Directory.Exists(Path.Combine(root, "Data")) &&
                              !File.Exists(Path.Combine(root, gameExecutable));
            StatusText.Text = ready
                ? (full ? "Проверка завершена. Можно играть." : "Клиент готов к игре.")
                : (full
                    ? $"Требуется {(installRequired ? "установить" : "обновить")} клиент. " +
                      $"Отсутствует: {result.Missing.Count}; изменено: {result.Changed.Count}; посторонних в Data: {result.Unexpected.Count}."
                    : "Требуется " + (installRequired ? "установить" : "обновить") + " клиент.");
        }
        catch (OperationCanceledException)
        {
            StatusText.Text = "Проверка отменена. Для повторной проверки нажмите «Проверить клиент».";
        }
        catch (Exception ex)
        {
            StatusText.Text = "Не удалось проверить файлы. Проверьте подключение и нажмите «Проверить клиент».";
            Log(ex.ToString());
        }
        finally
        {
            // cancellation is cleared so a new check or update can start; SetBusy then restores
            // the idle buttons.
            cancellation.Dispose();
            cancellation = null;
            CancelButton.Content = "Пауза";
            SetBusy(false);
        }
    }

    /// <summary>
    /// Picks the unit from total and divides both values by it: done 1073741824 of total 2147483648
    /// reads as 1.00 / 2.00 ГБ and 50%. A total of 0 stays in bytes and shows 100%.
    /// </summary>
    private static string TransferText(long done, long total)
    {
        var (divisor, unit) = total switch
        {
            >= 1024L * 1024 * 1024 => ((double)(1024L * 1024 * 1024), "ГБ"),
            >= 1024L * 1024 => (1024d * 1024, "МБ"),
            >= 1024L => (1024d, "КБ"),
            _ => (1d, "Б")
        };
        return $"{done / divisor:N2} / {total / divisor:N2} {unit}   •   " +
               $"{(total > 0 ? (double)done / total * 100 : 100):N0}%";
    }

    private void ShowTransfer(double speed = 0)
    {
        Bar.IsIndeterminate = false;
        // Maximum is at least 1, so a zero or unknown total never gives the bar an empty range,
        // and the value is clamped into that range.
        Bar.Maximum = Math.Max(1, transferTotal ?? 1);
        Bar.Value = transferTotal is > 0 ? Math.Clamp(transferDone, 0, transferTotal.Value) : 0;
        // An unknown total shows nothing; a zero total says either that the size will be known
        // during the update (when estimated) or that nothing needs downloading.
        Transfer.Text = transferTotal is long total
            ? (total == 0 ? (transferEstimated ? "Объём уточнится при обновлении." : "Загрузка файлов не требуется.")
                : total > 0 ? TransferText((long)Bar.Value, transferTotal.Value) : "")
            : "";
        if (transferEstimated && transferTotal is > 0) Transfer.Text = "Оценка: " + Transfer.Text;
        // Speed is converted from bytes per second to MiB/s: 5242880 shows as 5.00.
        if (speed > 0) Transfer.Text += $"   •   {speed / 1048576:N2} МБ/с";
    }

    private void ApplyClientProgress(Status status)
    {
        StatusText.Text = status.Phase switch
        {
            UpdatePhase.Verifying => status.FilesTotal > 0
                ? $"Проверка файлов игры… Проверено: {status.FilesChecked} из {status.FilesTotal}"
                : "Проверка файлов игры…",
            UpdatePhase.Downloading => "Загрузка клиента…",
            UpdatePhase.Installing => "Установка клиента…",
            UpdatePhase.Done => "Клиент готов к игре.",
            _ => "Подготовка загрузки…"
        };
        // Totals are replaced only when the report carries one, so reports without sizes keep the
        // last known figures.
        if (status.TransferTotal is long total)
        {
            transferTotal = total;
            transferDone = status.TransferDone ?? 0;
        }
        ShowTransfer(status.Phase == UpdatePhase.Downloading ? status.BytesPerSecond : 0);
        // ShowTransfer always makes the bar determinate; with no known total it is switched back
        // to indeterminate.
        if (transferTotal is null) Bar.IsIndeterminate = true;
    }

    private async Task LoadNews(bool reset = false)
    {
        // reset starts again at page 1 and clears the list; without reset a call only continues
        // while moreNews is true. newsLoading lets only one load run, so a scroll event during a
        // load is ignored.
        if (portal == null || newsLoading || (!reset && !moreNews)) return;
        newsLoading = true;
        newsLoadFailed = false;
        NewsCategoryBox.IsEnabled = NewsRefresh.IsEnabled = false;
        if (reset) { nextNewsPage = 1; moreNews = false; newsIds.Clear(); newsItems.Clear(); MainScroll.ScrollToTop(); }
        NewsState.Text = "Загрузка новостей…";
        try
        {
            var page = nextNewsPage;
            var response = await portal.News(page, newsCategory, portalLifetime.Token);
            if (page == 1)
            {
                // The first page also carries the category list; setting it under
                // settingCategories keeps CategoryChanged from starting a second load.
                settingCategories = true;
                try
                {
                    NewsCategoryBox.ItemsSource = response.Categories;
                    NewsCategoryBox.SelectedItem = response.Categories.Find(c => c.Slug == newsCategory);
                }
                finally { settingCategories = false; }
            }
            foreach (var item in response.Items) if (newsIds.Add(item.Id)) newsItems.Add(item);
            // Advanced only on success, so a retry after a failure fetches the same page again.
            nextNewsPage = page + 1;
            // Stops when a page is empty, after page 1000, or when the pages so far cover the
            // total: page 3 with limit 10 and total 35 gives 30 < 35, so one more page is fetched.
            // The long cast keeps the product from overflowing.
            moreNews = response.Items.Count > 0 && page < 1000 &&
                       (long)page * response.Limit < response.Total;
            NewsState.Text = newsItems.Count == 0 ? "В этом разделе пока нет новостей." : "";
        }
        catch (OperationCanceledException)
        {
            newsLoadFailed = true;
            // При обычном закрытии окна сетевая задача уже отменена. Не пишем
            // пользователю, что сайт не ответил.
            if (!portalLifetime.IsCancellationRequested)
                NewsState.Text = "Сайт не ответил вовремя. Попробуйте обновить.";
        }
        catch (Exception)
        {
            newsLoadFailed = true;
            NewsState.Text = "Новости временно недоступны. Попробуйте обновить.";
        }
        finally
        {
            newsLoading = false;
            NewsCategoryBox.IsEnabled = NewsRefresh.IsEnabled = true;
        }
    }

    private async Task LoadRealms()
    {
        if (portal == null || realmsLoading) return;
        realmsLoading = true;
        // Clearing the list first keeps outdated realms from being shown during the load.
        RealmItems.ItemsSource = null;
        RealmsState.Text = "Загрузка…";
        try
        {
            var realms = await portal.Realms(portalLifetime.Token);
            // Online if any realm is reachable; unknown if the list is empty or any realm is
            // unknown; otherwise unavailable. The player count sums only realms that report
            // players.
            var online = realms.Items.Any(r => r.Status == "reachable");
            ServerDot.Fill = new SolidColorBrush(online ? Color.FromRgb(0, 220, 72) : Color.FromRgb(150, 150, 160));
            var unknown = realms.Items.Count == 0 || realms.Items.Any(r => r.Status == "unknown");
            var summary = online ? "Сервер онлайн" : unknown ? "Статус сервера неизвестен" : "Сервер недоступен";
            ServerSummary.Text = realms.Items.Any(r => r.PlayersAvailable)
                ? $"{summary}  ·  В игре: {realms.Items.Where(r => r.PlayersAvailable).Sum(r => r.PlayersOnline ?? 0)}"
                : summary;
            // The player count is read only for realms that report PlayersAvailable; the others
            // show the no-data text.
            RealmItems.ItemsSource = realms.Items.Select(r => new
                {
                    Name = r.Name,
                    Description = (r.Status switch
                    {
                        "reachable" => "Доступен",
                        "unreachable" => "Недоступен",
                        "offline" => "Недоступен",
                        _ => "Статус неизвестен"
                    }) + " · Онлайн: " + (r.PlayersAvailable ? r.PlayersOnline!.Value.ToString() : "нет данных")
                })
                .ToList();
            RealmsState.Text = realms.Items.Count == 0 ? "Публичных миров пока нет." : "";
        }
        catch (OperationCanceledException)
        {
            if (!portalLifetime.IsCancellationRequested)
                ServerSummary.Text = RealmsState.Text = "Не удалось получить статус сервера.";
        }
        catch (Exception)
        {
            ServerSummary.Text = RealmsState.Text = "Статус сервера временно недоступен.";
        }
        finally { realmsLoading = false; }
    }

    private async void CategoryChanged(object sender, SelectionChangedEventArgs e)
    {
        // Selections made in code or during a load are ignored; a user's pick resets the list to
        // the new category.
        if (settingCategories || newsLoading || NewsCategoryBox.SelectedItem is not NewsCategory category) return;
        newsCategory = category.Slug;
        await LoadNews(reset: true);
    }

    private async void NewsScrollChanged(object sender, ScrollChangedEventArgs e)
    {
        // Only scrolls of MainScroll itself count, not those bubbling up from nested lists.
        if (!ReferenceEquals(e.OriginalSource, MainScroll)) return;
        if (newsLoadFailed) return;
        // Loads the next page when the view moves down or the content or viewport grows, and 300
        // px or less remain below the view.
        if (e.VerticalChange > 0 || e.ExtentHeightChange > 0 || e.ViewportHeightChange > 0)
            if (MainScroll.ScrollableHeight - MainScroll.VerticalOffset <= 300)
                await LoadNews();
    }

    private async void RefreshPortal(object sender, RoutedEventArgs e)
    {
        // Without a portal the whole setup is retried. Otherwise a failed load with pages left
        // resumes at the same page, and any other case reloads from page 1.
        if (portal == null) await InitializePortal();
        else
        {
            await Task.WhenAll(LoadNews(reset: !newsLoadFailed || !moreNews), LoadRealms());
        }
    }

    private void OpenNews(object sender, RoutedEventArgs e)
    {
        // Only URLs the portal recognises as its article links are opened in the browser.
        if (sender is not Button { Tag: string url } || portal?.IsArticleUrl(url) != true) return;
        try { Process.Start(new ProcessStartInfo(url) { UseShellExecute = true }); }
        catch (Exception) { NewsState.Text = "Не удалось открыть браузер."; }
    }

    private async void ChooseFolder(object sender, RoutedEventArgs e)
    {
        var dialog = new OpenFolderDialog
        {
            Title = "Выберите папку для установки или обновления Nova"
        };
        if (dialog.ShowDialog() != true) return;
        // The chosen folder is saved to client.txt, the client state is reset and a quick check
        // runs.
        Folder.Text = dialog.FolderName;
        ready = false;
        PlayButton.IsEnabled = false;
        try
        {
            Directory.CreateDirectory(settingsDir);
            File.WriteAllText(Path.Combine(settingsDir, "client.txt"), Folder.Text);
            RefreshLocalClient();
            RefreshSettings();
            await CheckClient(false);
        }
        catch (Exception ex) { ShowError(ex); }
    }

    private void EnsureClientFolder()
    {
        // Defaults to the launcher's own folder, without a trailing separator, when no folder is
        // set.
        if (string.IsNullOrWhiteSpace(Folder.Text))
            Folder.Text = Path.TrimEndingDirectorySeparator(Path.GetFullPath(AppContext.BaseDirectory));
    }

    private void RefreshLocalClient()
    {
        EnsureClientFolder();
        // Prefers Nova.exe when it exists in the folder.
        gameExecutable = File.Exists(Path.Combine(Folder.Text, "Nova.exe")) ? "Nova.exe" : "Wow.exe";
        var exists = !string.IsNullOrWhiteSpace(Folder.Text) &&
            Directory.Exists(Path.Combine(Folder.Text, "Data")) && File.Exists(Path.Combine(Folder.Text, gameExecutable));
        ready = false;
        // exists needs both Data and the executable, while install is needed only when both are
        // absent. ready is reset and Play is disabled, so a check or update must run before the
        // next launch.
        installRequired = !Directory.Exists(Path.Combine(Folder.Text, "Data")) && !File.Exists(Path.Combine(Folder.Text, gameExecutable));
        PlayButton.IsEnabled = false;
        PlayButton.Content = installRequired ? "Установить" : "Обновить";
        Bar.IsIndeterminate = false;
        Bar.Value = 0;
        Transfer.Text = "";
        StatusText.Text = exists ? "Клиент найден. Требуется проверка файлов."
            : (string.IsNullOrWhiteSpace(Folder.Text) ? "Выберите папку клиента. Скачивание запускается вручную."
                : "Для установки клиента нажмите «Установить».");
    }

    private async void PrimaryClick(object sender, RoutedEventArgs e)
    {
        if (cancellation != null || gameLaunching) return;
        // Plays when the last check or update succeeded; otherwise it installs or updates.
        if (ready) PlayClick(sender, e);
        else await UpdateClient();
    }

    private async void VerifyClick(object sender, RoutedEventArgs e) => await CheckClient(true);

    private void PauseClick(object sender, RoutedEventArgs e)
    {
        // Toggles the shared PauseGate that the progress callbacks and Updater consult; it does
        // nothing when no operation runs.
        if (cancellation == null) return;
        if (pause.IsPaused)
        {
            pause.Resume();
            CancelButton.Content = "Пауза";
            StatusText.Text = "Продолжаем…";
        }
        else
        {
            pause.Pause();
            CancelButton.Content = "Продолжить";
            StatusText.Text = "Приостановлено";
        }
    }

    private void CancelClick(object sender, RoutedEventArgs e)
    {
        // Cancels the running check or update; that operation's own catch writes the final status.
        cancellation?.Cancel();
        StatusText.Text = "Отменяем…";
    }

    private async Task UpdateClient()
    {
        // Same guard as in CheckClient. This source is not linked to portalLifetime, and OnClosing
        // cancels it explicitly.
        if (cancellation != null || gameLaunching) return;
        EnsureClientFolder();
        pause.Resume();
        cancellation = new CancellationTokenSource();
        var token = cancellation.Token;
        ready = false;
        transferEstimated = false;
        transferTotal = null;
        transferDone = 0;
        SetBusy(true);
        // Shows the preparing text and an indeterminate bar before any network work.
        ApplyClientProgress(new Status("Подготовка"));
        var root = Folder.Text;
        try
        {
            var config = JsonSerializer.Deserialize<Config>(BundledConfiguration.Read(), Format.Json) ??
                throw new InvalidDataException("Нет встроенной конфигурации");
            Title = config.Title;
            // An update address that still contains the YOUR-DOMAIN marker is refused before any
            // download starts.
            if (config.UpdateUrl.Contains("YOUR-DOMAIN", StringComparison.OrdinalIgnoreCase))
                throw new IOException("Во встроенной конфигурации не указан адрес обновлений.");
            var key = config.PublicKeyPem ?? File.ReadAllText(
                SafePath.Resolve(AppContext.BaseDirectory, config.PublicKeyFile));
            var progress = new Progress<Status>(s =>
            {
                if (pause.IsPaused) return;
                // Индикатор прогресса не обновляется на каждый фрагмент
                // проверки/загрузки: ограничиваем визуальное обновление до 150 мс.
                if (s.Total > 0 && Environment.TickCount64 - lastProgress < 150) return;
                lastProgress = Environment.TickCount64;
                ApplyClientProgress(s);
                if (s.Total == 0) Log(s.Text);
            });
            using var updater = new Updater(config.UpdateUrl, key, BundledTools.ExtractXdelta(), progress,
                manifestPath: config.ManifestPath, fallbackUrl: config.FallbackUrl, pause: pause, requireMpqMembers: true);
            ClientCheckCache? cache = null;
            try
            {
                // Earlier verification results go to Update when they are readable; an unreadable
                // cache or one without Files becomes null.
                cache = JsonSerializer.Deserialize<ClientCheckCache>(File.ReadAllText(CheckCachePath(root)), Format.Json);
                if (cache?.Files != null)
                    cache.Files = new Dictionary<string, CheckedFile>(cache.Files, StringComparer.OrdinalIgnoreCase);
                else cache = null;
            }
            catch { cache = null; }
            await Task.Run(() => updater.Update(root, token, cache), token);
            // Save new verified state back so the next check can trust it.
            if (updater.VerifiedCache != null)
                await SaveCheckCache(root, updater.VerifiedCache, token);
            // After success the client is ready to play without another check.
            gameExecutable = updater.GameExecutable;
            ready = true;
            installRequired = false;
            StatusText.Text = "Клиент готов к игре.";
        }
        catch (OperationCanceledException)
        {
            StatusText.Text = "Обновление отменено. Нажмите «Обновить», чтобы продолжить.";
        }
        catch (Exception ex)
        {
            ShowError(ex);
        }
        finally
        {
            cancellation.Dispose();
            cancellation = null;
            SetBusy(false);
        }
    }

    private void SetBusy(bool busy)
    {
        // Ending an operation always releases the pause.
        if (!busy) { pause.Resume(); CancelButton.Content = "Пауза"; }
        try
        {
            // The only place that sets LastUpdate, from the revision file's write time; it is
            // shown only when idle and ready.
            var versionPath = Path.Combine(Folder.Text, ".nova", "revision.txt");
            LastUpdate.Text = !busy && ready && File.Exists(versionPath)
                ? $"Последнее обновление {File.GetLastWriteTime(versionPath):dd.MM.yyyy}" : "";
        }
        catch { LastUpdate.Text = ""; }
        BusyActions.Visibility = busy ? Visibility.Visible : Visibility.Collapsed;
        PlayButton.Visibility = busy ? Visibility.Collapsed : Visibility.Visible;
        Browse.IsEnabled = VerifyButton.IsEnabled = !busy;
        CancelButton.IsEnabled = busy;
        // Play's caption follows ready and installRequired; Play stays disabled during a launch or
        // when no folder is set.
        SettingsVerifyButton.IsEnabled = SettingsInstallButton.IsEnabled = !busy && !gameLaunching; PlayButton.Content = ready ? "Играть"
            : (installRequired ? "Установить" : "Обновить");
        PlayButton.IsEnabled = !busy && !gameLaunching && !string.IsNullOrWhiteSpace(Folder.Text);
        if (!busy) ShowTransfer();
    }

    private string? RequestGamePassword(string username)
    {
        // Modal dialog owned by the window. Play closes it only when
        // GameLogin.IsCredentialFormatValid accepts the input; otherwise the hint is shown and
        // focus returns to the box.
        var dialog = new Window
        {
            Owner = this, Title = "Первый вход в игру", Width = 420, SizeToContent = SizeToContent.Height,
            ResizeMode = ResizeMode.NoResize, WindowStartupLocation = WindowStartupLocation.CenterOwner, ShowInTaskbar = false
        };
        var panel = new StackPanel { Margin = new Thickness(20) };
        panel.Children.Add(new TextBlock { Text = $"Игровой пароль для {username}. Windows сохранит его для следующих запусков.", TextWrapping = TextWrapping.Wrap, Margin = new Thickness(0, 0, 0, 10) });
        var password = new PasswordBox { MaxLength = 16, MinHeight = 26 };
        System.Windows.Automation.AutomationProperties.SetName(password, "Игровой пароль");
        panel.Children.Add(password);
        var notice = new TextBlock { TextWrapping = TextWrapping.Wrap };
        panel.Children.Add(notice);
        var buttons = new StackPanel { Orientation = System.Windows.Controls.Orientation.Horizontal, HorizontalAlignment = System.Windows.HorizontalAlignment.Right, Margin = new Thickness(0, 14, 0, 0) };
        var play = new Button { Content = "Играть", IsDefault = true, MinWidth = 90 };
        var cancel = new Button { Content = "Отмена", IsCancel = true, MinWidth = 90, Margin = new Thickness(8, 0, 0, 0) };
        buttons.Children.Add(play); buttons.Children.Add(cancel); panel.Children.Add(buttons);
        dialog.Content = panel;
        play.Click += (_, _) => {
            if (GameLogin.IsCredentialFormatValid(username, password.Password))
                dialog.DialogResult = true;
            else
            {
                notice.Text = "Введите игровой пароль латиницей, без пробелов.";
                password.Focus();
            }
        };
        dialog.Loaded += (_, _) => password.Focus();
        // Returns null on cancel; the box is cleared after its value has been read.
        try { return dialog.ShowDialog() == true ? password.Password : null; }
        finally { password.Clear(); }
    }

    private async void PlayClick(object sender, RoutedEventArgs e)
    {
        if (!ready || gameLaunching) return;
        try
        {
            // Takes the launch lock, stops if the game already runs, and resolves the executable
            // inside the folder.
            gameLaunching = true;
            Browse.IsEnabled = VerifyButton.IsEnabled = PlayButton.IsEnabled = false;
            gameLoginCancellation = CancellationTokenSource.CreateLinkedTokenSource(portalLifetime.Token);
            var token = gameLoginCancellation.Token;
            var root = Folder.Text;
            Updater.EnsureGameStopped();
            var exe = SafePath.Resolve(root, gameExecutable);
            var account = accountAuthenticated ? savedAccount : null;
            // Before a saved account goes to the game, the portal session must still belong to the
            // same user; a mismatch aborts with a sign-in message.
            if (account is not null)
            {
                var current = await portal!.Me(token);
                token.ThrowIfCancellationRequested();
                if (!string.Equals(current.Account.Username, account.Username, StringComparison.OrdinalIgnoreCase))
                    throw new IOException("Войдите в аккаунт снова.");
            }
            // A game password is asked for only when a signed-in account has none stored and the
            // client supports native login; cancelling the dialog ends the launch quietly.
            var firstGameLogin = account != null && string.IsNullOrEmpty(account.GamePassword) && GameLogin.SupportsNativeLogin(root);
            if (firstGameLogin)
            {
                var gamePassword = RequestGamePassword(account!.Username);
                if (gamePassword == null) return;
                token.ThrowIfCancellationRequested();
                account = account with { GamePassword = gamePassword };
            }
            StatusText.Text = "Запускаем игру…";
            // Cache clearing runs only after all checks, so a cancelled launch leaves the cache
            // alone.
            if (preferences.ClearCacheOnPlay) ClientPreferences.ClearCache(root);
            var launchedWithLogin = await GameLogin.StartObserved(root, exe, account, token, ObserveGame);
            if (launchedWithLogin && firstGameLogin)
            {
                token.ThrowIfCancellationRequested();
                // Пароль сохраняется для следующих запусков только после того, как
                // автовход был передан игре.
                AccountVault.Save(account!, "NovaLauncher/Account/v1");
                savedAccount = account;
            }
            // False means the game started without auto-login.
            StatusText.Text = launchedWithLogin
                ? "Вход передан игровому клиенту."
                : "Игра запущена. Введите данные в игре.";
        }
        catch (OperationCanceledException)
        {
            // Cancellation comes from portalLifetime or from LogoutClick cancelling
            // gameLoginCancellation.
            StatusText.Text = "Автовход не завершён. Введите данные в игре.";
        }
        catch (Exception ex) { ShowError(ex); }
        finally
        {
            gameLoginCancellation?.Dispose();
            gameLoginCancellation = null;
            gameLaunching = false;
            // SetBusy with the current operation state restores the buttons that were disabled at
            // the start.
            SetBusy(cancellation != null);
        }
    }

    private void OnClosing(object? sender, CancelEventArgs e)
    {
        // Three outcomes: hide to the tray when it is enabled and exit is not forced; close and
        // release portal resources when idle; otherwise cancel the running check or update and
        // keep the window open.
        if (!forceExit && preferences.CloseToTray)
        {
            e.Cancel = true;
            HideToTray();
            return;
        }
        if (cancellation == null)
        {
            trayIcon?.Dispose();
            portalLifetime.Cancel();
            portal?.Dispose();
            return;
        }
        cancellation.Cancel();
        e.Cancel = true;
        StatusText.Text = "Останавливаем обновление. После остановки окно можно закрыть.";
    }

    /// <summary>Блокирует отдельный вход/выход, не запрещая одновременную проверку/скачивание клиента.</summary>
    private void AccountBusy(bool busy)
    {
        // The header shows the account name and its first letter only when signed in with a
        // non-blank name.
        HeaderAccount.Text = accountAuthenticated && !string.IsNullOrWhiteSpace(AccountName.Text) ? AccountName.Text : "Войти";
        AvatarText.Text = accountAuthenticated && !string.IsNullOrWhiteSpace(AccountName.Text) ? AccountName.Text[..1].ToUpperInvariant() : "?";
        accountBusy = busy;
        LoginButton.IsEnabled = LogoutButton.IsEnabled = !busy;
    }

    private void CancelLoginClick(object sender, RoutedEventArgs e) => browserLoginCancellation?.Cancel();

    private async void LoginClick(object sender, RoutedEventArgs e)
    {
        if (accountBusy || portal == null) return;
        // The local cancellation shadows the field of the same name, so cancelling a login never
        // touches a client check or update.
        using var cancellation = CancellationTokenSource.CreateLinkedTokenSource(portalLifetime.Token);
        browserLoginCancellation = cancellation;
        AccountBusy(true);
        CancelLoginButton.Visibility = Visibility.Visible;
        AccountState.Text = "Открываем вход Nova…";
        try
        {
            var login = await portal.StartBrowserLogin(cancellation.Token);
            // The portal's URL opens in the browser and the code is shown so the user can match it
            // there; CompleteBrowserLogin waits for the confirmation.
            Process.Start(new ProcessStartInfo(login.Url.AbsoluteUri) { UseShellExecute = true });
            AccountState.Text = $"Подтвердите вход в браузере. Код {login.Code}.";
            var account = await portal.CompleteBrowserLogin(login, cancellation.Token);
            if (accountApi is null || portal.SessionToken is not { } session)
                throw new IOException("API не выдал сессию лаунчера.");
            // Игровой пароль переносится только для того же аккаунта на том же API.
            var gamePassword = savedAccount?.Api == accountApi && string.Equals(savedAccount?.Username, account.Username, StringComparison.OrdinalIgnoreCase)
                    ? savedAccount?.GamePassword : null;
            // The session is stored together with its API address, which RestoreAccount compares
            // on the next start.
            savedAccount = new SavedAccount(accountApi, account.Username, session, gamePassword);
            AccountVault.Save(savedAccount, "NovaLauncher/Account/v1");
            accountAuthenticated = true;
            AccountName.Text = account.Username;
            LoginForm.Visibility = Visibility.Collapsed;
            AccountPanel.Visibility = Visibility.Visible;
            AccountState.Text = "Вход подтверждён.";
            AccountOverlay.Visibility = Visibility.Collapsed;
        }
        catch (OperationCanceledException) when (cancellation.IsCancellationRequested)
        {
            // Only cancellation of this login's own token counts as a user cancel; other
            // cancellations get the generic message below.
            AccountState.Text = "Вход отменён.";
        }
        catch (Exception ex)
        {
            // IOException messages are shown as they are; other failures get a generic text.
            AccountState.Text = ex is IOException ? ex.Message : "Не удалось завершить вход. Повторите попытку.";
        }
        finally
        {
            browserLoginCancellation = null;
            CancelLoginButton.Visibility = Visibility.Collapsed;
            AccountBusy(false);
        }
    }

    private async void LogoutClick(object sender, RoutedEventArgs e)
    {
        if (accountBusy || portal == null) return;
        AccountBusy(true);
        try
        {
            // Local sign-out happens only after the portal confirms logout; a pending game
            // auto-login is then cancelled so it cannot hand over the old account.
            await portal.Logout(portalLifetime.Token);
            gameLoginCancellation?.Cancel();
            AccountVault.Clear("NovaLauncher/Account/v1");
            savedAccount = null;
            accountAuthenticated = false;
            AccountPanel.Visibility = Visibility.Collapsed;
            LoginForm.Visibility = Visibility.Visible;
            AccountName.Text = "";
            AccountState.Text = "Вы вышли из аккаунта.";
        }
        catch { AccountState.Text = "Не удалось завершить сессию. Повторите выход."; }
        finally { AccountBusy(false); }
    }

    private async void CheckAccount(object sender, RoutedEventArgs e)
    {
        if (accountBusy || portal == null) return; AccountBusy(true);
        try
        {
            // A 401 or 403 signs the user out locally, as a failed restore does; other errors
            // leave the session in place.
            var account = await portal.Me(portalLifetime.Token);
            AccountName.Text = account.Account.Username;
            AccountState.Text = "Сессия аккаунта активна.";
        }
        catch (PortalAccountException ex) when (ex.Status is HttpStatusCode.Unauthorized or HttpStatusCode.Forbidden)
        {
            AccountVault.Clear("NovaLauncher/Account/v1"); savedAccount = null;
            accountAuthenticated = false;
            AccountPanel.Visibility = Visibility.Collapsed; LoginForm.Visibility = Visibility.Visible;
            AccountName.Text = "";
            AccountState.Text = ex.Message;
        }
        catch { AccountState.Text = "Не удалось проверить сессию. Повторите позже."; }
        finally { AccountBusy(false); }
    }

    private void ShowError(Exception ex)
    {
        // Passes through messages for low disk space and two known update errors, shortens
        // messages about a running game, and replaces everything else with a generic text; the
        // full exception always goes to the log.
        StatusText.Text = ex.Message.StartsWith("Недостаточно места", StringComparison.Ordinal) ? ex.Message
            : ex.Message.StartsWith("Закройте", StringComparison.Ordinal) ? "Закройте игру и повторите попытку."
            : (ex is IOException && (ex.Message.StartsWith("Для пофайлового обновления", StringComparison.Ordinal)
                                     || ex.Message.StartsWith("В MPQ есть запись без исходного имени", StringComparison.Ordinal))) ? ex.Message
            : "Не удалось выполнить действие. Проверьте подключение и повторите попытку.";
        Log(ex.ToString());
    }

    private void Log(string message)
    {
        try
        {
            Directory.CreateDirectory(settingsDir);
            var log = Path.Combine(settingsDir, "launcher.log");
            // Above 4 MiB the log is moved to launcher.log.old, replacing any earlier one; write
            // errors are ignored.
            if (File.Exists(log) && new FileInfo(log).Length > 4 * 1024 * 1024) File.Move(log, log + ".old", true);
            File.AppendAllText(log, $"{DateTimeOffset.Now:O} {message}{Environment.NewLine}");
        }
        catch (IOException) { }
        catch (UnauthorizedAccessException) { }
    }

    /// <summary>
    /// Read from the bundled configuration each time it is needed; a null ApiUrl disables the
    /// portal, and PublicKeyPem, when set, takes precedence over PublicKeyFile.
    /// </summary>
    private sealed record Config(
        string Title, string UpdateUrl, string PublicKeyFile,
        string? ApiUrl = null, string SiteOrigin = "https://portal.example", string? PublicKeyPem = null,
        string ManifestPath = "release.json", string? FallbackUrl = null);
}
