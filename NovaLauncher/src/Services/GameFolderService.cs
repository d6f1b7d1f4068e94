/*
 * Keeps the list of known game folders in `App.Settings.GameFolders`. Paths are normalized and
 * compared case-insensitively. Most methods only change entries in memory. `Switch` validates a
 * target folder, stores the current folder's last instance on its entry, points settings at the
 * target, restores that folder's last instance, and persists through `Core.SaveAll`. `Trim` limits
 * the list size, but it never evicts pinned entries or the active folder.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using NovaLauncher.Models;

namespace NovaLauncher.Services
{
    public static class GameFolderService
    {
        /// <summary>
        /// The list can still exceed this limit when every extra entry is pinned or is the active
        /// folder, because `Trim` then stops.
        /// </summary>
        public const int MaxFolders = 24;

        public static string DefaultFolder => Path.Combine(SettingsService.AppDataDir, ".minecraft");

        /// <summary>
        /// Creates the list in settings if it is null, so changes made here go straight into the
        /// settings object.
        /// </summary>
        private static List<GameFolderEntry> Folders
        {
            get
            {
                var settings = App.Settings;
                return settings.GameFolders ??= new List<GameFolderEntry>();
            }
        }

        /// <summary>
        /// Strips surrounding quotes, expands environment variables, resolves to a full path, and
        /// trims trailing separators unless only the root remains. For example,
        /// `"%USERPROFILE%\.minecraft\"` becomes `C:\Users\x\.minecraft`, while `C:\` stays `C:\`.
        /// Null or blank input gives an empty string. If resolving throws, the partly processed
        /// text is returned.
        /// </summary>
        public static string Normalize(string? raw)
        {
            var path = (raw ?? "").Trim();
            if (path.Length >= 2 && path[0] == '"' && path[^1] == '"')
                path = path[1..^1].Trim();
            if (path.Length == 0) return "";
            try
            {
                path = Environment.ExpandEnvironmentVariables(path);
                path = Path.GetFullPath(path);
                var root = Path.GetPathRoot(path) ?? "";
                if (path.Length > root.Length)
                    path = path.TrimEnd(Path.DirectorySeparatorChar, Path.AltDirectorySeparatorChar);
                return path;
            }
            catch
            {
                return path;
            }
        }

        /// <summary>
        /// An empty path never equals anything, not even another empty path.
        /// </summary>
        public static bool SamePath(string? a, string? b)
        {
            var left = Normalize(a);
            var right = Normalize(b);
            return left.Length > 0 && right.Length > 0 &&
                   string.Equals(left, right, StringComparison.OrdinalIgnoreCase);
        }

        /// <summary>
        /// A folder named `.minecraft` is labelled after its parent. `D:\Packs\Skyblock\.minecraft`
        /// becomes `Skyblock`, and a parent called NovaLauncher becomes the localized default
        /// label. A bare root such as `C:\` has no file name, so the path itself is returned.
        /// </summary>
        public static string SuggestName(string rawPath)
        {
            var normalized = Normalize(rawPath);
            if (normalized.Length == 0) return Loc.T("未命名文件夹");
            try
            {
                var trimmed = normalized;
                var name = Path.GetFileName(trimmed);
                if (name.Length == 0) return normalized;
                if (string.Equals(name, ".minecraft", StringComparison.OrdinalIgnoreCase))
                {
                    var parent = Path.GetFileName(Path.GetDirectoryName(trimmed) ?? "");
                    if (!string.IsNullOrWhiteSpace(parent))
                        return string.Equals(parent, "NovaLauncher", StringComparison.OrdinalIgnoreCase)
                            ? Loc.T("默认目录")
                            : parent;
                }
                return name;
            }
            catch
            {
                return normalized;
            }
        }

        public static string DisplayName(GameFolderEntry entry)
        {
            return string.IsNullOrWhiteSpace(entry.Name) ? SuggestName(entry.Path) : entry.Name.Trim();
        }

        public static string CurrentName()
        {
            // Falls back to a suggested name when the active path has no entry in the list.
            var current = Folders.FirstOrDefault(e => SamePath(e.Path, App.Settings.GamePath));
            return current != null ? DisplayName(current) : SuggestName(App.Settings.GamePath);
        }

        /// <summary>
        /// Adds an entry for the active game path if it is missing. `LastUsed` is set only when the
        /// entry is created. This method does not call `Trim`.
        /// </summary>
        public static void EnsureCurrent()
        {
            var path = Normalize(App.Settings.GamePath);
            if (path.Length == 0) return;
            var folders = Folders;
            var entry = folders.FirstOrDefault(e => SamePath(e.Path, path));
            if (entry == null)
            {
                entry = new GameFolderEntry { Path = path, LastUsed = DateTime.Now };
                folders.Add(entry);
            }
            entry.Path = path;
            if (string.IsNullOrWhiteSpace(entry.Name)) entry.Name = SuggestName(path);
        }

        /// <summary>
        /// Sort order is pinned entries first, then the active folder, then the most recently used.
        /// </summary>
        public static List<GameFolderEntry> Entries()
        {
            EnsureCurrent();
            return Folders
                .Where(e => !string.IsNullOrWhiteSpace(e.Path))
                .OrderByDescending(e => e.Pinned)
                .ThenByDescending(e => SamePath(e.Path, App.Settings.GamePath))
                .ThenByDescending(e => e.LastUsed)
                .ToList();
        }

        public static GameFolderEntry? Find(string? rawPath)
        {
            var path = Normalize(rawPath);
            return path.Length == 0 ? null : Folders.FirstOrDefault(e => SamePath(e.Path, path));
        }

        /// <summary>
        /// A given name overrides the current one. Without one, an existing name is kept, or a
        /// suggested name is filled in. The list is then trimmed.
        /// </summary>
        public static GameFolderEntry Remember(string? rawPath, string? name = null)
        {
            var path = Normalize(rawPath);
            var folders = Folders;
            var entry = folders.FirstOrDefault(e => SamePath(e.Path, path));
            if (entry == null)
            {
                entry = new GameFolderEntry { Path = path };
                folders.Add(entry);
            }
            entry.Path = path;
            if (!string.IsNullOrWhiteSpace(name))
                entry.Name = name.Trim();
            else if (string.IsNullOrWhiteSpace(entry.Name))
                entry.Name = SuggestName(path);
            Trim();
            return entry;
        }

        /// <summary>
        /// A blank name resets the entry to the suggested name rather than leaving it empty.
        /// </summary>
        public static bool Rename(string? rawPath, string? name)
        {
            var entry = Find(rawPath);
            if (entry == null) return false;
            entry.Name = (name ?? "").Trim();
            if (string.IsNullOrWhiteSpace(entry.Name)) entry.Name = SuggestName(entry.Path);
            return true;
        }

        public static bool SetPinned(string? rawPath, bool pinned)
        {
            var entry = Find(rawPath);
            if (entry == null) return false;
            entry.Pinned = pinned;
            return true;
        }

        /// <summary>
        /// The active folder cannot be removed, so the caller must switch away from it first.
        /// </summary>
        public static bool Remove(string? rawPath)
        {
            if (SamePath(rawPath, App.Settings.GamePath)) return false;
            var entry = Find(rawPath);
            if (entry == null) return false;
            Folders.Remove(entry);
            return true;
        }

        /// <summary>
        /// Returns an empty string when the path is usable. Otherwise it returns a localized
        /// message. Unlike `Switch`, the folder must already exist.
        /// </summary>
        public static string Validate(string? rawPath)
        {
            var path = Normalize(rawPath);
            if (path.Length == 0) return Loc.T("请选择一个实例文件夹");
            try
            {
                if (!Path.IsPathRooted(path))
                    return Loc.T("请选择完整的文件夹路径，例如 D:\\Minecraft\\.minecraft");
            }
            catch
            {
                return Loc.T("这个路径不合法，请重新选择");
            }
            if (File.Exists(path))
                return Loc.T("这个路径是文件，不是文件夹：\n") + path;
            if (!Directory.Exists(path))
                return Loc.T("文件夹不存在：\n") + path;
            // Writability is tested with a probe file that has a random name, so it cannot clash
            // with existing files. The probe is deleted right away.
            var test = Path.Combine(path, ".nova-write-test-" + Guid.NewGuid().ToString("N") + ".tmp");
            try
            {
                File.WriteAllText(test, "nova");
                File.Delete(test);
            }
            catch (Exception ex)
            {
                return Loc.T("这个文件夹不可写，请换一个位置：\n") + ex.Message;
            }
            return "";
        }

        /// <summary>
        /// Runs the same checks as `Validate`, except it creates a missing folder instead of
        /// rejecting it. The bookkeeping below runs only after every check passes.
        /// </summary>
        public static bool Switch(string? rawPath, out string error)
        {
            error = "";
            var path = Normalize(rawPath);
            if (path.Length == 0)
            {
                error = Loc.T("请选择一个实例文件夹");
                return false;
            }
            try
            {
                if (!Path.IsPathRooted(path))
                {
                    error = Loc.T("请选择完整的文件夹路径，例如 D:\\Minecraft\\.minecraft");
                    return false;
                }
            }
            catch
            {
                error = Loc.T("这个路径不合法，请重新选择");
                return false;
            }
            if (File.Exists(path))
            {
                error = Loc.T("这个路径是文件，不是文件夹：\n") + path;
                return false;
            }
            try
            {
                Directory.CreateDirectory(path);
            }
            catch (Exception ex)
            {
                error = Loc.T("无法创建或访问这个文件夹：\n") + ex.Message;
                return false;
            }
            var test = Path.Combine(path, ".nova-write-test-" + Guid.NewGuid().ToString("N") + ".tmp");
            try
            {
                File.WriteAllText(test, "nova");
                File.Delete(test);
            }
            catch (Exception ex)
            {
                error = Loc.T("这个文件夹不可写，请换一个位置：\n") + ex.Message;
                return false;
            }

            var folders = Folders;
            var currentPath = Normalize(App.Settings.GamePath);
            // Selecting the folder that is already active only refreshes its `LastUsed`. Settings
            // and the selected instance are left unchanged.
            bool isSwitch = !SamePath(path, currentPath);
            if (isSwitch)
            {
                // Saves the outgoing folder's last instance so it can be restored when switching
                // back.
                var current = folders.FirstOrDefault(e => SamePath(e.Path, currentPath));
                if (current != null)
                {
                    current.LastInstanceId = App.Settings.LastInstanceId ?? "";
                    current.LastUsed = DateTime.Now;
                }
            }

            var target = folders.FirstOrDefault(e => SamePath(e.Path, path));
            // This is read before a new entry might be created, so a folder seen for the first
            // time starts with no last instance.
            var targetInstanceId = target?.LastInstanceId ?? "";
            if (target == null)
            {
                target = new GameFolderEntry { Path = path, Name = SuggestName(path) };
                folders.Add(target);
            }
            target.Path = path;
            target.LastUsed = DateTime.Now;
            if (string.IsNullOrWhiteSpace(target.Name)) target.Name = SuggestName(path);

            if (isSwitch)
            {
                App.Settings.GamePath = path;
                App.Settings.LastInstanceId = targetInstanceId;
                // The selection is cleared because the previous instance belongs to the old
                // folder.
                Core.SelectedInstance = null;
            }
            Trim();
            Core.SaveAll();
            return true;
        }

        /// <summary>
        /// Evicts one least-recently-used entry at a time, skipping pinned entries and the active
        /// folder, until the count fits or nothing is left to evict.
        /// </summary>
        private static void Trim()
        {
            var folders = Folders;
            while (folders.Count > MaxFolders)
            {
                var removable = folders
                    .Where(e => !e.Pinned && !SamePath(e.Path, App.Settings.GamePath))
                    .OrderBy(e => e.LastUsed)
                    .FirstOrDefault();
                if (removable == null) break;
                folders.Remove(removable);
            }
        }

        /// <summary>
        /// Each count is taken separately, so a failure in one leaves only that count at 0. A
        /// version counts as an instance only if its folder holds a same-named JSON file, such as
        /// `versions/1.20.1/1.20.1.json`.
        /// </summary>
        public static FolderCounts Counts(string rawPath)
        {
            var path = Normalize(rawPath);
            int instances = 0, mods = 0, saves = 0;
            try
            {
                var versionsDir = Path.Combine(path, "versions");
                if (Directory.Exists(versionsDir))
                    foreach (var dir in Directory.GetDirectories(versionsDir))
                        if (File.Exists(Path.Combine(dir, Path.GetFileName(dir) + ".json")))
                            instances++;
            }
            catch { }
            try
            {
                var modsDir = Path.Combine(path, "mods");
                if (Directory.Exists(modsDir)) mods = Directory.GetFiles(modsDir, "*.jar").Length;
            }
            catch { }
            try
            {
                var savesDir = Path.Combine(path, "saves");
                if (Directory.Exists(savesDir)) saves = Directory.GetDirectories(savesDir).Length;
            }
            catch { }
            return new FolderCounts(instances, mods, saves);
        }

        public readonly record struct FolderCounts(int Instances, int Mods, int Saves);
    }
}
