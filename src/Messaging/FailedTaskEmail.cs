/*
 * Builds and queues a failure notification for a scheduler task. SendEmail checks IsEnabled,
 * builds a placeholder-to-value dictionary from settings and the task properties, and may attach
 * the log text within a size limit. It then fills a control template and a cover template by
 * replacing @@Key@@ markers and passes both to MessagesManager.CreateMessages. Exceptions raised
 * inside SendEmail are written to the event log instead of propagating.
 */
using System;
using System.Collections.Generic;
using System.Text.RegularExpressions;
using System.Web;

namespace Pegasus.Scheduler.Messaging
{
    class FailedTaskEmail
    {
        #region public members

        public string TaskName { get; set; }
        public string TaskDescription { get; set; }
        public string TaskType { get; set; }
        public string Owner { get; set; }
        public DateTime Started { get; set; }
        public DateTime Finished { get; set; }
        public string LogText { get; set; }

        public void SendEmail()
        {
            try
            {
                if (IsEnabled())
                {
                    Dictionary<string, string> extraAttachments = new Dictionary<string, string>();
                    Dictionary<string, string> substitutions = DefineSubstitutions();
                    bool attachFileTooBig = false;
                    string messageBody;

                    if (SettingsManager.GetSetting(SettingGroupFTE, "AttachLogFile") == "1")
                    {
                        // A non-numeric AttachmentMaxMB makes int.Parse throw, which the outer
                        // catch logs. A value of 0 means no limit; otherwise the limit is maxMB ×
                        // 1,048,576 characters of LogText, so 2 allows 2,097,152 characters.
                        int maxMB = int.Parse(SettingsManager.GetSetting(SettingGroupFTE, "AttachmentMaxMB"));
                        if (maxMB == 0 || LogText.Length <= 1048576 * maxMB)
                        {
                            extraAttachments.Add("Att", this.LogText);
                            substitutions.Add("IncludeAttach", Resources.FTEIncludeAttach);
                        }
                        else
                        {
                            attachFileTooBig = true;
                        }
                    }
                    // IncludeAttach is always defined, so the @@IncludeAttach@@ marker becomes
                    // empty text when nothing is attached.
                    if (substitutions.ContainsKey("IncludeAttach") == false)
                    {
                        substitutions.Add("IncludeAttach", string.Empty);
                    }

                    string control = SubstituteAll(Resources.FTEControlTemplate, substitutions);
                    messageBody = SubstituteAll(Resources.FTECoverTemplate, substitutions);

                    // The notice is appended after substitution, so any markers inside it stay
                    // unreplaced.
                    if (attachFileTooBig == true)
                    {
                        messageBody += Resources.FTEAttachTooBig;
                    }

                    extraAttachments.Add("Cover", messageBody);

                    MessagesManager.CreateMessages(control, extraAttachments, null);
                }
            }
            catch (Exception ex)
            {
                string message = Utilities.FormatException(ex);
                Program.WriteToEventLogError("Unable to generate Failed Task Email\r\n" + message);
            }
        }

        private Dictionary<string, string> DefineSubstitutions()
        {
            // Names, subject and description are HTML-encoded, while addresses, TaskType and Owner
            // are inserted as they are. Priority is "H" only when HighPriority is "1", otherwise
            // "N".
            return new Dictionary<string, string>
            {
                { "FromEmailAddress", SettingsManager.GetSetting(SettingGroupFTE, "FromEmailAddress") },
                { "FromEmailName" , HttpUtility.HtmlEncode(SettingsManager.GetSetting(SettingGroupFTE, "FromEmailName")) },
                { "ToEmailAddress", SettingsManager.GetSetting(SettingGroupFTE, "ToEmailAddress") },
                { "Priority", SettingsManager.GetSetting(SettingGroupFTE, "HighPriority") == "1" ? "H" : "N" },
                { "Subject", HttpUtility.HtmlEncode($"Scheduler Task Failed – {TaskName} – {TaskDescription}") },
                { "TaskName", HttpUtility.HtmlEncode(TaskName) },
                { "TaskDescription", HttpUtility.HtmlEncode(TaskDescription) },
                { "TaskType", TaskType },
                { "Owner", Owner },
                { "Started", Started.ToString(StandardDateFormat) },
                { "Finished", Finished.ToString(StandardDateFormat) },
                { "LogTail", GetLogTail(20) },
            };
        }

        string SubstituteAll(string source, Dictionary<string, string> substitutions)
        {
            string result = source;
            foreach (KeyValuePair<string, string> substituion in substitutions)
            {
                if (result.Contains("@@" + substituion.Key + "@@"))
                {
                    result = result.Replace("@@" + substituion.Key + "@@", substituion.Value);
                }
            }
            return result;
        }

        string GetLogTail(int count)
        {
            List<string> logTail = new List<string>();
            // RightToLeft with Multiline yields lines from the end backwards. Blank lines are
            // skipped and not counted, so up to count non-blank lines are kept. A null LogText
            // makes Regex.Match throw, which the caller's catch logs.
            for (Match match = Regex.Match(this.LogText, @"^.*$", RegexOptions.Multiline | RegexOptions.RightToLeft); match.Success == true && logTail.Count < count; match = match.NextMatch())
            {
                if (string.IsNullOrWhiteSpace(match.Value) == false)
                {
                    // Inserting at index 0 restores the lines to their original top-to-bottom
                    // order before they are joined with <BR>.
                    logTail.Insert(0, HttpUtility.HtmlEncode(match.Value));
                }
            }
            return string.Join("<BR>", logTail);
        }

        const string SettingGroupFTE = "FailedTaskEmail";
        const string StandardDateFormat = "dd/MM/yyyy HH:mm:ss";
        #endregion

        #region static members

        /// <summary>
        /// All four conditions must hold: the Enabled flag is "1", the sender name and both
        /// addresses are non-blank, and the background messenger is configured.
        /// </summary>
        public static bool IsEnabled()
        {
            return
                SettingsManager.GetSetting(SettingGroupFTE, "Enabled") == "1" &&
                string.IsNullOrWhiteSpace(SettingsManager.GetSetting(SettingGroupFTE, "FromEmailName")) == false &&
                string.IsNullOrWhiteSpace(SettingsManager.GetSetting(SettingGroupFTE, "FromEmailAddress")) == false &&
                string.IsNullOrWhiteSpace(SettingsManager.GetSetting(SettingGroupFTE, "ToEmailAddress")) == false &&
                BackgroundMessenger.IsConfigured();
        }
        #endregion
    }

    /// <summary>
    /// Holds an error object made of a code and a message.
    /// </summary>
    class GraphSendMailErrorResponse
    {
        public class Error
        {
            public string code { get; set; }
            public string message { get; set; }
        }

        public Error error;
    }

}
