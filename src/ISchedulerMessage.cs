/*
 * Declares the operations the scheduler service offers over WCF: listing, saving, deleting and
 * running tasks, reading task history, reading and saving settings, creating, inspecting and
 * resending message batches, converting files, configuring the service, running named commands and
 * testing the connection and email settings. Most operations answer with a single string;
 * IsConfigured, SaveConfiguration and TestConnection answer with a bool, and RunCommand answers
 * with a SimpleMessage.
 */
using System.Collections.Generic;
using System.ServiceModel;

namespace Pegasus.Scheduler
{
    /// <summary>
    /// The WCF contract the clients call on net.tcp://machine:51920/PSc.
    /// </summary>
    [ServiceContract]
    public interface ISchedulerMessage
    {
        /// <summary>
        /// Operation names and parameter names make up the wire contract, so renaming one breaks
        /// clients built against the current contract.
        /// </summary>
        [OperationContract] string GetTaskList(string filtering);
        [OperationContract] string DeleteTask(int taskID);
        [OperationContract] string DeleteTaskByName(string taskName);
        [OperationContract] string GetTaskHistory(int taskID, bool justLast);
        [OperationContract] string SaveTask(string definitionXML);
        [OperationContract] string RunTaskNow(string taskName);
        [OperationContract] string TaskIsRunning(int taskID);
        [OperationContract] string GetSetting(string group, string name);
        [OperationContract] string SaveSetting(string group, string name, string value);
        [OperationContract] string GetServiceVersion();
        [OperationContract] string CreateMessages(string controlXML, Dictionary<string, string> contents);
        /// <summary>
        /// Like CreateMessages, but takes a second map of byte arrays beside the text contents.
        /// </summary>
        [OperationContract] string CreateMessages2(string controlXML, Dictionary<string, string> contents, Dictionary<string, byte[]> binaryContents);
        [OperationContract] string ConvertFile(string fileNameIn, string fileNameOut);
        [OperationContract] string GetBatchStatusCounts(int batchId);
        [OperationContract] string GetBatchItems(int batchId, string statusCode);
        [OperationContract] string GetItemDetails(int batchId, string reference);
        [OperationContract] string ResendMessages(string batchesAndReferences);
        [OperationContract] bool IsConfigured();
        [OperationContract] bool SaveConfiguration(string configFileContents);
        [OperationContract] SimpleMessage RunCommand(string commandName, NamedStringsMessage namedStringsParams);
        [OperationContract] bool TestConnection();
        [OperationContract] string TestEmailSettings(string senderAddress, string senderDisplay, string subject, string recipient, string body,
          string serverName, int serverPort, string serverUserName, string serverPassword, bool serverSSL);
        /// <summary>
        /// Takes the server settings as one name/value map in place of the separate server
        /// parameters of TestEmailSettings.
        /// </summary>
        [OperationContract] string TestEmailSettings2(string senderAddress, string senderDisplay, string subject, string recipient, string body, Dictionary<string, string> settings);
    }
}
