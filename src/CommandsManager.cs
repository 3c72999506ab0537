/*
 * Runs a named command by routing it on its prefix to one of three caller families. Each call
 * first builds a fresh API control object and loads it with override settings, in this order:
 * request items whose names start with the override prefix, then an optional settings file, then
 * values forced in code. Whether that file exists also sets the Live override. Storage objects and
 * optional logging objects are created once per process in static fields and shared by every call.
 * Logging is switched on by switch files that are checked only at that moment.
 */
using System;
using System.IO;
using System.Linq;
using Pegasus.HMRCRestInterfaces;

namespace Pegasus.Scheduler
{
    internal static class CommandsManager
    {
        #region Fields

        private const string CHECK = "<check-key>";
        private const string PrefixForOverride = "Override.";

        private static IHostStorage _hostStorageMtd = new Commands.HostStorage();
        /// <summary>
        /// Static initialisers run once, so the switch file is checked at first use of this class.
        /// Creating or deleting the file later has no effect until the process restarts, and
        /// logging stays null while the file is absent.
        /// </summary>
        private static IHostLogging _hostLoggingMtd = LoggingSwitchFileExists("DebugMtd") ? new Commands.HostLogging() : null;

        private static Pegasus.HMRCXmlInterfaces.IHostStorage _hostStorageDps = new Commands.HostStorageDps();
        private static Pegasus.HMRCXmlInterfaces.IHostLogging _hostLoggingDps = LoggingSwitchFileExists("DebugDps") ? new Commands.HostLoggingDps() : null;

        #endregion


        #region Internal methods

        /// <summary>
        /// Looks for filename plus ".txt" in the scheduler's DataPath folder, so "DebugMtd" checks
        /// for DebugMtd.txt there. Any exception, such as a failing settings lookup, counts as no
        /// file, so the static initialisers cannot fail through this call.
        /// </summary>
        private static bool LoggingSwitchFileExists(string filename)
        {
            try
            {
                return File.Exists(Path.Combine(Utilities.GetSchedulerSetting("DataPath"), filename + ".txt"));
            }
            catch
            {
                return false;
            }
        }

        /// <summary>
        /// Never throws. An unknown prefix yields a failure message, and an exception inside a
        /// branch leaves result as the Success=false message created at the start, with the
        /// exception text added. Prefix tests are case-sensitive, so "mtdvat.X" falls to the
        /// default case.
        /// </summary>
        internal static SimpleMessage RunCommand(string commandName, NamedStringsMessage namedStringsParams)
        {
            SimpleMessage result = new SimpleMessage { Success = false };

            try
            {
                switch (commandName)
                {

                    #region Commands.MtdVat

                    // The MtdVat and Authentication branches build the same kind of control object
                    // and share the MTD storage and logging; only the callers class differs.
                    case string p when p.StartsWith("MtdVat."):
                        {
                            IApiControl apiControl = new HMRCRest.ApiControl();

                            // The order matters. The forced values are the last SetOverride calls
                            // for their names, and the Live value from the file step comes after
                            // any Live override sent in the request.
                            AddOverridesFromNamedStringsMtd(namedStringsParams, apiControl);
                            AddOverridesFromFileMtd(apiControl);
                            ForceOverridesMtd(apiControl);

                            result = Commands.MtdVat.MtdVatCallers.DoAction(commandName, namedStringsParams, apiControl, _hostStorageMtd, _hostLoggingMtd);

                            break;
                        }

                    #endregion Commands.MtdVat

                    #region Commands.Authentication

                    case string p when p.StartsWith("Authentication."):
                        {
                            IApiControl apiControl = new HMRCRest.ApiControl();

                            AddOverridesFromNamedStringsMtd(namedStringsParams, apiControl);
                            AddOverridesFromFileMtd(apiControl);
                            ForceOverridesMtd(apiControl);

                            result = Commands.Authentication.AuthenticationCallers.DoAction(commandName, namedStringsParams, apiControl, _hostStorageMtd, _hostLoggingMtd);

                            break;
                        }

                    #endregion Commands.Authentication

                    #region Commands.Dps

                    // Dps commands use the XML-interface types, with their own storage, logging
                    // and settings file.
                    case string p when p.StartsWith("Dps."):
                        {
                            Pegasus.HMRCXmlInterfaces.IApiControl apiControl = new HMRCXml.ApiControl();

                            AddOverridesFromNamedStringsDps(namedStringsParams, apiControl);
                            AddOverridesFromFileDps(apiControl);
                            ForceOverridesDps(apiControl);

                            result = Commands.Dps.DpsCallers.DoAction(commandName, namedStringsParams, apiControl, _hostStorageDps, _hostLoggingDps);

                            break;
                        }

                    #endregion Commands.Dps

                    // Echoes the name back, so command Foo gives "Unknown command: Foo".
                    default:
                        {
                            result = new SimpleMessage { Success = false, MessageText = "Unknown command: " + commandName };
                            break;
                        }
                }
            }
            catch (Exception ex)
            {
                result.MessageText = "Exception escaped during Command execution. " + ex.Message;
            }

            return result;
        }

