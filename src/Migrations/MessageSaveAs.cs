/*
 * Adds a nullable SaveAs column of up to 255 characters to MessageContents; Down drops it.
 */
namespace Pegasus.Scheduler.Migrations {
    using System;
    using System.Data.Entity.Migrations;
    
    public partial class MessageSaveAs : DbMigration {
        public override void Up() {
            AddColumn("dbo.MessageContents", "SaveAs", c => c.String(maxLength: 255));
        }
        
        public override void Down() {
            DropColumn("dbo.MessageContents", "SaveAs");
        }
    }
}
