/*
 * Drives the scheduler client through saving, listing, deleting, running, queuing, chaining and
 * stall handling. Results are checked in three places: the XML replies, the task registration
 * files under TaskService.StorePath, and the Notifications.txt file. The constructor runs before
 * every test and points the registry paths and the store path at the test output and fixture data
 * folders. Save builds the task XML, and List, Id, History and LastReport parse the replies. Id
 * looks a task up by name, and the database is shared across the collection, so every test uses
 * its own task names.
 */
using Microsoft.Win32;
using Microsoft.Win32.TaskScheduler;
using Pegasus.Scheduler.EF;
using System;
using System.Diagnostics;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Security;
using System.Threading;
using System.Xml.Linq;
using Xunit;

namespace Pegasus.Scheduler.Tests
{
    [Collection("Service")]
    public class TasksTests
    {
        private readonly ServiceFixture service;
        /// <summary>
        /// The test output folder serves as both the static server path and the builder path, so
        /// Taskrunner.exe and BuildRunner.log are expected there.
        /// </summary>
        private readonly string bin = AppDomain.CurrentDomain.BaseDirectory;

        public TasksTests(ServiceFixture service)
        {
            this.service = service;
            // The ERP's paths for version "SQL" (Taskrunner.exe and the system folder) and the builder's path.
            Registry.SetValue(@"HKEY_LOCAL_MACHINE\SOFTWARE\Pegasus\Server SQL\System", "PathToServerStatic", bin);
            Registry.SetValue(@"HKEY_LOCAL_MACHINE\SOFTWARE\Pegasus\Server SQL\System", "PathToServerDynamic", Path.Combine(service.DataPath, "erp"));
            Registry.SetValue(@"HKEY_LOCAL_MACHINE\SOFTWARE\Pegasus\Builder", "Service Path", bin);
            // Registration files go to this folder; Registration reads them from its "Pegasus"
            // subfolder.
            TaskService.StorePath = Path.Combine(service.DataPath, "TaskScheduler");
        }

        /// <summary>
        /// A missing file reads as empty, so DoesNotContain checks pass before any notification is
        /// written.
        /// </summary>
        private string Notifications => File.Exists(NotificationsFile) ? File.ReadAllText(NotificationsFile) : string.Empty;
        private string NotificationsFile => Path.Combine(service.DataPath, "erp", "system", "Notifications.txt");
        private static string Registration(string name) => Path.Combine(TaskService.StorePath, "Pegasus", name + ".xml");

        /// <summary>Saves a task; params as "name=value;..." with "~" for a new line.</summary>
        private string Save(string name, string type, string schedule, string parameters, string id = "?", string owner = "tests")
        {
            // Version=SQL is prepended unless a version is given, and AppUser=tester is always
            // added. Each pair is split at its first '=' only, so INI values may contain '='. "~"
            // becomes a newline and the text is XML-escaped, so "<Company>" arrives as a literal.
            // For example, "Companies=01A;CopyPAYE=1" yields four Param elements.
            string ps = string.Join("", ((parameters.Contains("Version=") ? "" : "Version=SQL;") + "AppUser=tester;" + parameters).Split(new[] { ';' }, StringSplitOptions.RemoveEmptyEntries)
                .Select(p => p.Split(new[] { '=' }, 2))
                .Select(p => $"<Param name=\"{p[0]}\">{SecurityElement.Escape(p[1].Replace("~", "\n"))}</Param>"));
            // The default id "?" creates a task, while passing an existing id updates it. The
            // reply string is returned as is and reads "True" on success.
            return service.Client.SaveTask($"<Tasks><Task id=\"{id}\" name=\"{name}\" description=\"{name} task\" owner=\"{owner}\">" +
                $"<Type>{type}</Type><Schedule {schedule}/><Params>{ps}</Params></Task></Tasks>");
        }

        private XElement[] List(string filter) => XElement.Parse(service.Client.GetTaskList(filter)).Elements("Task").ToArray();
        /// <summary>
        /// Single throws when no task or more than one task has this name.
        /// </summary>
        private int Id(string name) => (int)List("name=" + name).Single().Attribute("id");
        private XElement[] History(string name, bool last = false) => XElement.Parse(service.Client.GetTaskHistory(Id(name), last)).Element("Task").Elements("History").ToArray();
        private string LastReport(string name) => (string)History(name, true).Single().Attribute("report");

