// The start: does the host's part and no more. It fills the execution options, creates the task
// and calls Execute.
// Usage: dotnet run --project example -- <idc database> <output folder> [system GUID]
using System;
using System.Collections.Generic;

using AnalyzerTask;
using DisplayAnalyzer;
using Intel.SUR.Common;

public static class Program
{
    public static int Main(string[] args)
    {
        if (args.Length < 2)
        {
            Console.Error.WriteLine("usage: Example <idc database> <output folder> [system GUID]");
            return 2;
        }
        AnalyzerTaskExecutionOptions options = new AnalyzerTaskExecutionOptions();
        options.IdcDatabaseFilename = args[0];
        options.CollectorDataLocation = args[1];
        options.SystemGuid = args.Length > 2 ? args[2] : Guid.Empty.ToString();
        options.Logger = new SvcLogger();
        new DisplayAnalyzerTask(new List<string>()).Execute(options);
        return 0;
    }
}
