/*
 * Holds one observed state of a display target and accumulates how long that state lasted on AC
 * and on DC power. The constructor decodes the port from the target ID and normalizes resolution
 * and refresh rate. IsSameDeviceState tells whether new readings still match, and UpdateDuration
 * adds time elapsed since the previous update, so calls must come in timestamp order.
 */
using System;
using System.Data;

using Intel.SUR.Common.AnalyzerHelper;

namespace DisplayAnalyzer
{
  public class DisplayRow
  {
    public DateTime Ts;
    /// <summary>
    /// Start of the interval not yet counted into DurationAC or DurationDC; it begins equal to Ts
    /// and moves forward on each UpdateDuration call.
    /// </summary>
    public DateTime LastUpdateTs;
    public int DisplayIdx;
    public long AdapterId;
    public int TargetId;
    public string Port;
    public string VideoOutTechnology;
    public string VendorName;
    public string GdiName;
    public int TargetStatus;
    public int ResolutionWidth;
    public int ResolutionHeight;
    public Double RefreshRate;
 
    public Double DurationAC;
    public Double DurationDC;
 
    public int FlagCurrentEntry;

    public DisplayRow(int targetid, long adapterid, string videoouttech, string vendorname, int idx, int targetactive, int height, int width, int rrnum, int rrden, DateTime ts)
    {
      this.Ts = ts;
      this.LastUpdateTs = this.Ts;
      this.DisplayIdx = idx;
      this.AdapterId = adapterid;
      this.TargetId = targetid;
      
      // Masks the target ID down to its port-type bits; any value not listed below maps to
      // "UNKNOWN".
      switch ((DDPortType)(this.TargetId & (int)Constants.MaskPortType))
      {
        case DDPortType.DIGITAL_PORT_A:
          this.Port = "PORT_A";
          break;
        case DDPortType.DIGITAL_PORT_B:
          this.Port = "PORT_B";
          break;
        case DDPortType.DIGITAL_PORT_C:
          this.Port = "PORT_C";
          break;
        case DDPortType.DIGITAL_PORT_D:
          this.Port = "PORT_D";
          break;
        case DDPortType.DIGITAL_PORT_E:
          this.Port = "PORT_E";
          break;
        case DDPortType.DIGITAL_PORT_F:
          this.Port = "PORT_F";
          break;
        case DDPortType.DIGITAL_PORT_G:
          this.Port = "PORT_G";
          break;
        case DDPortType.DIGITAL_PORT_H:
          this.Port = "PORT_H";
          break;
        case DDPortType.DIGITAL_PORT_I:
          this.Port = "PORT_I";
          break;
        case DDPortType.DSI_PORT_0:
          this.Port = "DSI_PORT_0";
          break;
        case DDPortType.DSI_PORT_1:
          this.Port = "DSI_PORT_1";
          break;
        case DDPortType.COLLAGE_PORT_0:
          this.Port = "COLLAGE_PORT_0";
          break;
        default:
          this.Port = "UNKNOWN";
          break;
      }

      this.VideoOutTechnology = videoouttech;
      this.VendorName = vendorname;

      this.TargetStatus = targetactive;
      // Only a status of exactly 1 keeps resolution and refresh rate; any other status stores
      // zeros.
      if (targetactive == 1)
      {
        this.ResolutionHeight = height;
        this.ResolutionWidth  = width;
        this.RefreshRate = 0.0;
        if (rrden > 0)
        {
          // Refresh rate is numerator over denominator rounded to two decimals, e.g. 59940/1000
          // gives 59.94; a zero or negative denominator leaves 0.0.
          this.RefreshRate = Math.Round((double)rrnum / rrden, 2);
        }
      }
      else
      {
        this.ResolutionHeight = 0;
        this.ResolutionWidth = 0;
        this.RefreshRate = 0.0;
      }

      this.DurationAC = 0.0;
      this.DurationDC = 0.0;

      this.FlagCurrentEntry = 1;
    }
    public bool IsSameDeviceState(int displayindex, int width, int height, int rrnum, int rrden, int targetactive)
    {
      bool bSameDevice = true;
      // The candidate rate is rounded as in the constructor, so identical numerator and
      // denominator compare equal; adapter and target IDs are not compared.
      Double rr=0.0;

      if (rrden > 0)
      {
        rr = Math.Round((double)rrnum / rrden, 2);
      }

      if (this.DisplayIdx != displayindex)
      {
        bSameDevice = false;
      }
      else if (this.TargetStatus != targetactive)
      {
        bSameDevice = false;
      }
      else if (this.ResolutionHeight != height)
      {
        bSameDevice = false;
      }
      else if (this.ResolutionWidth != width)
      {
        bSameDevice = false;
      }
      else if (this.RefreshRate != rr)
      {
        bSameDevice = false;
      }

      return bSameDevice;
    }

    public void UpdateDuration(TypeBatteryMode batteryMode, DateTime ts, AnalyzerHelper.IdleAwarestate idleAwareSetting, DataTable idleIntervalData)
    {
      if (batteryMode == TypeBatteryMode.BatteryAC)
      {
        // Elapsed seconds since LastUpdateTs go to the current power source, e.g. last update
        // 10:00:00 and ts 10:00:30 on AC adds 30 to DurationAC; in any other mode the interval is
        // counted nowhere.
        this.DurationAC = this.DurationAC + ts.Subtract(this.LastUpdateTs).TotalSeconds;
      }
      else if (batteryMode == TypeBatteryMode.BatteryDC)
      {
        this.DurationDC = this.DurationDC + ts.Subtract(this.LastUpdateTs).TotalSeconds;
      }

      // Advancing the mark even when nothing was added keeps the next call from counting this
      // interval again.
      this.LastUpdateTs = ts;
    }
  }
}
