/*
 * Builds Tasks.ini for a UDS run and then starts it through TaskRunner.RunIt. WriteINIFile groups
 * consecutive entries with the same system number into one section, joining their company letters,
 * and repeats the three option values in every section. A change of system closes the open group,
 * and the final group is written after the loop.
 */
using System;
using System.IO;
using Pegasus.Scheduler.EF;

namespace Pegasus.Scheduler.Runner
{
    class CWorkerUDS : IWorkerEx
    {
        public bool RunTask(Context context, Task task, bool partOfChain)
        {
            string fileName = Path.Combine(Utilities.GetSchedulerSetting("DataPath"), "Tasks.ini");

            // Each option becomes "TRUE" only when its parameter is exactly "1"; anything else
            // gives "FALSE".
            WriteINIFile(fileName, task.SafeGetParam("Companies"), 
                        task.SafeGetParam("CopyPAYE") == "1" ? "TRUE" : "FALSE",
                        task.SafeGetParam("UpdatePDF") == "1" ? "TRUE" : "FALSE",
                        task.SafeGetParam("ForceReindex") == "1" ? "TRUE" : "FALSE"
                        );

            TaskRunner.RunIt(context, task, partOfChain);

            return true;
        }

        private void WriteINIFile(string fileName, string sysCompList, string copyPAYE, string updatePDF, string forceReindex)
        {
            int taskNo = 1;
            // -1 stands for no open group, so the first entry starts one without writing a
            // section.
            int system = -1;

            string[] companies = sysCompList.Split(',');

            int companySystem;
            string company;
            using (TextWriter tw = new StreamWriter(fileName))
            {

                string companyList = string.Empty;

                foreach (string sysComp in companies)
                {
                    companySystem = Int32.Parse(sysComp.Substring(0, 2));
                    company = sysComp.Substring(2, 1);

                    // Grouping only joins neighbours: "02A,02B,03A,02C" gives System=2
                    // Companies=AB, System=3 Companies=A, then System=2 Companies=C, as Task1 to
                    // Task3.
                    if (companySystem != system)
                    {
                        if (system != -1)
                        {
                            tw.WriteLine(string.Format("[Task{0}]", taskNo));
                            tw.WriteLine(string.Format("Name=UDS"));
                            tw.WriteLine(string.Format("System={0}", system));
                            tw.WriteLine(string.Format("Companies={0}", companyList));
                            tw.WriteLine(string.Format("CopyPAYE={0}", copyPAYE));
                            tw.WriteLine(string.Format("UpdatePDF={0}", updatePDF));
                            tw.WriteLine(string.Format("ForceReindex={0}", forceReindex));
                        
                            taskNo++;
                        }
                    
                        // These are reset only after the previous group's section is written,
                        // because that section uses the old system and companyList.
                        system = companySystem;
                        companyList = string.Empty;
                    }

                    companyList += company;
                }

                // Each entry adds one letter, so this final flush runs whenever at least one entry
                // was parsed.
                if(companyList != string.Empty)
                {
                    tw.WriteLine(string.Format("[Task{0}]", taskNo));
                    tw.WriteLine(string.Format("Name=UDS"));
                    tw.WriteLine(string.Format("System={0}", system));
                    tw.WriteLine(string.Format("Companies={0}", companyList));
                    tw.WriteLine(string.Format("CopyPAYE={0}", copyPAYE));
                    tw.WriteLine(string.Format("UpdatePDF={0}", updatePDF));
                    tw.WriteLine(string.Format("ForceReindex={0}", forceReindex));
                    taskNo++;
                }

                tw.Close();
            }
        }
    }
}
