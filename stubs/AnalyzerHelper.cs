// Stand-in for the report framework's analyzer helper (Intel.SUR.Common.AnalyzerHelper). A plain
// stand-in: GetIdleIntervals returns an empty table, since its only reader (UpdateDuration) does
// not look at it.
using System;
using System.Data;

namespace Intel.SUR.Common.AnalyzerHelper
{
    public class AnalyzerHelper
    {
        public enum IdleAwarestate { NotConsidered }

        public static AnalyzerHelper Instance = new AnalyzerHelper();

        public DataTable GetIdleIntervals(DateTime start, string databaseFile, SvcLogger logger, IdleAwarestate idleAwareSetting, double minimumSeconds)
        {
            return new DataTable();
        }
    }
}
