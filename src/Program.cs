/*
 * Starts and stops the scheduler, either from the service control manager through SchedulerService
 * or from Main in console mode. Both routes use the same Start, which records the console flag and
 * begins configuration before writing a start entry. They also share the same Stop, which sets the
 * stopping flag, closes communication channels and disables the queue and background
 * transformations. Log entries go to the Windows event log and, in console mode, to the console as
 * well.
 */
using Pegasus.Scheduler.Transformation;
using System;
using System.Diagnostics;
using System.ServiceProcess;

namespace Pegasus.Scheduler
{
    /// <summary>
    /// The start: runs as a Windows service, or with "console" in the console until Enter is pressed.
    /// </summary>
    internal static class Program
    {
        private const string EventSource = "Pegasus Scheduler";

        /// <summary>
        /// Stays null in console mode, which is how ServiceStop tells the two ways of running
        /// apart.
        /// </summary>
        private static SchedulerService service;

        private static bool consoleMode;

        private static void Main(string[] args)
        {
            if (args.Length > 0 && args[0].Equals("console", StringComparison.OrdinalIgnoreCase))
            {
                Start(true);
                Console.WriteLine("Press Enter to stop");
                Console.ReadLine();
                Stop();
            }
            else
            {
                service = new SchedulerService();
                ServiceBase.Run(service);
            }
        }

        internal static void Start(bool inConsole)
        {
            consoleMode = inConsole;
            ConfigurationManager.AsyncFullInitialize();
            WriteToEventLog($"Scheduler {ConfigurationManager.FullVersionNumber} built {ConfigurationManager.BuiltDateTimeFormatted} started. "
                + CommunicationsManager.SummaryForLog() + " net.tcp:51920/PSc", EventLogEntryType.Information);
        }

        internal static void Stop()
        {
            ConfigurationManager.ServiceStopping = true;
            CommunicationsManager.CloseChannels();
            QueueManager.DisableQueue();
            BackgroundTransformer.DisableTransformations();
        }

        /// <summary>
        /// Under the service this goes through ServiceBase.Stop, which calls OnStop and so Stop; in
        /// console mode Stop runs directly while Main still waits for Enter.
        /// </summary>
        internal static void ServiceStop()
        {
            if (service != null)
            {
                service.Stop();
            }
            else
            {
                Stop();
            }
        }

        internal static void WriteToEventLogWarning(string message)
        {
            WriteToEventLog(message, EventLogEntryType.Warning);
        }

        internal static void WriteToEventLogError(string message)
        {
            WriteToEventLog(message, EventLogEntryType.Error);
        }

        private static void WriteToEventLog(string message, EventLogEntryType type)
        {
            if (consoleMode)
            {
                Console.WriteLine($"{DateTime.Now:G} {type}: {message}");
            }
            try
            {
                // Any exception from writing the entry is swallowed, so a failed log write does
                // not reach the caller; in console mode the message has already been printed.
                EventLog.WriteEntry(EventSource, message, type);
            }
            catch
            {
                // No event log to write to
            }
        }

        private class SchedulerService : ServiceBase
        {
            internal SchedulerService()
            {
                ServiceName = "PegasusScheduler";
            }

            protected override void OnStart(string[] args)
            {
                Start(false);
            }

            protected override void OnStop()
            {
                Stop();
            }
        }
    }
}
