/*
 * Writes one ReorganisePWX section per entry of the task's Companies list into Tasks.ini, each
 * with the same retention settings, then starts the run through TaskRunner.RunIt.
 */
using System;
using System.IO;
using Pegasus.Scheduler.EF;

namespace Pegasus.Scheduler.Runner
{
    class CWorkerPWXTidy : IWorkerEx
    {
        public bool RunTask(Context context, Task task, bool partOfChain)
        {
            string fileName = Path.Combine(Utilities.GetSchedulerSetting("DataPath"), "Tasks.ini");

            // This flag is inverted: OverrideDays "1" writes UseDefaultDays=FALSE, and any other
            // value writes TRUE. RetainDays is passed through as text.
            WriteINIFile(fileName, task.SafeGetParam("Companies"), 
                        task.SafeGetParam("OverrideDays") == "1" ? "FALSE" : "TRUE",
                        task.SafeGetParam("RetainDays"));

            TaskRunner.RunIt(context, task, partOfChain);

            return true;
        }

        private void WriteINIFile(string fileName, string sysCompList, string useDefaultDays, string retainDays)
        {
            int taskNo = 1;

            string[] companies = sysCompList.Split(',');

            int companySystem;
            string company;

            using (TextWriter tw = new StreamWriter(fileName))
            {

                foreach (string sysComp in companies)
                {
                    // Entry "05B" gives System=5 and Company=B; entries shorter than three
                    // characters throw.
                    companySystem = Int32.Parse(sysComp.Substring(0, 2));
                    company = sysComp.Substring(2, 1);

                    WriteTask(tw, taskNo, companySystem, company, useDefaultDays, retainDays);

                    // Numbering starts at 1 and follows list order.
                    taskNo++;
                }

                tw.Close();
            }
        }

        private void WriteTask(TextWriter tw, int taskNo, int system, string company, string useDefaultDays, string retainDays)
        {
            tw.WriteLine(string.Format("[Task{0}]", taskNo));
            tw.WriteLine("Name=ReorganisePWX");
            tw.WriteLine(string.Format("System={0}", system));
            tw.WriteLine(string.Format("Company={0}", company));
            tw.WriteLine(string.Format("UseDefaultDays={0}", useDefaultDays));
            // RetainDays is written whatever UseDefaultDays says.
            tw.WriteLine(string.Format("RetainDays={0}", retainDays));
        }
    }
}
