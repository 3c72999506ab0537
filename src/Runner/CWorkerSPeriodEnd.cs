/*
 * Writes one SalesPeriodEnd section per entry of the task's Companies list into Tasks.ini, then
 * starts the run through TaskRunner.RunIt. RunTask converts four yes/no parameters to TRUE/FALSE,
 * and WriteINIFile parses each entry into a system number and company letter. WriteTask then
 * writes the section with the same options for every company.
 */
using System;
using System.IO;
using Pegasus.Scheduler.EF;

namespace Pegasus.Scheduler.Runner
{
    class CWorkerSPeriodEnd : IWorkerEx
    {
        public bool RunTask(Context context, Task task, bool partOfChain)
        {
            string fileName = Path.Combine(Utilities.GetSchedulerSetting("DataPath"), "Tasks.ini");

            // Each flag is "TRUE" only when its parameter is exactly "1". BlockPostingsToNominal
            // is written under the BlockPostingToNL key, and PeriodEndDate goes through as text.
            WriteINIFile(fileName, task.SafeGetParam("Companies"), 
                          task.SafeGetParam("ZeroiseTurnover") == "1" ? "TRUE" : "FALSE",
                          task.SafeGetParam("BlockPostingsToNominal") == "1" ? "TRUE" : "FALSE",
                          task.SafeGetParam("RemoveCompletedDiaryActions") == "1" ? "TRUE" : "FALSE",
                          task.SafeGetParam("RemoveLapsedDiaryActions") == "1" ? "TRUE" : "FALSE",
                          task.SafeGetParam("PeriodEndDate"));

            TaskRunner.RunIt(context, task, partOfChain);

            return true;
        }

        private void WriteINIFile(string fileName, string sysCompList, string zeroiseTurnover, string blockPostingToNL,
                                  string completedDiary, string lapsedDiary, string periodEndDate)
        {
            int taskNo = 1;

            string[] companies = sysCompList.Split(',');

            int companySystem;
            string company;

            using (TextWriter tw = new StreamWriter(fileName))
            {

                foreach (string sysComp in companies)
                {
                    // Entry "11C" gives System=11 and Company=C, while "01C" gives System=1. Text
                    // after the third character is ignored and shorter entries throw.
                    companySystem = Int32.Parse(sysComp.Substring(0, 2));
                    company = sysComp.Substring(2, 1);

                    WriteTask(tw, taskNo, companySystem, company, zeroiseTurnover, blockPostingToNL, 
                        completedDiary, lapsedDiary, periodEndDate);

                    // There is one section per entry, numbered from 1, so a repeated entry is
                    // written twice.
                    taskNo++;
                }

                tw.Close();
            }
        }

        private void WriteTask(TextWriter tw, int taskNo, int system, string company, 
            string zeroiseTurnover, string blockPostingToNL, string completedDiary, 
            string lapsedDiary, string periodEndDate)
        {
            tw.WriteLine(string.Format("[Task{0}]", taskNo));
            tw.WriteLine("Name=SalesPeriodEnd");
            tw.WriteLine(string.Format("System={0}", system));
            tw.WriteLine(string.Format("Company={0}", company));
            tw.WriteLine(string.Format("ZeroiseTurnover={0}", zeroiseTurnover));
            tw.WriteLine(string.Format("BlockPostingToNL={0}", blockPostingToNL));
            tw.WriteLine(string.Format("RemoveCompletedDiaryActions={0}", completedDiary));
            tw.WriteLine(string.Format("RemoveLapsedDiaryActions={0}", lapsedDiary));            
            tw.WriteLine(string.Format("PeriodEndDate={0}", periodEndDate));
            // DaysThisPeriod is fixed at 0 in every section.
            tw.WriteLine("DaysThisPeriod=0");
        }
    }
}
