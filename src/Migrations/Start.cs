namespace Pegasus.Scheduler.Migrations
{
    using System;
    using System.Data.Entity.Migrations;
    
#pragma warning disable 1591
    
    [System.CodeDom.Compiler.GeneratedCodeAttribute("EntityFramework.Migrations", "6.0.1-21010")]
    public sealed partial class Start : DbMigration
    {
        public override void Up()
        {
            CreateTable(
                "dbo.MessageBatches",
                c => new
                    {
                        MessageBatchId = c.Int(nullable: false, identity: true),
                        Description = c.String(maxLength: 64),
                        Recipients = c.String(),
                        CC_Recipients = c.String(),
                        Priority = c.String(maxLength: 1),
                        StatusCode = c.String(maxLength: 1),
                        Sensitivity = c.String(maxLength: 1),
                        DateCreated = c.DateTime(),
                        DateChanged = c.DateTime(),
                        Attempts = c.Int(nullable: false),
                        Successes = c.Int(nullable: false),
                        Failures = c.Int(nullable: false),
                        AttachmentsCount = c.Int(nullable: false),
                        ItemCount = c.Int(nullable: false),
                    })
                .PrimaryKey(t => t.MessageBatchId);
            
            CreateTable(
                "dbo.MessageItems",
                c => new
                    {
                        MessageItemId = c.Int(nullable: false, identity: true),
                        Description = c.String(maxLength: 64),
                        Recipients = c.String(),
                        MessageText = c.String(),
                        FilesToCompress = c.String(),
                        DateCreated = c.DateTime(nullable: false),
                        CheckResult = c.String(),
                        DateChanged = c.DateTime(),
                        StatusCode = c.String(maxLength: 1),
                        StatusMessage = c.String(),
                        MessageBatch_MessageBatchId = c.Int(nullable: false),
                    })
                .PrimaryKey(t => t.MessageItemId)
                .ForeignKey("dbo.MessageBatches", t => t.MessageBatch_MessageBatchId, cascadeDelete: true)
                .Index(t => t.MessageBatch_MessageBatchId);
            
            CreateTable(
                "dbo.MessageContents",
                c => new
                    {
                        MessageContentId = c.Int(nullable: false, identity: true),
                        Sensitivity = c.String(maxLength: 1),
                        EncryptionKey = c.String(maxLength: 8),
                        OriginalAttachment = c.String(maxLength: 8),
                        Data = c.Binary(),
                        Description = c.String(maxLength: 64),
                        ContentFormat = c.String(maxLength: 1),
                        Body = c.String(),
                        MessageItem_MessageItemId = c.Int(nullable: false),
                    })
                .PrimaryKey(t => t.MessageContentId)
                .ForeignKey("dbo.MessageItems", t => t.MessageItem_MessageItemId, cascadeDelete: true)
                .Index(t => t.MessageItem_MessageItemId);
            
            CreateTable(
                "dbo.PlannedTasks",
                c => new
                    {
                        PlannedTaskId = c.Int(nullable: false, identity: true),
                        Description = c.String(maxLength: 30),
                        TaskName = c.String(),
                        Enabled = c.Boolean(nullable: false),
                        Task_TaskId = c.Int(nullable: false),
                    })
                .PrimaryKey(t => t.PlannedTaskId)
                .ForeignKey("dbo.Tasks", t => t.Task_TaskId, cascadeDelete: true)
                .Index(t => t.Task_TaskId);
            
            CreateTable(
                "dbo.Tasks",
                c => new
                    {
                        TaskId = c.Int(nullable: false, identity: true),
                        Description = c.String(maxLength: 50),
                        TaskName = c.String(),
                        TaskClass = c.String(maxLength: 50),
                        TaskParameters = c.String(maxLength: 50),
                        Operator = c.String(maxLength: 1),
                        Active = c.String(),
                    })
                .PrimaryKey(t => t.TaskId);
            
            CreateTable(
                "dbo.QueuedTasks",
                c => new
                    {
                        QueuedTaskId = c.Int(nullable: false, identity: true),
                        Description = c.String(maxLength: 30),
                        Task_TaskId = c.Int(nullable: false),
                    })
                .PrimaryKey(t => t.QueuedTaskId)
                .ForeignKey("dbo.Tasks", t => t.Task_TaskId, cascadeDelete: true)
                .Index(t => t.Task_TaskId);
            
            CreateTable(
                "dbo.TaskEvents",
                c => new
                    {
                        TaskEventId = c.Int(nullable: false, identity: true),
                        TimeStamp = c.DateTime(nullable: false),
                        EventType = c.String(maxLength: 1),
                        StatusCode = c.String(maxLength: 1),
                        InputParameters = c.String(),
                        OutputResponse = c.String(),
                        Task_TaskId = c.Int(nullable: false),
                    })
                .PrimaryKey(t => t.TaskEventId)
                .ForeignKey("dbo.Tasks", t => t.Task_TaskId, cascadeDelete: true)
                .Index(t => t.Task_TaskId);
            
            CreateTable(
                "dbo.TaskParams",
                c => new
                    {
                        TaskParamId = c.Int(nullable: false, identity: true),
                        Name = c.String(maxLength: 50),
                        Value = c.String(),
                        Task_TaskId = c.Int(nullable: false),
                    })
                .PrimaryKey(t => t.TaskParamId)
                .ForeignKey("dbo.Tasks", t => t.Task_TaskId, cascadeDelete: true)
                .Index(t => t.Task_TaskId);
            
            CreateTable(
                "dbo.Settings",
                c => new
                    {
                        Id = c.Int(nullable: false, identity: true),
                        SettingName = c.String(nullable: false),
                        SettingType = c.String(nullable: false),
                        SettingValue = c.String(nullable: false),
                    })
                .PrimaryKey(t => t.Id);
            
        }
        
        public override void Down()
        {
            DropForeignKey("dbo.PlannedTasks", "Task_TaskId", "dbo.Tasks");
            DropForeignKey("dbo.TaskParams", "Task_TaskId", "dbo.Tasks");
            DropForeignKey("dbo.TaskEvents", "Task_TaskId", "dbo.Tasks");
            DropForeignKey("dbo.QueuedTasks", "Task_TaskId", "dbo.Tasks");
            DropForeignKey("dbo.MessageContents", "MessageItem_MessageItemId", "dbo.MessageItems");
            DropForeignKey("dbo.MessageItems", "MessageBatch_MessageBatchId", "dbo.MessageBatches");
            DropIndex("dbo.PlannedTasks", new[] { "Task_TaskId" });
            DropIndex("dbo.TaskParams", new[] { "Task_TaskId" });
            DropIndex("dbo.TaskEvents", new[] { "Task_TaskId" });
            DropIndex("dbo.QueuedTasks", new[] { "Task_TaskId" });
            DropIndex("dbo.MessageContents", new[] { "MessageItem_MessageItemId" });
            DropIndex("dbo.MessageItems", new[] { "MessageBatch_MessageBatchId" });
            DropTable("dbo.Settings");
            DropTable("dbo.TaskParams");
            DropTable("dbo.TaskEvents");
            DropTable("dbo.QueuedTasks");
            DropTable("dbo.Tasks");
            DropTable("dbo.PlannedTasks");
            DropTable("dbo.MessageContents");
            DropTable("dbo.MessageItems");
            DropTable("dbo.MessageBatches");
        }
    }
    
#pragma warning restore 1591
}
