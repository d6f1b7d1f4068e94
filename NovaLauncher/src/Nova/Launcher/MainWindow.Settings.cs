/*
 * Holds the settings overlay, tray behaviour and game-exit handling of the launcher window.
 * RefreshSettings copies the stored LauncherPreferences and the check-cache count into the
 * controls while settingsReady is false. PreferenceChanged then writes the controls back, so
 * toggles never persist their own initial assignment. The account tab is filled from
 * PortalClient.Overview asynchronously, and the answer is dropped if the signed-in name changed
 * meanwhile. Tray hiding and game observation share the preferences object and the portalLifetime
 * token with the main window file; cancelling that token ends pending waits when the window
 * closes.
 */
using Microsoft.Win32;
using Nova.Core;
using System.Diagnostics;
using System.IO;
using System.Text.Json;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;

namespace Nova.Launcher;

public partial class MainWindow : Window
{
    /// <summary>
    /// False while RefreshSettings assigns IsChecked, because those assignments raise the toggle
    /// events that PreferenceChanged handles; without it every refresh would save the same values
    /// again.
    /// </summary>
    private bool settingsReady;
    /// <summary>
    /// Set by the tray menu's exit item and by a finished launcher update, so OnClosing really
    /// closes instead of hiding to the tray.
    /// </summary>
    private bool forceExit;
    /// <summary>
    /// Created on the first HideToTray and reused afterwards; disposed only in OnClosing when the
    /// window really closes.
    /// </summary>
    private System.Windows.Forms.NotifyIcon? trayIcon;
    /// <summary>
    /// Stays null when the bundled configuration has no API address, and every portal-backed
    /// handler returns early in that case.
    /// </summary>
    private PortalClient? portal;
    private string PreferencesPath => Path.Combine(settingsDir, "preferences.json");
    /// <summary>
    /// Called from the constructor, so preferences is loaded before RefreshSettings or
    /// PreferenceChanged first reads it.
    /// </summary>
    private void InitializePreferences() => preferences = LauncherPreferences.Load(PreferencesPath);
    private void SettingsTabClick(object sender, RoutedEventArgs e)
    {
        // Only buttons whose Tag is a string are routed; that Tag is the key SelectSettingsTab
        // compares against.
        if (sender is Button { Tag: string tab }) SelectSettingsTab(tab);
    }

    /// <summary>
    /// Shows the one panel matching the key, and an unknown key hides all three; a button gets the
    /// highlight colour when its Tag equals the key, so Tags must match the three literals.
    /// </summary>
    private void SelectSettingsTab(string tab)
    {
        SettingsAccountTab.Visibility = tab == "account" ? Visibility.Visible : Visibility.Collapsed;
        SettingsLauncherTab.Visibility = tab == "launcher" ? Visibility.Visible : Visibility.Collapsed;
        SettingsClientTab.Visibility = tab == "client" ? Visibility.Visible : Visibility.Collapsed;
        foreach (var button in new[] { AccountTabButton, LauncherTabButton, ClientTabButton })
            button.Foreground = new SolidColorBrush(button.Tag as string == tab ? Color.FromRgb(159, 68, 34) : Color.FromRgb(160, 162, 165));
    }

    private void RefreshSettings()
    {
        settingsReady = false;
        StartupToggle.IsChecked = preferences.StartWithWindows;
        MinimizeToggle.IsChecked = preferences.MinimizeOnPlay;
        RestoreToggle.IsChecked = preferences.RestoreOnGameExit;
        TrayToggle.IsChecked = preferences.CloseToTray;
        CacheToggle.IsChecked = preferences.ClearCacheOnPlay;
        // SetBusy fills LastUpdate with a fixed prefix and a date, so stripping the prefix leaves
        // the date; an empty LastUpdate (busy, not ready or no revision file) shows the no-data
        // text.
        SettingsLastUpdate.Text = LastUpdate.Text.Replace("Последнее обновление ", "");
        if (SettingsLastUpdate.Text.Length == 0) SettingsLastUpdate.Text = "Нет данных";
        // Counts files marked Verified in the cache for the current folder; a missing or
        // unreadable cache, a null result or null Files all end as 0.
        try
        {
            var cache = JsonSerializer.Deserialize<ClientCheckCache>(File.ReadAllText(CheckCachePath(Folder.Text)), Format.Json);
            SettingsCheckedFiles.Text = cache?.Files?.Values.Count(f => f.Verified).ToString() ?? "0";
        }
        catch { SettingsCheckedFiles.Text = "0"; }
        // The header uses local state only; RefreshAccountDashboard later replaces the name with
        // the portal profile.
        DashboardName.Text = accountAuthenticated ? AccountName.Text : "Войдите в аккаунт";
        DashboardAvatar.Text = accountAuthenticated && AccountName.Text.Length > 0 ? AccountName.Text[..1].ToUpperInvariant() : "?";
        DashboardLoginButton.Visibility = accountAuthenticated ? Visibility.Collapsed : Visibility.Visible;
        settingsReady = true;
    }

