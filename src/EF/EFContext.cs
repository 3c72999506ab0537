/*
 * Entity Framework context listing the scheduler's tables, plus a factory that refuses to open a
 * context until the scheduler has been configured.
 */
using System;
using System.Data.Entity;
using System.Data.Entity.Infrastructure;

namespace Pegasus.Scheduler.EF
{
  // See https://msdn.microsoft.com/en-us/data/jj556606.aspx?f=255&MSPPError=-2147217396#BKMK_Scenarios

  public class Context: DbContext
  {
    /// <summary>
    /// Takes an explicit connection string, so it does not go through the configuration check in
    /// ContextWrapper.
    /// </summary>
    public Context(string connectionString)
      : base(connectionString)
    {
    }

    /// <summary>
    /// Uses the configured connection string; ContextWrapper calls this only after
    /// ConfigurationManager reports that configuration is done.
    /// </summary>
    public Context():
      base(ConfigurationManager.DBConnectionString)
    {
    }
 
    public DbSet<Setting> Settings { get; set; }

    public DbSet<MessageBatch> MessageBatches { get; set; }

    public DbSet<MessageBatchContent> MessageBatchContents { get; set; }

    public DbSet<MessageItem> MessageItems { get; set; }

    public DbSet<MessageContent> MessageContents { get; set; }

    public DbSet<Task> Tasks { get; set; }

    public DbSet<TaskParam> TaskParams { get; set; }

    public DbSet<TaskEvent> TaskEvents { get; set; }

    public DbSet<QueuedTask> QueuedTasks { get; set; }

    public DbSet<PlannedTask> PlannedTasks { get; set; }

    public DbSet<AuthToken> AuthTokens { get; set; }
  }

  public static class ContextWrapper
  {
    /// <summary>
    /// Every caller gets a fresh context and disposes it itself, as the messenger's using blocks
    /// do.
    /// </summary>
    internal static Context NewContext()
    {
      if (ConfigurationManager.Configured())
      {
        return new Context();
      }
      throw new Exception("Scheduler is not yet configured.");
    }

  }
}
