// Stand-in for the report framework's analyzer task types (AnalyzerTask namespace): the host that
// loads this plug-in hands these in. Only what src/ calls, written from its calls.
using System;
using System.Collections.Generic;

using Intel.SUR.Common;
using Intel.SUR.Common.AnalyzerHelper;

namespace AnalyzerTask
{
    public abstract class AnalyzerTaskBase
    {
        protected AnalyzerTaskBase(string id, List<string> dependencies, string paramString)
        { }

        public abstract void Execute(AnalyzerTaskExecutionOptions options);

        public void LogAtlMessage(SvcLogger.LogLevel level, SvcLogger.AtlErrorCodes code, string message, string source)
        {
            Console.Error.WriteLine(level + " " + code + ": " + message + " (" + source + ")");
        }
    }

    public class AnalyzerTaskExecutionOptions
    {
        public string IdcDatabaseFilename;
        public SvcLogger Logger;
        public string SystemGuid;
        public string CollectorDataLocation;
        public AnalyzerHelper.IdleAwarestate CollectorIdleAwarenessSetting;
    }
}