    /// <summary>
    /// Resets every field to its no-data text first, so a signed-out user or a failed request never
    /// keeps values from an earlier account.
    /// </summary>
    private async Task RefreshAccountDashboard()
    {
        DashboardDetails.Text = accountAuthenticated ? "Загрузка профиля…" : "Войдите, чтобы увидеть данные аккаунта";
        LoyaltyValue.Text = PremiumValue.Text = BonusValue.Text = VotesValue.Text = IpValue.Text = "Нет данных";
        LoyaltyProgress.Value = 0;
        AccountStatusValue.Text = "Нет данных";
        if (!accountAuthenticated) return;
        if (portal == null) { DashboardDetails.Text = "Профиль временно недоступен"; return; }
        // Captured before the await: if the user logs out or another account signs in while
        // Overview runs, the stale answer is dropped by the check below.
        var expectedUsername = AccountName.Text;
        try
        {
            var overview = await portal.Overview(portalLifetime.Token);
            if (!accountAuthenticated || AccountName.Text != expectedUsername ||
                !overview.TryGetProperty("profile", out var profile)) return;
            DashboardName.Text = profile.TryGetProperty("username", out var username)
                ? username.GetString() ?? AccountName.Text : AccountName.Text;
            var accountId = profile.TryGetProperty("id", out var id) ? id.ToString() : "—";
            var email = profile.TryGetProperty("maskedEmail", out var mail) ? mail.GetString() ?? "почта не указана" : "почта недоступна";
            DashboardDetails.Text = $"аккаунт  ·  #{accountId}  ·  {email}";
            // Balances are shown only when the wallet reports available as JSON true; otherwise
            // the no-data texts stay.
            if (overview.TryGetProperty("wallet", out var wallet) &&
                wallet.TryGetProperty("available", out var walletAvailable) &&
                walletAvailable.ValueKind == JsonValueKind.True &&
                wallet.TryGetProperty("balances", out var balances))
            {
                if (balances.TryGetProperty("donate", out var bonus)) BonusValue.Text = bonus.ToString();
                if (balances.TryGetProperty("vote", out var votes)) VotesValue.Text = votes.ToString();
                // All four loyalty fields must parse or none are shown; xp values go through
                // ToString and decimal.TryParse, so both JSON numbers and numeric strings are
                // accepted.
                if (wallet.TryGetProperty("loyalty", out var loyalty) &&
                    loyalty.ValueKind == JsonValueKind.Object &&
                    loyalty.TryGetProperty("level", out var level) && level.TryGetInt32(out var loyaltyLevel) &&
                    loyalty.TryGetProperty("xp", out var xp) && decimal.TryParse(xp.ToString(), out var loyaltyXp) &&
                    loyalty.TryGetProperty("currentXp", out var currentXp) && decimal.TryParse(currentXp.ToString(), out var loyaltyCurrent) &&
                    loyalty.TryGetProperty("nextXp", out var nextXp) && decimal.TryParse(nextXp.ToString(), out var loyaltyNext))
                {
                    LoyaltyValue.Text = $"Уровень {loyaltyLevel} · {loyaltyXp:N0} XP";
                    // Progress is the share of the current level's range: xp 150, currentXp 100
                    // and nextXp 200 give (150-100)/(200-100)*100 = 50, clamped to 0..100. When
                    // nextXp is not above currentXp, the bar is full for any level above 0 and
                    // empty for level 0.
                    LoyaltyProgress.Value = loyaltyNext > loyaltyCurrent
                        ? (double)Math.Clamp((loyaltyXp - loyaltyCurrent) / (loyaltyNext - loyaltyCurrent) * 100,
                            decimal.Zero, 100)
                        : loyaltyLevel > 0 ? 100 : 0;
                }
            }
            AccountStatusValue.Text = "Вход разрешён";
        }
        catch (PortalAccountException ex)
        {
            // Accounts refused by the portal show the server's message and a restricted status;
            // other failures leave the status as no data.
            DashboardDetails.Text = ex.Message;
            AccountStatusValue.Text = "Вход ограничен";
        }
        catch (Exception) { DashboardDetails.Text = "Профиль временно недоступен"; }
    }

    private void SettingsLoginClick(object sender, RoutedEventArgs e)
    {
        SettingsOverlay.Visibility = Visibility.Collapsed;
        AccountOverlay.Visibility = Visibility.Visible;
    }