        private const string Planned = "mode=\"weekdays\" days=\"MTWTF--\" time=\"21:00\" enabled=\"1\"";

        [Fact]
        public void SaveTaskRegistersPlannedTasksWithNotificationsAndReplacesThem()
        {
            // The service's threads take a culture whose date separator is a dot.
            CultureInfo.DefaultThreadCurrentCulture = new CultureInfo("de-DE");
            try
            {
                // The finally resets the default culture so later tests don't run under de-DE.
                SavePlannedTasks();
            }
            finally
            {
                CultureInfo.DefaultThreadCurrentCulture = null;
            }
        }

        private void SavePlannedTasks()
        {
            Assert.Equal("True", Save("Plan", "TidyS", Planned, "Notify=Message only|Going down;NotificationScope=Plan;Companies=01A"));
            XElement task = List("name=Plan").Single();
            Assert.Equal("weekdays", (string)task.Element("Schedule").Attribute("mode"));
            Assert.Equal("Message only|Going down", task.Descendants("Param").Single(p => (string)p.Attribute("name") == "Notify").Value);
            string xml = File.ReadAllText(Registration("Plan"));
            Assert.Contains("<DaysOfWeek>Monday, Tuesday, Wednesday, Thursday, Friday</DaysOfWeek>", xml);
            Assert.Contains("<Arguments>Plan</Arguments>", xml);
            // A "Message only" notification writes an M line with the user, task name and scope,
            // which the monthdays save below replaces with an L line.
            Assert.Contains("\ttester\tM\tPlan\t3\t23456\t", Notifications);

            // Saved again as monthdays: the registration and notifications are replaced.
            Save("Plan", "TidyS", "mode=\"monthdays\" days=\"1,15,Last\" time=\"06:30\" enabled=\"1\"",
                "Notify=Lockout only;NotificationScope=Plan;Companies=01A", Id("Plan").ToString());
            xml = File.ReadAllText(Registration("Plan"));
            // "Last" is left out of DaysOfMonth and becomes RunOnLastDayOfMonth instead.
            Assert.Contains("<DaysOfMonth>1,15</DaysOfMonth>", xml);
            Assert.Contains("<RunOnLastDayOfMonth>true</RunOnLastDayOfMonth>", xml);
            Assert.DoesNotContain("\tM\tPlan\t3\t", Notifications);
            Assert.Contains("\tL\tPlan\t4\t1" + new string('0', 13) + "1" + new string('0', 16) + "1\t", Notifications);

            // A single run date; disabled leaves neither registration nor notification.
            Save("Plan", "TidyS", "mode=\"single\" days=\"25/12/2030\" time=\"14:30\" enabled=\"1\"", "Notify=None;Companies=01A", Id("Plan").ToString());
            Assert.Contains("<StartBoundary>2030-12-25T14:30:00</StartBoundary>", File.ReadAllText(Registration("Plan")));
            Assert.DoesNotContain("\tPlan\t", Notifications);
            Save("Plan", "TidyS", "mode=\"single\" days=\"25/12/2030\" time=\"14:30\" enabled=\"0\"", "Notify=None;Companies=01A", Id("Plan").ToString());
            Assert.False(File.Exists(Registration("Plan")));

            // A task that was queued is planned when saved again with a schedule.
            Save("Requeued", "TidyS", "mode=\"queued\" band=\"R\" enabled=\"0\"", "Companies=01A");
            Assert.Equal("True", Save("Requeued", "TidyS", Planned, "Companies=01A", Id("Requeued").ToString()));
            Assert.True(File.Exists(Registration("Requeued")));
        }

        [Fact]
        public void GetTaskListFiltersAndDeleteRemovesTasks()
        {
            Save("List one", "TidyS", Planned, "Version=VFP3;Companies=01A", owner: "lister");
            Save("List two", "TidyS", "mode=\"queued\" band=\"L\" enabled=\"1\"", "Version=VFP3;Companies=01A", owner: "lister");
            // At least two, because tasks saved by other tests in the collection are listed too.
            Assert.True(List("").Length >= 2);
            Assert.Equal(2, List("owner=lister").Length);
            Assert.Equal("List one", (string)List("version=VFP3").Single().Attribute("name"));
            Assert.Single(List("id=" + Id("List two")));

            // An unknown name gives an empty string, while a real delete returns "True".
            Assert.Equal(string.Empty, service.Client.DeleteTaskByName("No such task"));
            Assert.Equal("True", service.Client.DeleteTaskByName("List one"));
            Assert.False(File.Exists(Registration("List one")));
            Assert.Equal("True", service.Client.DeleteTask(Id("List two")));
            Assert.Empty(List("owner=lister"));
        }

