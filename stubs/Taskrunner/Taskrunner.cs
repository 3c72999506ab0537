// Stand-in for the ERP's Taskrunner.exe: reads Tasks.ini in the scheduler's DataPath (registry
// HKLM\SOFTWARE\Pegasus\Scheduler, value DataPath), "runs" each [TaskN] section by writing it into a
// report under History, and writes TaskResults.ini with one RESULTS line per section and the REPORT
// name. A section's result is its Result= key (PASS, WARNING or FAIL; PASS when absent), and a
// Sleep= key (milliseconds) makes the section take that long.
using System;
using System.Collections.Generic;
using System.IO;
using System.Text;
using System.Threading;
using Microsoft.Win32;

internal static class Taskrunner
{
    private static int Main(string[] args)
    {
        string dataPath = Registry.GetValue(@"HKEY_LOCAL_MACHINE\SOFTWARE\Pegasus\Scheduler", "DataPath", null) as string;
        if (string.IsNullOrEmpty(dataPath))
            return 1;

        string tasksFile = Path.Combine(dataPath, "Tasks.ini");
        var results = new List<string>();
        var report = new StringBuilder();
        if (!File.Exists(tasksFile))
        {
            results.Add("FAIL");
            report.AppendLine("Tasks.ini is missing");
        }
        else
        {
            foreach (string raw in File.ReadAllLines(tasksFile))
            {
                string line = raw.Trim();
                if (line.StartsWith("[") && line.EndsWith("]"))
                    results.Add("PASS");
                else if (line.StartsWith("Result=", StringComparison.OrdinalIgnoreCase) && results.Count > 0)
                    results[results.Count - 1] = line.Substring(7).Trim().ToUpperInvariant();
                else if (line.StartsWith("Sleep=", StringComparison.OrdinalIgnoreCase))
                    Thread.Sleep(int.Parse(line.Substring(6)));
                report.AppendLine(raw);
            }
            if (results.Count == 0)
                results.Add("PASS");
        }

        string reportName = "Taskrunner_" + DateTime.Now.ToString("yyyyMMdd_HHmmss_fff") + ".txt";
        Directory.CreateDirectory(Path.Combine(dataPath, "History"));
        File.WriteAllText(Path.Combine(dataPath, "History", reportName), report.ToString());

        var lines = new List<string>();
        foreach (string result in results)
            lines.Add("RESULTS=" + result);
        lines.Add("REPORT=" + reportName);
        File.WriteAllLines(Path.Combine(dataPath, "TaskResults.ini"), lines);
        return 0;
    }
}
