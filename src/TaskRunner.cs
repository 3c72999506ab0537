/*
 * Runs a task's external executable and turns the TaskResults.ini it leaves in the data folder
 * into a status, a status text and log text. Outside a chain, a task event is saved before the run
 * and updated after it. A failure email may then be sent, and older events for the task are pruned
 * with SQL. The outcome is also kept in the static LastLog and LastResultLevel, which ClearLast
 * empties and each run overwrites.
 */
using GemBox.Document;
using Pegasus.Scheduler.EF;
using Pegasus.Scheduler.Messaging;
using System;
using System.Data.SqlClient;
using System.IO;
using System.Linq;
using System.ServiceProcess;

namespace Pegasus.Scheduler
{
  public static class TaskRunner
  {
    public static string LastLog { get; private set; }
    public static string LastResultLevel { get; private set; }

    public static void ClearLast()
    {
      LastLog = string.Empty;
      LastResultLevel = string.Empty;
    }

    /// <summary>
    /// The executable folder comes from the registry for the variant in the task's Version
    /// parameter, and an empty lookup result is passed on unchanged.
    /// </summary>
    public static void RunIt(Context context, Task task, bool partOfChain)
    {
      string path = Opera.GetOperaRegistrySetting(task.SafeGetParam("Version"), "PathToServerStatic");
      string exeName = "Taskrunner.exe";

      RunIt(context, task, partOfChain, path, exeName);
    }

    public static void RunIt(Context context, Task task, bool partOfChain, string exePath, string exeName)
    {
      string datapath = Utilities.GetSchedulerSetting("DataPath");

      DateTime StartTime = DateTime.Now;

      TaskEvent TaskEvent = null;

      if (!partOfChain)
      {
        TaskEvent = new TaskEvent();
        TaskEvent.Status = "A";
        TaskEvent.EventType = "A";
        TaskEvent.When = StartTime;
        TaskEvent.Task = task;

        task.TaskEvents.Add(TaskEvent);
        context.SaveChanges();
      }

      string Status = string.Empty;
      string StatusText = null;
      string LogFile = null;

      // Delete the export results file
      try
      {
        // The old results file is removed first, so a run that writes none is reported as missing
        // rather than read from a previous run.
        string ResultsFile = Path.Combine(datapath, "TaskResults.ini");
        if (File.Exists(ResultsFile))
          File.Delete(ResultsFile);
      }
      catch
      {
        // File delete could fail for some reason
      }

      // When RunCommandWithArgs returns false, the status is F with its last error as text, and
      // the results file is not read, so LogFile stays null.
      if (!Utilities.RunCommandWithArgs(exePath, exeName, "QUIET"))
      {
        Status = "F";
        StatusText = Utilities.GetLastError();
        LastResultLevel = Status;
      }
      else
      {
        // Check result and read log file
        ReadTaskResults(datapath, ref Status, ref StatusText, ref LogFile);
      }

      if (!partOfChain)
      {
        // Only the first event of type L is relabelled H, which lets this run's event take L; only
        // H events are pruned below.
        if (task.TaskEvents.Any(x => x.EventType == "L"))
        {
          TaskEvent lastevent = task.TaskEvents.First(x => x.EventType == "L");
          lastevent.EventType = "H";
        }

        DateTime FinishTime = DateTime.Now;

        TaskEvent.EventType = "L";
        TaskEvent.Status = Status;
        TaskEvent.StatusText = StatusText;
        TaskEvent.LogFile = LogFile;
        TaskEvent.When = FinishTime;

        context.SaveChanges();

        // An email is sent only for a recorded run with status F when the feature is enabled, and
        // it carries the log text.
        if (Status == "F" && FailedTaskEmail.IsEnabled())
        {
          string owner = task.SafeGetParam("AppUser");
          FailedTaskEmail failedTaskEmail = new FailedTaskEmail
          {
            TaskName = task.Name,
            TaskDescription = task.Description,
            TaskType = task.Type,
            Owner = owner,
            Started = StartTime,
            Finished = FinishTime,
            LogText = LogFile
          };

          failedTaskEmail.SendEmail();
        }

        // Delete old executions of this task
        int keepLimit = 50;
        int sizeLimit = 1048576 * 100;
        int taskId = task.TaskId;

        // Keep at most the 50 most recent executions, fewer if their log files add up to 100MB or more
        string sql = $@"DELETE
                          FROM [TaskEvents]
                          WHERE [Task_TaskId] = @taskId
                          AND [EventType] = 'H'
                          AND [TaskEventId] < (
                            SELECT MIN([TaskEventId])
                              FROM (
                                SELECT TOP (@keepLimit) [TaskEventId],
                                  sum(DATALENGTH([LogFile])) OVER (ORDER BY TaskEventId DESC
                                  ROWS UNBOUNDED PRECEDING) as RunningTotal
                                  FROM [TaskEvents]
                                  WHERE [Task_TaskId] = @taskId
                                  ORDER BY [TaskEventId] DESC
                                ) T
                                WHERE RunningTotal < @sizeLimit)";

        // The new event was saved first, so it is inside the window of the newest 50 rows.
        // Example: if the running log size reaches 104857600 bytes at the 12th newest row, the
        // 11th newest is the oldest kept and older H events are deleted. If the newest row alone
        // reaches the limit, MIN gives NULL and nothing is deleted.
        context.Database.ExecuteSqlCommand(sql, new SqlParameter("taskId", taskId), new SqlParameter("keepLimit", keepLimit), new SqlParameter("sizeLimit", sizeLimit));

      }

      LastLog = LogFile;
    }