        /// <summary>
        /// Each row gives a task type, its parameters and the expected report text. That text is
        /// split at '|' and every piece, with '~' turned into spaces, must appear in the last
        /// report. In the *Export row, Token-Company replaces the &lt;Company&gt; placeholder, so
        /// File=ACME is expected.
        /// </summary>
        [Theory]
        [InlineData("UDS", "Companies=01A,01B,02A,01C;CopyPAYE=1", "[Task1]~Name=UDS~System=1~Companies=AB~CopyPAYE=TRUE~UpdatePDF=FALSE|[Task3]~Name=UDS~System=1~Companies=C")]
        [InlineData("Backup", "Companies=01A,01B,03C;PDM=1;BackupTo=/backup", "[Task1]~Name=Backup~System=1~Companies=AB~PDM=TRUE~PDF=FALSE|[Task2]~Name=Backup~System=3~Companies=C|BackupTo=/backup~UserName=tester")]
        [InlineData("TidyPWX", "Companies=01A,02B;OverrideDays=1;RetainDays=30", "[Task2]~Name=ReorganisePWX~System=2~Company=B~UseDefaultDays=FALSE~RetainDays=30")]
        [InlineData("TidyFS", "Companies=02C;ZeroiseTurnover=1;PeriodEndDate=31/01/2024", "Name=SalesPeriodEnd~System=2~Company=C~ZeroiseTurnover=TRUE|PeriodEndDate=31/01/2024~DaysThisPeriod=0")]
        [InlineData("TidyFP", "Companies=01A;BlockPostingsToNominal=1", "Name=PurchasePeriodEnd~System=1~Company=A~ZeroiseTurnover=FALSE~BlockPostingToNL=TRUE")]
        [InlineData("TidyN", "Companies=03A;BlockPostingsFromSales=1;ProcessingDate=01/02/2024", "Name=NominalPeriodEnd~System=3~Company=A~ProcessingDate=01/02/2024|BlockPeriodFromSales=TRUE")]
        [InlineData("TidyS", "Companies=04D;TidyVATFiles=1;EventLogDate=01/01/2024", "Name=SystemTidy~System=4~Company=D|EventLogDate=01/01/2024~ExchangeRateFiles=FALSE~TaxFiles=TRUE")]
        [InlineData("NRebPeriods", "Companies=01A,12B", "[Task2]~Name=RebuildNominalPeriods~System=12~Company=B")]
        [InlineData("NRebHistory", "Companies=01A", "[Task1]~Name=RebuildNominalHistory~System=1~Company=A")]
        [InlineData("*Export", "INI=[Task1]~Name=Export~File=<Company>;Option=x|Company;Token-Company=ACME;EXE=[ServerStatic]/Taskrunner.exe", "[Task1]~Name=Export~File=ACME")]
        public void RunTaskNowWritesTheWorkersSectionsAndRecordsThePass(string type, string parameters, string expected)
        {
            string name = "Run " + type;
            Save(name, type, Planned, parameters);
            // RunTaskNow takes a task name and returns "True" once the run has been started.
            Assert.Equal("True", service.Client.RunTaskNow(name));

            Assert.Equal("Pass", (string)History(name, true).Single().Attribute("results"));
            string report = LastReport(name);
            foreach (string part in expected.Split('|'))
                Assert.Contains(part.Replace("~", " "), report);
        }

        [Fact]
        public void HistoryKeepsEveryRunWithItsResult()
        {
            // The INI line Result=WARNING makes this run a Warning; the task is then re-saved
            // under the same id with Result=FAIL.
            Save("Warns", "*Custom", Planned, "INI=[Task1]~Result=WARNING~[Task2]");
            service.Client.RunTaskNow("Warns");
            Save("Warns", "*Custom", Planned, "INI=[Task1]~Result=FAIL", Id("Warns").ToString());
            service.Client.RunTaskNow("Warns");

            // History is ordered by id so the two results are checked in the order the runs took
            // place.
            Assert.Equal(new[] { "Warning", "Fail" }, History("Warns").OrderBy(h => (int)h.Attribute("id")).Select(h => (string)h.Attribute("results")));
            Assert.Equal("Fail", (string)History("Warns", true).Single().Attribute("results"));
        }

