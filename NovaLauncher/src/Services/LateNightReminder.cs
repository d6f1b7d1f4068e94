/*
 * Decides whether to show a late-night rest reminder and supplies its text, based on the hour of a
 * passed-in time and two saved settings. ShouldRemind combines the enabled flag, the 23:00–04:59
 * window, a per-night dismissal key and a snooze deadline. DismissTonight, Snooze and ResetTonight
 * write those settings and save them.
 */
using System;
using System.Globalization;

namespace NovaLauncher.Services
{
    public static class LateNightReminder
    {
        public const int StartHour = 23;
        public const int EndHour = 5;

        public static bool IsLateNight(DateTime now)
        {
            var h = now.Hour;
            // The window wraps past midnight, so it needs the OR: hours 23 and 0 through 4 match,
            // and 5 through 22 do not.
            return h >= StartHour || h < EndHour;
        }

        public static bool Enabled => App.Settings.LateNightReminder;

        /// <summary>夜里的日期，凌晨的动作算“昨晚”那个点名</summary>
        public static string NightKey(DateTime now)
        {
            // Before 05:00 the key is the previous date, so 23:30 on the 10th and 02:00 on the
            // 11th both give the 10th's key, and one dismissal covers the whole night.
            var night = now.Hour < EndHour ? now.Date.AddDays(-1) : now.Date;
            return night.ToString("yyyy-MM-dd", CultureInfo.InvariantCulture);
        }

        public static bool ShouldRemind(DateTime now)
        {
            if (!Enabled || !IsLateNight(now)) return false;
            if (string.Equals(App.Settings.LateNightDismissedNight, NightKey(now), StringComparison.Ordinal)) return false;
            // An empty or unparsable snooze string fails TryParse and does not block the reminder.
            if (DateTime.TryParse(App.Settings.LateNightSnoozeUntil, CultureInfo.InvariantCulture,
                    DateTimeStyles.RoundtripKind, out var until) && now < until) return false;
            return true;
        }

        public static string Greeting(DateTime now) =>
            Loc.T(IsLateNight(now) ? "夜深了，注意休息" : "欢迎回来");

        /// <summary>
        /// 23:00–00:59 gets the first text, 01:00–02:59 the second, and every other hour, daytime
        /// included, the third; Message and Hint use the same bands.
        /// </summary>
        public static string Title(DateTime now) => now.Hour switch
        {
            >= StartHour or < 1 => "夜深了",
            < 3 => "已经凌晨了",
            _ => "天快亮了",
        };

        public static string Message(DateTime now) => now.Hour switch
        {
            >= StartHour or < 1 => "深夜了，快点睡觉吧，不要熬夜，对身体不好。",
            < 3 => "已经过零点了，真的该睡了。熬夜对眼睛、记忆和免疫力都不好。",
            _ => "都这个点了，别硬撑啦。放下鼠标，去睡一觉，明天再玩也一样。",
        };

        public static string Hint(DateTime now) => now.Hour switch
        {
            >= StartHour or < 1 => "睡前把屏幕亮度调低一点，放下手机，让大脑慢慢安静下来。",
            < 3 => "如果现在躺下，还能睡个完整的好觉；再拖下去，明天会更累。",
            _ => "通宵一次，可能要缓好几天。游戏可以明天再开，身体不能读档。",
        };

        public static string TimeText(DateTime now) => now.ToString("HH:mm", CultureInfo.InvariantCulture);

        public static void DismissTonight(DateTime now)
        {
            // Dismissing also clears any snooze, so only the night key matters afterwards.
            App.Settings.LateNightDismissedNight = NightKey(now);
            App.Settings.LateNightSnoozeUntil = "";
            App.SaveAll();
        }

        public static void Snooze(DateTime now, int minutes)
        {
            // A snooze shorter than five minutes is raised to five; the deadline is stored in
            // round-trip form so ShouldRemind can parse it back.
            App.Settings.LateNightSnoozeUntil = now.AddMinutes(Math.Max(5, minutes)).ToString("o", CultureInfo.InvariantCulture);
            App.SaveAll();
        }

        public static void ResetTonight()
        {
            App.Settings.LateNightDismissedNight = "";
            App.Settings.LateNightSnoozeUntil = "";
            App.SaveAll();
        }
    }
}
