/*
 * Brings the scheduler up from an XML config file beside the executable. It creates the working
 * folders, reads the Scheduler database entry to build a connection string, and when that entry is
 * found runs migrations and starts messaging, task cleanup and the queue. The WCF channels open
 * whether or not configuration succeeded, so a client can send a config file through
 * SaveConfiguration, which writes it and repeats the same start-up. The configured flag records
 * success and blocks any later save in the same process. Version helpers read the product version
 * and the linker time stamp of the assembly file.
 */
using Pegasus.Scheduler.Migrations;
using Pegasus.Scheduler.Messaging;
using Pegasus.Scheduler.Security;
using System;
using System.Data.SqlClient;
using System.Diagnostics;
using System.IO;
using System.Reflection;
using System.Threading;
using System.Xml;

namespace Pegasus.Scheduler
{
    internal static class ConfigurationManager
    {
        #region Fields

        /// <summary>
        /// Set by LoadConfiguration once a Scheduler database entry has been read; nothing in this
        /// class clears it.
        /// </summary>
        private static bool configured;

        /// <summary>
        /// Held in a field so the one-shot start-up timer stays referenced until it fires.
        /// </summary>
        private static Timer timer;

        #endregion Fields

        #region Properties

        public static bool ServiceStopping { get; internal set; }

        public static string DBConnectionString { get; private set; }

        #endregion Properties

        #region Internal methods

        internal static bool Configured()
        {
            return configured;
        }

        /// <summary>
        /// Returns false without touching the file once configured. Otherwise the file is written
        /// first, because LoadConfiguration reads it from disk. If start-up still leaves the
        /// scheduler unconfigured, the file is deleted so a later call can try again; on success,
        /// older XML task definitions are migrated.
        /// </summary>
        internal static bool SaveConfiguration(string configFileContents)
        {
            if (configured)
            {
                return false;
            }

            string configFileName = Path.Combine(Utilities.GetEXEDirectory(), "ServiceConfig.xml");

            File.WriteAllText(configFileName, configFileContents);

            FullInitialize();

            if (configured)
            {
                TasksUplift.MigrateFromXML();
                return true;
            }
            else
            {
                File.Delete(configFileName);
                return false;
            }
        }

        internal static void AsyncFullInitialize()
        {
            // Fires once, after one second, on a thread-pool thread; the -1 ms period disables
            // repeats. The caller returns before start-up runs.
            timer = new Timer(RunAsyncFullInitialize);
            //This is fudge to allow time for the returned value during Pegasus Setup
            timer.Change(new TimeSpan(0, 0, 1), TimeSpan.FromMilliseconds(-1));
        }

        private static void RunAsyncFullInitialize(object state)
        {
            //Eat fatal exceptions after this point, it will be due to database connection problems
            if (!FullInitialize())
            {
                Program.ServiceStop();
            }
        }

        /// <summary>
        /// Every path shown returns true. Configuration failures are logged inside
        /// LoadConfiguration rather than returned, so callers check Configured() instead. A second
        /// call does not start a second listener, because OpenChannels checks for an existing one.
        /// </summary>
        internal static bool FullInitialize()
        {
            //Check data directory is present
            string path = Utilities.GetWorkingPath();
            if (!Directory.Exists(path))
            {
                Directory.CreateDirectory(path);
            }

            //Check image directory is present
            path = Utilities.GetWorkingPath("Images");
            if (!Directory.Exists(path))
            {
                Directory.CreateDirectory(path);
            }

            //Scheduler configuration
            LoadConfiguration();

            //Start communications channels
            CommunicationsManager.OpenChannels();

            return true;
        }