        [Fact]
        public void BuildProcessRunsTheBuilderWithTheTaskName()
        {
            Save("Nightly build", "BuildProcess", Planned, string.Empty);
            service.Client.RunTaskNow("Nightly build");

            Assert.Equal("Pass", (string)History("Nightly build", true).Single().Attribute("results"));
            Assert.Contains(" Nightly build", File.ReadAllText(Path.Combine(bin, "BuildRunner.log")));
        }

        [Fact]
        public void RunTaskNowSkipsDisabledTasksAndHonoursTheLockout()
        {
            // A disabled task run on demand leaves no history.
            Save("Off", "*Custom", Planned.Replace("enabled=\"1\"", "enabled=\"0\""), "INI=[Task1]");
            service.Client.RunTaskNow("Off");
            Assert.Empty(History("Off"));

            // A lockout that is on now lets the task run and is shortened after it; one later today doesn't.
            string now = "mode=\"weekdays\" days=\"MTWTFSS\" time=\"" + DateTime.Now.ToString("HH:mm") + "\" enabled=\"1\"";
            Save("Locked", "*Custom", now, "INI=[Task1];Notify=Lockout only;NotificationScope=All");
            service.Client.RunTaskNow("Locked");
            Assert.Single(History("Locked"));
            Assert.Matches(@"\tL\tAll\t3\t1234567\t\d\d/\d\d/\d{4}\t\d\d:\d\d\t2\t", Notifications);

            // The same schedule three hours ahead: its lockout has not started, so the task does
            // not run.
            Save("Later", "*Custom", now.Replace(DateTime.Now.ToString("HH:mm"), DateTime.Now.AddHours(3).ToString("HH:mm")), "INI=[Task1];Notify=Lockout only;NotificationScope=All");
            service.Client.RunTaskNow("Later");
            Assert.Empty(History("Later"));
        }

        [Fact]
        public void ChainedTasksFollowTheirStopRules()
        {
            Save("Pass", "*Custom", Planned, "INI=[Task1]");
            Save("Warn", "*Custom", Planned, "INI=[Task1]~Result=WARNING");
            Save("Fail", "*Custom", Planned, "INI=[Task1]~Result=FAIL");
            Save("Suspended", "*Custom", Planned.Replace("enabled=\"1\"", "enabled=\"0\""), "INI=[Task1]");
            Save("Missing", "*Custom", Planned, "EXE=/nowhere/Missing.exe");

            // Steps are "task|mode" pairs separated by commas. Chain saves a ChainedTasks task
            // with them, runs it, checks its latest result and returns that run's report.
            string Chain(string name, string steps, string result)
            {
                Save(name, "ChainedTasks", Planned, "Steps=" + steps);
                service.Client.RunTaskNow(name);
                XElement last = History(name, true).Single();
                Assert.Equal(result, (string)last.Attribute("results"));
                return (string)last.Attribute("report");
            }

            // SE carries on after a warning and stops after a failure.
            string log = Chain("Chain SE", "Pass|SE,Warn|SE,Fail|SE,Pass|SE", "Fail");
            Assert.Contains("Step \"Pass\" was skipped because previous step \"Fail\" failed", log);
            Assert.Contains("Stopped Chain early", log);
            // A step whose program can't start has failed.
            log = Chain("Chain unstarted", "Missing|SE,Pass|SE", "Fail");
            Assert.Contains("Step \"Pass\" was skipped because previous step \"Missing\" failed", log);
            // SW stops after a warning.
            log = Chain("Chain SW", "Warn|SW,Pass|SW", "Warning");
            Assert.Contains("Step \"Pass\" was skipped because previous step \"Warn\" completed with warnings", log);
            // Other modes carry on; a suspended step is skipped; the last step never stops the chain.
            log = Chain("Chain on", "Fail|C,Suspended|SE,Pass|SE,Fail|SE", "Fail");
            Assert.Contains("Step \"Suspended\" was skipped because it is Suspended", log);
            Assert.Contains("Chain completed", log);
            Assert.Contains("Passed:  Pass", log);
            // The steps of a chain keep no history of their own.
            Assert.Empty(History("Pass"));
        }

