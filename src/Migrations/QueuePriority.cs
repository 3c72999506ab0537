/*
 * Adds a required integer Sequence column and a required boolean Enabled column to QueuedTasks.
 */
namespace Pegasus.Scheduler.Migrations {
    using System;
    using System.Data.Entity.Migrations;
    
    public partial class QueuePriority : DbMigration {
        public override void Up() {
            AddColumn("dbo.QueuedTasks", "Sequence", c => c.Int(nullable: false));
            AddColumn("dbo.QueuedTasks", "Enabled", c => c.Boolean(nullable: false));
        }
        
        public override void Down() {
            // Drops the columns in the reverse order of Up.
            DropColumn("dbo.QueuedTasks", "Enabled");
            DropColumn("dbo.QueuedTasks", "Sequence");
        }
    }
}
