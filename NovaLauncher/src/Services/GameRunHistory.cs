/*
 * Keeps a JSON log of finished game runs in the app data folder, newest first and capped at 50
 * records. Writes are serialized through one lock and go through a temp file that is then moved
 * into place. `RecordStart` only stamps the instance's last-played time. `RecordEnd` builds a
 * record and prepends it to the file.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Text.Json;
using System.Text.Json.Serialization;
using NovaLauncher.Models;

namespace NovaLauncher.Services
{
    /// <summary>
    /// One finished run. Properties are stored under snake_case JSON names, and times are stored as
    /// local-time strings.
    /// </summary>
    public class GameRunRecord
    {
        [JsonPropertyName("instance_name")]
        public string InstanceName { get; set; } = "";

        [JsonPropertyName("version_id")]
        public string VersionId { get; set; } = "";

        [JsonPropertyName("started_at")]
        public string StartedAt { get; set; } = "";

        [JsonPropertyName("ended_at")]
        public string EndedAt { get; set; } = "";

        [JsonPropertyName("duration_seconds")]
        public long DurationSeconds { get; set; }

        [JsonPropertyName("exit_code")]
        public int? ExitCode { get; set; }

        [JsonPropertyName("crashed")]
        public bool Crashed { get; set; }

        [JsonPropertyName("crash_reason")]
        public string CrashReason { get; set; } = "";
    }

    /// <summary>
    /// Root object of the history file. Records are stored newest first.
    /// </summary>
    public class GameRunHistoryFile
    {
        [JsonPropertyName("version")]
        public int Version { get; set; } = 1;

        [JsonPropertyName("records")]
        public List<GameRunRecord> Records { get; set; } = new();
    }

    public static class GameRunHistory
    {
        private const int MaxRecords = 50;
        private static readonly object Gate = new();

        public static string HistoryPath => Path.Combine(SettingsService.AppDataDir, "game.history.json");

        /// <summary>
        /// Returns an empty list when the file is missing or cannot be parsed, and never throws.
        /// </summary>
        public static List<GameRunRecord> Load()
        {
            lock (Gate)
            {
                try
                {
                    if (!File.Exists(HistoryPath)) return new();
                    var file = JsonSerializer.Deserialize<GameRunHistoryFile>(File.ReadAllText(HistoryPath));
                    return file?.Records ?? new();
                }
                catch
                {
                    return new();
                }
            }
        }

        /// <summary>启动游戏时更新实例的最近游玩时间。</summary>
        public static void RecordStart(InstanceInfo instance)
        {
            // Does not write to the history file. Any failure while saving the instance metadata
            // is ignored.
            try
            {
                instance.LastPlayed = DateTime.Now;
                VersionResolver.SaveMeta(instance);
            }
            catch { }
        }

        /// <summary>
        /// Crashed is true only when the user did not kill the game and the exit code is known and
        /// nonzero. Exit 1 counts as a crash, while a null exit code or exit 0 does not. The
        /// duration is truncated to whole seconds.
        /// </summary>
        public static void RecordEnd(string versionId, string instanceName,
            DateTime startedAt, int? exitCode, bool killedByUser, string crashReason = "")
        {
            var record = new GameRunRecord
            {
                VersionId = versionId,
                InstanceName = instanceName,
                StartedAt = startedAt.ToString("yyyy-MM-dd HH:mm:ss"),
                EndedAt = DateTime.Now.ToString("yyyy-MM-dd HH:mm:ss"),
                DurationSeconds = (long)(DateTime.Now - startedAt).TotalSeconds,
                ExitCode = exitCode,
                Crashed = !killedByUser && exitCode.HasValue && exitCode != 0,
                CrashReason = crashReason ?? ""
            };

            lock (Gate)
            {
                try
                {
                    if (!Directory.Exists(SettingsService.AppDataDir))
                        Directory.CreateDirectory(SettingsService.AppDataDir);

                    var file = new GameRunHistoryFile();
                    if (File.Exists(HistoryPath))
                    {
                        try
                        {
                            file = JsonSerializer.Deserialize<GameRunHistoryFile>(File.ReadAllText(HistoryPath)) ?? file;
                        }
                        catch
                        {
                            return; // 解析失败就不写，避免覆盖原文件
                        }
                    }

                    // The new record goes first, and the oldest records are dropped from the end.
                    // With 50 stored, adding one removes the 51st.
                    file.Records.Insert(0, record);
                    while (file.Records.Count > MaxRecords)
                        file.Records.RemoveAt(file.Records.Count - 1);

                    // Writing to a temp file and then moving it keeps the previous history intact
                    // if the write fails.
                    var tmp = HistoryPath + ".tmp";
                    File.WriteAllText(tmp, JsonSerializer.Serialize(file));
                    FileCompat.Move(tmp, HistoryPath, overwrite: true);
                }
                catch { }
            }
        }
    }
}
