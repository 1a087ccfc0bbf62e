/*
 * Builds a throwaway SQLite collector database for each test and lets the test add rows to it in a
 * fluent chain. The constructor creates the tables and one INPUTS row per entry of Inputs. AcDc,
 * Topology and Display add timed counter rows through Counters and Sql. Close records the close
 * time. Execute runs the task with the database's folder as the output location, and Report reads
 * back the file the task wrote there. Rows must be added before Execute, and Dispose deletes the
 * folder with everything in it.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;

using AnalyzerTask;
using DisplayAnalyzer;
using Intel.SUR.Common;
using Microsoft.Data.Sqlite;

// A collector database made from stubs/idc-schema.sql with a test's own rows; times are minutes after 09:00.
public sealed class IdcDatabase : IDisposable
{
    /// <summary>
    /// The index of each name is its input ID, and Counters refers to inputs by that index: 0 is
    /// AC/DC, 1 is topology, 2 is target ID, and so on up to 12, the GDI name.
    /// </summary>
    private static readonly string[] Inputs = { "ACPI-BATTERY:::AC_DC::", "TOPOLOGY", "TARGET_ID", "ADAPTER_ID", "TARGET_AVAILABLE", "TARGET_ACTIVE",
        "RESOLUTION_WIDTH_PIXELS", "RESOLUTION_HEIGHT_PIXELS", "REFRESH_RATE_NUMERATOR", "REFRESH_RATE_DENOMINATOR",
        "TARGET_VIDEO_OUTPUT_TECHNOLOGY", "FRIENDLY_NAME", "GDI_NAME" };

    /// <summary>
    /// The field initializer runs before the constructor body, so each instance gets its own new
    /// folder before idc.db is opened inside it.
    /// </summary>
    public readonly string Folder = Directory.CreateTempSubdirectory("display-analyzer-").FullName;
    private readonly SqliteConnection _connection;

    public IdcDatabase()
    {
        _connection = new SqliteConnection("Data Source=" + Path.Combine(Folder, "idc.db"));
        _connection.Open();
        // The path is relative, so idc-schema.sql must be in the test run's current directory.
        Sql(File.ReadAllText("idc-schema.sql"));
        for (int i = 0; i < Inputs.Length; i++)
        {
            // Input 0 keeps its name as written; every other name is wrapped, so index 1 becomes
            // "OS:DISPLAY::DISPLAY_TOPOLOGY::".
            Sql("INSERT INTO INPUTS VALUES ($p0, 1, $p1)", i, i == 0 ? Inputs[0] : "OS:DISPLAY::DISPLAY_" + Inputs[i] + "::");
        }
    }

    public IdcDatabase AcDc(int minute, int onAc) => Counters(minute, 0, (0, onAc));

    /// <summary>
    /// Also writes the string "GDI" under input 12, with private data 0.
    /// </summary>
    public IdcDatabase Topology(int minute, int topology) => Counters(minute, 0, (1, topology), (12, "GDI"));

    public IdcDatabase Display(int minute, int privateData, int targetId, string technology, string friendlyName, string gdiName,
        int width = 1920, int height = 1080, int rrNum = 60, int rrDen = 1, int available = 1)
    {
        // The adapter ID is always 32768, and both TARGET_AVAILABLE and TARGET_ACTIVE take the one
        // available value. privateData keeps two displays logged in the same minute apart.
        return Counters(minute, privateData, (2, targetId), (3, 32768), (4, available), (5, available), (6, width), (7, height),
            (8, rrNum), (9, rrDen), (10, technology), (11, friendlyName), (12, gdiName));
    }

    public IdcDatabase Close(int minute) => Sql("INSERT INTO DB_META_DATA VALUES (1, 'CLOSE_TIME_LOCAL', $p0)", Time(minute));

    // Runs the task as the host does, on this database or on the file given.
    public IdcDatabase Execute(string databaseFile = null)
    {
        AnalyzerTaskExecutionOptions options = new AnalyzerTaskExecutionOptions();
        options.IdcDatabaseFilename = databaseFile ?? Path.Combine(Folder, "idc.db");
        options.CollectorDataLocation = Folder;
        // Report strips a "GUID" plus delimiter prefix from each line, so it depends on this
        // value.
        options.SystemGuid = "GUID";
        options.Logger = new SvcLogger();
        new DisplayAnalyzerTask(new List<string>()).Execute(options);
        return this;
    }

    // The report's rows, their fields after the system GUID joined by '|'; null where no report was written.
    public string[] Report(string prefix)
    {
        string file = Path.Combine(Folder, prefix + ".txt");
        return File.Exists(file) ? File.ReadAllLines(file).Select(line => line.Substring("GUID\u0001".Length).Replace('\u0001', '|')).ToArray() : null;
    }

    public void Dispose()
    {
        _connection.Dispose();
        // Pooled connections, this one's and the task's, can keep idc.db open; clearing the pools
        // first lets Directory.Delete remove the file.
        SqliteConnection.ClearAllPools();
        Directory.Delete(Folder, true);
    }

    private IdcDatabase Counters(int minute, int privateData, params (int input, object value)[] counters)
    {
        foreach ((int input, object value) in counters)
        {
            // Any string value goes to the string table and anything else to the numeric one, so
            // (12, "GDI") lands in COUNTERS_STRING_TIME_DATA.
            string table = value is string ? "COUNTERS_STRING_TIME_DATA" : "COUNTERS_ULL_TIME_DATA";
            // The columns are input ID, 1, time, private data and value.
            Sql("INSERT INTO " + table + " VALUES ($p0, 1, $p1, $p2, $p3)", input, Time(minute), privateData, value);
        }
        return this;
    }

    private IdcDatabase Sql(string sql, params object[] values)
    {
        using SqliteCommand command = new SqliteCommand(sql, _connection);
        for (int i = 0; i < values.Length; i++)
        {
            // Values bind by position to $p0, $p1 and so on, matching the placeholders in the SQL.
            command.Parameters.AddWithValue("$p" + i, values[i]);
        }
        command.ExecuteNonQuery();
        return this;
    }

    /// <summary>
    /// For example, minute 15 gives "2026-01-05 09:15:00".
    /// </summary>
    private static string Time(int minute) => new DateTime(2026, 1, 5, 9, 0, 0).AddMinutes(minute).ToString("yyyy-MM-dd HH:mm:ss");
}
