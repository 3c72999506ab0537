using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;

namespace Pegasus.Scheduler
{
    /// <summary>
    /// Notifications the ERP shows its users around a planned task: a message (M) and/or a lockout
    /// (L) that starts at the task's time on its days and lasts Duration minutes. They are kept one
    /// a line in Notifications.txt in the ERP's system folder of the task's version; the ids are
    /// returned comma separated and stored in Task.NotificationIds.
    /// </summary>
    internal static class OperaNotifications
    {
        private const string FileName = "Notifications.txt";
        private const int DefaultDuration = 30;
        private static readonly object fileLock = new object();

        private class Notification
        {
            internal int Id;
            internal string AppUser, Kind, Scope, Days, BaseDate, Time, Text;
            internal int RepeatMode, Duration;

            internal static Notification Parse(string line)
            {
                string[] f = line.Split('\t');
                return new Notification
                {
                    Id = int.Parse(f[0]), AppUser = f[1], Kind = f[2], Scope = f[3], RepeatMode = int.Parse(f[4]),
                    Days = f[5], BaseDate = f[6], Time = f[7], Duration = int.Parse(f[8]), Text = f[9]
                };
            }

            public override string ToString()
            {
                return string.Join("\t", Id, AppUser, Kind, Scope, RepeatMode, Days, BaseDate, Time, Duration, Text);
            }

            /// <summary>
            /// True when now falls within a showing that started today or yesterday (a long
            /// duration runs past midnight).
            /// </summary>
            internal bool IsActive(DateTime now)
            {
                TimeSpan start;
                if (!TimeSpan.TryParseExact(Time, @"hh\:mm", CultureInfo.InvariantCulture, out start))
                    return false;
                for (DateTime day = now.Date; day >= now.Date.AddDays(-1); day = day.AddDays(-1))
                {
                    DateTime from = day + start;
                    if (OnDay(day) && now >= from && now < from.AddMinutes(Duration))
                        return true;
                }
                return false;
            }

            private bool OnDay(DateTime day)
            {
                switch (RepeatMode)
                {
                    case 1: // single, baseDate MM/dd/yyyy
                        return BaseDate == day.ToString("MM/dd/yyyy", CultureInfo.InvariantCulture);
                    case 3: // weekly, days "1".."7" with 1 for Sunday
                        return Days.Contains(((int)day.DayOfWeek + 1).ToString());
                    case 4: // monthly, 31 day flags then a flag for the last day
                        return Days.Length == 32 && (Days[day.Day - 1] == '1' || (Days[31] == '1' && day.AddDays(1).Day == 1));
                    default:
                        return false;
                }
            }
        }

        /// <summary>
        /// Makes the notifications the mode in notify asks for ("Shutdown" and "Lockout only" a
        /// lockout, "Shutdown" and "Message only" a message); any text after the first "|" is kept as
        /// the message. Returns their ids comma separated, empty for any other mode.
        /// </summary>
        internal static string MakeNotification(string version, string appUser, string scope, string notify,
            int repeatMode, string days, string baseDate, string time)
        {
            string[] parts = notify.Split(new char[] { '|' }, 2);
            var kinds = new List<string>();
            if (parts[0] == "Shutdown" || parts[0] == "Message only")
                kinds.Add("M");
            if (parts[0] == "Shutdown" || parts[0] == "Lockout only")
                kinds.Add("L");

            var ids = new List<int>();
            Update(version, all =>
            {
                foreach (string kind in kinds)
                {
                    var made = new Notification
                    {
                        Id = all.Count == 0 ? 1 : all.Max(x => x.Id) + 1, AppUser = appUser, Kind = kind, Scope = Clean(scope),
                        RepeatMode = repeatMode, Days = days, BaseDate = baseDate, Time = time, Duration = DefaultDuration,
                        Text = Clean(parts.Length > 1 ? parts[1] : string.Empty)
                    };
                    all.Add(made);
                    ids.Add(made.Id);
                }
            });
            return string.Join(",", ids);
        }

        internal static void RemoveNotification(string version, string appUser, string ids)
        {
            var remove = ParseIds(ids);
            if (remove.Count > 0)
                Update(version, all => all.RemoveAll(x => remove.Contains(x.Id)));
        }

        internal static bool CheckIfInLockout(string version, string appUser, string ids)
        {
            return IsActive(version, ids, "L");
        }

        internal static bool CheckIfInMessage(string version, string appUser, string ids)
        {
            return IsActive(version, ids, "M");
        }

        /// <summary>
        /// Sets how long the notifications last from their start; messageOnly leaves lockouts as
        /// they are.
        /// </summary>
        internal static void AdjustNotificationDuration(string version, string appUser, string ids, int minutes, bool messageOnly)
        {
            var adjust = ParseIds(ids);
            if (adjust.Count > 0)
                Update(version, all =>
                {
                    foreach (Notification n in all.Where(x => adjust.Contains(x.Id) && (!messageOnly || x.Kind == "M")))
                        n.Duration = minutes;
                });
        }

        private static bool IsActive(string version, string ids, string kind)
        {
            var check = ParseIds(ids);
            DateTime now = DateTime.Now;
            return Load(version).Any(x => check.Contains(x.Id) && x.Kind == kind && x.IsActive(now));
        }

        private static HashSet<int> ParseIds(string ids)
        {
            var result = new HashSet<int>();
            foreach (string id in (ids ?? string.Empty).Split(','))
            {
                int value;
                if (int.TryParse(id.Trim(), out value))
                    result.Add(value);
            }
            return result;
        }

        private static string Clean(string text)
        {
            return (text ?? string.Empty).Replace('\t', ' ').Replace('\r', ' ').Replace('\n', ' ');
        }

        private static string FilePath(string version)
        {
            return Path.Combine(Opera.GetOperaSystemFolder(version), FileName);
        }

        private static List<Notification> Load(string version)
        {
            lock (fileLock)
            {
                string file = FilePath(version);
                if (!File.Exists(file))
                    return new List<Notification>();
                return File.ReadAllLines(file).Where(x => x.Length > 0).Select(Notification.Parse).ToList();
            }
        }

        private static void Update(string version, Action<List<Notification>> change)
        {
            lock (fileLock)
            {
                List<Notification> all = Load(version);
                change(all);
                string file = FilePath(version);
                Directory.CreateDirectory(Path.GetDirectoryName(Path.GetFullPath(file)));
                File.WriteAllLines(file, all.Select(x => x.ToString()));
            }
        }
    }
}
