/*
 * Imports legacy scheduler tasks from the XML files in the configured DataPath into the Entity
 * Framework store, then renames those files with a ".upg" suffix so the import happens once.
 * MigrateFromXML walks each Task element of Tasks.xml and hands it to SaveTask. SaveTask decrypts
 * selected parameters with Crypt, using a per-task password built by MakePass, creates the task
 * and its planned task, stores parameters through UpdateParams and copies run history through
 * UpdateHistory. Each task is saved in its own context, so tasks saved before a failure stay in
 * the database.
 */
using Pegasus.Scheduler.EF;
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Security.Cryptography;
using System.Text;
using System.Xml;

namespace Pegasus.Scheduler
{
    internal static class TasksUplift
    {
        /// <summary>
        /// Returns true only when Tasks.xml existed and every task in it was saved. The files are
        /// renamed only after the loop, so an exception from SaveTask leaves Tasks.xml in place for
        /// the next call.
        /// </summary>
        internal static bool MigrateFromXML()
        {
            // Indicate whether or not the DB should be populated with data from XML.
            var indicator = false;
            // ============================
            // Tasks - Get Definitions
            // ============================

            var dataPath = Utilities.GetSchedulerSetting("DataPath");
            // Both files live in DataPath; the results file is optional and is only read by
            // UpdateHistory for each task.
            var taskFilenameOld = Path.Combine(dataPath, "Tasks.xml");
            var resultFilenameOld = Path.Combine(dataPath, "TaskResults.xml");

            if (File.Exists(taskFilenameOld))
            {
                var ini_document = new XmlDocument();
                ini_document.Load(taskFilenameOld);

                // Only Task elements directly under the Tasks root are imported, and each SaveTask
                // call opens, saves and disposes its own context.
                foreach (XmlNode node in ini_document.SelectNodes("/Tasks/Task"))
                {
                    SaveTask(node, resultFilenameOld);
                }

                // Rename the original old files so that they don't load next time..
                if (File.Exists(taskFilenameOld + ".upg"))
                {
                    File.Delete(taskFilenameOld + ".upg");
                }
                // File.Move throws if the destination already exists, which is why any ".upg" copy
                // left by an earlier run is deleted just before.
                File.Move(taskFilenameOld, taskFilenameOld + ".upg");

                if (File.Exists(resultFilenameOld + ".upg"))
                {
                    File.Delete(resultFilenameOld + ".upg");
                }
                // The results file may be absent, so it is only moved when present.
                if (File.Exists(resultFilenameOld))
                {
                    File.Move(resultFilenameOld, resultFilenameOld + ".upg");
                }

                // New file.
                indicator = true;
            }
            return indicator;
        }

        /// <summary>
        /// Builds one Task row from a legacy Task element. The row is first saved with only its
        /// name, then reloaded with its TaskParams and PlannedTask collections so that UpdateParams
        /// and the planned task can use them. The remaining fields, parameters, schedule and
        /// history are written by the final SaveChanges, and the method returns the string "True".
        /// </summary>
        private static String SaveTask(XmlNode taskNode, String historyFilename)
        {
            using (var context = ContextWrapper.NewContext())
            {
                try
                {
                    /*================
                     * Basic metadata
                     *================
                     */
                    var taskName = taskNode.Attributes["name"].Value;
                    Dictionary<string, string> paramValues = new Dictionary<string, string>();
                    // Throws NullReferenceException if the element has no Params descendant; each
                    // child must also carry a name attribute.
                    XmlNodeList paramsnodes = taskNode.SelectSingleNode("descendant::Params").ChildNodes;
                    foreach (XmlNode param in paramsnodes)
                    {
                        var paramName = param.Attributes["name"].Value;
                        var paramValue = param.InnerText;
                        // Some parameters need to be decrypted, as per the C# side
                        if (paramName == "ExtendedDescription" || paramName == "INI" || paramName == "EXE" || paramName == "Option" || paramName == "Message")
                        {
                            // Encrypted values are Base64 text whose password depends only on the
                            // task name through MakePass; a value that fails to decrypt is stored
                            // as null.
                            paramValue = Crypt(paramValue, MakePass(taskName), false);
                        }
                        // Dictionary.Add throws on a repeated parameter name, which aborts the
                        // import of this task.
                        paramValues.Add(paramName, paramValue);
                    }

                    // The Enabled parameter must be present, because the indexer throws otherwise,
                    // and only "1" counts as enabled. It is removed so that it is kept on the
                    // planned task rather than as a TaskParam.
                    bool enabled = (paramValues["Enabled"] == "1");
                    paramValues.Remove("Enabled");

                    // Save to EF.
                    var td = new Pegasus.Scheduler.EF.Task();
                    context.Tasks.Add(td);
                    td.Name = taskName;
                    // This first save gives the new row its key; the query that follows reloads it
                    // by name with both collections included.
                    context.SaveChanges();
                    td = context.Tasks.Include("TaskParams").Include("PlannedTask").First(x => x.Name == taskName);

                    // This is the planned task fetched again by First() below, since the new task
                    // has no other.
                    td.PlannedTask.Add(new PlannedTask());

                    td.Description = taskNode.Attributes["description"].Value;
                    td.Owner = "Legacy Task";
                    // Type comes from the first Type element under the task; a missing one throws.
                    td.Type = taskNode.SelectSingleNode("descendant::Type").InnerText;
                    /*=================
                     * Extended Tasks
                     *================
                     */

                    // A new one, this was not available in legacy.
                    td.NotificationIds = paramValues.ContainsKey("NotificationIDs") ? paramValues["NotificationIDs"] : string.Empty;
                    // NotificationIDs is stored on the task itself, so it is dropped from the
                    // parameter set; when the key is missing, an empty string is stored instead.
                    paramValues.Remove("NotificationIDs");

                    // A new one, this was not available in legacy.
                    td.Mode = "P";

                    // Only the parameters left after Enabled and NotificationIDs were removed
                    // become TaskParams.
                    UpdateParams(context, td, paramValues);

                    var plannedTask = td.PlannedTask.First();
                    plannedTask.Enabled = enabled;
                    plannedTask.Band = string.Empty;
                    plannedTask.Task = td;

                    string scheduleString = string.Empty;
                    // Each Schedule attribute is written as name="value" plus a space, then the
                    // enabled flag is appended. For example, attributes mode="weekdays" and
                    // time="09:00" on an enabled task give mode="weekdays" time="09:00"
                    // enabled="1". A task without a Schedule element throws here.
                    foreach (XmlAttribute xa in taskNode.SelectSingleNode("descendant::Schedule").Attributes)
                    {
                        scheduleString += $"{xa.Name}=\"{xa.Value}\" ";
                    }

                    scheduleString += "enabled=" + (enabled ? "\"1\"" : "\"0\"");
                    plannedTask.Schedule = scheduleString.Trim();

                    // History events are added to the same context, so the final SaveChanges
                    // stores them together with the task.
                    UpdateHistory(context, td, historyFilename);

                    context.SaveChanges();
                }
                catch (Exception ex)
                {
                    throw ex;
                }
            }
            return true.ToString();
        }

