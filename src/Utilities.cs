/*
 * Static helpers for the scheduler service: they read string settings from its HKLM registry key,
 * build paths beside the executable and under the common application data folder, run a program to
 * completion, wrap and escape XML text, flatten exceptions, and load embedded SQL scripts and SQL
 * date literals. RunCommandWithArgs and GetLastError share the static lastError field, so read
 * GetLastError straight after a false return; a successful run leaves the previous message in
 * place.
 */
using Microsoft.Win32;
using System;
using System.Diagnostics;
using System.IO;
using System.Reflection;
using System.Security;

namespace Pegasus.Scheduler
{
    /// <summary>
    /// Helpers shared across the service: settings from the registry, paths, processes, XML and SQL text.
    /// </summary>
    internal static class Utilities
    {
        private const string SchedulerRegistryKey = @"HKEY_LOCAL_MACHINE\SOFTWARE\Pegasus\Scheduler";

        private static string lastError = string.Empty;

        /// <summary>
        /// A value of the Scheduler's registry key, such as DataPath; empty when it is missing.
        /// </summary>
        internal static string GetSchedulerSetting(string name)
        {
            // Registry.GetValue gives null when the key is absent and the empty default when only
            // the value is absent; both end as empty here, and a non-string value such as a DWORD
            // comes back as its ToString text.
            return Registry.GetValue(SchedulerRegistryKey, name, string.Empty)?.ToString() ?? string.Empty;
        }

        internal static string GetEXEDirectory()
        {
            return Path.GetDirectoryName(Assembly.GetExecutingAssembly().Location);
        }

        internal static string GetWorkingPath()
        {
            return Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.CommonApplicationData), "Pegasus", "Scheduler");
        }

        internal static string GetWorkingPath(string subFolder)
        {
            return Path.Combine(GetWorkingPath(), subFolder);
        }

        /// <summary>
        /// Runs the program and waits for it; false when it cannot start or exits non-zero (see GetLastError).
        /// </summary>
        internal static bool RunCommandWithArgs(string folder, string exeName, string args)
        {
            try
            {
                // Path.Combine drops folder when exeName is itself rooted; UseShellExecute false
                // starts the file directly, which CreateNoWindow needs to take effect.
                ProcessStartInfo startInfo = new ProcessStartInfo(Path.Combine(folder, exeName), args)
                {
                    WorkingDirectory = folder,
                    UseShellExecute = false,
                    CreateNoWindow = true
                };
                using (Process process = Process.Start(startInfo))
                {
                    // There is no timeout, so the calling thread blocks until the program ends.
                    process.WaitForExit();
                    if (process.ExitCode != 0)
                    {
                        lastError = $"*{exeName} ended with exit code {process.ExitCode}";
                        return false;
                    }
                }
                return true;
            }
            catch (Exception ex)
            {
                // A missing file or a failed start surfaces as an exception here, so both kinds of
                // failure come back as false with a message.
                lastError = $"*Unable to run {exeName}: {ex.Message}";
                return false;
            }
        }

        internal static string GetLastError()
        {
            return lastError;
        }

        internal static string EncloseXML(string content, string tag)
        {
            // Content goes in unescaped, so pass plain text through ToXML first.
            return $"<{tag}>{content}</{tag}>";
        }

        internal static string EncloseXML(string content, string innerTag, string outerTag)
        {
            // innerTag sits nearest the content: EncloseXML("x", "a", "b") gives
            // "<b><a>x</a></b>".
            return EncloseXML(EncloseXML(content, innerTag), outerTag);
        }

        internal static string ToXML(string text)
        {
            // SecurityElement.Escape turns <, >, &, " and ' into entity references, and null is
            // treated as empty.
            return SecurityElement.Escape(text ?? string.Empty);
        }

        internal static int Clamp(int value, int min, int max)
        {
            // When min is above max the result is min: Clamp(5, 10, 0) gives Min(0, 5) = 0, then
            // Max(10, 0) = 10.
            return Math.Max(min, Math.Min(max, value));
        }

        internal static string FormatException(Exception ex)
        {
            string text = ex.Message;
            // Messages run outermost first, one per line, and only the outer exception's stack
            // trace is appended.
            for (Exception inner = ex.InnerException; inner != null; inner = inner.InnerException)
            {
                text += "\r\n" + inner.Message;
            }
            return text + "\r\n" + ex.StackTrace;
        }

        /// <summary>
        /// The text of an embedded SQL file, SQL\name.sql.
        /// </summary>
        internal static string GetSQLResource(string name)
        {
            // The name is the default namespace plus the SQL folder; a misspelled name gives a
            // null stream, which the StreamReader constructor rejects with an exception.
            using (Stream stream = Assembly.GetExecutingAssembly().GetManifestResourceStream("Pegasus.Scheduler.SQL." + name + ".sql"))
            using (StreamReader reader = new StreamReader(stream))
            {
                return reader.ReadToEnd();
            }
        }

        internal static string ToSQL(DateTime value)
        {
            // Seconds precision, with no fraction or time zone, wrapped in single quotes for
            // direct use in SQL text.
            return "'" + value.ToString("yyyy-MM-ddTHH:mm:ss") + "'";
        }
    }
}
