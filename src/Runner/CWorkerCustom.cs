/*
 * Runs a custom task. It first writes the task's INI parameter to Tasks.ini in the scheduler's
 * data folder, then hands the task to TaskRunner. TaskRunner gets either no program or a program
 * path from the EXE parameter. In that path, bracketed folder placeholders are replaced with
 * registry settings for the instance named by Version, and the result is split into folder and
 * file name.
 */
using System.Data.Entity;
using System;
using System.IO;
using Pegasus.Scheduler.Messaging;
using Pegasus.Scheduler.EF;

namespace Pegasus.Scheduler.Runner
{
    internal class CWorkerCustom : IWorkerEx
    {
        public bool RunTask(Context context, Task task, bool partOfChain)
        {
            string programToRun;

            string iniPath = Path.Combine(Utilities.GetSchedulerSetting("DataPath"), "Tasks.ini");

            string iniValue = task.SafeGetParam("INI");

            string option = task.SafeGetParam("Option");  // Addition for new Batch Tasks dialog - uses Option to substitute a token in a MAPI command line
            if (option != string.Empty)
            {
                // The second '|'-separated field is the token name. For example, an Option of
                // x|Company replaces <Company> in the INI text with the Token-Company parameter.
                // An Option with no '|' throws.
                string[] options = option.Split('|');
                iniValue = iniValue.Replace("<" + options[1] + ">", task.SafeGetParam("Token-" + options[1]));
            }

            WriteINIFile(iniPath, iniValue);

            programToRun = task.SafeGetParam("EXE");

            // An EXE of [TaskRunner] or an empty one lets TaskRunner run the task without an
            // explicit program.
            if (programToRun == "[TaskRunner]" || programToRun == string.Empty)
            {
                TaskRunner.RunIt(context, task, partOfChain);
            }
            else
            {
                string instance = task.SafeGetParam("Version");
                programToRun = programToRun.Replace("[ServerStatic]", Opera.GetOperaRegistrySetting(instance, "PathToServerStatic"));
                programToRun = programToRun.Replace("[ServerDynamic]", Opera.GetOperaRegistrySetting(instance, "PathToServerDynamic"));
                programToRun = programToRun.Replace("[ClientStatic]", Opera.GetOperaRegistrySetting(instance, "PathToClientStatic"));
                programToRun = programToRun.Replace("[ClientDynamic]", Opera.GetOperaRegistrySetting(instance, "PathToClientDynamic"));

                string serviceFolder = Path.GetDirectoryName(programToRun);
                string serviceFile = Path.GetFileName(programToRun);

                TaskRunner.RunIt(context, task, partOfChain, serviceFolder, serviceFile);
            }

            return true;
        }

        private void WriteINIFile(string fileName, string iniContents)
        {
            // The constructor overwrites any existing file, and WriteLine adds a trailing line
            // break.
            StreamWriter writer = new StreamWriter(fileName);
            writer.WriteLine(iniContents);
            writer.Close();
        }
    }
}
