using System;
using System.Data.Entity.Migrations;
using Pegasus.Scheduler.EF;
using Pegasus.Scheduler.Migrations;

namespace Pegasus.Scheduler.Migrations
{
    /// <summary>
    /// Migration manager
    /// </summary>
    public static class MigrationManager
    {
        /// <summary>
        /// Holds only the message of the most recent failure. It is never cleared on success, so
        /// read it only after a call returns false.
        /// </summary>
        public static string LastException { get; set; }
        public static string ConnectionString { get; set; }

        static MigrationManager()
        {
            LastException = string.Empty;
            ConnectionString = string.Empty;
        }

        /// <summary>
        /// Upgrade the database to the latest defined migration
        /// </summary>
        /// <returns>True if successful</returns>
        public static bool PerformMigration()
        {
            return PerformMigration(string.Empty);
        }

        /// <summary>
        /// Migrating to DbMigrator.InitialDatabase rolls back every applied migration, leaving no schema
        /// tables.
        /// </summary>
        public static bool ResetToEmptyDatabase()
        {
            return PerformMigration(DbMigrator.InitialDatabase);
        }
        /// <summary>
        /// Apply a specific migration, or DbMigrator.InitialDatabase to revert back to an empty database
        /// </summary>
        /// <param name="migrationId"></param>
        /// <returns>True if successful</returns>
        public static bool PerformMigration(string migrationId)
        {
            bool success = false;
            try
            {
                DbMigrationsConfiguration<Context> migrationConfiguration = new Configuration
                {
                    MigrationsNamespace = "Pegasus.Scheduler.Migrations",
                    MigrationsAssembly = typeof(Context).Assembly
                };

                // An empty string leaves TargetDatabase unset, so the configuration's own default
                // connection is used. Null is not empty, so assigning null would build a
                // DbConnectionInfo from null.
                if (MigrationManager.ConnectionString != string.Empty)
                {
                    migrationConfiguration.TargetDatabase = new System.Data.Entity.Infrastructure.DbConnectionInfo(MigrationManager.ConnectionString, "System.Data.SqlClient");
                }

                DbMigrator migrator = new DbMigrator(migrationConfiguration);
                migrator.Configuration.AutomaticMigrationsEnabled = false; // all the migrations must exist, no overriding

                // Null or empty means "latest"; any other value is a target migration, which may
                // lie below the current one and so downgrade.
                if (string.IsNullOrEmpty(migrationId))
                {
                    migrator.Update();
                }
                else
                {
                    migrator.Update(migrationId);
                }
                success = true;
            }
            catch (Exception ex)
            {
                success = false;
                MigrationManager.LastException = ex.Message;
            }
            return success;
        }
    }
}
