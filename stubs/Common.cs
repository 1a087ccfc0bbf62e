// Stand-in for the report framework's common library (Intel.SUR.Common): its logger's codes and its
// query engine on the collector's SQLite database. Only what src/ calls, written from its calls.
using System;
using System.Data;
using System.Globalization;
using System.IO;
using System.Linq;

using Microsoft.Data.Sqlite;

namespace Intel.SUR.Common
{
    public class SvcLogger
    {
        public enum LogLevel { Critical, Error, Warning }

        public enum AtlErrorCodes { JavaScriptScenario, INSTRUMENTATION_VALIDATION_ERROR, SVC_ERROR }
    }

    public class LogQueryResultsConfig
    {
        public string Prefix;
        public string DirectoryPath;
        public string FilenamePrefix;
    }

    public class DBQueryEngine : IDisposable
    {
        private SqliteConnection _connection;

        public void InitDBConnection(string file, SvcLogger logger)
        {
            _connection = new SqliteConnection(new SqliteConnectionStringBuilder { DataSource = file, Mode = SqliteOpenMode.ReadOnly }.ToString());
            _connection.Open();
        }

        public DataTable RetrieveTableData(string sql)
        {
            using (SqliteCommand command = new SqliteCommand(sql, _connection))
            using (SqliteDataReader reader = command.ExecuteReader())
            {
                DataTable table = new DataTable();
                for (int i = 0; i < reader.FieldCount; i++)
                {
                    bool isDateTime = string.Equals(reader.GetDataTypeName(i), "DATETIME", StringComparison.OrdinalIgnoreCase);
                    table.Columns.Add(reader.GetName(i), isDateTime ? typeof(DateTime) : typeof(object));
                }
                while (reader.Read())
                {
                    object[] values = new object[reader.FieldCount];
                    for (int i = 0; i < reader.FieldCount; i++)
                    {
                        bool isDateTime = table.Columns[i].DataType == typeof(DateTime) && !reader.IsDBNull(i);
                        values[i] = isDateTime ? reader.GetDateTime(i) : reader.GetValue(i);
                    }
                    table.Rows.Add(values);
                }
                return table;
            }
        }

        public void GetV8RowHeader(string systemGuid, out string header, char delimiter)
        {
            header = systemGuid + delimiter;
        }

        public void logDataTableResults(LogQueryResultsConfig config, DataTable table)
        {
            string[] lines = table.Rows.Cast<DataRow>()
                .Select(row => config.Prefix + string.Join("\u0001", row.ItemArray.Select(value => Convert.ToString(value, CultureInfo.InvariantCulture))))
                .ToArray();
            File.WriteAllLines(Path.Combine(config.DirectoryPath, config.FilenamePrefix + ".txt"), lines);
        }

        public void Dispose()
        {
            _connection?.Dispose();
        }
    }
}