    /// <summary>
    /// Rebuilds the whole preferences object from the five toggles on every change and saves the
    /// file before touching the registry.
    /// </summary>
    private void PreferenceChanged(object sender, RoutedEventArgs e)
    {
        if (!settingsReady) return;
        try
        {
            var updated = new LauncherPreferences
            {
                StartWithWindows = StartupToggle.IsChecked == true,
                MinimizeOnPlay = MinimizeToggle.IsChecked == true,
                RestoreOnGameExit = RestoreToggle.IsChecked == true,
                CloseToTray = TrayToggle.IsChecked == true,
                ClearCacheOnPlay = CacheToggle.IsChecked == true
            };
            updated.Save(PreferencesPath);
            try
            {
                // The Run key is written only when the startup flag actually changed; the value is
                // the quoted launcher path, so paths with spaces start correctly.
                if (updated.StartWithWindows != preferences.StartWithWindows)
                {
                    using var key = Registry.CurrentUser.CreateSubKey(@"Software\Microsoft\Windows\CurrentVersion\Run")!;
                    if (updated.StartWithWindows)
                        key.SetValue("NovaLauncher", $"\"{Environment.ProcessPath ?? throw new IOException("Нет пути к лаунчеру")}\"");
                    else key.DeleteValue("NovaLauncher", false);
                }
            }
            catch
            {
                // If the registry step fails, the previous preferences are written back so the
                // file and the registry agree; the outer catch then resyncs the toggles through
                // RefreshSettings.
                preferences.Save(PreferencesPath);
                throw;
            }
            // preferences is replaced only after both steps succeeded, so the comparison above
            // always uses the last committed state.
            preferences = updated; SettingsMessage.Text = "Настройки сохранены.";
        }
        catch { SettingsMessage.Text = "Не удалось сохранить настройки."; RefreshSettings(); }
    }

    private void ClientDefaultsClick(object sender, RoutedEventArgs e)
    {
        try
        {
            // Throws while the game runs, which ends in the error message below without changing
            // anything.
            Updater.EnsureGameStopped();
            // Only the cache-clearing flag is reset; if saving fails, the old value is put back in
            // memory so memory matches the file.
            var clear = preferences.ClearCacheOnPlay; preferences.ClearCacheOnPlay = false;
            try { preferences.Save(PreferencesPath); }
            catch { preferences.ClearCacheOnPlay = clear; throw; }
            RefreshSettings();
            SettingsMessage.Text = "Очистка кэша перед запуском выключена.";
        }
        catch (Exception ex) { RefreshSettings(); SettingsMessage.Text = "Не удалось сбросить настройки. Закройте игру и повторите попытку. " + ex.Message; }
    }

    private async void SettingsVerifyClick(object sender, RoutedEventArgs e)
    {
        // Both buttons close the overlay first, so the main status area that shows progress is
        // visible.
        SettingsOverlay.Visibility = Visibility.Collapsed;
        await CheckClient(true);
    }
    private async void SettingsInstallClick(object sender, RoutedEventArgs e)
    {
        SettingsOverlay.Visibility = Visibility.Collapsed;
        await UpdateClient();
    }

    private void ShowFromTray()
    {
        // Used both to return from the tray and to restore a minimized window after the game
        // exits; hiding the tray icon does nothing harmful when it was never shown.
        Show();
        WindowState = WindowState.Normal;
        Activate();
        if (trayIcon != null) trayIcon.Visible = false;
    }

    private void HideToTray()
    {
        // The icon is loaded from application resources only once; the clone is kept because the
        // loaded icon is disposed at the end of this block.
        if (trayIcon == null)
        {
            using var stream = Application.GetResourceStream(
                new Uri("pack://application:,,,/NovaLauncher;component/Assets/nova.ico")).Stream;
            using var icon = new System.Drawing.Icon(stream);
            trayIcon = new System.Windows.Forms.NotifyIcon
            {
                Text = "Nova Launcher",
                Icon = (System.Drawing.Icon)icon.Clone()
            };
            // Tray events go through Dispatcher.Invoke so the window calls run on the window's
            // thread.
            trayIcon.DoubleClick += (_, _) => Dispatcher.Invoke(ShowFromTray);
            var menu = new System.Windows.Forms.ContextMenuStrip();
            menu.Items.Add("Открыть Nova", null, (_, _) => Dispatcher.Invoke(ShowFromTray));
            // Exit sets forceExit so OnClosing skips the close-to-tray path.
            menu.Items.Add("Выйти", null, (_, _) => Dispatcher.Invoke(() => { forceExit = true; Close(); }));
            trayIcon.ContextMenuStrip = menu;
        }
        trayIcon.Visible = true;
        Hide();
    }

    /// <summary>
    /// Receives the started process from GameLogin.StartObserved; the wait is not awaited, so the
    /// launch path returns at once.
    /// </summary>
    private void ObserveGame(Process started)
    {
        if (preferences.MinimizeOnPlay)
            WindowState = WindowState.Minimized;
        _ = RestoreAfterGame(started.Id);
    }

    private async Task RestoreAfterGame(int id)
    {
        try
        {
            // GetProcessById throws ArgumentException if the process has already ended; that,
            // cancellation on window close and the other listed errors are swallowed, since
            // restoring the window is optional.
            using var game = Process.GetProcessById(id);
            await game.WaitForExitAsync(portalLifetime.Token);
            // Restore is skipped after cancellation, so a closing window is not shown again.
            if (preferences.RestoreOnGameExit && !portalLifetime.IsCancellationRequested)
                ShowFromTray();
        }
        catch (Exception ex) when (ex is ArgumentException or InvalidOperationException
                                   or OperationCanceledException or System.ComponentModel.Win32Exception)
        {
        }
    }
}
