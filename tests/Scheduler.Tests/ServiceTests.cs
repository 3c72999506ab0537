/*
 * Checks the shared scheduler service and the PostgreSQL database it set up. It covers the
 * client's answers before and after configuration, the migration history, settings, and the import
 * of legacy tasks. Columns opens its own connection to a named database and returns the first
 * column of every row as text, so counts and schema listings are compared as strings. The
 * migration test points the static MigrationManager.ConnectionString at a throwaway database and
 * restores it in a finally block, because that static is shared with the running service.
 */
using Npgsql;
using Pegasus.Scheduler.EF;
using Pegasus.Scheduler.Migrations;
using System;
using System.Collections.Generic;
using System.Data.Entity.Core.Metadata.Edm;
using System.Data.Entity.Infrastructure;
using System.Data.Entity.Migrations.Infrastructure;
using System.Linq;
using Xunit;

namespace Pegasus.Scheduler.Tests
{
    /// <summary>
    /// Every class in the "Service" collection runs one test at a time against one ServiceFixture
    /// instance, so state such as the saved configuration carries over between tests.
    /// </summary>
    [Collection("Service")]
    public class ServiceTests
    {
        private readonly ServiceFixture service;

        public ServiceTests(ServiceFixture service)
        {
            this.service = service;
        }

        [Fact]
        public void StartAnswersClientsBeforeAndAfterConfiguration()
        {
            // These values were captured when the fixture started. Once the service is configured,
            // a second SaveConfiguration with another database must return false rather than
            // replace the first.
            Assert.False(service.ConfiguredAtStart);
            Assert.True(service.Client.TestConnection());
            // The version must start with one digit, a dot, two digits, a dot and two digits:
            // "1.02.03" matches, "1.2.3" does not.
            Assert.Matches(@"^\d\.\d\d\.\d\d", service.Client.GetServiceVersion());
            Assert.True(service.SaveConfigurationResult);
            Assert.True(service.Client.IsConfigured());
            Assert.False(service.Client.SaveConfiguration(ServiceFixture.ConfigFor("other")));
        }

        [Fact]
        public void SaveConfigurationAppliesEveryMigration()
        {
            // Counts every type in the Context assembly that implements IMigrationMetadata; each
            // one must have one row in __MigrationHistory, and the count comes back as text from
            // Columns.
            int migrations = typeof(Context).Assembly.GetTypes().Count(t => typeof(IMigrationMetadata).IsAssignableFrom(t));
            Assert.Equal(migrations.ToString(), Columns(ServiceFixture.Database, "SELECT count(*) FROM \"dbo\".\"__MigrationHistory\"").Single());
        }

        [Fact]
        public void SettingsAreSavedReadAndRemoved()
        {
            // A setting that was never saved reads as an empty string, and SaveSetting returns the
            // value it replaced, which is empty the first time.
            Assert.Equal(string.Empty, service.Client.GetSetting("Tests", "Colour"));
            Assert.Equal(string.Empty, service.Client.SaveSetting("Tests", "Colour", "Blue"));
            service.Client.SaveSetting("Tests", "Colour", "Green");
            Assert.Equal("Green", service.Client.GetSetting("Tests", "Colour"));
            // Saving null removes the setting, so it reads back empty again.
            service.Client.SaveSetting("Tests", "Colour", null);
            Assert.Equal(string.Empty, service.Client.GetSetting("Tests", "Colour"));
        }

        [Fact]
        public void LegacyTasksAreImportedWithDecryptedParamsAndHistory()
        {
            string task = service.Client.GetTaskList("name=" + ServiceFixture.LegacyTask);
            Assert.Contains($"<Param name=\"Option\">{ServiceFixture.LegacyOption}</Param>", task);
            Assert.DoesNotContain("\"Enabled\"", task);
            Assert.Contains("<Schedule mode=\"Weekdays\" time=\"09:00\" enabled=\"1\"/>", task);
            // Takes the task id from the first id="digits" attribute in the list XML.
            int id = int.Parse(System.Text.RegularExpressions.Regex.Match(task, "id=\"(\\d+)\"").Groups[1].Value);
            // With last true, only the latest run is returned; with false, the earlier imported
            // run is listed too.
            Assert.Contains("results=\"Warning\" report=\"*inline\"", service.Client.GetTaskHistory(id, true));
            Assert.Contains("14:30:00\" results=\"Fail\" report=\"*earlier\"", service.Client.GetTaskHistory(id, false));
        }

        [Fact]
        public void MigrationsGiveTheModelsSchemaAndResetToEmpty()
        {
            // Uses its own database so that ResetToEmptyDatabase can drop every table without
            // touching the fixture's database.
            const string database = "scheduler_migrations";
            ServiceFixture.DropDatabase(database);
            // This works only if the fixture's database name appears in the connection string
            // exactly where it should be swapped.
            string connectionString = ConfigurationManager.DBConnectionString.Replace(ServiceFixture.Database, database);
            string saved = MigrationManager.ConnectionString;
            try
            {
                MigrationManager.ConnectionString = connectionString;
                Assert.True(MigrationManager.PerformMigration(), MigrationManager.LastException);

                List<string> model;
                using (var context = new Context(connectionString))
                {
                    // The storage-space container gives table and column names as they are mapped
                    // in the store; when Table is null, the set name is used instead.
                    var container = ((IObjectContextAdapter)context).ObjectContext.MetadataWorkspace.GetItems<EntityContainer>(DataSpace.SSpace).Single();
                    model = container.BaseEntitySets.OfType<EntitySet>().SelectMany(s => s.ElementType.Properties.Select(p => (s.Table ?? s.Name) + "." + p.Name)).ToList();
                }
                const string columns = "SELECT table_name || '.' || column_name FROM information_schema.columns WHERE table_schema = 'dbo' AND table_name <> '__MigrationHistory'";
                // Both sides are sorted, so the lists match only when every mapped column exists
                // and the dbo schema has no extra columns.
                Assert.Equal(model.OrderBy(x => x), Columns(database, columns).OrderBy(x => x));

                Assert.True(MigrationManager.ResetToEmptyDatabase(), MigrationManager.LastException);
                Assert.Empty(Columns(database, "SELECT table_name FROM information_schema.tables WHERE table_schema = 'dbo'"));
            }
            finally
            {
                MigrationManager.ConnectionString = saved;
            }
        }

        private static List<string> Columns(string database, string sql)
        {
            var result = new List<string>();
            // Connects through the local Unix socket as the current OS user; Enlist=false keeps
            // the connection out of any ambient transaction.
            using (var connection = new NpgsqlConnection($"Host=/var/run/postgresql;Database={database};Enlist=false;Username={Environment.UserName}"))
            {
                connection.Open();
                using (var reader = new NpgsqlCommand(sql, connection).ExecuteReader())
                {
                    while (reader.Read())
                    {
                        // Convert.ToString turns a bigint count into digits such as "12" and a
                        // database null into an empty string.
                        result.Add(Convert.ToString(reader.GetValue(0)));
                    }
                }
            }
            return result;
        }
    }
}
