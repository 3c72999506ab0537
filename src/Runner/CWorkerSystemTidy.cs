/*
 * Writes one SystemTidy section per entry of the task's Companies list into Tasks.ini, then starts
 * the run through TaskRunner.RunIt. RunTask converts eight yes/no parameters to TRUE/FALSE and
 * passes two date values through as text. WriteINIFile writes each section inline, with the same
 * option values for every company.
 */
using System;
using System.IO;
using Pegasus.Scheduler.EF;

namespace Pegasus.Scheduler.Runner
{
    class CWorkerSystemTidy : IWorkerEx
    {
        public bool RunTask(Context context, Task task, bool partOfChain)
        {
            string fileName = Path.Combine(Utilities.GetSchedulerSetting("DataPath"), "Tasks.ini");

            // A flag is "TRUE" only when its parameter is exactly "1". Several keys are renamed on
            // the way; for example, TidyVATFiles becomes TaxFiles and ClearInactiveExpiredMessages
            // becomes ClearMessages.
            WriteINIFile(fileName, task.SafeGetParam("Companies")
                ,task.SafeGetParam("TidySystemFiles") == "1" ? "TRUE" : "FALSE",
                task.SafeGetParam("TidySpoolFiles") == "1" ? "TRUE" : "FALSE",
                task.SafeGetParam("ClearTempFiles") == "1" ? "TRUE" : "FALSE",
                task.SafeGetParam("ClearEventLog") == "1" ? "TRUE" : "FALSE",
                task.SafeGetParam("TidyExchangeRateFiles") == "1" ? "TRUE" : "FALSE",
                task.SafeGetParam("TidyVATFiles") == "1" ? "TRUE" : "FALSE",
                task.SafeGetParam("TidyNotes") == "1" ? "TRUE" : "FALSE",
                task.SafeGetParam("ClearInactiveExpiredMessages") == "1" ? "TRUE" : "FALSE",
                task.SafeGetParam("EventLogDate"),
                task.SafeGetParam("DeleteTaxHistoryDate")
                );

            TaskRunner.RunIt(context, task, partOfChain);

            return true;
        }

        private void WriteINIFile(string fileName, string sysCompList, string sysFiles, string spoolFiles,
            string tempFiles, string eventLog, string exchRateFiles, string vatFiles, string notes, string clearMessages,
            string eventLogDate, string taxHistoryDate)
        {
            int taskNo = 1;

            // Each entry such as "04D" gives system 4, company "D"; malformed entries throw and
            // the writer is closed.
            string[] companies = sysCompList.Split(',');

            int companySystem;
            string company;
            // The writer opens after the split, so an empty Companies value truncates Tasks.ini
            // and then throws on the first, empty, entry.
            using (TextWriter tw = new StreamWriter(fileName))
            {

                foreach (string sysComp in companies)
                {
                    // Characters past the third are ignored, and the system number loses any
                    // leading zero when written.
                    companySystem = Int32.Parse(sysComp.Substring(0, 2));
                    company = sysComp.Substring(2, 1);
                    tw.WriteLine(string.Format("[Task{0}]", taskNo));
                    tw.WriteLine("Name=SystemTidy");
                    tw.WriteLine(string.Format("System={0}", companySystem));
                    tw.WriteLine(string.Format("Company={0}", company));
                    // Keys are written in a different order from the arguments: ClearMessages and
                    // EventLogDate come before ExchangeRateFiles, TaxFiles and Notes, and
                    // DeleteTaxHistoryDate comes last.
                    tw.WriteLine(string.Format("SystemFiles={0}", sysFiles));
                    tw.WriteLine(string.Format("SpoolFiles={0}", spoolFiles));
                    tw.WriteLine(string.Format("TempFiles={0}", tempFiles));
                    tw.WriteLine(string.Format("EventLog={0}", eventLog));
                    tw.WriteLine(string.Format("ClearMessages={0}", clearMessages));
                    // EventLogDate is written whatever EventLog says.
                    tw.WriteLine(string.Format("EventLogDate={0}", eventLogDate));
                    tw.WriteLine(string.Format("ExchangeRateFiles={0}", exchRateFiles));
                    tw.WriteLine(string.Format("TaxFiles={0}", vatFiles));
                    tw.WriteLine(string.Format("Notes={0}", notes));
                    tw.WriteLine(string.Format("DeleteTaxHistoryDate={0}", taxHistoryDate));
                    // Sections are numbered from 1 in list order, and repeated entries get
                    // separate sections.
                    taskNo++;
                }

                tw.Close();
            }
        }
    }
}
