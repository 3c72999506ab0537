namespace Pegasus.Scheduler.Migrations
{
    using System.Data.Entity.Migrations;
    using Pegasus.Scheduler.EF;

    internal sealed class Configuration : DbMigrationsConfiguration<Pegasus.Scheduler.EF.Context>
    {
        public Configuration()
        {
            // Schema changes are applied only through explicit migration classes such as
            // AuthTokens, not inferred from model changes.
            AutomaticMigrationsEnabled = false;
        }

        protected override void Seed(Pegasus.Scheduler.EF.Context context)
        {
            //  This method will be called after migrating to the latest version.
            //  You can use the DbSet<T>.AddOrUpdate() helper extension method 
            //  to avoid creating duplicate seed data.                           
        }
    }
}
