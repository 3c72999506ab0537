/*
 * Runs an external build program for a task and records the outcome as task events. The program's
 * folder comes from a registry value read through the 32-bit view of the local-machine hive. When
 * that folder is found, a start event typed A is saved first. The program then runs with the task
 * name as its argument, and the same event is rewritten as the latest result, typed L with status
 * P or F. When the folder is missing, one failing L event is added instead. RunTask returns true
 * in both cases.
 */
using System;
using System.Linq;
using Microsoft.Win32;
using Pegasus.Scheduler.EF;

namespace Pegasus.Scheduler.Runner
{
    internal class CWorkerBuildProcess : IWorkerEx
    {
        public bool RunTask(Context context, Task task, bool partOfChain)
        {
            string serviceFolder = GetBuilderRegistryString("Service Path", string.Empty);  // Get path to Builder Service
            const string OPProgram = "BuildRunner.exe";  // Name of Builder Service EXE

            string result = string.Empty;
            string text = string.Empty;

            // An empty string means GetBuilderRegistryString fell back to its default, because the
            // key or value is absent or because reading it threw.
            if (serviceFolder != string.Empty)
            {
                TaskEvent taskEvent = null;

                taskEvent = new TaskEvent();
                taskEvent.Status = "A";
                taskEvent.EventType = "A";
                taskEvent.When = DateTime.Now;
                taskEvent.Task = task;

                task.TaskEvents.Add(taskEvent);
                context.SaveChanges();

                if (!Utilities.RunCommandWithArgs(serviceFolder, OPProgram, task.Name))
                {
                    result = "F";
                    text = Utilities.GetLastError();
                }
                else
                {
                    result = "P";
                    text = string.Empty;
                }

                // The new event is still typed A at this point, so this lookup can only demote an
                // older L event.
                if (task.TaskEvents.Any(x => x.EventType == "L"))
                {
                    task.TaskEvents.First(x => x.EventType == "L").EventType = "H";
                }

                taskEvent.EventType = "L";

                taskEvent.Status = result;
                taskEvent.StatusText = text;

                taskEvent.LogFile = string.Empty;

                taskEvent.When = DateTime.Now;
            }
            else
            {
                // Demoting before the new L event is added keeps First from picking the new one.
                if (task.TaskEvents.Any(x => x.EventType == "L"))
                {
                    task.TaskEvents.First(x => x.EventType == "L").EventType = "H";
                }

                TaskEvent taskEvent = null;

                taskEvent = new TaskEvent();
                taskEvent.Status = "F";
                taskEvent.StatusText = "Unable to determine location for " + OPProgram;
                taskEvent.EventType = "L";
                taskEvent.When = DateTime.Now;
                taskEvent.Task = task;

                task.TaskEvents.Add(taskEvent);
            }

            context.SaveChanges();
            return true;

        }

        internal static string GetBuilderRegistryString(string registryValue, string defaultIfMissing)
        {
            string result = defaultIfMissing;

            try
            {
                using (RegistryKey b = RegistryKey.OpenBaseKey(RegistryHive.LocalMachine, RegistryView.Registry32))
                using (RegistryKey r = b.OpenSubKey(@"SOFTWARE\Pegasus\Builder"))
                {
                    if (r != null)
                        result = r.GetValue(registryValue).ToString();
                }
            }
            catch { }

            return result;
        }

    }
}
