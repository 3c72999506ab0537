/*
 * Writes timestamped INFO and ERROR entries to DpsLog.txt in the DataPath folder, so these entries
 * are kept apart from the MtdLog.txt written by HostLogging.
 */
using System;
using System.IO;
using System.Security.Cryptography;
using Pegasus.HMRCXmlInterfaces;
using Pegasus.Scheduler.EF;
using IToken = Pegasus.HMRCXmlInterfaces.IToken;

namespace Pegasus.Scheduler.Commands
{
    public class HostLoggingDps : IHostLogging
    {
        private readonly string _logName;

        public HostLoggingDps()
        {
            // The path is resolved once here, so a later change to the DataPath setting does not
            // move this instance's log.
            _logName = Path.Combine(Utilities.GetSchedulerSetting("DataPath"), "DpsLog.txt");
        }

        public void LogError(string action, string message, string formattedException)
        {
            var timeStamp = DateTime.Now.ToString("dd/MM/yyyy HH:mm:ss.fff");
            // Each call opens, appends to and closes the file, creating it when absent. The
            // exception text follows on the next line.
            File.AppendAllText(_logName, "ERROR " + timeStamp + " " + action + ": " + message + "\r\n" + formattedException + "\r\n");
        }

        public void LogInfo(string action, string message)
        {
            var timeStamp = DateTime.Now.ToString("dd/MM/yyyy HH:mm:ss.fff");
            // The padding after INFO lines the timestamp up with ERROR entries.
            File.AppendAllText(_logName, "INFO  " + timeStamp + " " + action + ": " + message + "\r\n");
        }
    }
}