    /// <summary>
    /// Reads the results file and any report it names, from the data folder and its History
    /// subfolder. Every path through this method ends by setting LastResultLevel.
    /// </summary>
    private static void ReadTaskResults(string dataPath, ref string status, ref string statusText, ref string logFile)
    {
      string reportName = string.Empty;
      int passCount = 0;
      int warningCount = 0;
      int failCount = 0;
      string resultsFile = Path.Combine(dataPath, "TaskResults.ini");

      if (!File.Exists(resultsFile))
      {
        status = "F";
        logFile = "*TaskResults.ini is missing, unable to determine results of task";
        statusText = "*TaskResults.ini is missing, unable to determine results of task";
      }
      else
      {
        try
        {
          using (StreamReader sr = new StreamReader(resultsFile))
          {
            string line;
            while ((line = sr.ReadLine()) != null)
            {
              // Result lines must match exactly apart from case, and the last REPORT= line wins.
              if (line.ToUpper() == "RESULTS=PASS")
                passCount++;
              if (line.ToUpper() == "RESULTS=WARNING")
                warningCount++;
              if (line.ToUpper() == "RESULTS=FAIL")
                failCount++;
              if (line.StartsWith("REPORT=", StringComparison.InvariantCultureIgnoreCase))
                reportName = line.Substring(7);
            }

            // With no result lines, status keeps the value passed in, which is empty when called
            // from RunIt.
            if (passCount + warningCount + failCount == 0)
            {
              logFile = "*TaskResults.ini contained no results";
              statusText = "*TaskResults.ini contained no results";
            }
            else
            {
              // A report name starting with * is a message, used as both the text and the log, not
              // as a file name.
              if (reportName.StartsWith("*"))
              {
                logFile = reportName;
                statusText = reportName;
              }
              else
              {
                string reportText;
                using (StreamReader srr = new StreamReader(Path.Combine(dataPath, "History", reportName)))
                {
                  reportText = srr.ReadToEnd();
                }

                statusText = reportName;
                logFile = reportText;
              }
              // Fail outranks warning, which outranks pass: 3 passes and 1 warning give W.
              if (failCount > 0)
                status = "F";
              else if (warningCount > 0)
                status = "W";
              else
                status = "P";
            }
          
            sr.Close();
            sr.Dispose();
          }
        }
        catch (Exception err)
        {
          // Any read error, including a report file missing from History, ends as status F with
          // the message as both the text and the log.
          status = "F";
          logFile = "*Error loading TaskResults.ini. " + err.Message;
          statusText = logFile;
        }
      }

      LastResultLevel = status;
    }
  }
}
