/*
 * Implements the scheduler contract that remote clients call. Each request is passed straight to
 * the task, setting, message, configuration or command managers, and their result is returned. A
 * few members add logic of their own: saving the email server type calls EnableMessaging, resend
 * requests are split out of one string, and email tests pick a transport from the settings and
 * return its test result.
 */
using Pegasus.Scheduler.Messaging;
using System.Collections.Generic;
using System.Linq;

namespace Pegasus.Scheduler
{
    /// <summary>
    /// One instance lives per client session, and it keeps no fields of its own.
    /// </summary>
    public class WCFServiceMessage : ISchedulerMessage
    {
        public string GetTaskList(string filtering)
        {
            return TasksManager.GetTaskList(filtering);
        }

        public string DeleteTask(int taskID)
        {
            return TasksManager.DeleteTask(taskID);
        }

        public string DeleteTaskByName(string taskName)
        {
            return TasksManager.DeleteTask(taskName);
        }

        public string GetTaskHistory(int taskID, bool justLast)
        {
            return TasksManager.GetTaskHistory(taskID, justLast);
        }

        public string SaveTask(string definitionXML)
        {
            return TasksManager.SaveTask(definitionXML);
        }

        /// <summary>
        /// Passes false as RunTaskNow's second argument, as the queue worker does.
        /// </summary>
        public string RunTaskNow(string taskName)
        {
            return TasksManager.RunTaskNow(taskName, false);
        }

        public string TaskIsRunning(int taskID)
        {
            return TasksManager.TaskIsRunning(taskID);
        }

        public string GetSetting(string group, string name)
        {
            return SettingsManager.GetSetting(group, name);
        }

        public string SaveSetting(string group, string name, string value)
        {
            string result = SettingsManager.SaveSetting(group, name, value);

            // Only the Email group's ServerType triggers EnableMessaging. It runs after the save,
            // so the new value is already stored.
            if (group == "Email" && name == "ServerType")
            {
                BackgroundMessenger.EnableMessaging();
            }

            return result;
        }

        public string GetServiceVersion()
        {
            return SettingsManager.GetServiceVersion();
        }

        public string CreateMessages(string controlXML, Dictionary<string, string> contents)
        {
            // This older form has no binary parts, so null is passed for them.
            return MessagesManager.CreateMessages(controlXML, contents, null);
        }

        public string CreateMessages2(string controlXML, Dictionary<string, string> contents, Dictionary<string, byte[]> binaryContents)
        {
            return MessagesManager.CreateMessages(controlXML, contents, binaryContents);
        }

        public string ConvertFile(string fileNameIn, string fileNameOut)
        {
            return MessagesManager.ConvertFile(fileNameIn, fileNameOut);
        }

        public string GetBatchStatusCounts(int batchId)
        {
            return MessagesManager.GetBatchStatusCounts(batchId);
        }

        public string GetBatchItems(int batchId, string statusCode)
        {
            return MessagesManager.GetBatchItems(batchId, statusCode);
        }

        public string GetItemDetails(int batchId, string reference)
        {
            return MessagesManager.GetItemDetails(batchId, reference);
        }

        public string ResendMessages(string batchesAndReferences)
        {
            // Entries are separated by '|', so "a|b" gives two items. An empty string gives one
            // empty item, and a null argument throws.
            return MessagesManager.ResendMessages(batchesAndReferences.Split('|').ToList());
        }

        public bool IsConfigured()
        {
            // Lets a client check the flag before sending a configuration file through
            // SaveConfiguration.
            return ConfigurationManager.Configured();
        }

        public bool SaveConfiguration(string configFileContents)
        {
            return ConfigurationManager.SaveConfiguration(configFileContents);
        }

        public SimpleMessage RunCommand(string commandName, NamedStringsMessage namedStringsParams)
        {
            // Exceptions inside commands come back as a failed SimpleMessage, not as a fault.
            return CommandsManager.RunCommand(commandName, namedStringsParams);
        }

        public bool TestConnection()
        {
            // Lets a client confirm that the endpoint answers; it touches no other state.
            return true;
        }

        /// <summary>
        /// Maps the fixed parameters to the settings keys that TestEmailSettings2 uses, and always
        /// tests over SMTP. SSL holds "True" or "False" from bool.ToString.
        /// </summary>
        public string TestEmailSettings(string senderAddress, string senderDisplay, string subject, string recipient, string body,
          string serverName, int serverPort, string serverUserName, string serverPassword, bool serverSSL)
        {
            //For back compatibility
            Dictionary<string, string> settings = new Dictionary<string, string>
            {
                { "Transport", "SMTP" },
                { "ServerName", serverName },
                { "Port", serverPort.ToString() },
                { "UserName", serverUserName },
                { "Password", serverPassword },
                { "SSL", serverSSL.ToString() }
            };

            using (Transport_SMTP transport = new Transport_SMTP())
            {
                return transport.Test(senderAddress, senderDisplay, subject, recipient, body, settings);
            }
        }

        public string TestEmailSettings2(string senderAddress, string senderDisplay, string subject, string recipient, string body, Dictionary<string, string> settings)
        {
            ITransport transport;

            // A missing "Transport" key throws KeyNotFoundException, which reaches the client as a
            // fault. An unrecognised value returns a text starting with "*" instead of a test
            // result.
            switch (settings["Transport"])
            {
                case "SMTP":
                    transport = new Transport_SMTP();
                    break;

                case "MSGraph":
                    transport = new Transport_MSGraph();
                    break;

                default:
                    return "*Unknown transport for emails";
            }

            string result = transport.Test(senderAddress, senderDisplay, subject, recipient, body, settings);
            transport.Dispose();

            return result;
        }
    }
}