        [Fact]
        public void QueuedTasksRunInSequenceAndShowAsRunning()
        {
            // Both tasks go into band Q, which the list shows as the mode "Queued Q".
            const string queued = "mode=\"queued\" band=\"Q\" enabled=\"1\"";
            // Sleep=3000 keeps the first task running long enough to be seen as running.
            Save("Queued first", "*Custom", queued, "INI=[Task1]~Sleep=3000");
            Save("Queued second", "*Custom", queued, "INI=[Task1]");
            Assert.Equal("Queued Q", (string)List("name=Queued second").Single().Element("Schedule").Attribute("mode"));

            var watch = Stopwatch.StartNew();
            // Polls for up to 30 seconds until the queue has started the first task.
            while (service.Client.TaskIsRunning(Id("Queued first")) != "True" && watch.Elapsed.TotalSeconds < 30)
                Thread.Sleep(100);
            Assert.Equal("True", service.Client.TaskIsRunning(Id("Queued first")));
            // Uses the same stopwatch, so the two waits together take no more than 40 seconds.
            while (History("Queued second").Length == 0 && watch.Elapsed.TotalSeconds < 40)
                Thread.Sleep(250);

            Assert.Equal("False", service.Client.TaskIsRunning(Id("Queued first")));
            // A lower history id for the first task shows that the queue ran the tasks in order;
            // afterwards, a queued task that has run lists as "Unplanned".
            Assert.True((int)History("Queued first").Single().Attribute("id") < (int)History("Queued second").Single().Attribute("id"));
            Assert.Equal("Unplanned", (string)List("name=Queued second").Single().Element("Schedule").Attribute("mode"));
        }

        [Fact]
        public void QueueCarriesOnAfterAPassThatFails()
        {
            // A task of an unknown type makes the queue's pass throw; put right, it runs.
            Save("Mistyped", "Bogus", "mode=\"queued\" band=\"M\" enabled=\"1\"", string.Empty);
            // The wait gives the queue time to try the mistyped task before it is corrected, so
            // the later run shows that the queue is still working.
            Thread.Sleep(10000);
            Save("Mistyped", "*Custom", "mode=\"queued\" band=\"M\" enabled=\"1\"", "INI=[Task1]", Id("Mistyped").ToString());
            var watch = Stopwatch.StartNew();
            while (History("Mistyped").Length == 0 && watch.Elapsed.TotalSeconds < 25)
                Thread.Sleep(250);
            Assert.Single(History("Mistyped"));
        }

        [Fact]
        public void StalledRunsAreMarkedFailedAndTheirLockoutShortened()
        {
            string now = "mode=\"weekdays\" days=\"MTWTFSS\" time=\"" + DateTime.Now.ToString("HH:mm") + "\" enabled=\"1\"";
            Save("Stalled", "*Custom", now, "INI=[Task1];Notify=Lockout only;NotificationScope=Stalled");
            // Adds an event with type and status "A" from ten minutes ago directly through EF,
            // which TaskIsRunning reports as a task still running.
            using (Context context = ContextWrapper.NewContext())
            {
                EF.Task task = context.Tasks.First(x => x.Name == "Stalled");
                context.TaskEvents.Add(new TaskEvent { Task = task, EventType = "A", Status = "A", When = DateTime.UtcNow.AddMinutes(-10) });
                context.SaveChanges();
            }
            Assert.Equal("True", service.Client.TaskIsRunning(Id("Stalled")));

            // Called directly, this finds the open run, records it as failed and shortens the
            // task's lockout notification.
            TasksManager.MarkAllTasksInactive();

            Assert.Equal("False", service.Client.TaskIsRunning(Id("Stalled")));
            XElement last = History("Stalled", true).Single();
            Assert.Equal("Fail", (string)last.Attribute("results"));
            Assert.StartsWith("*Task did not complete", (string)last.Attribute("report"));
            Assert.Matches(@"\tL\tStalled\t3\t\d+\t[^\t]+\t[^\t]+\t10\t", Notifications);
        }
    }
}
