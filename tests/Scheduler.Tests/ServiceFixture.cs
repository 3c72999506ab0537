/*
 * Prepares one running scheduler service for every class in the "Service" collection. It points
 * the registry at a new temporary data folder, removes the saved service configuration, drops the
 * test database and seeds legacy task files. It then starts the program and retries a net.tcp
 * channel until the service answers. IsConfigured is recorded before SaveConfiguration runs, so
 * tests can check both the unconfigured start and the configuring result. Dispose stops the
 * program and checks that the channel has closed.
 */
using Microsoft.Win32;
using Npgsql;
using System;
using System.IO;
using System.Reflection;
using System.ServiceModel;
using System.Threading;
using Xunit;

namespace Pegasus.Scheduler.Tests
{
    /// <summary>
    /// xUnit creates one ServiceFixture for all classes marked with this collection and disposes it
    /// after the last one.
    /// </summary>
    [CollectionDefinition("Service")]
    public class ServiceCollection : ICollectionFixture<ServiceFixture> { }

    /// <summary>
    /// Starts the service through the real start once for all tests, configures it on a fresh
    /// PostgreSQL database through SaveConfiguration, and hands out a WCF client.
    /// </summary>
    public class ServiceFixture : IDisposable
    {
        public const string Database = "scheduler_tests";
        public const string LegacyTask = "Legacy tidy";
        public const string LegacyOption = "Keep 3 months";

        private readonly ChannelFactory<ISchedulerMessage> factory;

        public ISchedulerMessage Client { get; private set; }
        public string DataPath { get; }
        public bool ConfiguredAtStart { get; }
        public bool SaveConfigurationResult { get; }

        public ServiceFixture()
        {
            DataPath = Path.Combine(Path.GetTempPath(), "scheduler-tests-" + Guid.NewGuid().ToString("N"));
            Directory.CreateDirectory(DataPath);
            Registry.SetValue(@"HKEY_LOCAL_MACHINE\SOFTWARE\Pegasus\Scheduler", "DataPath", DataPath);
            // Removing ServiceConfig.xml and the database makes the start begin unconfigured.
            File.Delete(Path.Combine(Utilities.GetEXEDirectory(), "ServiceConfig.xml"));
            DropDatabase(Database);
            WriteLegacyTasks();
            File.WriteAllText(Path.Combine(DataPath, "DebugMtd.txt"), "");
            File.WriteAllText(Path.Combine(DataPath, "DebugDps.txt"), "");

            Program.Start(true);

            NetTcpBinding binding = new NetTcpBinding(SecurityMode.None) { MaxReceivedMessageSize = int.MaxValue };
            binding.ReaderQuotas.MaxStringContentLength = int.MaxValue;
            binding.ReaderQuotas.MaxArrayLength = int.MaxValue;
            // The factory is kept so that Dispose can prove the endpoint has closed and then abort
            // it.
            factory = new ChannelFactory<ISchedulerMessage>(binding, $"net.tcp://{Environment.MachineName}:51920/PSc");
            // The start opens the channel a moment later, as a service start does.
            for (int tries = 1; ; tries++)
            {
                try
                {
                    Client = factory.CreateChannel();
                    ConfiguredAtStart = Client.IsConfigured();
                    break;
                }
                catch (Exception) when (tries < 30)
                {
                    Thread.Sleep(1000);
                }
            }
            SaveConfigurationResult = Client.SaveConfiguration(ConfigFor(Database));
        }

        public static string ConfigFor(string database)
        {
            return $"<ServiceConfig><Databases><Database purpose=\"Scheduler\" server=\"localhost\" db=\"{database}\" security=\"\"/></Databases></ServiceConfig>";
        }

        public static void DropDatabase(string database)
        {
            // Connects to the postgres maintenance database over the local socket as the current
            // OS user, with pooling off so no connection lingers.
            using (var connection = new NpgsqlConnection("Host=/var/run/postgresql;Database=postgres;Pooling=false;Enlist=false;Username=" + Environment.UserName))
            {
                connection.Open();
                // FORCE ends other sessions on the database so the drop can go ahead.
                using (var command = new NpgsqlCommand($"DROP DATABASE IF EXISTS \"{database}\" WITH (FORCE)", connection))
                {
                    command.ExecuteNonQuery();
                }
            }
        }

        /// <summary>
        /// A legacy Tasks.xml with one encrypted parameter and a TaskResults.xml with one run, for TasksUplift.
        /// </summary>
        private void WriteLegacyTasks()
        {
            MethodInfo crypt = typeof(TasksUplift).GetMethod("Crypt", BindingFlags.NonPublic | BindingFlags.Static);
            MethodInfo makePass = typeof(TasksUplift).GetMethod("MakePass", BindingFlags.NonPublic | BindingFlags.Static);
            // Encrypts the option with the private Crypt of TasksUplift, keyed by MakePass of the
            // task name, so the uplift can read it back.
            string option = (string)crypt.Invoke(null, new object[] { LegacyOption, makePass.Invoke(null, new object[] { LegacyTask }), true });
            File.WriteAllText(Path.Combine(DataPath, "Tasks.xml"),
                $"<Tasks><Task name=\"{LegacyTask}\" description=\"Old\"><Type>TidyS</Type><Schedule mode=\"Weekdays\" time=\"09:00\"/>" +
                $"<Params><Param name=\"Enabled\">1</Param><Param name=\"Option\">{option}</Param></Params></Task></Tasks>");
            File.WriteAllText(Path.Combine(DataPath, "TaskResults.xml"),
                $"<Tasks><Task name=\"{LegacyTask}\"><Run when=\"31/01/2020 14:30:00\" fail=\"1\" warn=\"0\" pass=\"0\" results=\"Failed\" report=\"*earlier\"/>" +
                $"<Run when=\"01/02/2020 09:30:00\" fail=\"0\" warn=\"1\" pass=\"3\" results=\"Done\" report=\"*inline\"/></Task></Tasks>");
        }

        /// <summary>
        /// Stops the service as its stop does; a stop that leaves the channel open or the
        /// messenger unaware fails the run.
        /// </summary>
        public void Dispose()
        {
            Program.Stop();
            Assert.True(ConfigurationManager.ServiceStopping);
            // A stopped service must refuse a new channel's call.
            Assert.ThrowsAny<Exception>(() => factory.CreateChannel().TestConnection());
            factory.Abort();
        }
    }
}
