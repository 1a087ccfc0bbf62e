/*
 * Checks that problems are logged and leave no report file. The constructor sends Console.Error to
 * a StringWriter and Dispose puts the old writer back. xUnit makes a new instance for each test,
 * so each test reads only its own logged lines.
 */
using System;
using System.IO;
using DisplayAnalyzer;
using Xunit;

// Reads the task's logged lines on standard error: the only class that does, so none runs beside another.
public sealed class ProblemReportingTests : IDisposable
{
    private readonly TextWriter _stderr = Console.Error;
    private readonly StringWriter _logged = new StringWriter();

    public ProblemReportingTests() => Console.SetError(_logged);

    public void Dispose() => Console.SetError(_stderr);

    [Fact]
    public void MissingDatabaseLogsAnErrorAndWritesNoReport()
    {
        using IdcDatabase db = new IdcDatabase();
        // The file does not exist, and the task's connection is opened read-only, so opening it
        // fails.
        db.Execute(Path.Combine(db.Folder, "missing.db"));

        Assert.Contains("Error SVC_ERROR: Exception while running Display analyzer task", _logged.ToString());
        Assert.Null(db.Report(DisplayDevices.DisplayDevicesFilePrefix));
    }

    [Fact]
    public void TablesWithNoRowsLogNoOutputData()
    {
        using IdcDatabase db = new IdcDatabase().Execute();

        // Only the INPUTS rows exist, so every counter query returns no rows.
        Assert.Contains("Warning SVC_ERROR: AudioDevices: No output data", _logged.ToString());
        Assert.Null(db.Report(DisplayDevices.DisplayDevicesFilePrefix));
    }

    [Fact]
    public void DisplayEventsWithoutAcDcStateLogModeUnknown()
    {
        using IdcDatabase db = new IdcDatabase().Topology(0, 1).Display(0, 1, 0x100, "INTERNAL", "LG", "D1").Close(10).Execute();

        // There are display and topology rows but no AcDc row.
        Assert.Contains("Warning SVC_ERROR: DisplayDevices: Battery AC/DC mode unknown", _logged.ToString());
        Assert.Null(db.Report(DisplayDevices.DisplayDevicesFilePrefix));
    }
}
