/*
 * Reshapes the Settings, Tasks, PlannedTasks, QueuedTasks, TaskEvents, MessageBatches,
 * MessageItems and MessageContents tables. Up goes through them in that order, and for most tables
 * it adds new columns, renames the ones it keeps and drops the rest. Down walks the tables in the
 * opposite order: it re-adds the old columns without data, swaps each rename back and drops what
 * Up added. The columns Up adds are nullable except the three batch counts and HoldUntil, so
 * existing rows start with NULL in most of them.
 */
namespace Pegasus.Scheduler.Migrations
{
    using System;
    using System.Data.Entity.Migrations;
    
    public partial class ReviseColumns : DbMigration
    {
        public override void Up()
        {
            // Brings Start's tables to the columns the entity classes use; a column whose meaning
            // carries over is renamed, the others are dropped with their values.
            RenameColumn("dbo.Settings", "SettingName", "Group");
            RenameColumn("dbo.Settings", "SettingType", "Item");
            RenameColumn("dbo.Settings", "SettingValue", "Value");
            
            // Existing tasks get NULL in Name, Owner, Mode and NotificationIds, and the values of
            // TaskName, dropped below, are discarded rather than moved into Name.
            AddColumn("dbo.Tasks", "Name", c => c.String(maxLength: 50));
            AddColumn("dbo.Tasks", "Owner", c => c.String(maxLength: 50));
            AddColumn("dbo.Tasks", "Mode", c => c.String(maxLength: 1));
            // NotificationIds is the one added task column with no length limit.
            AddColumn("dbo.Tasks", "NotificationIds", c => c.String());
            RenameColumn("dbo.Tasks", "TaskClass", "Type");
            // Description loses its 50 character limit here; Down restores the limit.
            AlterColumn("dbo.Tasks", "Description", c => c.String());
            DropColumn("dbo.Tasks", "TaskName");
            DropColumn("dbo.Tasks", "TaskParameters");
            DropColumn("dbo.Tasks", "Operator");
            DropColumn("dbo.Tasks", "Active");
            
            // Band gets the same 30 character limit here as in QueuedTasks, and Schedule has no
            // limit; the values of PlannedTasks' Description and TaskName are dropped.
            AddColumn("dbo.PlannedTasks", "Band", c => c.String(maxLength: 30));
            AddColumn("dbo.PlannedTasks", "Schedule", c => c.String());
            DropColumn("dbo.PlannedTasks", "Description");
            DropColumn("dbo.PlannedTasks", "TaskName");
            
            AddColumn("dbo.QueuedTasks", "Band", c => c.String(maxLength: 30));
            DropColumn("dbo.QueuedTasks", "Description");
            
            // Event times and status codes stay under the names When and Status, StatusText and
            // LogFile start as NULL, and the input and output text of past events is dropped.
            RenameColumn("dbo.TaskEvents", "TimeStamp", "When");
            RenameColumn("dbo.TaskEvents", "StatusCode", "Status");
            AddColumn("dbo.TaskEvents", "StatusText", c => c.String());
            AddColumn("dbo.TaskEvents", "LogFile", c => c.String());
            DropColumn("dbo.TaskEvents", "InputParameters");
            DropColumn("dbo.TaskEvents", "OutputResponse");
            
            AddColumn("dbo.MessageBatches", "Origin", c => c.String(maxLength: 64));
            AddColumn("dbo.MessageBatches", "SenderAddress", c => c.String());
            AddColumn("dbo.MessageBatches", "SenderDisplay", c => c.String());
            AddColumn("dbo.MessageBatches", "Transport", c => c.String(maxLength: 1));
            // LastSent is nullable, so a batch with no recorded sending holds NULL.
            AddColumn("dbo.MessageBatches", "LastSent", c => c.DateTime());
            // The three new counts are required ints, so existing batches get the SQL generator's
            // default; the renamed PassedCount and FailedCount keep the old Successes and Failures
            // numbers.
            AddColumn("dbo.MessageBatches", "TransformCount", c => c.Int(nullable: false));
            AddColumn("dbo.MessageBatches", "ReadyCount", c => c.Int(nullable: false));
            AddColumn("dbo.MessageBatches", "CancelledCount", c => c.Int(nullable: false));
            RenameColumn("dbo.MessageBatches", "StatusCode", "Status");
            RenameColumn("dbo.MessageBatches", "DateCreated", "CreatedDate");
            RenameColumn("dbo.MessageBatches", "Successes", "PassedCount");
            RenameColumn("dbo.MessageBatches", "Failures", "FailedCount");
            // The batch-level recipients, sensitivity, attempt and count columns go with their
            // values; MessageItems gains its own RecipientsCC and Subject below, but these dropped
            // values are not copied there.
            DropColumn("dbo.MessageBatches", "Description");
            DropColumn("dbo.MessageBatches", "Recipients");
            DropColumn("dbo.MessageBatches", "CC_Recipients");
            DropColumn("dbo.MessageBatches", "Sensitivity");
            DropColumn("dbo.MessageBatches", "DateChanged");
            DropColumn("dbo.MessageBatches", "Attempts");
            DropColumn("dbo.MessageBatches", "AttachmentsCount");
            DropColumn("dbo.MessageBatches", "ItemCount");
            
            // Reference is capped at 64 characters and SentAt is nullable. HoldUntil is required,
            // so every existing item needs a value from the generator's default.
            AddColumn("dbo.MessageItems", "Reference", c => c.String(maxLength: 64));
            AddColumn("dbo.MessageItems", "RecipientsCC", c => c.String());
            AddColumn("dbo.MessageItems", "Subject", c => c.String());
            AddColumn("dbo.MessageItems", "HoldUntil", c => c.DateTime(nullable: false));
            AddColumn("dbo.MessageItems", "HoldOther", c => c.String());
            AddColumn("dbo.MessageItems", "SentAt", c => c.DateTime());
            // Recipients values become RecipientsTo, beside the new RecipientsCC, and StatusCode
            // and StatusMessage become Status and StatusText.
            RenameColumn("dbo.MessageItems", "Recipients", "RecipientsTo");
            RenameColumn("dbo.MessageItems", "StatusCode", "Status");
            RenameColumn("dbo.MessageItems", "StatusMessage", "StatusText");
            // The item creation and change dates, check results, message text and compression
            // lists are dropped with their values.
            DropColumn("dbo.MessageItems", "Description");
            DropColumn("dbo.MessageItems", "MessageText");
            DropColumn("dbo.MessageItems", "FilesToCompress");
            DropColumn("dbo.MessageItems", "DateCreated");
            DropColumn("dbo.MessageItems", "CheckResult");
            DropColumn("dbo.MessageItems", "DateChanged");
            
            // Usage and Status are one character wide and the two formats eight, so a longer value
            // cannot be stored in them.
            AddColumn("dbo.MessageContents", "Usage", c => c.String(maxLength: 1));
            AddColumn("dbo.MessageContents", "CurrentFormat", c => c.String(maxLength: 8));
            AddColumn("dbo.MessageContents", "DesiredFormat", c => c.String(maxLength: 8));
            AddColumn("dbo.MessageContents", "Status", c => c.String(maxLength: 1));
            AddColumn("dbo.MessageContents", "StatusText", c => c.String());
            // Data and Description keep their values as Content and Name.
            RenameColumn("dbo.MessageContents", "Data", "Content");
            RenameColumn("dbo.MessageContents", "Description", "Name");
            // The encryption, sensitivity, original attachment, format and body columns go with
            // their values.
            DropColumn("dbo.MessageContents", "Sensitivity");
            DropColumn("dbo.MessageContents", "EncryptionKey");
            DropColumn("dbo.MessageContents", "OriginalAttachment");
            DropColumn("dbo.MessageContents", "ContentFormat");
            DropColumn("dbo.MessageContents", "Body");
        }
        
