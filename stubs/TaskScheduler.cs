// Stand-in for the Windows Task Scheduler wrapper (Microsoft.Win32.TaskScheduler), which only wraps
// the Windows COM service. Only the members WindowsScheduler calls; each registered definition is
// kept as one XML file per task under a folder (TaskService.StorePath) where it can be read back.
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Xml.Linq;

namespace Microsoft.Win32.TaskScheduler
{
    [Flags]
    public enum DaysOfTheWeek : short
    {
        Sunday = 1, Monday = 2, Tuesday = 4, Wednesday = 8, Thursday = 16, Friday = 32, Saturday = 64, AllDays = 127
    }

    [Flags]
    public enum MonthsOfTheYear : short
    {
        January = 1, February = 2, March = 4, April = 8, May = 16, June = 32, July = 64, August = 128,
        September = 256, October = 512, November = 1024, December = 2048, AllMonths = 4095
    }

    public enum TaskLogonType { None = 0, Password = 1, S4U = 2, InteractiveToken = 3, Group = 4, ServiceAccount = 5 }

    public class TaskService : IDisposable
    {
        /// <summary>Folder holding the registered tasks; TASKSCHEDULER_STORE overrides the default.</summary>
        public static string StorePath = Environment.GetEnvironmentVariable("TASKSCHEDULER_STORE")
            ?? Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.CommonApplicationData), "TaskScheduler", "Tasks");

        public TaskFolder RootFolder => new TaskFolder(StorePath);

        public TaskFolder GetFolder(string folderName)
        {
            string path = Path.Combine(StorePath, folderName);
            if (!Directory.Exists(path))
                throw new DirectoryNotFoundException("Task folder not found: " + folderName);
            return new TaskFolder(path);
        }

        public TaskDefinition NewTask() => new TaskDefinition();

        /// <summary>
        /// Dispose does nothing in this stub, unlike the library, where it releases the connection
        /// to the Task Scheduler service.
        /// </summary>
        public void Dispose() { }
    }

    public class TaskFolder
    {
        private readonly string path;

        internal TaskFolder(string path) { this.path = path; Directory.CreateDirectory(path); }

        public TaskFolderCollection SubFolders => new TaskFolderCollection(path);

        /// <summary>
        /// The sddlForm argument is ignored here, so the folder gets no security descriptor; the
        /// library applies the given SDDL to the new folder.
        /// </summary>
        public TaskFolder CreateFolder(string subFolderName, string sddlForm, bool exceptionOnExists)
        {
            string sub = Path.Combine(path, subFolderName);
            if (Directory.Exists(sub) && exceptionOnExists)
                throw new IOException("Task folder exists: " + subFolderName);
            return new TaskFolder(sub);
        }

        /// <summary>
        /// Writes this stub's own reduced XML rather than the Task Scheduler schema and returns
        /// nothing, whereas the library registers the task with the Task Scheduler service and
        /// returns the registered Task.
        /// </summary>
        public void RegisterTaskDefinition(string taskName, TaskDefinition definition)
        {
            File.WriteAllText(Path.Combine(path, taskName + ".xml"), definition.ToXml().ToString());
        }

        public void DeleteTask(string taskName, bool exceptionOnNotExists)
        {
            string file = Path.Combine(path, taskName + ".xml");
            if (File.Exists(file))
                File.Delete(file);
            else if (exceptionOnNotExists)
                throw new FileNotFoundException("Task not found: " + taskName);
        }
    }

    public class TaskFolderCollection
    {
        private readonly string path;

        internal TaskFolderCollection(string path) { this.path = path; }

        public bool Exists(string folderName) => Directory.Exists(Path.Combine(path, folderName));
    }

    public class TaskDefinition
    {
        public RegistrationInfo RegistrationInfo { get; } = new RegistrationInfo();
        public TaskCollection<Trigger> Triggers { get; } = new TaskCollection<Trigger>();
        public TaskCollection<Action> Actions { get; } = new TaskCollection<Action>();
        public TaskPrincipal Principal { get; } = new TaskPrincipal();

        internal XElement ToXml()
        {
            return new XElement("Task",
                new XElement("RegistrationInfo", new XElement("Description", RegistrationInfo.Description)),
                new XElement("Triggers", Triggers.Select(x => x.ToXml())),
                new XElement("Principal", new XElement("UserId", Principal.UserId), new XElement("LogonType", Principal.LogonType)),
                new XElement("Actions", Actions.Select(x => x.ToXml())));
        }
    }

    public class TaskCollection<T> : List<T> { }

    public class RegistrationInfo
    {
        public string Description { get; set; }
    }

    public class TaskPrincipal
    {
        public string UserId { get; set; }
        public TaskLogonType LogonType { get; set; }
    }

    public abstract class Trigger
    {
        public DateTime StartBoundary { get; set; }

        internal virtual XElement ToXml()
        {
            return new XElement(GetType().Name, new XElement("StartBoundary", StartBoundary.ToString("s")));
        }
    }

    public class TimeTrigger : Trigger
    {
        public TimeTrigger(DateTime startBoundary) { StartBoundary = startBoundary; }
    }

    public class WeeklyTrigger : Trigger
    {
        public DaysOfTheWeek DaysOfWeek { get; set; }
        public short WeeksInterval { get; set; }

        public WeeklyTrigger(DaysOfTheWeek daysOfWeek, short weeksInterval) { DaysOfWeek = daysOfWeek; WeeksInterval = weeksInterval; }

        internal override XElement ToXml()
        {
            XElement x = base.ToXml();
            x.Add(new XElement("DaysOfWeek", DaysOfWeek), new XElement("WeeksInterval", WeeksInterval));
            return x;
        }
    }

    public class MonthlyTrigger : Trigger
    {
        public int[] DaysOfMonth { get; set; }
        public MonthsOfTheYear MonthsOfYear { get; set; }
        public bool RunOnLastDayOfMonth { get; set; }

        public MonthlyTrigger(int dayOfMonth, MonthsOfTheYear monthsOfYear) { DaysOfMonth = new[] { dayOfMonth }; MonthsOfYear = monthsOfYear; }

        internal override XElement ToXml()
        {
            XElement x = base.ToXml();
            x.Add(new XElement("DaysOfMonth", string.Join(",", DaysOfMonth)), new XElement("MonthsOfYear", MonthsOfYear),
                new XElement("RunOnLastDayOfMonth", RunOnLastDayOfMonth));
            return x;
        }
    }

    public abstract class Action
    {
        internal abstract XElement ToXml();
    }

    public class ExecAction : Action
    {
        public string Path { get; set; }
        public string Arguments { get; set; }
        public string WorkingDirectory { get; set; }

        public ExecAction(string path, string arguments, string workingDirectory) { Path = path; Arguments = arguments; WorkingDirectory = workingDirectory; }

        internal override XElement ToXml()
        {
            return new XElement("Exec", new XElement("Command", Path), new XElement("Arguments", Arguments),
                new XElement("WorkingDirectory", WorkingDirectory));
        }
    }
}
