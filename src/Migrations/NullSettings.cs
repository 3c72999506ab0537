/*
 * Up lets Settings.Value hold null; Down makes it required again.
 */
namespace Pegasus.Scheduler.Migrations {
    using System;
    using System.Data.Entity.Migrations;
    
    public partial class NullSettings : DbMigration {
        public override void Up() {
            AlterColumn("dbo.Settings", "Value", c => c.String());
        }
        
        public override void Down() {
            // This fails if any setting then holds null.
            AlterColumn("dbo.Settings", "Value", c => c.String(nullable: false));
        }
    }
}
