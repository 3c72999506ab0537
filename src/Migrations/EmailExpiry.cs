/*
 * Adds a nullable ExpiryDate column to MessageBatches, so existing batches start with no expiry;
 * Down drops it.
 */
namespace Pegasus.Scheduler.Migrations {
    using System;
    using System.Data.Entity.Migrations;
    
    public partial class EmailExpiry : DbMigration {
        public override void Up() {
            AddColumn("dbo.MessageBatches", "ExpiryDate", c => c.DateTime());
        }
        
        public override void Down() {
            DropColumn("dbo.MessageBatches", "ExpiryDate");
        }
    }
}
