/*
 * Writes one PurchasePeriodEnd section per entry of the task's Companies list into Tasks.ini, then
 * starts the run through TaskRunner.RunIt. The two flags and the period end date are copied into
 * every section.
 */
using System;
using System.IO;
using Pegasus.Scheduler.EF;

namespace Pegasus.Scheduler.Runner
{
    class CWorkerPPeriodEnd : IWorkerEx
    {
        public bool RunTask(Context context, Task task, bool partOfChain)
        {
            string fileName = Path.Combine(Utilities.GetSchedulerSetting("DataPath"), "Tasks.ini");

            // The flags become "TRUE" only for a parameter value of exactly "1".
            // BlockPostingsToNominal ends up under the BlockPostingToNL key, and PeriodEndDate is
            // passed through unchecked.
            WriteINIFile(fileName, task.SafeGetParam("Companies"),
                          task.SafeGetParam("ZeroiseTurnover") == "1" ? "TRUE" : "FALSE",
                          task.SafeGetParam("BlockPostingsToNominal") == "1" ? "TRUE" : "FALSE",
                          task.SafeGetParam("PeriodEndDate"));

            TaskRunner.RunIt(context, task, partOfChain);

            return true;
        }

        private void WriteINIFile(string fileName, string sysCompList, string zeroiseTurnover, string blockPostingToNL,
                                  string periodEndDate)
        {
            int taskNo = 1;

            string[] companies = sysCompList.Split(',');

            int companySystem;
            string company;

            using (TextWriter tw = new StreamWriter(fileName))
            {

                foreach (string sysComp in companies)
                {
                    // Entry "07A" gives System=7 and Company=A; an entry shorter than three
                    // characters throws.
                    companySystem = Int32.Parse(sysComp.Substring(0, 2));
                    company = sysComp.Substring(2, 1);

                    WriteTask(tw, taskNo, companySystem, company, zeroiseTurnover, blockPostingToNL, periodEndDate);

                    // Sections are numbered 1, 2, 3 and so on in list order, one per entry,
                    // repeats included.
                    taskNo++;
                }

                tw.Close();
            }
        }

        private void WriteTask(TextWriter tw, int taskNo, int system, string company, string zeroiseTurnover, string blockPostingToNL,
                               string periodEndDate)
        {
            tw.WriteLine(string.Format("[Task{0}]", taskNo));
            tw.WriteLine("Name=PurchasePeriodEnd");
            tw.WriteLine(string.Format("System={0}", system));
            tw.WriteLine(string.Format("Company={0}", company));
            tw.WriteLine(string.Format("ZeroiseTurnover={0}", zeroiseTurnover));
            tw.WriteLine(string.Format("BlockPostingToNL={0}", blockPostingToNL));
            tw.WriteLine(string.Format("PeriodEndDate={0}", periodEndDate));
            // DaysThisPeriod is always 0; no task parameter feeds it.
            tw.WriteLine("DaysThisPeriod=0");
        }
    }
}
