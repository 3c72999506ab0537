/*
 * Builds Tasks.ini for a backup run and then starts it through TaskRunner.RunIt. Unlike the
 * per-company workers, WriteINIFile merges runs of consecutive entries that share a system number
 * into one section, whose Companies value joins their company letters. Every section repeats the
 * same option values taken from the task. A change of system in the list closes the open group,
 * and the group still open when the list ends is written after the loop.
 */
using System;
using System.IO;
using Pegasus.Scheduler.EF;

namespace Pegasus.Scheduler.Runner
{
    class CWorkerBackup : IWorkerEx
    {
        public bool RunTask(Context context, Task task, bool partOfChain)
        {
            string fileName = Path.Combine(Utilities.GetSchedulerSetting("DataPath"), "Tasks.ini");

            // Each flag becomes "TRUE" only when its parameter is exactly "1"; any other value
            // gives "FALSE". BackupTo and AppUser are copied as they are, with AppUser written
            // under the UserName key.
            WriteINIFile(fileName, task.SafeGetParam("Companies"), 
                        task.SafeGetParam("PDM") == "1" ? "TRUE" : "FALSE",
                        task.SafeGetParam("PDF") == "1" ? "TRUE" : "FALSE",
                        task.SafeGetParam("Spool") == "1" ? "TRUE" : "FALSE",
                        task.SafeGetParam("Email") == "1" ? "TRUE" : "FALSE",
                        task.SafeGetParam("SPM") == "1" ? "TRUE" : "FALSE",
                        task.SafeGetParam("XLS") == "1" ? "TRUE" : "FALSE",
                        task.SafeGetParam("BackupTo"),
                        task.SafeGetParam("AppUser")
                        );

            TaskRunner.RunIt(context, task, partOfChain);

            return true;
        }

        private void WriteINIFile(string fileName, string sysCompList, string includePDM, string includePDF, string includeSpool,
                    string includeEmail, string includeSPM, string includeXLS, string backupTo, string userName)
        {
            int taskNo = 1;
            // -1 means no group is open yet, so the first entry starts one without writing a
            // section.
            int system = -1;

            string[] companies = sysCompList.Split(',');

            int companySystem;
            string company;
            using (TextWriter tw = new StreamWriter(fileName))
            {

                string companyList = string.Empty;

                // Only adjacent entries merge: "01A,01B,02C,01D" yields Task1 System=1
                // Companies=AB, Task2 System=2 Companies=C and Task3 System=1 Companies=D.
                foreach (string sysComp in companies)
                {
                    // Entry "02E" is system 2, company "E"; entries shorter than three characters
                    // throw.
                    companySystem = Int32.Parse(sysComp.Substring(0, 2));
                    company = sysComp.Substring(2, 1);

                    // The section written here belongs to the previous system, so it must be
                    // emitted before system and companyList are overwritten.
                    if (companySystem != system)
                    {
                        if (system != -1)
                        {
                            tw.WriteLine(string.Format("[Task{0}]", taskNo));
                            tw.WriteLine(string.Format("Name=Backup"));
                            tw.WriteLine(string.Format("System={0}", system));
                            tw.WriteLine(string.Format("Companies={0}", companyList));
                            tw.WriteLine(string.Format("PDM={0}", includePDM));
                            tw.WriteLine(string.Format("PDF={0}", includePDF));
                            tw.WriteLine(string.Format("SPOOL={0}", includeSpool));
                            tw.WriteLine(string.Format("EMAIL={0}", includeEmail));
                            tw.WriteLine(string.Format("SPM={0}", includeSPM));
                            tw.WriteLine(string.Format("XLS={0}", includeXLS));
                            tw.WriteLine(string.Format("BackupTo={0}", backupTo));
                            tw.WriteLine(string.Format("UserName={0}", userName));
                            taskNo++;
                        }

                        system = companySystem;
                        companyList = string.Empty;
                    }

                    companyList += company;
                }

                // Each entry appends exactly one character, so after any parsed entry companyList
                // is non-empty and the final group is always flushed here.
                if (companyList != string.Empty)
                {
                    tw.WriteLine(string.Format("[Task{0}]", taskNo));
                    tw.WriteLine(string.Format("Name=Backup"));
                    tw.WriteLine(string.Format("System={0}", system));
                    tw.WriteLine(string.Format("Companies={0}", companyList));
                    tw.WriteLine(string.Format("PDM={0}", includePDM));
                    tw.WriteLine(string.Format("PDF={0}", includePDF));
                    tw.WriteLine(string.Format("SPOOL={0}", includeSpool));
                    tw.WriteLine(string.Format("EMAIL={0}", includeEmail));
                    tw.WriteLine(string.Format("SPM={0}", includeSPM));
                    tw.WriteLine(string.Format("XLS={0}", includeXLS));
                    tw.WriteLine(string.Format("BackupTo={0}", backupTo));
                    tw.WriteLine(string.Format("UserName={0}", userName));
                    taskNo++;
                }

                tw.Close();
            }
        }
    }
}