        /// <summary>
        /// Brings the task's parameters in line with newParams. Existing names get the new value,
        /// missing names are added as new TaskParam rows, and parameters whose names are absent
        /// from newParams are removed through the context. For a task just created, every entry is
        /// added and nothing is removed.
        /// </summary>
        private static void UpdateParams(Context context, Task loadTask, Dictionary<string, string> newParams)
        {
            foreach (string name in newParams.Keys)
            {
                if (loadTask.TaskParams != null && loadTask.TaskParams.Any(x => x.Name == name))
                {
                    var param = loadTask.TaskParams.First(x => x.Name == name);
                    param.Value = newParams[name];
                }
                else
                {
                    TaskParam param = new TaskParam();
                    param.Name = name;
                    param.Value = newParams[name];
                    param.Task = loadTask;
                    loadTask.TaskParams.Add(param);
                }
            }
            if (loadTask.TaskParams != null)
            {
                // This is built after the loop, and every name added above is a key of newParams,
                // so only older parameters can be selected for removal.
                var ps = loadTask.TaskParams.Where(x => !newParams.ContainsKey(x.Name)).ToList();
                context.TaskParams.RemoveRange(ps);
            }
        }

        /// <summary>
        /// Copies the run history for loadTask from the results file, creating one TaskEvent for
        /// each child of every Task element whose name matches. Every event is first marked H, and
        /// after the loop the last one created becomes L. With three entries, the first two stay H
        /// and the third becomes L. Nothing is added if the file does not exist.
        /// </summary>
        private static void UpdateHistory(Context context, Task loadTask, String historyFilename)
        {
            if (File.Exists(historyFilename))
            {
                var doc = new System.Xml.XmlDocument();
                doc.Load(historyFilename);

                // Only ever need the latest one - there is no longer the requirement for the W/P/F indicators
                TaskEvent logEvent = null;
                XmlNodeList xnl = doc.SelectNodes("/Tasks/Task");
                foreach (XmlNode xn in xnl)
                {
                    if (loadTask.Name == xn.Attributes["name"].Value)
                    {
                        foreach (XmlNode childNode in xn.ChildNodes)
                        {
                            // The most recent log entry is L, the rest are written with H (History) to the event log.
                            logEvent = new TaskEvent();
                            context.TaskEvents.Add(logEvent);
                            // The history timestamps have a 24-hour "HH" field.
                            logEvent.When = DateTime.ParseExact(childNode.Attributes["when"].Value, "dd/MM/yyyy HH:mm:ss", CultureInfo.InvariantCulture);
                            logEvent.Task = loadTask;

                            // The fail, warn and pass attributes must be integers; int.Parse
                            // throws otherwise, which aborts the whole task import.
                            int fail = int.Parse(childNode.Attributes["fail"].Value);
                            int warn = int.Parse(childNode.Attributes["warn"].Value);
                            int pass = int.Parse(childNode.Attributes["pass"].Value);

                            // Fail counts rule over warn count, which rules over pass count.
                            // Status must be W(arning), P(ass) or F(ail).
                            string eventStatus = string.Empty;
                            // For example, fail=0 and warn=2 give W, while fail=1 gives F whatever
                            // the other counts. P is chosen whenever fail and warn are both zero,
                            // even if pass is zero too.
                            if (fail > 0)
                            {
                                eventStatus = "F";
                            }
                            else if (warn > 0)
                            {
                                eventStatus = "W";
                            }
                            else
                            {
                                eventStatus = "P";
                            }

                            logEvent.Status = eventStatus;
                            logEvent.StatusText = childNode.Attributes["results"].Value;

                            var report = childNode.Attributes["report"].Value;
                            // A report not starting with "*" is taken as a file name under
                            // DataPath\History. When that file exists, its text replaces the name;
                            // otherwise the name itself is stored. Reports starting with "*" are
                            // stored unchanged.
                            if (!report.StartsWith("*"))
                            {
                                // Historic content.
                                string loadFilename = Path.Combine(Utilities.GetSchedulerSetting("DataPath"), "History", report);
                                if (File.Exists(loadFilename))
                                {
                                    report = File.ReadAllText(loadFilename);
                                }
                            }

                            logEvent.EventType = "H";
                            logEvent.LogFile = report;
                        }
                    }
                }

                if (logEvent != null)
                {
                    // Only the last event created across all matching nodes is promoted to L.
                    logEvent.EventType = "L";
                }
            }
        }

