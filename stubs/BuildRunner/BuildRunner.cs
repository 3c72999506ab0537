// Stand-in for the builder service's BuildRunner.exe <task name>: "builds" the named process by
// appending a line to BuildRunner.log beside the exe; with no task name it fails (exit code 2).
using System;
using System.IO;

internal static class BuildRunner
{
    private static int Main(string[] args)
    {
        if (args.Length == 0 || args[0].Trim().Length == 0)
            return 2;
        string log = Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "BuildRunner.log");
        File.AppendAllText(log, DateTime.Now.ToString("s") + " " + string.Join(" ", args) + Environment.NewLine);
        return 0;
    }
}
