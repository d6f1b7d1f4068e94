/*
 * Starts a game instance for the chosen account, through either the Java launch service or an
 * installed Rust/Nova engine, and reports progress to the main window status, the log bus and an
 * optional stage callback. LaunchAsync lets only one launch run at a time and hands off to
 * LaunchCoreAsync. LaunchCoreAsync refuses an instance that is already running, picks an account,
 * refreshes a Microsoft login that is about to expire, then chooses the engine from settings. Both
 * launch paths map events of type "launched", "exit" and "error" to status text and pass along an
 * optional server to join.
 */
using System;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using System.Collections.Generic;
using NovaLauncher.Models;
using System.Security.Cryptography;
using System.Net.Http;
using System.Net.NetworkInformation;
using System.Net.Sockets;
using System.Net.Http.Headers;
using System.Windows;
using System.Text.Json;
using System.Text.Json.Nodes;
using Microsoft.Win32;

namespace NovaLauncher.Services
{
    /// <summary>
    /// Kind and text of a launch progress event; both default to empty strings rather than null.
    /// </summary>
    public class LaunchEvent
    {
        public string Type { get; set; } = "";
        public string Text { get; set; } = "";
    }
}

namespace NovaLauncher.Services
{
    public static class LaunchRunner
    {
        /// <summary>启动中的标志，防止重复点击并发启动</summary>
        private static int _launching = 0;

        /// <summary>
        /// 启动实例。joinServer 非空时启动后直接加入该服务器。
        /// </summary>
        public static async Task<bool> LaunchAsync(InstanceInfo inst, SavedServer? joinServer = null, Action<string>? stage = null)
        {
            // 防止重复启动：只允许一个启动流程运行
            if (Interlocked.Exchange(ref _launching, 1) == 1)
            {
                // Exchange returns the previous value, so a second call made while the flag is 1
                // ends here with false and leaves the running launch untouched.
                MainWindow.Instance?.SetStatus("已有实例正在启动，请稍候", false);
                return false;
            }
            // The finally resets the flag even when LaunchCoreAsync throws, so one failed launch
            // cannot block every later one.
            try { return await LaunchCoreAsync(inst, joinServer, stage); }
            finally { Interlocked.Exchange(ref _launching, 0); }
        }

        private static async Task<bool> LaunchRustAsync(InstanceInfo inst, Account account, SavedServer? joinServer, Action<string>? stage)
        {
            var kind = RustEngineService.CurrentKind;
            var nova = string.Equals(kind, "nova", StringComparison.Ordinal);
            var engine = RustEngineService.Active(kind);
            if (engine is null)
            {
                if (NovaMessageBox.Show(nova
                    ? "当前选择的是 Nova 自研引擎（预览），但本机还没有安装。要现在下载安装吗？\n引擎包很小（数 MB），安装完成后可直接启动。"
                    : "当前选择的是 Rust 引擎，但本机还没有安装。要现在下载安装吗？\n安装完成后可直接用 Rust 引擎启动。",
                    nova ? "未安装 Nova 引擎" : "未安装 Rust 引擎", MessageBoxButton.YesNo, MessageBoxImage.Question) == MessageBoxResult.Yes)
                    Pages.RustEngineWindow.Show(MainWindow.Instance, kind);
                // The launch returns false whether or not the user chose to open the install
                // window.
                MainWindow.Instance?.SetStatus(nova ? "未安装 Nova 引擎" : "未安装 Rust 引擎", false); return false;
            }
            // An installed engine that does not support the instance's game version stops the
            // launch here instead of falling back to Java.
            if (!RustEngineService.Supports(engine, inst.GameVersion))
            {
                NovaMessageBox.Show($"Rust 引擎 {engine.Version} 只支持游戏版本 {engine.GameVersion}，当前实例是 {inst.GameVersion}。\n可以在「设置 → 运行引擎」切换回原版 Java，或安装匹配版本的引擎。",
                    "版本不兼容", MessageBoxButton.OK, MessageBoxImage.Warning);
                MainWindow.Instance?.SetStatus("Rust 引擎版本不兼容", false); return false;
            }

            stage?.Invoke(nova ? "正在用 Nova 引擎启动 " + inst.Id : "正在用 Rust 引擎启动 " + inst.Id);
            LogBus.Push("[nova-launch-start]");
            try
            {
                // Every engine event is logged and forwarded to stage; "launched" also opens the
                // console page, and an exit text of "0" shows the exit status as success.
                var ok = await RustEngineService.LaunchAsync(inst, Core.Settings, account, joinServer, ev =>
                {
                    LogBus.Push(ev.Text);
                    stage?.Invoke(ev.Text);
                    switch (ev.Type)
                    {
                        case "launched": MainWindow.Instance?.SetStatus(nova ? "游戏运行中（Nova 引擎）" : "游戏运行中（Rust 引擎）", true); MainWindow.Instance?.Navigate("console"); break;
                        case "exit": MainWindow.Instance?.SetStatus("游戏已退出", ev.Text == "0"); break;
                        case "error": MainWindow.Instance?.SetStatus("启动失败", false); break;
                    }
                });
                if (ok) MainWindow.Instance?.SetStatus(joinServer == null ? (nova ? "游戏已启动（Nova 引擎）" : "游戏已启动（Rust 引擎）") : "正在加入 " + joinServer.Address, true);
                else MainWindow.Instance?.SetStatus("启动失败，详见控制台", false);
                return ok;
            }
            catch (Exception ex) { MainWindow.Instance?.SetStatus("启动失败: " + ex.Message, false); return false; }
        }

