using System;
using System.Linq;
using System.Threading;
using System.ComponentModel;
using System.Data.Entity;
using System.IO;

using Pegasus.Scheduler.EF;

namespace Pegasus.Scheduler.Transformation
{
    internal static class BackgroundTransformer
    {
        #region management of outbox

        /// <summary>
        /// A timer used to control execution of the BackgroundWorker.
        /// </summary>
        private static Timer workerTimer;

        /// <summary>
        /// Intervals between runs of the worker: first run, when busy, when idle, and never (timer stopped).
        /// </summary>
        private static TimeSpan intervalFirst = TimeSpan.FromSeconds(7);
        /// <summary>
        /// Timers are always one-shot (the period is never), and each run sets the next delay
        /// itself, so no runs overlap.
        /// </summary>
        private static TimeSpan intervalBusy = TimeSpan.FromSeconds(0.02);
        private static TimeSpan intervalIdle = TimeSpan.FromSeconds(10);
        private static TimeSpan intervalNever = TimeSpan.FromMilliseconds(-1);

        /// <summary>
        /// Will be assigned a worker method in the task service start-up.
        /// </summary>
        private static BackgroundWorker worker;

        /// <summary>
        /// Cleared when the service stops, so a pass that is still running does not start another.
        /// </summary>
        private static bool transformationsEnabled;

        /// <summary>
        /// Called at the start of the scheduler service.
        /// </summary>
        internal static void EnableTransformations()
        {
            #region optional settings for the thread
            var iBusy = SettingsManager.GetSetting("Transformer", "IntBusy");
            var iIdle = SettingsManager.GetSetting("Transformer", "IntIdle");
            // The settings are in seconds and parsed with the current culture, so a decimal comma
            // or point must suit the machine locale.
            if (iBusy != string.Empty) intervalBusy = TimeSpan.FromSeconds(double.Parse(iBusy));
            if (iIdle != string.Empty) intervalIdle = TimeSpan.FromSeconds(double.Parse(iIdle));
            #endregion

            workerTimer = new Timer(Run);
            worker = new BackgroundWorker();
            worker.DoWork += new DoWorkEventHandler(DoRunAsync);
            transformationsEnabled = true;
            workerTimer.Change(intervalFirst, intervalNever);
        }

        /// <summary>
        /// Called at the end of the scheduler service.
        /// </summary>
        internal static void DisableTransformations()
        {
            transformationsEnabled = false;
            workerTimer?.Change(intervalNever, intervalNever);
        }

        /// <summary>
        /// Called when the timer fires - this starts the worker thread running.
        /// </summary>
        private static void Run(Object state)
        {
            // Stop any ticking away of the timer -- 
            // Resume after worker tasks completes or fails.
            workerTimer.Change(intervalNever, intervalNever); 

            if (transformationsEnabled)
            {
                // The pass that set the timer may not have ended yet.
                if (worker.IsBusy)
                {
                    workerTimer.Change(intervalBusy, intervalNever);
                }
                else
                {
                    // Fire and forget, no user feedback.
                    worker.RunWorkerAsync();
                }
            }
        }

        private static String lastLoggedError = string.Empty;

        private static void DoRunAsync(object sender, DoWorkEventArgs eventArgs)
        {
            try
            {
                using (var db = ContextWrapper.NewContext())
                {
                    // Only content in state T whose message item is not X is picked up, one item per
                    // pass; a busy interval follows so the rest of the queue drains quickly.
                    if (db.MessageContents.Include("MessageItem").Any(x => x.Status == "T" && x.MessageItem.Status!="X"))
                    {
                        var content = db.MessageContents.Include("MessageItem").Include("MessageItem.MessageBatch").First(x => x.Status == "T" && x.MessageItem.Status != "X");

                        var tx = new Transformer();
                        string status = string.Empty;
                        string statusText = string.Empty;
                        byte[] contentOut;
                        var success = tx.Transform(content.CurrentFormat, content.DesiredFormat, content.Content, out contentOut, out status, out statusText);
                        content.Status = status;
                        content.StatusText = statusText;
                        if (success)
                        {
                            content.Content = contentOut;
                            content.CurrentFormat = content.DesiredFormat;
                            if (content.SaveAs != null)
                            {
                                // SaveAs writes the converted bytes to disk before the database save,
                                // so the file can exist even if SaveChanges later fails. A file that
                                // can't be written fails the content, so it is not picked again.
                                try
                                {
                                    File.WriteAllBytes(content.SaveAs, content.Content);
                                }
                                catch (Exception ex)
                                {
                                    content.Status = "F";
                                    content.StatusText = ex.Message;
                                }
                            }
                        }

                        RecalcMessageItem(content.MessageItem);

                        db.SaveChanges();

                        // The batch is recalculated after SaveChanges so that it sees the stored item
                        // status.
                        Messaging.MessagesManager.RecalcMessageBatch(content.MessageItem.MessageBatch.MessageBatchId);
                        workerTimer.Change(intervalBusy, intervalNever);
                    }
                    else
                    {
                        workerTimer.Change(intervalIdle, intervalNever);
                    }
                }
            }
            catch (Exception ex)
            {
                string ex2Log = Utilities.FormatException(ex);
                // Only a change in the error text is logged, so a repeating failure every idle
                // interval writes one event-log entry.
                if (ex2Log != lastLoggedError)
                {
                    lastLoggedError = ex2Log;
                    Program.WriteToEventLogError(ex2Log);
                }
                workerTimer.Change(intervalIdle, intervalNever);
            }
        }

        private static void RecalcMessageItem(MessageItem messageItem)
        {
            var status = "R";
            var statusText = string.Empty;

            // Items in state P or X are left untouched; otherwise any F content fails the item,
            // any T keeps it pending, and else it is R.
            if (messageItem.Status != "P" && messageItem.Status != "X")
            {
                if (messageItem.MessageContents.Any(x => x.Status == "F"))
                {
                    status = "F";
                    statusText = "Failure to convert one or more items of content for the message";
                }
                else if (messageItem.MessageContents.Any(x => x.Status == "T"))
                {
                    status = "T";
                }

                messageItem.LastUpdate = DateTime.Now;
                messageItem.Status = status;
                messageItem.StatusText = statusText;
            }
        }
        #endregion
    }
}
