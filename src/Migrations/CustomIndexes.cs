/*
 * Adds an index on the Status column of MessageContents and MessageItems, and Down drops both
 * indexes again by the same column list.
 */
namespace Pegasus.Scheduler.Migrations {
    using System.Data.Entity.Migrations;
    
    public partial class CustomIndexes : DbMigration {
        public override void Up() {
            CreateIndex("MessageContents", new[] {"Status"});
            CreateIndex("MessageItems", new[] {"Status"});
        }
        
        public override void Down() {
            DropIndex("MessageContents", new[] {"Status"}, false);
            DropIndex("MessageItems", new[] {"Status"}, false);
        }
    }
}
