/*
 * Runs queued tasks one at a time in sequence order, using a one-shot timer that hands each pass
 * to a background worker. A pass takes the first enabled queue entry, runs its task, clears its
 * plan and removes the entry, then polls again after 0.1 second. When nothing is queued it waits 9
 * seconds instead. Entries are added per band with the next sequence number, either in a new
 * database context saved at once or in a caller's context that the caller saves. Disabling stops
 * the timer and makes any late tick do nothing.
 */
using System;
using System.ComponentModel;
using System.Data.Entity;
using System.Linq;
using System.Threading;
using System.Collections.Generic;
using Pegasus.Scheduler.EF;

namespace Pegasus.Scheduler
{
    internal static class QueueManager
    {
        #region Fields

        /// <summary>
        /// Serialises sequence allocation in the two MakeQueue overloads; DeleteQueue and the
        /// worker do not take it.
        /// </summary>
        private static object lockFlag = new object();
        private static Timer workerTimer;
        private static BackgroundWorker worker;

        private static TimeSpan intervalFirst = TimeSpan.FromSeconds(9);
        private static TimeSpan intervalBusy = TimeSpan.FromSeconds(0.1);
        private static TimeSpan intervalIdle = TimeSpan.FromSeconds(9);
        /// <summary>
        /// -1 ms is Timeout.Infinite. It is used both to stop the timer and to make every start
        /// one-shot.
        /// </summary>
        private static TimeSpan intervalNever = TimeSpan.FromMilliseconds(-1);
        private static bool queueEnabled;

        #endregion

        #region Public methods

        /// <summary>
        /// The first pass runs 9 seconds after enabling; after that, each pass schedules the next
        /// one.
        /// </summary>
        internal static void EnableQueue()
        {
            workerTimer = new Timer(Run);
            worker = new BackgroundWorker();
            worker.DoWork += DoRunAsync;
            queueEnabled = true;
            workerTimer.Change(intervalFirst, intervalNever);
        }

        internal static void DisableQueue()
        {
            queueEnabled = false;
            workerTimer?.Change(intervalNever, intervalNever);
        }

        /// <summary>
        /// Stops the timer first, so no second tick arrives while this one is deciding.
        /// </summary>
        private static void Run(object state)
        {
            workerTimer.Change(intervalNever, intervalNever);
            // A pass that was running when the queue was disabled may have set the timer again.
            if (queueEnabled)
            {
                // The pass that set the timer may not have ended yet.
                if (worker.IsBusy)
                {
                    workerTimer.Change(intervalBusy, intervalNever);
                }
                else
                {
                    worker.RunWorkerAsync();
                }
            }
        }

        /// <summary>
        /// Runs on the worker's thread. Ordering is by Sequence alone, which is numbered per band.
        /// Band A's entry 1 and band B's entry 1 therefore both come before either band's entry 2.
        /// </summary>
        private static void DoRunAsync(object sender, DoWorkEventArgs eventArgs)
        {
            using (Context context = ContextWrapper.NewContext())
            {
                try
                {
                    if (context.QueuedTasks.Any(x => x.Enabled))
                    {
                        QueuedTask task = context.QueuedTasks.Include(t => t.Task)
                            .Where(x=>x.Enabled)
                            .OrderBy(x => x.Sequence)
                            .First();

                        TasksManager.RunTaskNow(task.Task.Name, false);

                        // These task changes go into the same SaveChanges as the queue removal, so
                        // they are stored together.
                        task.Task.Mode = "U";
                        task.Task.PlannedTask = null;

                        //Remove task from queue once it starts running
                        context.QueuedTasks.Remove(task);
                        context.SaveChanges();

                        // If a queued task is very long running, this will give it the chance to finish.
                        // This would mean that the begin time shown in the summary reduced.
                        workerTimer.Change(intervalBusy, intervalNever);
                    }
                    else
                    {
                        workerTimer.Change(intervalIdle, intervalNever);
                    }
                }
                catch (Exception)
                {
                    // A failed pass waits as an idle one does, so the queue carries on.
                    workerTimer.Change(intervalIdle, intervalNever);
                }
            }
        }

        /// <summary>
        /// Throws KeyNotFoundException if schedule has no "band" key. If the band already holds
        /// sequences 1, 2 and 5, the new entry gets 6, and an empty band starts at 1. Returns
        /// false, adding nothing, when no task has that name.
        /// </summary>
        internal static bool MakeQueue(string taskName, Dictionary<string, string> schedule)
        {
            bool result = false;
            string band = schedule["band"];

            lock (lockFlag)
            {
                // Create a new context in case this called by the WCF side
                using (Context context = ContextWrapper.NewContext())
                {
                    Task loadTask = context.Tasks.FirstOrDefault(x => x.Name == taskName);

                    // Get the maximum value of the sequence.
                    List<int> existing = context.QueuedTasks.Where(x => x.Band == band).Select(x => x.Sequence).ToList();
                    int newSequence = existing.Count > 0 ? existing.Max() + 1 : 1;

                    if (loadTask != null)
                    {
                        QueuedTask thisTask = new QueuedTask();
                        context.QueuedTasks.Add(thisTask);

                        thisTask.Enabled = true;
                        thisTask.Band = band;
                        thisTask.Sequence = newSequence;
                        thisTask.Task = loadTask;
                        context.SaveChanges();
                        result = true;
                    }
                }
            }

            return result;
        }

        /// <summary>
        /// Removes the task's first existing queue entry before adding the new one. Nothing is
        /// saved here; the caller's SaveChanges commits both the removal and the addition. Always
        /// returns true.
        /// </summary>
        internal static bool MakeQueue(Context context, Task loadTask, Dictionary<string, string> schedule)
        {
            bool result = false;
            string band = schedule["band"];

            lock (lockFlag)
            {
                if (loadTask.QueuedTask.Count != 0)
                {
                    context.QueuedTasks.Remove(loadTask.QueuedTask.First());
                }

                // Get the maximum value of the sequence.
                List<int> existing = context.QueuedTasks.Where(x => x.Band == band).Select(x => x.Sequence).ToList();
                int newSequence = existing.Count > 0 ? existing.Max() + 1 : 1;

                QueuedTask thisTask = new QueuedTask();
                context.QueuedTasks.Add(thisTask);

                thisTask.Enabled = true;
                thisTask.Band = band;
                thisTask.Sequence = newSequence;
                thisTask.Task = loadTask;

                result = true;
            }

            return result;
        }

        /// <summary>
        /// Removes only the first entry found for the name and saves at once. Returns false when
        /// that task has no queue entry.
        /// </summary>
        internal static bool DeleteQueue(string taskName)
        {
            bool result = false;

            using (Context context = ContextWrapper.NewContext())
            {
                QueuedTask task = context.QueuedTasks.FirstOrDefault(x => x.Task.Name == taskName);

                if (task != null)
                {
                    context.QueuedTasks.Remove(task);
                    context.SaveChanges();
                    result = true;
                }
            }

            return result;            
        }

        #endregion
    }
}
