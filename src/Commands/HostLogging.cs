/*
 * Writes timestamped INFO and ERROR entries to MtdLog.txt in the folder named by the DataPath
 * scheduler setting, appending one entry per call.
 */
using System;
using System.IO;
using Pegasus.HMRCRestInterfaces;

namespace Pegasus.Scheduler.Commands
{
    public class HostLogging : IHostLogging
    {
        private string _logName;

        public HostLogging()
        {
            // The path is fixed when the object is built, so this instance does not pick up a
            // later change to DataPath.
            _logName = Path.Combine(Utilities.GetSchedulerSetting("DataPath"), "MtdLog.txt");
        }

        public void LogError(string action, string message, string formattedException)
        {
            var timeStamp = DateTime.Now.ToString("dd/MM/yyyy HH:mm:ss.fff");
            // AppendAllText opens, appends to and closes the file on each call, and creates it if
            // missing. The exception text goes on its own line after the message.
            File.AppendAllText(_logName, "ERROR " + timeStamp + " " + action + ": " + message + "\r\n" + formattedException + "\r\n");
        }

        public void LogInfo(string action, string message)
        {
            var timeStamp = DateTime.Now.ToString("dd/MM/yyyy HH:mm:ss.fff");
            // The two spaces after INFO keep the timestamp column aligned with ERROR entries.
            File.AppendAllText(_logName, "INFO  " + timeStamp + " " + action + ": " + message + "\r\n");
        }
    }
}