        private static async Task<bool> LaunchCoreAsync(InstanceInfo inst, SavedServer? joinServer, Action<string>? stage)
        {
            // A running instance is not launched twice; the answer only decides whether to open
            // the console, and the method returns false either way.
            if (Core.IsInstanceRunning(inst.Id))
            {
                if (NovaMessageBox.Show($"{inst.Id} 已在运行中。要打开正在运行实例的控制台吗？", "版本运行中", MessageBoxButton.YesNo, MessageBoxImage.Information) == MessageBoxResult.Yes)
                    MainWindow.Instance?.Navigate("console"); return false;
            }
            // A non-empty selected id must match an account exactly, so a stale id gives null
            // instead of the first account; with no selection the first account is used, or null
            // on an empty list.
            var account = !string.IsNullOrEmpty(Core.Accounts.SelectedId) ? Core.Accounts.Accounts.FirstOrDefault(a => a.Id == Core.Accounts.SelectedId) : Core.Accounts.Accounts.FirstOrDefault();
            if (account is null) { NovaMessageBox.Show(Core.Accounts.Accounts.Count == 0 ? "还没有账号。先到「账号」页面登录或创建离线账号，再启动游戏。" : "当前选中的账号已失效，请重新选择账号。", "需要账号", MessageBoxButton.OK, MessageBoxImage.Warning); MainWindow.Instance?.Navigate("accounts"); return false; }
            Core.SelectInstance(inst);
            stage?.Invoke("正在启动 " + inst.Id);
            MainWindow.Instance?.SetStatus("正在启动 " + inst.Id + " ...", true);
            LogBus.Push("[nova-launch-start]");
            if (account.Type == "msa")
            {
                var exp = MsaAccountService.ParseExpiry(account.ExpiresAt);
                // A null expiry, or one no more than five minutes away, triggers a refresh: a
                // login expiring at 12:03 and checked at 12:00 is refreshed first.
                if (exp is null || exp <= DateTimeOffset.UtcNow.AddMinutes(5))
                {
                    stage?.Invoke("正在刷新微软登录");
                    // With no refresh token, no refresh is attempted and the launch stops with a
                    // prompt to sign in again.
                    var refreshed = !string.IsNullOrEmpty(account.RefreshToken) && await Core.Msa.TryRefreshAsync(account, CancellationToken.None);
                    if (!refreshed) { MainWindow.Instance?.SetStatus("微软登录已过期，请重新登录", false); NovaMessageBox.Show("微软登录已过期且无法自动刷新，请到「账号」页面重新登录微软账号后再启动。", "需要重新登录", MessageBoxButton.OK, MessageBoxImage.Warning); MainWindow.Instance?.Navigate("accounts"); return false; }
                    // Settings are saved only after a successful refresh, before the launch
                    // continues.
                    Core.SaveAll();
                }
            }
            // The engine setting is compared case-insensitively. "horizon" takes the Rust path
            // when that engine is missing (so the install prompt appears) or supports the version,
            // and otherwise falls back to Java with a notice. "nova" always takes the Rust path,
            // and any other value launches with Java.
            if (string.Equals(Core.Settings.GameEngine, "horizon", StringComparison.OrdinalIgnoreCase))
            {
                var eng = RustEngineService.Active("horizon");
                if (eng == null) return await LaunchRustAsync(inst, account, joinServer, stage);
                if (RustEngineService.Supports(eng, inst.GameVersion))
                    return await LaunchRustAsync(inst, account, joinServer, stage);
                MainWindow.Instance?.SetStatus(string.Format(Loc.T("Rust 引擎暂不支持版本 {0}，已用原版 Java 启动"), inst.GameVersion), true);
            }
            else if (string.Equals(Core.Settings.GameEngine, "nova", StringComparison.OrdinalIgnoreCase))
                return await LaunchRustAsync(inst, account, joinServer, stage);
            var launcher = new LaunchService();
            Core.CurrentLaunch = launcher;
            // Unlike the engine callback, this handler does not navigate on "launched"; the
            // console page opens once Launch returns true.
            launcher.OnEvent += ev =>
            {
                LogBus.Push(ev.Text);
                stage?.Invoke(ev.Text);
                switch (ev.Type)
                {
                    case "launched":
                        MainWindow.Instance?.SetStatus("游戏运行中", true);
                        break;
                    case "exit":
                        MainWindow.Instance?.SetStatus("游戏已退出", ev.Text == "0");
                        launcher.OnEvent = null;   // 游戏结束后释放事件订阅
                        break;
                    case "error":
                        MainWindow.Instance?.SetStatus("启动失败", false);
                        launcher.OnEvent = null;   // 启动失败时也要释放
                        break;
                }
            };
            // 加入服务器时以 --server/--port 参数直连。
            IEnumerable<string>? extraGameArgs = null;
            if (joinServer != null)
            {
                // The address is split into host and port, with 25565 as the default port, and
                // passed to Launch as --server/--port arguments.
                var (h, p) = NetworkDiagnosticsService.ParseAddress(joinServer.Address, 25565);
                extraGameArgs = new[] { "--server", h, "--port", p.ToString() };
            }
            try
            {
                // Launch runs through Task.Run, and its bool result becomes this method's result.
                var ok = await Task.Run(() => launcher.Launch(inst, Core.Settings, Core.Accounts, CancellationToken.None, extraGameArgs));
                if (ok)
                {
                    MainWindow.Instance?.SetStatus(joinServer == null ? "游戏已启动" : "正在加入 " + joinServer.Address, true);
                    MainWindow.Instance?.Navigate("console");
                }
                else
                {
                    MainWindow.Instance?.SetStatus("启动失败，详见控制台", false);
                    launcher.OnEvent = null; // 清除订阅，防止静态引用泄漏
                }
                return ok;
            }
            catch (Exception ex) { MainWindow.Instance?.SetStatus("启动失败: " + ex.Message, false); launcher.OnEvent = null; return false; }
        }
    }
}
