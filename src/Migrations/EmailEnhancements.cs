/*
 * Adds a MessageBatchContents table holding binary data tied to a message batch, and a password
 * column on MessageContents.
 */
namespace Pegasus.Scheduler.Migrations {
    using System;
    using System.Data.Entity.Migrations;
    
    public partial class EmailEnhancements : DbMigration {
        public override void Up() {
            // Each content row must reference a batch; the cascade delete removes a batch's
            // contents when the batch is deleted, and the index covers that key.
            CreateTable(
                "dbo.MessageBatchContents",
                c => new
                    {
                        MessageBatchContentId = c.Int(nullable: false, identity: true),
                        Data = c.Binary(),
                        DataType = c.String(maxLength: 64),
                        MessageBatch_MessageBatchId = c.Int(nullable: false),
                    })
                .PrimaryKey(t => t.MessageBatchContentId)
                .ForeignKey("dbo.MessageBatches", t => t.MessageBatch_MessageBatchId, cascadeDelete: true)
                .Index(t => t.MessageBatch_MessageBatchId);
            
            // Nullable, at most 64 characters; existing rows start with no password.
            AddColumn("dbo.MessageContents", "Password", c => c.String(maxLength: 64));
        }
        
        public override void Down() {
            // Removes the foreign key and index before dropping the table, reversing the order in
            // which Up created them.
            DropForeignKey("dbo.MessageBatchContents", "MessageBatch_MessageBatchId", "dbo.MessageBatches");
            DropIndex("dbo.MessageBatchContents", new[] { "MessageBatch_MessageBatchId" });
            DropColumn("dbo.MessageContents", "Password");
            DropTable("dbo.MessageBatchContents");
        }
    }
}
