/*
 * Runs display analysis as an analyzer task: Execute creates a DisplayDevices instance and passes
 * it the execution options together with this task.
 */
using System;
using System.Collections.Generic;

using Intel.SUR.Common;

using AnalyzerTask;

namespace DisplayAnalyzer
{
  public class DisplayAnalyzerTask : AnalyzerTaskBase
  {
    public const string ID = "DisplayAnalyzerTask";

    public const string DATETIME_FORMAT_ATL = "yyyy-MM-dd HH:mm:ss";

    public DisplayAnalyzerTask(List<string> dependencies, string paramString = null) : base(ID, dependencies, paramString)
    { }
    
    public override void Execute(AnalyzerTaskExecutionOptions options)
    {
      try
      {
        DisplayDevices displayDevices = new DisplayDevices();
        displayDevices.Analyze(options, this);
      }
      catch (Exception ex)
      {
        // Any failure is logged as critical under the task ID and swallowed, so Execute never
        // throws to its caller.
        this.LogAtlMessage(SvcLogger.LogLevel.Critical, SvcLogger.AtlErrorCodes.JavaScriptScenario, "Exception while running DisplayAnalyzerTask: " + ex.Message, ID);
      }
    }
  }
}
