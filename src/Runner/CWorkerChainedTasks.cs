/*
 * Runs a chain of other tasks in sequence and records one combined result on the parent task.
 * Steps come from the Steps parameter as comma-separated entries of the form name|continueOn. Each
 * enabled step is run through TasksManager, and its outcome and log are read back from TaskRunner.
 * A failure or warning can stop the remaining steps, depending on continueOn. The parent's start
 * event is saved first and rewritten at the end as the L event that carries the overall status and
 * the whole chain log. A failure email may follow, and then older H events of the task are pruned
 * with SQL.
 */
using System;
using System.Linq;
using System.Text;
using System.Data.SqlClient;
using System.Data.Entity;
using Pegasus.Scheduler.EF;
using Pegasus.Scheduler.Messaging;

namespace Pegasus.Scheduler.Runner
{
    internal class CWorkerChainedTasks : IWorkerEx
    {
        public bool RunTask(Context context, Task task, bool partOfChain)
        {
            string steps = task.SafeGetParam("Steps");
            string notify = task.SafeGetParam("Notify");
            // Each entry must contain a '|' because index 1 is read below; an entry without one
            // throws IndexOutOfRangeException.
            string[] taskArray = steps.Split(',');

            bool stopProcessing = false;

            int goodCount = 0;
            int badCount = 0;
            int warnCount = 0;
            int skipCount = 0;

            string tasksPassed = string.Empty;
            string tasksFailed = string.Empty;
            string tasksWarnings = string.Empty;
            string tasksSkipped = string.Empty;

            System.Text.StringBuilder chainLog = new System.Text.StringBuilder(string.Empty);

            string stopReason = string.Empty;

            string lastStep = string.Empty;

            if (taskArray.Length > 0)
            {
                // The last entry is remembered so that a stop condition on the final step does not
                // mark the chain as stopped early, because no steps would remain to skip. An
                // earlier entry with identical text is treated as last too.
                lastStep = taskArray[taskArray.Length - 1];
            }

            // Create an A event for the parent task (having more than one A event can affect the task editor 'View log' button)

            var dateTimeA = DateTime.Now;

            TaskEvent parentTE = new TaskEvent();
            parentTE.Status = "A";
            parentTE.EventType = "A";
            parentTE.When = dateTimeA;
            parentTE.Task = task;

            task.TaskEvents.Add(parentTE);
            context.SaveChanges();

            foreach (string taskStep in taskArray)
            {
                string[] taskStepSettings = taskStep.Split('|');
                string stepName = taskStepSettings[0];
                string continueOn = taskStepSettings[1];
                string resultLevel = string.Empty;

                // Once stopped, each remaining step is only logged and counted as skipped; it is
                // never looked up or run.
                if (stopProcessing)
                {
                    chainLog.AppendFormat("Step \"{0}\" was skipped because previous step {1}\n", stepName, stopReason);
                    tasksSkipped = tasksSkipped + ", " + stepName;
                    skipCount++;
                    chainLog.AppendLine("".PadRight(50, '='));
                    continue;
                }

                // First throws if no task has this name, and PlannedTask.First() below throws if
                // the step has no planned task.
                Task stepTask = context.Tasks.Include("TaskParams").Include("PlannedTask").First(x => x.Name == stepName);

                if (stepTask.PlannedTask.First().Enabled)
                {

                    chainLog.AppendFormat("Step \"{0}\" starting at {1}\n", stepName, DateTime.Now.ToString());
                    TasksManager.RunTaskNow(stepTask.Name, true);
                    // These static values are read straight after RunTaskNow, so they must
                    // describe the step just run.
                    resultLevel = TaskRunner.LastResultLevel;
                    chainLog.AppendLine(TaskRunner.LastLog);

                    switch (resultLevel)
                    {
                        // An S result is counted in no tally, so it leaves the overall status
                        // unaffected.
                        case "S":
                            break;

                        case "P":   // PASSED
                            chainLog.AppendFormat("Step \"{0}\" passed at {1}\n", stepName, DateTime.Now.ToString());
                            tasksPassed = tasksPassed + ", " + stepName;
                            goodCount++;
                            break;

                        case "W":  // WARNING
                            chainLog.AppendFormat("Step \"{0}\" completed with warnings at {1}\n", stepName, DateTime.Now.ToString());
                            tasksWarnings = tasksWarnings + ", " + stepName;
                            warnCount++;

                            // SW stops after a warning; under SE a warning lets the chain
                            // continue.
                            if (continueOn == "SW")
                            {
                                if (taskStep != lastStep)
                                {
                                    stopProcessing = true;
                                    stopReason = string.Format("\"{0}\" completed with warnings", stepName);
                                }
                            }

                            break;

                        case "F":  // FAILED
                            chainLog.AppendFormat("Step \"{0}\" failed at {1}\n", stepName, DateTime.Now.ToString());
                            tasksFailed = tasksFailed + ", " + stepName;
                            badCount++;

                            // Both SE and SW stop after a failure, and any other continueOn value
                            // carries on. Example: with A|SE,B|SE,C|SE and A failing, B and C are
                            // skipped and the chain ends as F.
                            if (continueOn == "SE" || continueOn == "SW")
                            {
                                if (taskStep != lastStep)
                                {
                                    stopProcessing = true;
                                    stopReason = string.Format("\"{0}\" failed", stepName);
                                }
                            }

                            break;

                        case "":
                            // An empty result stops the chain even on the last step, without
                            // counting the step or setting stopReason.
                            stopProcessing = true;
                            break;

                        default:
                            break;
                    }
                }
                else
                {
                    if (!stepTask.PlannedTask.First().Enabled)
                    {
                        chainLog.AppendFormat("Step \"{0}\" was skipped because it is Suspended\n", stepName);
                        tasksSkipped = tasksSkipped + ", " + stepName;
                        skipCount++;
                    }
                }

                chainLog.AppendLine("".PadRight(50, '='));
            }

            if (stopProcessing)
                chainLog.AppendLine("Stopped Chain early");
            else
                chainLog.AppendLine("Chain completed");

            chainLog.AppendLine(string.Empty);
            chainLog.AppendLine("Summary of tasks in the chain");
            // Each list is built as ", A, B", so Substring(1) drops only the leading comma,
            // leaving " A, B".
            if (tasksPassed != string.Empty) chainLog.AppendLine("Passed: " + tasksPassed.Substring(1));
            if (tasksWarnings != string.Empty) chainLog.AppendLine("Warnings: " + tasksWarnings.Substring(1));
            if (tasksFailed != string.Empty) chainLog.AppendLine("Failed: " + tasksFailed.Substring(1));
            if (tasksSkipped != string.Empty) chainLog.AppendLine("Skipped: " + tasksSkipped.Substring(1));

            // parentTE is still typed A here, so only an older L event can be demoted.
            if (task.TaskEvents.Any(x => x.EventType == "L"))
            {
                task.TaskEvents.First(x => x.EventType == "L").EventType = "H";
            }

            string result;

            // Any failure makes the chain F even if other steps passed. Otherwise any warning
            // makes it W. Skipped steps and S results count toward neither.
            if (badCount > 0)
                result = "F";
            else
                if (warnCount > 0)
                result = "W";
            else
                result = "P";

            var dateTimeL = DateTime.Now;

            parentTE.EventType = "L";
            parentTE.Status = result;
            parentTE.StatusText = stopProcessing ? "Stopped Chain early" : string.Empty;
            parentTE.LogFile = chainLog.ToString();
            parentTE.When = dateTimeL;

            context.SaveChanges();

            // Handle email sending (don't send emails for every failed task in a failed chain)
            // Don't send emails for warnings (only failures)

            if (result == "F" && FailedTaskEmail.IsEnabled())
            {
                string user = task.SafeGetParam("AppUser");

                // The email reuses the start and end times stamped on parentTE and the full chain
                // log.
                FailedTaskEmail email = new FailedTaskEmail();

                email.TaskName = task.Name;
                email.TaskDescription = task.Description;
                email.TaskType = task.Type;
                email.Owner = user;
                email.Started = dateTimeA;
                email.Finished = dateTimeL;
                email.LogText = parentTE.LogFile;

                email.SendEmail();
            }

            // Cleanup chain logs - leave 50 rows or 100MB (whichever comes first)

            int logLineLimit = 50;
            // 104857600 bytes is 100 × 1024 × 1024.
            int logSizeLimit = 104857600;
            int taskId = task.TaskId;

            // The inner query takes the task's newest 50 events by id, with a running total of
            // LogFile sizes counted newest first. The oldest of those still under the size limit
            // becomes the cutoff, and only H events older than it are deleted, so A and L events
            // always stay. If the newest event alone reaches the limit, MIN yields NULL, the
            // comparison never holds, and nothing is deleted.
            string sql = @"DELETE FROM [TaskEvents]
                WHERE [Task_TaskId] = @taskId
                AND [EventType] = 'H'
                AND [TaskEventId] < (
	                SELECT MIN([TaskEventId])
	                FROM (
		                SELECT TOP (@keepLimit) [TaskEventId],
		                sum(DATALENGTH([LogFile])) OVER (ORDER BY TaskEventId DESC ROWS UNBOUNDED PRECEDING) as RunningTotal
		                FROM [TaskEvents]
		                WHERE [Task_TaskId] = @taskId
		                ORDER BY [TaskEventId] DESC
		                ) T
	                WHERE RunningTotal < @sizeLimit
                )";

            context.Database.ExecuteSqlCommand(sql,
            new SqlParameter("taskId", taskId),
            new SqlParameter("keepLimit", logLineLimit),
            new SqlParameter("sizeLimit", logSizeLimit)
            );

            // True is returned whatever the chain's result; the outcome is carried only by
            // parentTE.
            return true;
        }
    }
}
