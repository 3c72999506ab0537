using Microsoft.Win32.TaskScheduler;
using System;
using System.Security.Principal;
using System.Collections.Generic;
using System.Linq;
using System.IO;
using System.Globalization;

namespace Pegasus.Scheduler
{
    public static class WindowsScheduler
    {
        internal static bool DeleteSchedule(string taskName)
        {
            using (TaskService ts = new TaskService())
            {
                // On the older scheduler API there are no folders, so tasks sit in the root folder
                // with a "PegTask " prefix; this naming must match RegisterTask.
                if (IsV1()) // Windows Vista and earlier
                {
                    ts.RootFolder.DeleteTask("PegTask " + taskName, false);
                }
                else
                {
                    if (ts.RootFolder.SubFolders.Exists("Pegasus"))
                    {
                        ts.GetFolder("Pegasus").DeleteTask(taskName, false);
                    }
                }
            }
            return true;
        }

        internal static bool MakeSchedule(string taskName, string taskDescription, Dictionary<string, string> schedule)
        {
            bool returnValue = false;
            // An unknown mode returns false without touching the OS scheduler; missing "days" or
            // "time" keys throw instead.
            switch (schedule["mode"])
            {
                case "single":
                    returnValue = MakeScheduleSingle(taskName, taskDescription, schedule["days"], schedule["time"]);
                    break;
                case "weekdays":
                    returnValue = MakeScheduleWeekdays(taskName, taskDescription, schedule["days"], schedule["time"]);
                    break;
                case "monthdays":
                    returnValue = MakeScheduleMonthdays(taskName, taskDescription, schedule["days"], schedule["time"]);
                    break;
                default:
                    returnValue = false;
                    break;
            }
            return returnValue;
        }

        private static bool MakeScheduleSingle(string taskName, string taskDescription, string days, string time)
        {
            using (TaskService ts = new TaskService())
            {
                // Single runs expect days as dd/MM/yyyy and time as 24-hour HH:mm, e.g.
                // "05/03/2024" plus "14:30".
                var runTime = DateTime.ParseExact(days + " " + time, "dd/MM/yyyy HH:mm",
                    CultureInfo.InvariantCulture);

                TaskDefinition tskDef = ts.NewTask();
                tskDef.RegistrationInfo.Description = taskDescription;
                tskDef.Triggers.Add(new TimeTrigger(runTime));

                tskDef.Principal.UserId = "LocalService";
                tskDef.Principal.LogonType = TaskLogonType.ServiceAccount;

                RegisterTask(taskName, ts, tskDef);
            }
            return true;
        }

        private static bool MakeScheduleWeekdays(string taskName, string taskDescription, string days, string time)
        {
            using (TaskService ts = new TaskService())
            {
                // Need a date so that the time can be parsed into a DateTime object, will not be used.
                var runTime = DateTime.ParseExact(DateTime.Now.ToString("dd/MM/yyyy", CultureInfo.InvariantCulture) + " " + time, "dd/MM/yyyy HH:mm",
                    CultureInfo.InvariantCulture);

                     
                DaysOfTheWeek dotw = 0;                                   // MTWTFSS
                // The days string is read by position, and any other letter at a position leaves
                // that day off, e.g. "M.W.F.." gives Monday, Wednesday and Friday; a string
                // shorter than seven characters throws.
                if (days == "MTWTFSS") dotw |= DaysOfTheWeek.AllDays;
                else // 7 bits, one for each day of the week, each bit used to switch on an individual day
                {
                    if (days.Substring(0, 1) == "M") dotw = dotw | DaysOfTheWeek.Monday;    // x 1234567
                    if (days.Substring(1, 1) == "T") dotw = dotw | DaysOfTheWeek.Tuesday;   // x .23456.
                    if (days.Substring(2, 1) == "W") dotw = dotw | DaysOfTheWeek.Wednesday; // x ..345..
                    if (days.Substring(3, 1) == "T") dotw = dotw | DaysOfTheWeek.Thursday;  // x ...4...
                    if (days.Substring(4, 1) == "F") dotw = dotw | DaysOfTheWeek.Friday;    // 1 ....5..
                    if (days.Substring(5, 1) == "S") dotw = dotw | DaysOfTheWeek.Saturday;  // 2 .....6.
                    if (days.Substring(6, 1) == "S") dotw = dotw | DaysOfTheWeek.Sunday;    // 3 ......7
                }

                TaskDefinition tskDef = ts.NewTask();
                tskDef.RegistrationInfo.Description = taskDescription;
                // The interval of 1 means every week, and today's date with the given time becomes
                // the start boundary, so the trigger can first fire today.
                tskDef.Triggers.Add(new WeeklyTrigger(dotw, 1) { StartBoundary = runTime });

                tskDef.Principal.UserId = "LocalService";
                tskDef.Principal.LogonType = TaskLogonType.ServiceAccount;

                RegisterTask(taskName, ts, tskDef);
            }
            return true;
        }

