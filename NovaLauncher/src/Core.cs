/*
 * Gathers the launcher's process-wide static state and helpers. AppInfo works out a display
 * version from assembly metadata once. Core hands out installers wired to the progress bus and
 * status bar, and runs background work whose failures go to the crash log. It also keeps a
 * lock-guarded map from instance id to game process, raising RunningChanged after each change, and
 * resolves content folders as shared or per-instance. EasterEggs picks random alternate text when
 * the setting is on or on April 1, and Startup turns the setting on for that day.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Linq;
using System.IO;
using System.Reflection;
using NovaLauncher.Models;
using NovaLauncher.Services;

namespace NovaLauncher
{
    /// <summary>应用信息：版本号从程序集元数据读取。</summary>
    public static class AppInfo
    {
        /// <summary>
        /// Computed once, when the type is first used, so later metadata lookups never happen.
        /// </summary>
        public static string Version { get; } = Resolve();

        private static string Resolve()
        {
            var info = System.Reflection.Assembly.GetExecutingAssembly()
                .GetCustomAttribute<System.Reflection.AssemblyInformationalVersionAttribute>()?.InformationalVersion;
            if (!string.IsNullOrWhiteSpace(info))
            {
                // The string is trimmed, then cut at the first '+', so "1.4.2+build.7" becomes
                // "1.4.2".
                var core = info!.Trim().Split('+')[0];
                if (!string.IsNullOrWhiteSpace(core)) return core; // 取 '+' 前的核心版本号
            }
            var v = System.Reflection.Assembly.GetExecutingAssembly()
                .GetCustomAttribute<System.Reflection.AssemblyFileVersionAttribute>()?.Version;
            if (!string.IsNullOrWhiteSpace(v))
            {
                // 文件版本号固定 x.y.z.w：第四段为 0 时只取 x.y.z
                var p = v!.Split('.');
                return p.Length > 3 && p[3] == "0" ? string.Join(".", p.Take(3)) : v;
            }
            return "26.11.16.1"; // 回退形式与发布版一致：YY.M.DD.N
        }
    }

    public static class Core
    {
        public static ManifestRoot? ManifestCache;
        /// <summary>
        /// Written by SelectInstance, which also mirrors the id into Settings.LastInstanceId.
        /// </summary>
        public static InstanceInfo? SelectedInstance;
        public static LaunchService? CurrentLaunch;
        public static Process? CurrentGameProcess;            // 兼容旧代码：最近启动（或最近退出）的那个进程；完整状态看 RunningProcesses

        public static LauncherSettings Settings => App.Settings;
        public static LauncherAccounts Accounts => App.Accounts;
        public static string GamePath => Settings.GamePath;

        // ---------- 创建一个预接好进度上报 / 镜像设置的安装器 ----------
        public static InstallService NewInstall()
        {
            // Each call builds a fresh installer bound to the current GamePath and mirror setting,
            // so later settings changes do not reach installers that already exist.
            var svc = new InstallService(GamePath);
            svc.UseMirror = Settings.UseMirror;
            svc.OnProgress += (step, p, detail, err) =>
            {
                DownloadBus.Push(step, p, detail, err);
                // P0 formats the fraction as a whole percentage, so 0.42 shows as about 42 %, and
                // Trim drops trailing spaces when the detail is empty.
                MainWindow.Instance?.SetStatus($"{step}: {detail} {p:P0}".Trim(), !err);
            };
            return svc;
        }

        /// <summary>启动一个无人等待的后台任务；未捕获异常记入崩溃日志（避免 fire-and-forget 吞掉异常）。</summary>
        public static void SafeFire(Func<System.Threading.Tasks.Task> work)
        {
            // A failed returned task is logged by the OnlyOnFaulted continuation. An exception
            // thrown synchronously by work() before any task is returned is logged by the catch.
            try { work().ContinueWith(t => App.LogCrash("bg", t.Exception!), System.Threading.Tasks.TaskContinuationOptions.OnlyOnFaulted); }
            catch (Exception ex) { App.LogCrash("bg", ex); }
        }

        /// <summary>Task.Run + 异常兜底。</summary>
        public static void SafeRun(Action work)
        {
            // The inner catch runs on the pool thread, so exceptions from work never escape into
            // an unobserved task.
            try { System.Threading.Tasks.Task.Run(() => { try { work(); } catch (Exception ex) { App.LogCrash("bg", ex); } }); }
            catch (Exception ex) { App.LogCrash("bg", ex); }
        }

        // ---------- 运行中状态（按实例登记；单进程启动器故用静态，页面会自行在重绘时读取） ----------
        private static readonly Dictionary<string, Process> RunningProcesses = new(StringComparer.OrdinalIgnoreCase);

        public static event Action? RunningChanged;

        /// <summary>
        /// Lookup takes the same lock as the other readers and the writers.
        /// </summary>
        public static bool IsInstanceRunning(string id) { if (id.IsNullOrEmpty()) return false; lock (RunningProcesses) return RunningProcesses.ContainsKey(id); }
        /// <summary>
        /// Every access to the map takes the map itself as the lock, including the count.
        /// </summary>
        public static int RunningCount { get { lock (RunningProcesses) return RunningProcesses.Count; } }

        /// <summary>兼容旧调用：是否有任意实例在跑</summary>
        public static bool HasRunningGame => RunningCount > 0;
        /// <summary>
        /// The keys are copied to a list inside the lock, so callers can iterate the result without
        /// holding the lock.
        /// </summary>
        public static IReadOnlyList<string> RunningInstanceIds { get { lock (RunningProcesses) return RunningProcesses.Keys.ToList(); } }

        /// <summary>登记一个新启动的实例进程；同一实例若已登记旧进程会先替换。</summary>
        public static void MarkRunning(string id, Process proc)
        {
            if (id.IsNullOrEmpty()) return;
            // Keys compare case-insensitively, so "Alpha" and "alpha" share one slot, and the
            // newer process overwrites the older one.
            lock (RunningProcesses) RunningProcesses[id] = proc;
            CurrentGameProcess = proc;
            // Raised outside the lock, so handlers that call back into these members do not run
            // while the lock is held.
            RunningChanged?.Invoke();
        }

        public static void MarkStopped(string id)
        {
            if (id.IsNullOrEmpty()) return;
            lock (RunningProcesses)
            {
                RunningProcesses.Remove(id);
                // The current process is replaced only if it has exited. The replacement is any
                // registered process still alive, or null when none remain.
                if (CurrentGameProcess?.HasExited == true)
                    CurrentGameProcess = RunningProcesses.Values.LastOrDefault(p => !p.HasExited);
            }
            RunningChanged?.Invoke();
        }

        /// <summary>按实例取运行中的进程；没在跑返回 null</summary>
        public static Process? GetRunningProcess(string id)
        {
            if (id.IsNullOrEmpty()) return null;
            lock (RunningProcesses) return RunningProcesses.TryGetValue(id, out var p) ? p : null;
        }

        /// <summary>按实例终止进程；没在跑返回 false</summary>
        public static bool StopRunning(string id)
        {
            var p = GetRunningProcess(id);
            if (p is null) return false;
            // If killing throws, the method returns false and the entry stays registered.
            try { if (!p.HasExited) ProcessCompat.KillTree(p); } catch { return false; }
            MarkStopped(id);
            return true;
        }
        public static int KillAllRunning()
        {
            List<Process> snapshot;
            lock (RunningProcesses) snapshot = RunningProcesses.Values.ToList();
            int n = 0;
            foreach (var p in snapshot)
            {
                // n counts only processes that were still alive and were killed without an
                // exception. Processes that had already exited, or that failed to be killed, are
                // not counted.
                try { if (!p.HasExited) { ProcessCompat.KillTree(p); n++; } } catch { }
            }
            // RunningChanged is raised only when at least one process was killed.
            if (n > 0) RunningChanged?.Invoke();
            return n;
        }

        public static void SaveAll() => App.SaveAll();

        /// <summary>切换当前实例，顺带记入设置 LastInstanceId；已是当前实例时不重复写盘</summary>
        public static void SelectInstance(InstanceInfo? inst)
        {
            var id = inst?.Id ?? "";
            // A null instance maps to the id "". If SelectedInstance is also null, its null Id
            // differs from "", so changed is true and the settings are saved.
            bool changed = SelectedInstance?.Id != id || Settings.LastInstanceId != id;
            SelectedInstance = inst;
            Settings.LastInstanceId = id;
            if (changed) SaveAll();
        }

        // ---------- 目录 ----------
        public static string VersionsDir => Path.Combine(GamePath, "versions");
        public static string ModsDir => Path.Combine(GamePath, "mods");
        public static string ResourcePacksDir => Path.Combine(GamePath, "resourcepacks");
        public static string ShaderPacksDir => Path.Combine(GamePath, "shaderpacks");
        public static string SavesDir => Path.Combine(GamePath, "saves");

        // ---------- 实例隔离目录（Isolated 实例的 mods/…/saves 在实例目录自己下） ----------
        public static string ModsDirFor(InstanceInfo? inst) => ContentDirFor(inst, "mods", ModsDir);
        public static string ResourcePacksDirFor(InstanceInfo? inst) => ContentDirFor(inst, "resourcepacks", ResourcePacksDir);
        public static string ShaderPacksDirFor(InstanceInfo? inst) => ContentDirFor(inst, "shaderpacks", ShaderPacksDir);
        public static string SavesDirFor(InstanceInfo? inst) => ContentDirFor(inst, "saves", SavesDir);
        private static string ContentDirFor(InstanceInfo? inst, string sub, string shared)
            => inst is null || !inst.Isolated ? shared : Path.Combine(inst.Path, sub);

        public static readonly ModrinthService Modrinth = new();
        public static readonly MsaAccountService Msa = new();
    }

    /// <summary>彩蛋模式：设置里主动开启或愚人节自动开启；随机文案都在这里集中管理。</summary>
    public static class EasterEggs
    {
        private static readonly Random Rng = new();

        /// <summary>4 月 1 日当天自动开启（愚人节彩蛋）</summary>
        public static bool AprilFools => DateTime.Now.Month == 4 && DateTime.Now.Day == 1;
        public static bool Active => App.Settings.EasterEggs || AprilFools;

        private static readonly string[] Brands = { "Nova · 星际漫游", "Nova · 方块宇宙", "Nova · 夜间模式", "Nova · 彩蛋工坊", "Nova · 不正经启动器" };
        private static readonly string[] Greetings = { "欢迎回来，{0}", "又见面了，{0}", "今天也要好好挖矿，{0}", "方块世界已就绪，{0}", "检测到一只野生玩家：{0}" };
        private static readonly string[] LaunchTexts = { "启动游戏", "假装启动游戏", "点燃 TNT", "进入方块宇宙", "唤醒苦力怕" };

        /// <summary>
        /// The picked suffix has its "Nova · " prefix removed, so the result is name + " · " +
        /// suffix.
        /// </summary>
        public static string Brand(string name) => Active ? name + " · " + Pick(Brands).Replace("Nova · ", "") : name;
        /// <summary>
        /// On April 1 a fixed holiday greeting replaces the random pool. {0} in each pool entry
        /// receives the name.
        /// </summary>
        public static string Greeting(string name) => Active ? (AprilFools ? $"愚人节快乐，{name}！" : string.Format(Pick(Greetings), name)) : $"欢迎回来，{name}";
        public static string LaunchText => Active ? Pick(LaunchTexts) : "启动游戏";

        /// <summary>随机提示语（彩蛋开启时才生效）</summary>
        public static string RandomTip() => Active ? Pick(new[] {
            "提示：苦力怕其实不喜欢拥抱。",
            "提示：在岩浆里游泳不是个好主意。",
            "提示：末影人只是看起来很高冷。",
            "提示：钻石镐挖黑曜石真的会很久。",
            "提示：这句话没有提示。",
        }) : "";

        /// <summary>启动后调用一次：过节自动开启彩蛋，夜里弹一句提醒日志</summary>
        public static void Startup()
        {
            // The setting is written only when it is off, so the save and the log line happen at
            // most once per run. Because the change is persisted, egg mode stays on after the day
            // until the user turns it off.
            if (AprilFools && !App.Settings.EasterEggs)
            {
                App.Settings.EasterEggs = true;
                App.Settings.AccentColor = "#D655B8";
                App.SaveAll();
                LogBus.Push("愚人节快乐！已自动开启彩蛋模式（设置里可以关闭）");
            }

            // 夜间彩蛋只是一条日志，不自动切换界面文字
            if (Active)
            {
                var hour = DateTime.Now.Hour;
                // Covers hours 0 through 4 of local time.
                if (hour >= 0 && hour < 5) LogBus.Push("夜深了，挖矿也要记得休息。");
            }
        }

        /// <summary>
        /// Next(n) returns 0 to n-1, so every array passed in must be non-empty, as all shown ones
        /// are.
        /// </summary>
        private static string Pick(string[] items) => items[Rng.Next(items.Length)];
    }
}