        /// <summary>
        /// Any failure, from a missing Databases element to a migration error, is caught and
        /// written to the event log as a warning.
        /// </summary>
        private static void LoadConfiguration()
        {
            string configFileName = Path.Combine(Utilities.GetEXEDirectory(), "ServiceConfig.xml");

            try
            {
                if (File.Exists(configFileName))
                {
                    XmlDocument xmlDoc = new XmlDocument();
                    xmlDoc.Load(configFileName);

                    // Throws if there is no Databases element or a child lacks a purpose
                    // attribute, and the catch below logs it. With several Scheduler entries, each
                    // one overwrites the connection string, so the last one is used.
                    foreach (XmlNode childNode in xmlDoc.GetElementsByTagName("Databases")[0].ChildNodes)
                    {
                        if (childNode.Attributes["purpose"].InnerText == "Scheduler")
                        {
                            string server = childNode.Attributes["server"].InnerText;
                            string database = childNode.Attributes["db"].InnerText;
                            string security = childNode.Attributes["security"].InnerText;

                            // An empty security attribute means Windows integrated security.
                            // Otherwise the attribute holds encrypted connection-string text,
                            // which is decrypted and appended as it is.
                            security = (security == string.Empty) ? "Integrated Security=SSPI;" : Cryptography.Decrypt(security, "DBSEC");

                            DBConnectionString = GetDbConnection(server, database, security);

                            // Becomes true before the start-up steps below run, so it stays true
                            // if one of them throws and the error is only logged.
                            configured = true;
                        }
                    }

                    if (configured)
                    {
                        //Set for EF connections
                        MigrationManager.ConnectionString = DBConnectionString;

                        //Apply outstanding updates
                        MigrationManager.PerformMigration();

                        //Start scheduling
                        MessagesManager.Start();

                        //Go through and mark any tasks marked active as inactive
                        TasksManager.MarkAllTasksInactive();

                        //Start the queueing arrangement
                        QueueManager.EnableQueue();
                    }
                }
                else
                {
                    Program.WriteToEventLogWarning("Scheduler is not yet configured");
                }
            }
            catch (Exception ex)
            {
                Program.WriteToEventLogWarning("Error while loading Scheduler configuration.\n\n" + ex.Message);
            }
        }

        /// <summary>
        /// For server S and database D with integrated security, the result is the builder's "Data
        /// Source=S;Initial Catalog=D;MultipleActiveResultSets=True;Application Name=..." followed
        /// by ";Integrated Security=SSPI;". The security text is appended raw, not parsed by the
        /// builder.
        /// </summary>
        private static string GetDbConnection(string serverName, string databaseName, string security)
        {
            SqlConnectionStringBuilder csb = new SqlConnectionStringBuilder
            {
                DataSource = serverName,
                InitialCatalog = databaseName,
                MultipleActiveResultSets = true,
                ApplicationName = "Pegasus Scheduler Entities"
            };

            return csb.ToString() + ";" + security;
        }

        #endregion Internal methods

        #region Version

        internal static string FullVersionNumber
        {
            get
            {
                return FileVersionInfo.GetVersionInfo(Assembly.GetExecutingAssembly().Location).ProductVersion;
            }
        }

        /// <summary>
        /// Reads ProductVersion by position: character 0, characters 2-3 and characters 5-6. With
        /// the digits 3, 10 and 04 in those places the result is 30000 + 1000 + 4 = 31004. Other
        /// layouts throw FormatException or ArgumentOutOfRangeException.
        /// </summary>
        internal static int NumericVersionNumber
        {
            get
            {
                string version = FullVersionNumber;

                return 10000 * int.Parse(version.Substring(0, 1)) + 100 * int.Parse(version.Substring(2, 2)) + int.Parse(version.Substring(5, 2));
            }
        }

        /// <summary>
        /// Any failure while reading or decoding the file leaves the text "unknown" instead of
        /// throwing.
        /// </summary>
        internal static string BuiltDateTimeFormatted
        {
            get
            {
                string result = "unknown";

                try
                {
                    result = BuiltDateTimeHelper().ToString("G");
                }
                catch { }

                return result;
            }
        }

        /// <summary>
        /// Reads the first 2048 bytes of the calling assembly's file and follows the PE header
        /// pointer stored at offset 60. The linker time stamp sits 8 bytes past the PE signature
        /// and counts seconds since 1970 UTC. A header pointer beyond the buffer makes BitConverter
        /// throw, which BuiltDateTimeFormatted catches.
        /// </summary>
        private static DateTime BuiltDateTimeHelper()
        {
            string filePath = System.Reflection.Assembly.GetCallingAssembly().Location;
            const int peHeaderLocationOffset = 60, linkerTimestampOffset = 8;
            byte[] bytes = new byte[2048];
            Stream file = null;
            DateTime result;

            try
            {
                file = new FileStream(filePath, FileMode.Open, FileAccess.Read);
                file.Read(bytes, 0, 2048);
            }
            finally
            {
                if (file != null) { file.Close(); }
            }

            int headerPos = BitConverter.ToInt32(bytes, peHeaderLocationOffset);
            int secondsSince1970 = BitConverter.ToInt32(bytes, headerPos + linkerTimestampOffset);
            result = new DateTime(1970, 1, 1, 0, 0, 0);
            result = result.AddSeconds(secondsSince1970);
            // Adds only the whole-hour part of the local offset from UTC for that moment; any
            // minutes in the offset are dropped.
            result = result.AddHours(TimeZone.CurrentTimeZone.GetUtcOffset(result).Hours);

            return result;
        }

        #endregion Version
    }
}
