/*
 * Describes display topology: DisplayTopology carries bit-flag constants for topology kinds, and
 * TopologyRow records one topology snapshot with its display IDs and accumulated AC and DC time. A
 * fresh row starts empty, a copy marks the last known topology, IsSameTopology compares snapshots,
 * and UpdateDuration accounts time as display rows do.
 */
using System;
using System.Linq;

using System.Data;

using Intel.SUR.Common.AnalyzerHelper;

namespace DisplayAnalyzer
{
  //Using topology type definitions defined at  http://msdn.microsoft.com/en-us/library/windows/hardware/ff569237.aspx
  public class DisplayTopology
  {
    /// <summary>
    /// Each value is a distinct single bit, so kinds can be tested or combined with bitwise
    /// operators.
    /// </summary>
    public const int DisplayconfigTopologyInternal = 0x00000001;
    public const int DisplayconfigTopologyClone = 0x00000002;
    public const int DisplayconfigTopologyExtend = 0x00000004;
    public const int DisplayconfigTopologyExternal = 0x00000008;

    public DisplayTopology() { }
  }
  
  public class TopologyRow
  {
    public DateTime Ts;
    public DateTime LastUpdateTs;
    public int Topology;
    public int NumDisplays;
    /// <summary>
    /// Fixed slots sized by MaxDisplays; only the first NumDisplays entries are meaningful, and
    /// unused DisplayId slots hold -1.
    /// </summary>
    public int[] DisplayId = new int[(int)Constants.MaxDisplays];
    public int[] DisplayIndexInList = new int[(int)Constants.MaxDisplays];
    public string GdiName;
    public int NumCollageDisplays;
    public int NumTiledDisplays;

    public double DurationAC;
    public double DurationDC;
    
    public int FlagLastKnownTopology;  

    public TopologyRow()
    {
      int i = 0;

      // -1 marks that no topology has been recorded and differs from every flag value.
      this.Topology = -1;
      this.NumDisplays = 0;
      this.NumCollageDisplays = 0;
      this.NumTiledDisplays = 0;
      for (i = 0; i < (int)Constants.MaxDisplays; i++)
      {
        this.DisplayId[i] = -1;
      }

      this.DurationAC = 0.0;
      this.DurationDC = 0.0;

      this.FlagLastKnownTopology = 0;

      this.Ts = new DateTime();
      this.LastUpdateTs = this.Ts;
    }
    /// <summary>
    /// Copies counts, display IDs, durations and timestamps, but not DisplayIndexInList or GdiName,
    /// and flags the copy as the last known topology.
    /// </summary>
    public TopologyRow(TopologyRow currentTopology)
    {
      int i = 0;

      this.Topology = currentTopology.Topology;
      this.NumDisplays = currentTopology.NumDisplays;
      this.NumCollageDisplays = currentTopology.NumCollageDisplays;
      this.NumTiledDisplays = currentTopology.NumTiledDisplays;

      for (i = 0; i < (int)Constants.MaxDisplays; i++)
      {
        this.DisplayId[i] = currentTopology.DisplayId[i];
      }
      this.DurationAC = currentTopology.DurationAC;
      this.DurationDC = currentTopology.DurationDC;
      this.Ts = currentTopology.Ts;
      this.LastUpdateTs = currentTopology.LastUpdateTs;

      this.FlagLastKnownTopology = 1;
    }
    public bool IsSameTopology(TopologyRow currentTopology)
    {
      bool bSameTopology = true;

      int i = 0;

      if (this.Topology != currentTopology.Topology)
      {
        bSameTopology = false;
      }

      if (this.NumDisplays != currentTopology.NumDisplays)
      {
        bSameTopology = false;
      }

      if (this.NumCollageDisplays != currentTopology.NumCollageDisplays)
      {
        bSameTopology = false;
      }

      if (this.NumTiledDisplays != currentTopology.NumTiledDisplays)
      {
        bSameTopology = false;
      }

      // Each of the candidate's first NumDisplays IDs must appear somewhere in this row's whole
      // array, so order does not matter and a -1 in an unused slot also matches.
      for (i = 0; i < currentTopology.NumDisplays; i++)
      {
        if (!this.DisplayId.Contains(currentTopology.DisplayId[i]))
        {
          bSameTopology = false;
          break;
        }
      }
      return bSameTopology;
    }

    public void UpdateDuration(TypeBatteryMode batteryMode, DateTime ts, DataTable idleIntervalData, AnalyzerHelper.IdleAwarestate idleAwareSetting)
    {
      // Elapsed seconds go to DurationAC or DurationDC by power source, and LastUpdateTs moves to
      // ts in every mode.
      if (batteryMode == TypeBatteryMode.BatteryAC)
      {
        this.DurationAC = this.DurationAC + ts.Subtract(this.LastUpdateTs).TotalSeconds;
      }
      else if (batteryMode == TypeBatteryMode.BatteryDC)
      {
        this.DurationDC = this.DurationDC + ts.Subtract(this.LastUpdateTs).TotalSeconds;
      }

      this.LastUpdateTs = ts;
    }
  }
}
