/*
 * Turns a task's comma-separated Companies parameter into Tasks.ini under the scheduler's DataPath
 * setting, then hands the task to TaskRunner.RunIt. Both classes follow the same path: RunTask
 * writes the file first, WriteINIFile splits the list and parses each entry, and WriteTask appends
 * one numbered section per entry. The two classes differ only in the Name value each section
 * carries. Both use the same file name, so each run overwrites whatever the previous task left
 * there.
 */
using System;
using System.IO;
using Pegasus.Scheduler.EF;

namespace Pegasus.Scheduler.Runner
{
    class CWorkerNRebHistory : IWorkerEx
    {
        /// <summary>
        /// The file is complete and closed before RunIt starts. RunIt's outcome is not inspected,
        /// so true comes back whenever no exception escapes.
        /// </summary>
        public bool RunTask(Context context, Task task, bool partOfChain)
        {
            string fileName = Path.Combine(Utilities.GetSchedulerSetting("DataPath"), "Tasks.ini");

            WriteINIFile(fileName, task.SafeGetParam("Companies"));
            TaskRunner.RunIt(context, task, partOfChain);

            return true;
        }

        private void WriteINIFile(string fileName, string sysCompList)
        {
            int taskNo = 1;

            string[] companies = sysCompList.Split(',');

            int companySystem;
            string company;

            using (TextWriter tw = new StreamWriter(fileName))
            {

                foreach (string sysComp in companies)
                {
                    // Entry "12A" gives system 12 and company "A", and "04B" is written as
                    // System=4. Characters after the third are ignored. An entry shorter than
                    // three characters throws, and so does an empty list, because it splits into
                    // one empty entry.
                    companySystem = Int32.Parse(sysComp.Substring(0, 2));
                    company = sysComp.Substring(2, 1);

                    WriteTask(tw, taskNo, companySystem, company);

                    taskNo++;
                }

                tw.Close();
            }
        }

        private void WriteTask(TextWriter tw, int taskNo, int system, string company)
        {
            tw.WriteLine(string.Format("[Task{0}]", taskNo));
            tw.WriteLine("Name=RebuildNominalHistory");
            tw.WriteLine(string.Format("System={0}", system));
            tw.WriteLine(string.Format("Company={0}", company));
        }
    }

    class CWorkerNRebPeriods : IWorkerEx
    {
        public bool RunTask(Context context, Task task, bool partOfChain)
        {
            string fileName = Path.Combine(Utilities.GetSchedulerSetting("DataPath"), "Tasks.ini");

            WriteINIFile(fileName, task.SafeGetParam("Companies"));
            TaskRunner.RunIt(context, task, partOfChain);

            return true;
        }

        private void WriteINIFile(string fileName, string sysCompList)
        {
            int taskNo = 1;

            string[] companies = sysCompList.Split(',');

            int companySystem;
            string company;

            using (TextWriter tw = new StreamWriter(fileName))
            {

                foreach (string sysComp in companies)
                {
                    companySystem = Int32.Parse(sysComp.Substring(0, 2));
                    company = sysComp.Substring(2, 1);

                    WriteTask(tw, taskNo, companySystem, company);

                    taskNo++;
                }

                tw.Close();
            }
        }

        private void WriteTask(TextWriter tw, int taskNo, int system, string company)
        {
            tw.WriteLine(string.Format("[Task{0}]", taskNo));
            tw.WriteLine("Name=RebuildNominalPeriods");
            tw.WriteLine(string.Format("System={0}", system));
            tw.WriteLine(string.Format("Company={0}", company));
        }
    }
}
