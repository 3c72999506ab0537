/*
 * Renames MessageBatchContents.Data to Content and DataType to Name in Up, keeping their values,
 * and Down swaps both back in the opposite order.
 */
namespace Pegasus.Scheduler.Migrations
{
    using System;
    using System.Data.Entity.Migrations;
    
    public partial class BatchContentNames : DbMigration
    {
        public override void Up()
        {
            // Names the common attachment columns as MessageContents names its own.
            RenameColumn("dbo.MessageBatchContents", "Data", "Content");
            RenameColumn("dbo.MessageBatchContents", "DataType", "Name");
        }
        
        public override void Down()
        {
            RenameColumn("dbo.MessageBatchContents", "Name", "DataType");
            RenameColumn("dbo.MessageBatchContents", "Content", "Data");
        }
    }
}