        public override void Down()
        {
            // Restores Start's columns; the values of the columns added by Up are lost.
            AddColumn("dbo.MessageContents", "Body", c => c.String());
            AddColumn("dbo.MessageContents", "ContentFormat", c => c.String(maxLength: 1));
            AddColumn("dbo.MessageContents", "OriginalAttachment", c => c.String(maxLength: 8));
            AddColumn("dbo.MessageContents", "EncryptionKey", c => c.String(maxLength: 8));
            AddColumn("dbo.MessageContents", "Sensitivity", c => c.String(maxLength: 1));
            RenameColumn("dbo.MessageContents", "Name", "Description");
            RenameColumn("dbo.MessageContents", "Content", "Data");
            DropColumn("dbo.MessageContents", "StatusText");
            DropColumn("dbo.MessageContents", "Status");
            DropColumn("dbo.MessageContents", "DesiredFormat");
            DropColumn("dbo.MessageContents", "CurrentFormat");
            DropColumn("dbo.MessageContents", "Usage");
            
            AddColumn("dbo.MessageItems", "DateChanged", c => c.DateTime());
            AddColumn("dbo.MessageItems", "CheckResult", c => c.String());
            // DateCreated comes back as a required column without the dates Up dropped, so
            // existing items get the generator's default for the type.
            AddColumn("dbo.MessageItems", "DateCreated", c => c.DateTime(nullable: false));
            AddColumn("dbo.MessageItems", "FilesToCompress", c => c.String());
            AddColumn("dbo.MessageItems", "MessageText", c => c.String());
            AddColumn("dbo.MessageItems", "Description", c => c.String(maxLength: 64));
            RenameColumn("dbo.MessageItems", "StatusText", "StatusMessage");
            RenameColumn("dbo.MessageItems", "Status", "StatusCode");
            RenameColumn("dbo.MessageItems", "RecipientsTo", "Recipients");
            DropColumn("dbo.MessageItems", "SentAt");
            DropColumn("dbo.MessageItems", "HoldOther");
            DropColumn("dbo.MessageItems", "HoldUntil");
            DropColumn("dbo.MessageItems", "Subject");
            DropColumn("dbo.MessageItems", "RecipientsCC");
            DropColumn("dbo.MessageItems", "Reference");
            
            // ItemCount, AttachmentsCount and Attempts come back as required ints without their
            // old numbers.
            AddColumn("dbo.MessageBatches", "ItemCount", c => c.Int(nullable: false));
            AddColumn("dbo.MessageBatches", "AttachmentsCount", c => c.Int(nullable: false));
            AddColumn("dbo.MessageBatches", "Attempts", c => c.Int(nullable: false));
            AddColumn("dbo.MessageBatches", "DateChanged", c => c.DateTime());
            AddColumn("dbo.MessageBatches", "Sensitivity", c => c.String(maxLength: 1));
            AddColumn("dbo.MessageBatches", "CC_Recipients", c => c.String());
            AddColumn("dbo.MessageBatches", "Recipients", c => c.String());
            AddColumn("dbo.MessageBatches", "Description", c => c.String(maxLength: 64));
            // The pass and fail counts go back to Successes and Failures with their values, while
            // the three counts Up added are dropped.
            RenameColumn("dbo.MessageBatches", "FailedCount", "Failures");
            RenameColumn("dbo.MessageBatches", "PassedCount", "Successes");
            RenameColumn("dbo.MessageBatches", "CreatedDate", "DateCreated");
            RenameColumn("dbo.MessageBatches", "Status", "StatusCode");
            DropColumn("dbo.MessageBatches", "CancelledCount");
            DropColumn("dbo.MessageBatches", "ReadyCount");
            DropColumn("dbo.MessageBatches", "TransformCount");
            DropColumn("dbo.MessageBatches", "LastSent");
            DropColumn("dbo.MessageBatches", "Transport");
            DropColumn("dbo.MessageBatches", "SenderDisplay");
            DropColumn("dbo.MessageBatches", "SenderAddress");
            DropColumn("dbo.MessageBatches", "Origin");
            
            // The input and output text of past events cannot be recovered, so these columns come
            // back empty.
            AddColumn("dbo.TaskEvents", "OutputResponse", c => c.String());
            AddColumn("dbo.TaskEvents", "InputParameters", c => c.String());
            DropColumn("dbo.TaskEvents", "LogFile");
            DropColumn("dbo.TaskEvents", "StatusText");
            RenameColumn("dbo.TaskEvents", "Status", "StatusCode");
            RenameColumn("dbo.TaskEvents", "When", "TimeStamp");
            
            // Description returns to QueuedTasks, and to PlannedTasks below, at 30 characters and
            // empty for every row.
            AddColumn("dbo.QueuedTasks", "Description", c => c.String(maxLength: 30));
            DropColumn("dbo.QueuedTasks", "Band");
            
            AddColumn("dbo.PlannedTasks", "TaskName", c => c.String());
            AddColumn("dbo.PlannedTasks", "Description", c => c.String(maxLength: 30));
            DropColumn("dbo.PlannedTasks", "Schedule");
            DropColumn("dbo.PlannedTasks", "Band");
            
            // The old task columns return without values, and Name's values are lost when that
            // column is dropped below.
            AddColumn("dbo.Tasks", "Active", c => c.String());
            AddColumn("dbo.Tasks", "Operator", c => c.String(maxLength: 1));
            AddColumn("dbo.Tasks", "TaskParameters", c => c.String(maxLength: 50));
            AddColumn("dbo.Tasks", "TaskName", c => c.String());
            // Shrinking Description back to 50 characters fails on SQL Server if any task now
            // holds a longer one.
            AlterColumn("dbo.Tasks", "Description", c => c.String(maxLength: 50));
            RenameColumn("dbo.Tasks", "Type", "TaskClass");
            DropColumn("dbo.Tasks", "NotificationIds");
            DropColumn("dbo.Tasks", "Mode");
            DropColumn("dbo.Tasks", "Owner");
            DropColumn("dbo.Tasks", "Name");
            
            // Settings are renamed back last, the reverse of Up's first step, so setting values
            // survive the round trip.
            RenameColumn("dbo.Settings", "Value", "SettingValue");
            RenameColumn("dbo.Settings", "Item", "SettingType");
            RenameColumn("dbo.Settings", "Group", "SettingName");
        }
    }
}
