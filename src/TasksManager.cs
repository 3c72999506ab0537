/*
 * Serves the scheduler's task operations as string results: XML for queries, and "True" (from
 * true.ToString()) for actions. Every public method opens its own Context from ContextWrapper and
 * disposes it before returning. SaveTask and DeleteTask keep three things in step: the database
 * rows, the notifications whose ids are stored in Task.NotificationIds, and the WindowsScheduler
 * entry named after the task. RunTaskNow and MarkAllTasksInactive wrap a run with PreNotification
 * and PostNotification, which read the task's Notify, Version and AppUser params. The private
 * helpers turn schedule attributes into notification arguments and reconcile TaskParams rows with
 * a new parameter set.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Xml;
using Pegasus.Scheduler.Messaging;
using Pegasus.Scheduler.Runner;

using Pegasus.Scheduler.EF;

namespace Pegasus.Scheduler
{
    internal static class TasksManager
    {
        /// <summary>
        /// Takes a "type=value" filter, such as "name=Nightly" or "ID=5", and returns matching
        /// tasks with their params as XML; an empty filter returns all tasks.
        /// </summary>
        internal static string GetTaskList(string filtering)
        {   // XML includes associated parameters
            // The string is split before the empty check, so "" first yields a single empty part
            // and is then replaced. A filter such as "owner=jsmith" gives filterType "owner" and
            // filterValue "jsmith".
            string[] filterParts = filtering.Split(new char[] { '=' });
            if (filtering == string.Empty)
                filterParts = new string[] { "All", string.Empty };
            // Only the type is lowercased, so "Name=X" selects the name branch, but the value is
            // compared exactly as given.
            string filterType = filterParts[0].ToLower();
            string filterValue = filterParts[1];

            List<Task> tasks;
            using (Context context = ContextWrapper.NewContext())
            {
                switch (filterType)
                {
                    case "id":
                        // Int32.Parse throws FormatException for a non-numeric id such as
                        // "id=abc", and the exception propagates to the caller.
                        int filterAsInt = Int32.Parse(filterValue);
                        tasks = context.Tasks
                            .Include("TaskParams")
                            .Where(x => x.TaskId == filterAsInt)
                            .ToList();
                        break;

                    case "name":
                        tasks = context.Tasks
                            .Include("TaskParams")
                            .Where(x => x.Name == filterValue)
                            .ToList();
                        break;

                    case "owner":
                        tasks = context.Tasks
                            .Include("TaskParams")
                            .Where(x => x.Owner == filterValue)
                            .ToList();
                        break;

                    case "version":
                        // Only planned-mode tasks ("P") can match, and only when they have a param
                        // named "Version" whose value equals the filter value exactly; queued
                        // tasks are never returned by this filter.
                        tasks = context.Tasks
                            .Include("TaskParams")
                            .Where(x => x.Mode == "P" && x.TaskParams.Any(y => y.Name == "Version" && y.Value == filterValue))
                            .ToList();
                        break;

                    // Any unrecognised filter type, including the "all" produced by an empty
                    // filter, falls through to return every task.
                    default:
                        //
                        //  Ensure TaskParams is always included, we rely on it
                        //
                        tasks = context.Tasks
                            .Include("TaskParams")
                            .ToList();
                        break;
                }
            
            
                // Each task serialises itself through AsXML. The fragments are concatenated with
                // no separator and wrapped by Utilities.EncloseXML under the name "Tasks".
                var taskList = tasks.Select(x => x.AsXML)
                    .ToList();

                return Utilities.EncloseXML(string.Join(string.Empty, taskList), "Tasks");
            }
        }
        /// <summary>
        /// Resolves the name to an id in a short-lived context, then delegates to the id overload,
        /// which opens a second context. Returns an empty string when no task has that name,
        /// otherwise the overload's result.
        /// </summary>
        internal static string DeleteTask(string taskName)
        {
            string result = string.Empty;
            int? taskId = null;
            using (Context context = ContextWrapper.NewContext())
            {
                // FirstOrDefault picks the first row if several tasks share the name.
                Task loadTask = context.Tasks.FirstOrDefault(x => x.Name == taskName);
                if (loadTask != null)
                    taskId = loadTask.TaskId;
            }
            if (taskId != null)
                result = DeleteTask((int)taskId);
            return result;
        }
        /// <summary>
        /// Removes a task by id, first undoing its external notification and scheduler entry if it
        /// is an enabled planned task; First throws if the id does not exist.
        /// </summary>
        internal static string DeleteTask(int taskID)
        {
            using (var context = ContextWrapper.NewContext())
            {
                Task loadTask = context.Tasks
                    .Include("TaskParams")
                    .Include("PlannedTask")
                    .First(x => x.TaskId == taskID);

                // A planned-mode task must have at least one PlannedTask row here, because First()
                // is called on it. Only enabled planned tasks have live notifications and a
                // scheduler entry to remove.
                if (loadTask.Mode == "P" && loadTask.PlannedTask.First().Enabled)
                {
                    string version = loadTask.SafeGetParam("Version");
                    string appUser = loadTask.SafeGetParam("AppUser");
                    // This runs before Remove, while loadTask still carries NotificationIds and
                    // Name, which identify what to remove outside the database.
                    OperaNotifications.RemoveNotification(version, appUser, loadTask.NotificationIds);
                    WindowsScheduler.DeleteSchedule(loadTask.Name);
                }

                //  Deletes params too because cascading delete is configured
                context.Tasks.Remove(loadTask);
                // Nothing in the database changes until this call, so a throw from the
                // notification or scheduler calls above leaves the task row in place.
                context.SaveChanges();
            }

            return true.ToString();
        }
        /// <summary>
        /// Returns the task's events as XML; with justLast set, only events of type "L" are
        /// included, which MarkAllTasksInactive also writes for a completed run.
        /// </summary>
        internal static string GetTaskHistory(int taskID, bool justLast)
        {
            List<string> taskList;
            using (var context = ContextWrapper.NewContext())
            {
                IEnumerable<TaskEvent> tasks;
                if (justLast)
                    tasks = context.TaskEvents.Where(x => x.Task.TaskId == taskID && x.EventType == "L").ToList();
                else
                    tasks = context.TaskEvents.Where(x => x.Task.TaskId == taskID).ToList();

                taskList = tasks.Select(x => x.AsXML)
                    .ToList();
            }
            // Unlike GetTaskList, this passes both "Task" and "Tasks" to EncloseXML.
            return Utilities.EncloseXML(string.Join(string.Empty, taskList), "Task", "Tasks");
        }
        /// <summary>
        /// Creates or updates a task from an XML definition rooted at /Tasks/Task, then stores its
        /// params and its queued or planned schedule. An id attribute of "?" means create. The
        /// Params children need unique "name" attributes and must include Version and AppUser, or
        /// Dictionary.Add or the indexer throws.
        /// </summary>
        internal static string SaveTask(string definitionXML)
        {
            int? taskID = null;

            using (var context = ContextWrapper.NewContext())
            {
                XmlDocument docInfo = new XmlDocument();
                try
                {
                    docInfo.LoadXml(definitionXML);
                    Task loadTask;
                    // The task node needs id, name (for new tasks), description and owner
                    // attributes, plus descendant Params, Schedule and Type elements. Missing
                    // nodes surface as NullReferenceException.
                    XmlNode xTask = docInfo.SelectSingleNode("/Tasks/Task");

                    // Add the parameters passed to SaveTask into a collection
                    var paramDict = new Dictionary<string, string>();
                    foreach (XmlNode paramNode in xTask.SelectSingleNode("descendant::Params").ChildNodes)
                        paramDict.Add(paramNode.Attributes["name"].Value, paramNode.InnerText);

                    // Check for task mode
                    string schedMode = xTask.SelectSingleNode("descendant::Schedule").Attributes["mode"].InnerText;
                    // Only the exact text "1" enables the schedule; "0", "true" or any other value
                    // leaves it disabled.
                    bool isEnabled = (xTask.SelectSingleNode("descendant::Schedule").Attributes["enabled"].InnerText == "1");
                    bool isQueued = (schedMode == "queued");

                    string version = paramDict["Version"];
                    string appUser = paramDict["AppUser"];

                    // For existing task get it from DB including params, else add new one
                    if (xTask.Attributes["id"].Value != "?")
                    {
                        // Queued tasks are loaded with QueuedTask and planned tasks with
                        // PlannedTask, so later code only touches the collection matching the
                        // incoming mode.
                        taskID = Int32.Parse(xTask.Attributes["id"].Value);
                        if (isQueued)
                        {
                            loadTask = context.Tasks
                                .Include("TaskParams")
                                .Include("QueuedTask")
                                .First(x => x.TaskId == taskID);
                        }
                        else
                        {
                            loadTask = context.Tasks
                                .Include("TaskParams")
                                .Include("PlannedTask")
                                .First(x => x.TaskId == taskID);
                            // A task that was queued until now has no planned row yet.
                            if (loadTask.PlannedTask.Count == 0)
                            {
                                loadTask.PlannedTask.Add(new PlannedTask());
                            }
                        }

                        // Old notifications and the old scheduler entry are removed before
                        // anything is rebuilt, because the task may be renamed or rescheduled
                        // below. This uses the enabled flag currently stored, not the incoming
                        // one.
                        if (!isQueued && loadTask.PlannedTask.First().Enabled)
                        {   // Task was planned, may have previous notification to remove and scheduler entry to remove
                            OperaNotifications.RemoveNotification(version, appUser, loadTask.NotificationIds);
                            WindowsScheduler.DeleteSchedule(loadTask.Name);
                        }
                    }
                    else
                    {
                        // A new task is saved with only its Name so the database assigns its id
                        // before the schedule row is attached.
                        loadTask = new Task();
                        context.Tasks.Add(loadTask);

                        // To be able to save associated DatabaseSchedule we need to save task first
                        string taskName = xTask.Attributes["name"].Value;
                        loadTask.Name = taskName;
                        context.SaveChanges();

                        // Re-load, ensuring associated entities are created   [06.10.2020]
                        if (isQueued)
                        {
                            // The reload looks the task up by name, so if another task already has
                            // this name, First may return that older task instead of the new row.
                            loadTask = context.Tasks
                                .Include("TaskParams")
                                .Include("QueuedTask")
                                .First(x => x.Name == taskName);

                            loadTask.QueuedTask.Add(new QueuedTask());
                        }
                        else
                        {
                            loadTask = context.Tasks
                                .Include("TaskParams")
                                .Include("PlannedTask")
                                .First(x => x.Name == taskName);

                            loadTask.PlannedTask.Add(new PlannedTask());
                        }
                    }

                    loadTask.Description = xTask.Attributes["description"].Value;
                    loadTask.Owner = xTask.Attributes["owner"].Value;
                    loadTask.Type = xTask.SelectSingleNode("descendant::Type").InnerText;
                    // Mode is stored as a single letter, "Q" or "P", which GetTaskList, DeleteTask
                    // and RunTaskNow test for.
                    loadTask.Mode = (isQueued ? "Q" : "P");

                    // Must run before SafeGetParam("Notify") below, which reads the params just
                    // written rather than the old ones.
                    UpdateParams(context, loadTask, paramDict);
                    
                    // Populate schedule parameters to pass to MakeQueued or MakeScheduled
                    string scheduleAsString = string.Empty;
                    var dicSchedule = new Dictionary<string, string>();
                    // Each attribute is copied into both forms. For example, mode="weekdays",
                    // enabled="1" and time="02:00" give a dictionary of three entries and the text
                    // mode="weekdays" enabled="1" time="02:00" with a trailing space, trimmed at
                    // the assignment to Schedule.
                    foreach (XmlAttribute attribute in xTask.SelectSingleNode("descendant::Schedule").Attributes)
                    {
                        scheduleAsString += string.Format("{0}=\"{1}\" ", attribute.Name, attribute.Value);
                        dicSchedule.Add(attribute.Name, attribute.Value);
                    }
                    
                    // Store schedule 
                    if (isQueued)
                    {
                        // The queued path stores the schedule through QueueManager and creates no
                        // notifications or scheduler entry.
                        QueueManager.MakeQueue(context, loadTask, dicSchedule);
                        context.SaveChanges();
                    }
                    else
                    {
                        PlannedTask plannedTask = loadTask.PlannedTask.First();
                        plannedTask.Enabled = isEnabled;
                        plannedTask.Band = string.Empty;
                        plannedTask.Task = loadTask;
                        plannedTask.Schedule = scheduleAsString.Trim();
                        // Cleared on every planned save; old ids were already removed above for an
                        // enabled task, and new ones are only set if notifications are created
                        // again.
                        loadTask.NotificationIds = string.Empty;
                        if (isEnabled)
                        {   // Optionally set notifications when task is enabled
                            // Only the part before the first '|' selects the mode; for example,
                            // "Shutdown|x" gives "Shutdown". The full Notify string is still
                            // passed on as paramDict["Notify"].
                            string notify = loadTask.SafeGetParam("Notify").Split(new char[] { '|' })[0];
                            if (notify != "None" && notify != string.Empty)
                            {   // Prepare notification parameters
                                int repeatMode = 0;
                                string days = string.Empty;
                                string baseDate = string.Empty;
                                // Planned notifications need the Schedule element to carry time
                                // and days attributes. NotificationScope must also be among the
                                // params, or the dictionary lookup throws.
                                string time = xTask.SelectSingleNode("descendant::Schedule").Attributes["time"].InnerText;
                                string taskDateTime = xTask.SelectSingleNode("descendant::Schedule").Attributes["days"].InnerText;
                                MakeNotificationParams(schedMode, taskDateTime, ref repeatMode, ref days, ref baseDate);
                                string notificationIds = OperaNotifications.MakeNotification(version, appUser,
                                    paramDict["NotificationScope"], paramDict["Notify"],
                                    repeatMode, days, baseDate, time);
                                // These ids are what PreNotification, PostNotification, DeleteTask
                                // and the next SaveTask use to find the notifications again.
                                loadTask.NotificationIds = notificationIds;
                            }
                        }

                        //  Save changes, didn't need to be before Opera calls because EF changes are not applied to DB until SaveChanges() is called
                        context.SaveChanges();
                        
                        //  Scheduler created after notification
                        if (isEnabled)
                            WindowsScheduler.MakeSchedule(loadTask.Name, loadTask.Description, dicSchedule);
                    }
                }
                catch (Exception ex)
                {
                    // Rethrown so the caller sees the failure; the using block still disposes the
                    // context without saving pending changes.
                    throw ex;
                }
            }
            return true.ToString();
        }
        /// <summary>
        /// Runs the named task once, if notification checks allow and its schedule row is enabled.
        /// It always returns "True", whether or not the task actually ran.
        /// </summary>
        internal static string RunTaskNow(string taskName, bool partOfChain)
        {
            using (Context context = ContextWrapper.NewContext())
            {
                var task = context.Tasks
                    .Include("TaskParams")
                    .Include("PlannedTask")
                    .First(x => x.Name == taskName);

                IWorkerEx worker = null;

                // When PreNotification returns false, nothing runs and no post-notification is
                // sent.
                if (PreNotification(task))
                {
                    DateTime diagnosticsRun = System.DateTime.Now;
                    // The last-run state is cleared before the enabled check, so it happens even
                    // for a disabled task.
                    TaskRunner.ClearLast();

                    // Only run tasks that are enabled
                    bool isEnabled = false;
                    // A Mode other than "P" or "Q" leaves isEnabled false, so the task is skipped.
                    // Note that only PlannedTask is included in the query above.
                    if (task.Mode == "P")
                        isEnabled = task.PlannedTask.First().Enabled;
                    else if (task.Mode == "Q")
                        isEnabled = task.QueuedTask.First().Enabled;
                    if (isEnabled)
                    {
                        switch (task.Type)
                        {
                            case "UDS":
                                worker = new CWorkerUDS();
                                break;
                            case "TidyFS":
                                worker = new CWorkerSPeriodEnd();
                                break;
                            case "TidyFP":
                                worker = new CWorkerPPeriodEnd();
                                break;
                            case "TidyN":
                                worker = new CWorkerNPeriodEnd();
                                break;
                            case "TidyS":
                                worker = new CWorkerSystemTidy();
                                break;
                            case "Backup":
                                worker = new CWorkerBackup();
                                break;
                            case "NRebPeriods":
                                worker = new CWorkerNRebPeriods();
                                break;
                            case "NRebHistory":
                                worker = new CWorkerNRebHistory();
                                break;
                            case "TidyPWX":
                                worker = new CWorkerPWXTidy();
                                break;
                            case "ChainedTasks":
                                worker = new CWorkerChainedTasks();
                                break;
                            case "BuildProcess":
                                worker = new CWorkerBuildProcess();
                                break;
                            // Types beginning with "*" run through CWorkerCustom. Any other
                            // unknown type throws here, outside the try below, so the exception
                            // leaves the method and PostNotification is skipped.
                            default:
                                if (task.Type.StartsWith("*"))
                                    worker = new CWorkerCustom();
                                else
                                    throw new ArgumentOutOfRangeException("Unknown task type");
                                break;
                        }

                        if (worker != null)
                        {
                            try
                            {
                                // Exceptions thrown by the worker are discarded, so a failing task
                                // still reaches PostNotification and the method still returns
                                // "True".
                                worker.RunTask(context, task, partOfChain);
                            }
                            catch
                            { }
                        }
                    }

                    // Elapsed time is truncated to whole minutes with a floor of 2. For example, a
                    // 30-second run gives 0, which becomes 2, and a 7.9-minute run gives 7.
                    int elapsedMinutes = Math.Max(2, (int)DateTime.Now.Subtract(diagnosticsRun).TotalMinutes);
                    PostNotification(task, elapsedMinutes);
                }
            }
            return true.ToString();
        }
        /// <summary>
        /// Reports "True" while any event of type "A" exists for the task; MarkAllTasksInactive
        /// treats that type as still active.
        /// </summary>
        internal static string TaskIsRunning(int taskID)
        {
            bool armed = false;
            using (var context = ContextWrapper.NewContext())
            {
                armed = context.TaskEvents.Any(x => x.Task.TaskId == taskID && x.EventType == "A");
            }
            return armed.ToString();
        }
        /// <summary>
        /// Converts every event still marked "A" into a failed "L" event, shortens its notification
        /// and optionally sends a failure email. All changes are saved once at the end.
        /// </summary>
        internal static string MarkAllTasksInactive()
        {   // Task events incorrectly left 'active' after e.g. server reboot
            using (var context = ContextWrapper.NewContext())
            {
                //  Any active - mark them as fail
                if (context.TaskEvents.Any(x => x.EventType == "A"))
                {
                    // Task is included so the params and notification ids of each stalled event's
                    // task are available to PostNotification and the email.
                    foreach (TaskEvent stalledTask in context.TaskEvents.Include("Task").Where(x => x.EventType == "A"))
                    {   // Set completion status
                        stalledTask.EventType = "L"; // Last completed task
                        stalledTask.Status = "F"; // Failed
                        stalledTask.StatusText = "*Task did not complete, unable to determine results of task";
                        stalledTask.LogFile = "*Task did not complete, unable to determine results of task";
                        // Remove sticky notification
                        int elapsedMinutes = (int)DateTime.UtcNow.Subtract(stalledTask.When).TotalMinutes;
                        // Utilities.Clamp is given 2 and 30 as bounds for the minutes elapsed
                        // since the event started, which are then passed to PostNotification.
                        elapsedMinutes = Utilities.Clamp(elapsedMinutes, 2, 30);
                        PostNotification(stalledTask.Task, elapsedMinutes);
                        // Send email notification
                        try
                        {
                            // The email is in its own try, so one failing email does not stop the
                            // remaining events from being marked or the final SaveChanges from
                            // running.
                            if (FailedTaskEmail.IsEnabled())
                            {
                                string appUser = stalledTask.Task.SafeGetParam("AppUser");
                                var failureEmail = new FailedTaskEmail()
                                {
                                    TaskName = stalledTask.Task.Name,
                                    TaskDescription = stalledTask.Task.Description,
                                    TaskType = stalledTask.Task.Type,
                                    Owner = appUser,
                                    Started = stalledTask.When,
                                    Finished = DateTime.Now,
                                    LogText = stalledTask.LogFile
                                };
                                failureEmail.SendEmail();
                            }
                        }
                        catch // In case of any error, don't want to either return unsatisfactory to client and don't want to kill the scheduler
                        { }
                    }

                    // A single SaveChanges commits every converted event. An exception from
                    // PostNotification before this point means none of them are saved.
                    context.SaveChanges();
                }
            }
            return true.ToString();
        }
        //
        //  Notification helpers
        //
        private static void MakeNotificationParams(string mode, string taskSchedDays, ref int repeatMode, ref string days, ref string baseDate)
        {
            // Sets repeatMode, days and baseDate for MakeNotification. "queued" and unknown modes
            // leave the caller's initial values unchanged (0 and empty strings).
            switch (mode)
            {
                case "single":
                    repeatMode = 1;
                    // For "single" the days attribute holds a date in dd/MM/yyyy, which is
                    // reformatted to MM/dd/yyyy; any other layout makes ParseExact throw.
                    baseDate = System.DateTime.ParseExact(taskSchedDays, "dd/MM/yyyy", System.Globalization.CultureInfo.InvariantCulture).ToString("MM/dd/yyyy", System.Globalization.CultureInfo.InvariantCulture);
                    break;
                case "weekdays":
                    repeatMode = 3;
                    days = RemapWeekDays(taskSchedDays);
                    // Recurring modes use today's local date as the base date, in the same
                    // MM/dd/yyyy format.
                    baseDate = System.DateTime.Now.ToString("MM/dd/yyyy", System.Globalization.CultureInfo.InvariantCulture);
                    break;
                case "monthdays":
                    repeatMode = 4;
                    days = RemapMonthDays(taskSchedDays);
                    baseDate = System.DateTime.Now.ToString("MM/dd/yyyy", System.Globalization.CultureInfo.InvariantCulture);
                    break;
                case "queued":
                    break;
                default:
                    break;
            }            
        }
        /// <summary>
        /// Produces a 32-character flag string: positions 1 to 31 mark days of the month and the
        /// final character marks "Last". For example, "1,15" gives '1' at positions 1 and 15 and
        /// '0' elsewhere.
        /// </summary>
        private static string RemapMonthDays(string taskSchedDays)
        {   // 1-based
            string days = string.Empty;
            // Wrapping the list in commas makes matches whole-token, so "11" does not mark day 1
            // and "1" does not mark day 11.
            string taskSchedulerDays = "," + taskSchedDays + ",";
            for (int day = 1; day <= 31; day++)
                days = days + ((taskSchedulerDays.Contains("," + day.ToString() + ",")) ? ("1") : ("0"));
            days = days + ((taskSchedulerDays.Contains(",Last,")) ? ("1") : ("0"));
            return days;
        }
        private static string RemapWeekDays(string taskSchedDays)
        {
            // Needs at least seven characters. The seventh is moved to the front and the first six
            // follow, so position 0 comes from input position 6. Characters beyond seven are
            // ignored.
            string upWhere = taskSchedDays.Substring(6, 1) + taskSchedDays.Substring(0, 6);
            string inDays = string.Empty;
            for (int day = 0; day <= 6; day++)
            {
                // Each position that is not '-' contributes its 1-based index. For example,
                // "MT---S-" becomes "-MT---S" and yields "237".
                if (upWhere.Substring(day, 1) != "-")
                    inDays += (day + 1).ToString();
            }
            return inDays;
        }
        /// <summary>
        /// Decides whether a run may start, based on the task's Notify mode and the state of its
        /// notifications.
        /// </summary>
        private static bool PreNotification(Task task)
        {
            bool canRun = false;
            string appUser = task.SafeGetParam("AppUser");
            string version = task.SafeGetParam("Version");
            string notify = task.SafeGetParam("Notify");
            // Empty Notify, or any value starting with "None", skips all checks and allows the
            // run.
            if (notify == string.Empty || notify.StartsWith("None"))
            {   // Notifications not required
                canRun = true;
            }
            else
            {
                string notifyMode = notify.Split(new char[] { '|' })[0];
                string messageIds = task.NotificationIds;
                switch (notifyMode)
                {
                    case "Shutdown":
                    case "Lockout only":
                        // For the lockout modes the task runs only when a lockout is currently in
                        // effect; otherwise canRun stays false and RunTaskNow skips the task.
                        bool inLockout = OperaNotifications.CheckIfInLockout(version, appUser, messageIds);
                        if (inLockout)
                        {
                            // The notification duration is set to 8 * 60 minutes so the lockout
                            // outlasts the run; PostNotification later replaces it with the
                            // measured elapsed time.
                            OperaNotifications.AdjustNotificationDuration(version, appUser, messageIds, 8 * 60, false);
                            if (notifyMode == "Shutdown")   // The plan was ALWAYS to check here  [05.04.2018]
                            {
                                // In "Shutdown" mode the thread blocks for 90 seconds before the
                                // run is allowed.
                                System.Threading.Thread.Sleep(1000 * 90);
                            }
                            canRun = true;
                        }
                        break;
                    // "Message only" never blocks the run; it only extends the message when one is
                    // still showing.
                    case "Message only":   
                        bool inMessage = OperaNotifications.CheckIfInMessage(version, appUser, messageIds);
                        if (inMessage)   // Reset TTL ?
                            OperaNotifications.AdjustNotificationDuration(version, appUser, messageIds, 8 * 60, true);
                        // Allow to run, even if notification message has gone     
                        canRun = true;
                        break;
                    // Any other Notify mode leaves canRun false, so the task never runs.
                    default:
                        break;
                }
            }

            return canRun;
        }
        /// <summary>
        /// Called after a run, or for a stalled event, to set the notification duration to
        /// elapsedMinutes, using the same mode mapping and flag values as PreNotification.
        /// </summary>
        private static void PostNotification(Task task, int elapsedMinutes)
        {
            string appUser = task.SafeGetParam("AppUser");
            string version = task.SafeGetParam("Version");
            string notify = task.SafeGetParam("Notify");
            if (notify == string.Empty || notify.StartsWith("None"))
            {   // Notifications not required
            }
            else
            {
                string notifyMode = notify.Split(new char[] { '|' })[0];
                string messageIds = task.NotificationIds;
                switch (notifyMode)
                {
                    case "Shutdown":
                    case "Lockout only":
                        OperaNotifications.AdjustNotificationDuration(version, appUser, messageIds, elapsedMinutes, false);
                        break;
                    case "Message only":   
                        OperaNotifications.AdjustNotificationDuration(version, appUser, messageIds, elapsedMinutes, true);
                        break;
                    default:
                        break;
                }
            }
        }
        /// <summary>
        /// Makes the task's params equal newParams by name: matching rows get the new value,
        /// missing ones are added and extra ones are removed. Names are compared case-sensitively.
        /// </summary>
        private static void UpdateParams(Context context, Task loadTask, Dictionary<string, string> newParams)
        {   // Correctly set up params for task type
            foreach (string name in newParams.Keys)
            {
                if (loadTask.TaskParams != null && loadTask.TaskParams.Any(x => x.Name == name))
                {
                    loadTask.TaskParams.First(x => x.Name == name).Value = newParams[name];
                }
                else
                {
                    TaskParam newTaskParam = new TaskParam();
                    newTaskParam.Name = name;
                    newTaskParam.Value = newParams[name];
                    newTaskParam.Task = loadTask;

                    loadTask.TaskParams.Add(newTaskParam);
                }
            }
            //  Remove any params that are no longer arguments for type
            if (loadTask.TaskParams != null)
            {
                // The list is materialised first so that removing rows does not change the
                // collection while it is still being enumerated.
                var surplus = loadTask.TaskParams.Where(x => !newParams.ContainsKey(x.Name)).ToList();
                context.TaskParams.RemoveRange(surplus);
            }
        }
    }
}
