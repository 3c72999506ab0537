using Pegasus.Scheduler.EF;
using System.Linq;

namespace Pegasus.Scheduler
{
    /// <summary>
    /// Settings by group and item, kept in the Settings table.
    /// </summary>
    internal static class SettingsManager
    {
        /// <summary>
        /// The value, or an empty string when there is none.
        /// </summary>
        internal static string GetSetting(string group, string item)
        {
            using (var context = ContextWrapper.NewContext())
            {
                Setting setting = context.Settings.FirstOrDefault(x => x.Group == group && x.Item == item);
                return setting?.Value ?? string.Empty;
            }
        }

        /// <summary>
        /// Saves the value; null removes it. Returns an empty string.
        /// </summary>
        internal static string SaveSetting(string group, string item, string value)
        {
            using (var context = ContextWrapper.NewContext())
            {
                Setting setting = context.Settings.FirstOrDefault(x => x.Group == group && x.Item == item);
                if (setting == null)
                {
                    setting = new Setting { Group = group, Item = item };
                    context.Settings.Add(setting);
                }
                setting.Value = value;
                context.SaveChanges();
            }
            return string.Empty;
        }

        internal static string GetServiceVersion()
        {
            return ConfigurationManager.FullVersionNumber;
        }
    }
}