        /// <summary>
        /// An item named "Override.X" becomes override "X" with the item's value, and other items
        /// are ignored here. A null NamedStrings list throws, and RunCommand's catch reports it.
        /// </summary>
        private static void AddOverridesFromNamedStringsMtd(NamedStringsMessage namedStringsParams, IApiControl apiControl)
        {
            foreach (var p in namedStringsParams.NamedStrings.Where(n => n.ItemName.StartsWith(PrefixForOverride)))
            {
                apiControl.SetOverride(p.ItemName.Substring(PrefixForOverride.Length), p.ItemValue);
            }
        }

        /// <summary>
        /// Reads HmrcRest.txt from a fixed folder under the common application data path. Only
        /// lines that start exactly with "Override." and contain an '=' are used, so indented or
        /// other lines are skipped.
        /// </summary>
        private static void AddOverridesFromFileMtd(IApiControl apiControl)
        {
            string folder = Environment.GetFolderPath(Environment.SpecialFolder.CommonApplicationData);
            string filename = Path.Combine(folder, "Pegasus", "HmrcRest.txt");

            if (File.Exists(filename))
            {
                foreach (string setting in File.ReadAllLines(filename).Where(line => line.StartsWith(PrefixForOverride) && line.Contains("=")).ToArray())
                {
                    // Splits at the first '=' only, so values may contain '='. For example,
                    // "Override.Key = a=b" gives name "Key" and value "a=b" after trimming.
                    string[] parts = setting.Split(new[] { '=' }, 2);

                    apiControl.SetOverride(parts[0].Trim().Substring(PrefixForOverride.Length), parts[1].Trim());
                }

                // Live depends only on whether the file exists, not on its contents. Even a line
                // "Override.Live=Yes" in the file is followed by this call setting "No".
                apiControl.SetOverride("Live", "No");
            }
            else
            {
                apiControl.SetOverride("Live", "Yes");
            }
        }

        /// <summary>
        /// Called after the request and the file have set their overrides, so these two calls are
        /// the last ones for "check" and "Application".
        /// </summary>
        private static void ForceOverridesMtd(IApiControl apiControl)
        {
            apiControl.SetOverride("check", CHECK);
            apiControl.SetOverride("Application", "Opera3");
        }

        private static void AddOverridesFromNamedStringsDps(NamedStringsMessage namedStringsParams, Pegasus.HMRCXmlInterfaces.IApiControl apiControl)
        {
            foreach (var p in namedStringsParams.NamedStrings.Where(n => n.ItemName.StartsWith(PrefixForOverride)))
            {
                apiControl.SetOverride(p.ItemName.Substring(PrefixForOverride.Length), p.ItemValue);
            }
        }

        /// <summary>
        /// Uses the same parsing and the same Live rule as the REST file reader, applied to
        /// HmrcXml.txt and the XML-interface control.
        /// </summary>
        private static void AddOverridesFromFileDps(Pegasus.HMRCXmlInterfaces.IApiControl apiControl)
        {
            string folder = Environment.GetFolderPath(Environment.SpecialFolder.CommonApplicationData);
            string filename = Path.Combine(folder, "Pegasus", "HmrcXml.txt");

            if (File.Exists(filename))
            {
                foreach (string setting in File.ReadAllLines(filename).Where(line => line.StartsWith(PrefixForOverride) && line.Contains("=")).ToArray())
                {
                    string[] parts = setting.Split(new[] { '=' }, 2);

                    apiControl.SetOverride(parts[0].Trim().Substring(PrefixForOverride.Length), parts[1].Trim());
                }
                apiControl.SetOverride("Live", "No");
            }
            else
            {
                apiControl.SetOverride("Live", "Yes");
            }
        }

        private static void ForceOverridesDps(Pegasus.HMRCXmlInterfaces.IApiControl apiControl)
        {
        }
        #endregion
    }
}
