/*
 * Replaces the SentAt column of MessageItems with a nullable LastUpdate column.
 */
namespace Pegasus.Scheduler.Migrations {
    using System;
    using System.Data.Entity.Migrations;
    
    public partial class MessageItemLastUpdate : DbMigration {
        public override void Up() {
            AddColumn("dbo.MessageItems", "LastUpdate", c => c.DateTime());
            // Any SentAt values are lost here.
            DropColumn("dbo.MessageItems", "SentAt");
        }
        
        public override void Down() {
            // SentAt comes back empty, since its old values are not restored.
            AddColumn("dbo.MessageItems", "SentAt", c => c.DateTime());
            DropColumn("dbo.MessageItems", "LastUpdate");
        }
    }
}