        // Used for undoing password encryption as per the legacy C# in wsOps
        private static String Crypt(String data, String password, Boolean encrypt)
        {
            byte[] SaltBytes = { 0x00, 0x00, 0x00, 0x00, 0x00, 0x00, 0x00, 0x00, 0x00, 0x00, 0x00, 0x00, 0x00 };
            // The key and IV come from successive GetBytes calls on the same derivation, so the 32
            // key bytes must be read before the 16 IV bytes to reproduce the values the data was
            // encrypted with.
            PasswordDeriveBytes pdb = new PasswordDeriveBytes(password, SaltBytes);
            Rijndael rijndael = Rijndael.Create();
            rijndael.Key = pdb.GetBytes(32);
            rijndael.IV = pdb.GetBytes(16);
            ICryptoTransform transform = (encrypt) ? rijndael.CreateEncryptor() : rijndael.CreateDecryptor();

            MemoryStream ms = new MemoryStream();
            CryptoStream cryptstream = new CryptoStream(ms, transform, CryptoStreamMode.Write);

            byte[] dataBytes;
            if (encrypt)
            {
                dataBytes = Encoding.Unicode.GetBytes(data);
            }
            else
            {
                // Base64 decoding happens outside the try, so malformed input throws
                // FormatException rather than returning null.
                dataBytes = Convert.FromBase64String(data);
            }
            try
            {
                cryptstream.Write(dataBytes, 0, dataBytes.Length);
                // FlushFinalBlock processes the last padded block; a wrong password or corrupt
                // data usually fails there, and the catch turns that into null.
                cryptstream.FlushFinalBlock();
                cryptstream.Close();
                if (encrypt)
                {
                    return Convert.ToBase64String(ms.ToArray());
                }
                else
                {
                    // The plaintext is UTF-16 (Encoding.Unicode), matching the encoding used by
                    // the encrypt branch.
                    return Encoding.Unicode.GetString(ms.ToArray());
                }
            }
            catch
            {
                return null;
            }
        }

        /// <summary>
        /// Simple wrapper around System.Security.Cryptography.MD5CryptoServiceProvider
        /// </summary>
        /// <param name="param">String used to seed the hash</param>
        /// <returns>MD5Hash in Hex</returns>
        private static String MD5String(string param)
        {
            try
            {
                // The ASCII bytes of param are hashed; any exception yields an empty string
                // instead of a hash.
                Byte[] hash = System.Text.Encoding.ASCII.GetBytes(param);
                MD5CryptoServiceProvider md5 = new MD5CryptoServiceProvider();
                return ByteArrayToString(md5.ComputeHash(hash));
            }
            catch
            {
                return string.Empty;
            }
        }

        /// <summary>
        /// Byte array to hex string
        /// </summary>
        /// <param name="arrInput">Byte array to be converted</param>
        /// <returns>Hex string representing byte array</returns>
        private static string ByteArrayToString(byte[] arrInput)
        {
            int i;
            StringBuilder sOutput = new StringBuilder(arrInput.Length);
            for (i = 0; i < arrInput.Length; i++)
            {
                // "X2" gives two upper-case hex digits per byte, so a 16-byte MD5 hash becomes 32
                // characters.
                sOutput.Append(arrInput[i].ToString("X2"));
            }
            return sOutput.ToString();
        }

        private static String MakePass(String input)
        {
            // For example, a task named "Backup" hashes "ABackupZ", and the 32-character hex
            // result is the password Crypt uses.
            return MD5String("A" + input + "Z");
        }
    }
}
