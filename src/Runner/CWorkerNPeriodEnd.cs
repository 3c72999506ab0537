/*
 * Writes a Tasks.ini with one NominalPeriodEnd section per entry in the task's Companies list,
 * then starts the run through TaskRunner.RunIt. RunTask turns the task's yes/no parameters into
 * TRUE/FALSE strings and passes them, with the processing date, to WriteINIFile. WriteINIFile
 * parses each entry into a system number and company letter and has WriteTask append the section.
 * Every section carries the same option values; only the task number, system and company change.
 */
using System;
using System.IO;
using Pegasus.Scheduler.EF;

namespace Pegasus.Scheduler.Runner
{
    class CWorkerNPeriodEnd : IWorkerEx
    {
        public bool RunTask(Context context, Task task, bool partOfChain)
        {
            string fileName = Path.Combine(Utilities.GetSchedulerSetting("DataPath"), "Tasks.ini");

            // A flag is "TRUE" only when its parameter is exactly "1"; anything else, including an
            // empty value, gives "FALSE". ProcessingDate is passed on without checking its format.
            WriteINIFile(fileName, task.SafeGetParam("Companies"),
                          task.SafeGetParam("CompressBFTransactions") == "1" ? "TRUE" : "FALSE",
                          task.SafeGetParam("BlockPostingsFromNominal") == "1" ? "TRUE" : "FALSE",
                          task.SafeGetParam("BlockPostingsFromSales") == "1" ? "TRUE" : "FALSE",
                          task.SafeGetParam("BlockPostingsFromPurchase") == "1" ? "TRUE" : "FALSE",
                          task.SafeGetParam("BlockPostingsFromPayroll") == "1" ? "TRUE" : "FALSE",
                          task.SafeGetParam("BlockPostingsFromStock") == "1" ? "TRUE" : "FALSE",
                          task.SafeGetParam("BlockPostingsFromFA") == "1" ? "TRUE" : "FALSE",
                          task.SafeGetParam("ContinueWithUntransferredTransactions") == "1" ? "TRUE" : "FALSE",
                          task.SafeGetParam("ProcessingDate"));

            TaskRunner.RunIt(context, task, partOfChain);

            return true;
        }

        private void WriteINIFile(string fileName, string sysCompList, string compressBF, string blockPostingFromNL,
                                  string blockPostingFromSL, string blockPostingFromPL, string blockPostingFromPay,
                                  string blockPostingFromStock, string blockPostingFromFA, string continueWithUntransferredTransactions,
                                  string processingDate)
        {
            int taskNo = 1;

            // Split runs before the writer opens, but parsing happens inside it. An empty
            // Companies value therefore still truncates Tasks.ini before the first, empty, entry
            // throws.
            string[] companies = sysCompList.Split(',');

            int companySystem;
            string company;

            // The StreamWriter replaces any existing file; if parsing throws partway, the writer
            // is closed and the file holds only the sections written so far.
            using (TextWriter tw = new StreamWriter(fileName))
            {

                foreach (string sysComp in companies)
                {
                    // Entry "03C" gives system 3 and company "C"; the leading zero is lost when
                    // System is written. Characters past the third are ignored.
                    companySystem = Int32.Parse(sysComp.Substring(0, 2));
                    company = sysComp.Substring(2, 1);

                    WriteTask(tw, taskNo, companySystem, company, compressBF, blockPostingFromNL, blockPostingFromSL,
                              blockPostingFromPL, blockPostingFromPay, blockPostingFromStock, blockPostingFromFA, 
                              continueWithUntransferredTransactions, processingDate);

                    // Sections are numbered from 1 in list order, and a repeated entry produces
                    // its own section.
                    taskNo++;
                }

                tw.Close();
            }
        }

        private void WriteTask(TextWriter tw, int taskNo, int system, string company, string compressBF, string blockPostingFromNL,
                               string blockPostingFromSL, string blockPostingFromPL, string blockPostingFromPay,
                               string blockPostingFromStock, string blockPostingFromFA, string continueWithUntransferredTransactions,
                               string processingDate)
        {
            // Keys do not always match the parameter names: each BlockPostingsFrom... value is
            // written under a BlockPeriodFrom... key, so the file carries the names below, not the
            // task's.
            tw.WriteLine(string.Format("[Task{0}]", taskNo));
            tw.WriteLine("Name=NominalPeriodEnd");
            tw.WriteLine(string.Format("System={0}", system));
            tw.WriteLine(string.Format("Company={0}", company));
            // ProcessingDate is written before the flags, though it is the last argument.
            tw.WriteLine(string.Format("ProcessingDate={0}", processingDate));
            tw.WriteLine(string.Format("CompressBFTransactions={0}", compressBF));
            tw.WriteLine(string.Format("BlockPeriodFromNominal={0}", blockPostingFromNL));
            tw.WriteLine(string.Format("BlockPeriodFromSales={0}", blockPostingFromSL));
            tw.WriteLine(string.Format("BlockPeriodFromPurchase={0}", blockPostingFromPL));
            tw.WriteLine(string.Format("BlockPeriodFromPayroll={0}", blockPostingFromPay));
            tw.WriteLine(string.Format("BlockPeriodFromStock={0}", blockPostingFromStock));
            tw.WriteLine(string.Format("BlockPeriodFromFA={0}", blockPostingFromFA));
            tw.WriteLine(string.Format("ContinueWithUntransferredTransactions={0}", continueWithUntransferredTransactions));
        }
    }
}