        private static bool MakeScheduleMonthdays(string taskName, string taskDescription, string days, string time)
        {
            using (TaskService ts = new TaskService())
            {
                // Need a date so that the time can be parsed into a DateTime object, will not be used.
                var runTime = DateTime.ParseExact(DateTime.Now.ToString("dd/MM/yyyy", CultureInfo.InvariantCulture) + " " + time, "dd/MM/yyyy HH:mm",
                    CultureInfo.InvariantCulture);

                // Allow the user to enter 1,10,20,30, or Last.
                // Since we're not interested in a specific month or days of the week, 
                // just set it to occur on the specified days, once a month.
                bool lastDayOfMonth = days.Contains("Last");

                // Get the int values of the days of the month from the string. 
                // e.g. 1,10,20,30 comes as a string "1,10,20,30". Split it out, remove the word last if it has been specified, and convert strings to int. 
                int[] daysOfMonth = days.Split(',').Where(y => y != "Last").Select(x => Int32.Parse(x)).ToArray();

                TaskDefinition tskDef = ts.NewTask();
                tskDef.RegistrationInfo.Description = taskDescription;
                MonthlyTrigger mon = new MonthlyTrigger(1, MonthsOfTheYear.AllMonths) ;

                mon.MonthsOfYear = MonthsOfTheYear.AllMonths; // Set to run all year around.
                mon.DaysOfMonth = daysOfMonth;              // Max of 31 in any given month.
                // "Last" is carried only by this flag, so "Last" alone gives an empty day list
                // plus the last-day flag.
                if (lastDayOfMonth) mon.RunOnLastDayOfMonth = true;
                mon.StartBoundary = runTime;

                tskDef.Triggers.Add(mon);

                tskDef.Principal.UserId = "LocalService";
                tskDef.Principal.LogonType = TaskLogonType.ServiceAccount;

                RegisterTask(taskName, ts, tskDef);
            }
            return true;
        }

        private static void RegisterTask(string taskName, TaskService taskService, TaskDefinition taskDefinition)
        {
            string pathToLauncher = Path.Combine(Utilities.GetEXEDirectory(), "ScheduleRunner.exe").ToString();
            // The task name is the only argument to the runner, so it has to identify the task on
            // its own.
            taskDefinition.Actions.Add(new ExecAction(pathToLauncher, taskName, null));
            // The folder must exist before registering under it; on the older API this call does
            // nothing.
            MakePegasusFolder(taskService);

            if (IsV1()) // Windows Vista and earlier
            {
                taskService.RootFolder.RegisterTaskDefinition(@"PegTask " + taskName, taskDefinition);
            }
            else
            {
                taskService.GetFolder("Pegasus").RegisterTaskDefinition(taskName, taskDefinition);
            }

        }

        private static void MakePegasusFolder(TaskService ts)
        {
            if (!IsV1() && (!ts.RootFolder.SubFolders.Exists("Pegasus")))
            {
                ts.RootFolder.CreateFolder("Pegasus", (string)null, true);
            }
        }

        private static bool IsV1()
        {
            // Windows Vista and earlier.
            return Environment.OSVersion.Version.Major < 6;
        }
    }
}
