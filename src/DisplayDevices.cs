/*
 * Turns display, topology, battery and session-end records read from the IDC database into two
 * duration tables, one per display state and one per topology, and writes each table to its own
 * output file. Analyze runs one query whose rows come back in time order and dispatches each row
 * by type. End-of-state rows close all open entries, AC/DC rows split durations at the change of
 * power source, and every other row goes to ProcessDisplayEvent. A topology event moves the
 * current topology rows into the finished list and starts a new topology. A display event finds or
 * creates a DisplayRow through GetDisplayIndex and, when the target is available and active, adds
 * it to the current topology through AddDisplayToCurrentTopology. The display list, both topology
 * lists, the current topology value and timestamp, and the next display id are instance state
 * shared by all these methods, and nothing resets them when Analyze starts.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Data;
using Intel.SUR.Common;
using Intel.SUR.Common.AnalyzerHelper;

namespace DisplayAnalyzer
{
    /// <summary>
    /// Holds the replay state for one pass over the query rows; the lists only grow during Analyze
    /// and are read back at its end to build the output tables.
    /// </summary>
    public class DisplayDevices
    {
        /// <summary>
        /// File name prefixes handed to the output writer, one for each result table.
        /// </summary>
        public const string DisplayDevicesFilePrefix = "V8_1_DISPLAY_DEVICES";
        public const string DisplayTopologyFilePrefix = "V8_1_DISPLAY_TOPOLOGY";
        /// <summary>
        /// Marker values the query writes into the VIDEO_OUT_TECHNOLOGY column to tag battery rows
        /// and end-of-state rows (sleep entry and session close); Analyze checks for them before
        /// treating a row as a display event.
        /// </summary>
        public const string KeyBatteryState = "AC_DC";
        public const string KeyStateEnd = "STATE_END";
        /// <summary>
        /// Names searched for, in this order, as case-insensitive substrings of the monitor's
        /// friendly name; the first hit replaces the whole name, so an earlier entry wins when a
        /// name contains two of them.
        /// </summary>
        private string[] _vendorList = new string[]
        {
           "Dell", "BenQ", "Asus", "Acer", "HP", "Lenovo", "LG", "Sony", "Samsung", "Philips", "Viewsonic", "AOC","zebronics", "MSI", "VIZIO", "TCL", "Sansui", "Kodak", "Oneplus", "Hisense", "Supersonic", "Redmi", "MI "
        };
        /// <summary>
        /// Accepted video output technology strings; ProcessDisplayEvent replaces any value that an
        /// exact, case-sensitive Contains does not find here with OTHER.
        /// </summary>
        private string[] _videotechList = new string[]
        {
            "HD15","SVIDEO","COMPOSITE_VIDEO","COMPONENT_VIDEO","DVI","HDMI","LVDS","D_JPN","SDI","DISPLAYPORT_EXTERNAL","DISPLAYPORT_EMBEDDED","UDI_EXTERNAL","UDI_EMBEDDED","SDTVDONGLE","MIRACAST","INDIRECT_WIRED","INDIRECT_VIRTUAL","INTERNAL","OTHER"
        };

        /// <summary>
        /// Every display state seen so far, one row per distinct state; a physical display keeps
        /// its DisplayIdx across its rows, and FlagCurrentEntry set to 1 marks the one row still
        /// open for it.
        /// </summary>
        List<DisplayRow> _displayList = new List<DisplayRow>();
        /// <summary>
        /// Pairs a display id with the position of its row in _displayList; (-1, -1) means no row
        /// was found or created, which AddDisplayToCurrentTopology checks before using the pair.
        /// </summary>
        public struct TypeDisplayIndex
        {
            int DisplayId;
            int IndexInList;
            public TypeDisplayIndex(int displayId, int indexInList)
            {
                DisplayId = displayId;
                IndexInList = indexInList;
                
            }
            /// <summary>
            /// Because this is a struct, the change applies only to the variable it is called on,
            /// so GetDisplayIndex returns its local copy to pass the result out.
            /// </summary>
            public void SetValues(int displayId, int indexInList)
            {
                DisplayId = displayId;
                IndexInList = indexInList;
            }
            public int GetDisplayId()
            {
                return DisplayId;
            }
            public int GetDisplayIndexInList()
            {
                return IndexInList;
            }
        }
        /// <summary>
        /// _topologyList collects finished topology rows; _currentTopologyList holds the rows of
        /// the topology now in force until the next topology event or state end.
        /// </summary>
        List<TopologyRow> _topologyList = new List<TopologyRow>();
        List<TopologyRow> _currentTopologyList = new List<TopologyRow>();
        /// <summary>
        /// -1 until a topology event arrives and again after each state end; display events are
        /// dropped while it is -1.
        /// </summary>
        int _currentTopology = -1;
        /// <summary>
        /// Time of the latest topology event; it stamps new topology rows and is used as the
        /// timestamp for display lookups.
        /// </summary>
        DateTime _currentTopologyTs = default(DateTime);
        /// <summary>
        /// Column names of the query result; only KeyVot is used here, to read the tag column.
        /// </summary>
        public const string KeyMeasurementTime = "MEASUREMENT_TIME";
        public const string KeyPrivateData = "PRIVATE_DATA";
        public const string KeyTopology = "TOPOLOGY";
        public const string KeyTargetId = "TARGET_ID";
        public const string KeyAdapterId = "ADAPTER_ID";
        public const string KeyVot = "VIDEO_OUT_TECHNOLOGY";
        public const string KeyTargetAvailable = "TARGET_AVAILABLE";
        public const string KeyTargetActive = "TARGET_ACTIVE";
        public const string KeyFriendlyName = "FRIENDLY_NAME";
        public const string KeyWidth = "WIDTH";
        public const string KeyHeight = "HEIGHT";
        public const string KeyRRNum = "RR_NUM";
        public const string KeyRRDen = "RR_DEN";

        /// <summary>
        /// Next display id for a display that matches no existing row; each newly seen physical
        /// display takes the current value, which then increases by one.
        /// </summary>
        int uniqueIndex = 0;
        /// <summary>
        /// Appends a new TopologyRow built from each current row to the finished list; callers
        /// clear _currentTopologyList right afterwards.
        /// </summary>
        public void UpdateTopologyInTable(TypeBatteryMode batteryMode)
        {
            foreach (TopologyRow item in _currentTopologyList)
            {
                TopologyRow finalTopology = new TopologyRow(item);
                _topologyList.Add(finalTopology);
            }
        }
        /// <summary>
        /// Brings the open entries' durations up to ts under the given battery mode. Topology rows
        /// count only with a known topology and at least one display; display rows only while
        /// flagged current. With resetflags 1 (state end, end of data) display rows are also
        /// closed, so a later event for the same target opens a new row; with 0 (AC/DC change) they
        /// stay open and keep accumulating under the new mode.
        /// </summary>
        public void UpdateDurationForActiveEntries(TypeBatteryMode batteryMode, DateTime ts, int resetflags, DataTable idleData, AnalyzerHelper.IdleAwarestate idleAwareSetting)
        {
            //update topology list
            foreach (TopologyRow item in _currentTopologyList)
            {
                if (item.Topology != -1 && item.NumDisplays > 0)
                {
                    // Argument order differs from DisplayRow.UpdateDuration below: idle data comes
                    // before the idle setting here.
                    item.UpdateDuration(batteryMode, ts, idleData, idleAwareSetting);
                }
            }
            //update display list
            foreach (DisplayRow item in _displayList)
            {
                if (item.FlagCurrentEntry == 1)
                {
                    item.UpdateDuration(batteryMode, ts, idleAwareSetting, idleData);
                    if (resetflags == 1)
                    {
                        item.FlagCurrentEntry = 0;
                    }
                }
            }
        }

        /// <summary>
        /// Finds or creates the row for one display event and returns its display id and list
        /// position; ts is the time used for rows this call closes and for rows it creates.
        /// </summary>
        public TypeDisplayIndex GetDisplayIndex(int targetidfull,
            long adapterid, string videoouttech, string vendorname, string gdiname, int width, int height, int rrnumerator, int rrdenominator, int targetavailable, int targetactive, TypeBatteryMode batteryMode, DateTime ts, AnalyzerHelper.IdleAwarestate idleAwareSetting, DataTable idleIntervalData)
        {
            // Only the low 12 bits identify the target, so the remaining bits of targetidfull play
            // no part in matching; for example 0x1234 gives 0x234.
            int targetid = targetidfull & 0xFFF;
            TypeDisplayIndex idx = new TypeDisplayIndex(-1, -1);
            int inLocalList;
            int index = -1;
            // Takes the first row in list order with the same adapter, target and
            // case-insensitively equal technology; a connect event must also match the vendor,
            // while a disconnect event must hit an open row. index counts every row visited, so it
            // equals the matched row's position.
            foreach(DisplayRow item in _displayList)
            {
                index++;
                if (item.AdapterId != adapterid)
                    continue;
                if (item.TargetId != targetid)
                    continue;
                if (string.Compare(item.VideoOutTechnology, videoouttech, true) != 0)
                    continue;
                if (targetavailable == 1)//if new connection is added, then vendor name has to be compared
                {
                    if (string.Compare(item.VendorName, vendorname, true) != 0)
                        continue;
                }
                else //if connection is removed, then confirm instance from active entries in _local core list
                {
                    if (item.FlagCurrentEntry == 0)
                        continue;
                }
                //matched 
                idx.SetValues(item.DisplayIdx, index);
                break;
            }

            //if match not found, then add to list
            if (idx.GetDisplayId() != -1)
            {
                // Looks up the open row of the matched display id, which is the row whose duration
                // must be closed if the state has changed.
                inLocalList = _displayList.FindIndex(0, o => (o.DisplayIdx == idx.GetDisplayId() && o.FlagCurrentEntry==1));
                //if matching active entry found in local list                    
                if (inLocalList != -1)
                {
                    // When IsSameDeviceState reports a change for these values, the open row is
                    // closed at ts and, for a connect event, a new row with the same display id is
                    // appended and returned. Example: row 0 is open at 1920x1080 and the event
                    // reports 2560x1440, so row 0 is closed and the result becomes (id, 1). A
                    // disconnect only closes. With no change, the result stays the row found by
                    // the search.
                    if (_displayList[inLocalList].IsSameDeviceState(idx.GetDisplayId(), width, height, rrnumerator, rrdenominator, targetactive) == false)
                    {
                        _displayList[inLocalList].UpdateDuration(batteryMode, ts, idleAwareSetting, idleIntervalData);
                        _displayList[inLocalList].FlagCurrentEntry = 0;
                        if (targetavailable==1)
                        { 
                            DisplayRow temp1 = new DisplayRow(targetid, adapterid, videoouttech, vendorname, idx.GetDisplayId(), targetactive, height, width, rrnumerator, rrdenominator, ts);
                            // Count is read before Add, so it is the position of the row about to
                            // be appended.
                            index = _displayList.Count;
                            _displayList.Add(temp1);
                            idx.SetValues(temp1.DisplayIdx, index);
                        }
                    }
                }
                else
                {
                    // The display is known but has no open row, for example after a state end; a
                    // connect event opens a new row that reuses the same display id.
                    if (targetavailable == 1)
                    { 
                        DisplayRow temp = new DisplayRow(targetid, adapterid, videoouttech, vendorname, idx.GetDisplayId(), targetactive, height, width, rrnumerator, rrdenominator, ts);
                        index = _displayList.Count;
                        _displayList.Add(temp);
                        idx.SetValues(temp.DisplayIdx, index);
                    }
                }
            }
            else
            {
                // Unknown display: a connect event gets a fresh id from uniqueIndex; a disconnect
                // for an unknown display leaves the result at (-1, -1) and records nothing.
                if (targetavailable == 1)
                {
                    DisplayRow temp = new DisplayRow(targetid, adapterid, videoouttech, vendorname,uniqueIndex++, targetactive, height, width, rrnumerator, rrdenominator, ts);
                    index = _displayList.Count;
                    _displayList.Add(temp);
                    idx.SetValues(temp.DisplayIdx, index);
                }
            }

            // The GDI name is refreshed on whichever row is returned, even when the state is
            // unchanged; AddDisplayToCurrentTopology reads it back from that row.
            index = idx.GetDisplayIndexInList();
            if (index != -1)
            {
                _displayList[index].GdiName = gdiname;
            }

            return idx;

        }

        /// <summary>
        /// Places a display in the current topology's rows. Internal and External topologies use a
        /// single row holding all active displays. Any other topology groups displays by GDI name
        /// with one row per name; a new row is labelled Extend and becomes Clone once it holds two
        /// displays.
        /// </summary>
        public void AddDisplayToCurrentTopology(TypeDisplayIndex displayIndex, int targetidfull)
        {
            int indexindisplaylist, displayid;
            indexindisplaylist = displayIndex.GetDisplayIndexInList();
            displayid = displayIndex.GetDisplayId();
            // Nothing to add when the lookup produced no row, which happens for disconnects of
            // unknown displays.
            if (indexindisplaylist == -1 || displayid == -1)
            {
                return;
            }

            if ((_currentTopology == DisplayTopology.DisplayconfigTopologyExternal) || (_currentTopology == DisplayTopology.DisplayconfigTopologyInternal))
            {
                // The first active display after the topology event creates the single row,
                // stamped with the topology event time rather than this event's time.
                if (_currentTopologyList.Count == 0)
                {
                    TopologyRow temp = new TopologyRow();
                    temp.Ts = _currentTopologyTs;
                    temp.LastUpdateTs = _currentTopologyTs;
                    temp.Topology = _currentTopology;
                    temp.GdiName = _displayList[indexindisplaylist].GdiName;
                    temp.DisplayId[0] = displayid;
                    temp.DisplayIndexInList[0] = indexindisplaylist;
                    temp.NumDisplays++;
                    // Collage and tiled flags are tested on the full target id, not the 12-bit
                    // value used for matching, and are counted per row.
                    if ((targetidfull & (int)Constants.MaskCollageDisplay) != 0)
                    {
                        temp.NumCollageDisplays = 1;
                    }
                    if ((targetidfull & (int)Constants.MaskTiledDisplay) != 0)
                    {
                        temp.NumTiledDisplays = 1;
                    }

                    _currentTopologyList.Add(temp);
                }
                else
                {
                    // A display id already listed is skipped, so repeated events for one display
                    // are not counted twice. The new id is written at slot NumDisplays, so the
                    // arrays need room for one more entry.
                    if (!_currentTopologyList[0].DisplayId.Contains(displayid))
                    {
                        _currentTopologyList[0].DisplayId[_currentTopologyList[0].NumDisplays] = displayid;
                        _currentTopologyList[0].DisplayIndexInList[_currentTopologyList[0].NumDisplays] = indexindisplaylist;
                        _currentTopologyList[0].NumDisplays++;
                        if ((targetidfull & (int)Constants.MaskCollageDisplay) != 0)
                        {
                            _currentTopologyList[0].NumCollageDisplays++;
                        }
                        if ((targetidfull & (int)Constants.MaskTiledDisplay) != 0)
                        {
                            _currentTopologyList[0].NumTiledDisplays++;
                        }
                    }
                }
            }
            else
            {

                // Displays that show the same GDI source share a row; this compares against the
                // name GetDisplayIndex has just stored on the display's row.
                int inLocalTopologyList = _currentTopologyList.FindIndex(0, o => o.GdiName == _displayList[indexindisplaylist].GdiName);
                if (inLocalTopologyList != -1)
                {
                    if (!_currentTopologyList[inLocalTopologyList].DisplayId.Contains(displayid))
                    {
                        _currentTopologyList[inLocalTopologyList].DisplayId[_currentTopologyList[inLocalTopologyList].NumDisplays] = displayid;
                        _currentTopologyList[inLocalTopologyList].DisplayIndexInList[_currentTopologyList[inLocalTopologyList].NumDisplays] = indexindisplaylist;
                        _currentTopologyList[inLocalTopologyList].NumDisplays++;
                        // A second display on the same source relabels the row Clone; it stays
                        // Clone for any further displays.
                        if (_currentTopologyList[inLocalTopologyList].NumDisplays > 1)
                        {
                            _currentTopologyList[inLocalTopologyList].Topology = DisplayTopology.DisplayconfigTopologyClone;
                        }
                        if ((targetidfull & (int)Constants.MaskCollageDisplay) != 0)
                        {
                            _currentTopologyList[inLocalTopologyList].NumCollageDisplays++;
                        }
                        if ((targetidfull & (int)Constants.MaskTiledDisplay) != 0)
                        {
                            _currentTopologyList[inLocalTopologyList].NumTiledDisplays++;
                        }
                    }
                }
                else
                {
                    // A source not seen yet in this topology gets its own row labelled Extend,
                    // including the first display of the topology.
                    TopologyRow temp = new TopologyRow();
                    temp.Ts = _currentTopologyTs;
                    temp.LastUpdateTs = _currentTopologyTs;
                    temp.Topology = DisplayTopology.DisplayconfigTopologyExtend;
                    temp.GdiName = _displayList[indexindisplaylist].GdiName;
                    temp.DisplayId[0] = displayid;
                    temp.DisplayIndexInList[0] = indexindisplaylist;
                    temp.NumDisplays = 1;
                    if ((targetidfull & (int)Constants.MaskCollageDisplay) != 0)
                    {
                        temp.NumCollageDisplays = 1;
                    }
                    if ((targetidfull & (int)Constants.MaskTiledDisplay) != 0)
                    {
                        temp.NumTiledDisplays = 1;
                    }

                    _currentTopologyList.Add(temp);
                }

            }
        }

        /// <summary>
        /// Handles one row that is neither a battery row nor a state end. topology -1 marks a
        /// display event; any other value is a topology event.
        /// </summary>
        public void ProcessDisplayEvent(int targetidfull,
            long adapterid, string videoouttech, int targetavailable, int targetactive, string vendorname, string gdiname, int width, int height, int rrnumerator, int rrdenominator, int topology, TypeBatteryMode batteryMode, DateTime ts, AnalyzerHelper.IdleAwarestate idleAwareSetting, DataTable idleIntervalData)
        {
            TypeDisplayIndex displayIndex = new TypeDisplayIndex(-1, -1);
            //if display event
            if (topology == -1)
            {
                //if no topology has been found yet
                if (_currentTopology == -1)
                    return;

                // Rows with a missing id, or with an available or active value outside 0..1, are
                // dropped; this includes the -1 that Analyze substitutes for database nulls.
                if (targetidfull == -1 || adapterid == -1 || (targetavailable > 1) || (targetavailable < 0) || (targetactive > 1) || (targetactive < 0))
                {
                    return;
                }

                if (_videotechList.Contains(videoouttech) ==false)
                {
                    videoouttech = "OTHER";
                }
                // Apart from UNKNOWN in any case, the friendly name is reduced to a known vendor
                // or to Other; for example "DELL P2419H" becomes "Dell", and a name matching no
                // list entry becomes "Other".
                if (string.Compare(vendorname, "UNKNOWN", true) != 0)//if vendor name is not UNKNOWN
                {
                    bool found = false;
                    foreach (string item in _vendorList)
                    {
                        int ret = vendorname.IndexOf(item, StringComparison.CurrentCultureIgnoreCase);
                        if(ret >=0)
                        {
                            vendorname = item;
                            found = true;
                            break;
                        }
                    }
                    if(found ==false)
                    {
                        vendorname = "Other";
                    }
                }

                // Passes the topology event time instead of this row's ts, so rows created and
                // durations closed here are dated at the last topology change.
                displayIndex = GetDisplayIndex(targetidfull, adapterid, videoouttech, vendorname, gdiname, width, height, rrnumerator, rrdenominator, targetavailable, targetactive, batteryMode, _currentTopologyTs, idleAwareSetting, idleIntervalData);
                // Only a display that is both connected and active becomes part of the current
                // topology; other events only update the display list.
                if ((targetavailable == 1) && (targetactive == 1))
                {
                    AddDisplayToCurrentTopology(displayIndex, targetidfull);
                }

            }
            //topology event
            else
            {
                //update durations
                for(int i = 0;i<_currentTopologyList.Count;i++)
                {
                    // Closes the outgoing topology's durations at this event's time, using the
                    // same filter as UpdateDurationForActiveEntries; display rows are not touched,
                    // so they stay open across topology changes.
                    if (_currentTopologyList[i].Topology != -1 && _currentTopologyList[i].NumDisplays > 0)
                    {
                        _currentTopologyList[i].UpdateDuration(batteryMode, ts, idleIntervalData, idleAwareSetting);

                    }
                }

                // Moves the outgoing rows to the finished list, then starts an empty list for the
                // new topology stamped with ts; its rows are built as display events arrive.
                UpdateTopologyInTable(batteryMode);
                _currentTopologyList.Clear();
                _currentTopology = -1;
                _currentTopologyTs = ts;
                _currentTopology = topology;

            }
        }
        /// <summary>
        /// Runs the whole analysis: query, replay the rows in time order, then write the display
        /// table and the topology table. Any exception is logged through task and not rethrown.
        /// </summary>
        public void Analyze(AnalyzerTask.AnalyzerTaskExecutionOptions options, DisplayAnalyzerTask task)
        {

            // Four parts joined by UNION and sorted by time, then PRIVATE_DATA. The first pivots
            // display counters into one row per time, PRIVATE_DATA and session, pairing string
            // counters with numeric ones that share all three keys. The second turns each AC/DC
            // reading into a row that carries the reading in TOPOLOGY and AC_DC as its tag. The
            // last two tag sleep entries and session close times with STATE_END. Column order must
            // match the positional reads below.
            string Sqlcmd = @"
               SELECT B.MEASUREMENT_TIME as MEASUREMENT_TIME,
                CAST(B.PRIVATE_DATA AS INTEGER) as PRIVATE_DATA,
				A.SESSION_ID as SESSION_ID,
                MAX(CASE WHEN B.INPUT_DESCRIPTION = 'OS:DISPLAY::DISPLAY_TOPOLOGY::' THEN B.VALUE END) AS TOPOLOGY,
                MAX(CASE WHEN B.INPUT_DESCRIPTION = 'OS:DISPLAY::DISPLAY_TARGET_ID::' THEN B.VALUE END) AS TARGET_ID,
                MAX(CASE WHEN B.INPUT_DESCRIPTION = 'OS:DISPLAY::DISPLAY_ADAPTER_ID::' THEN B.VALUE END) AS ADAPTER_ID,
                MAX(CASE WHEN A.INPUT_DESCRIPTION = 'OS:DISPLAY::DISPLAY_TARGET_VIDEO_OUTPUT_TECHNOLOGY::' THEN A.VALUE END) AS VIDEO_OUT_TECHNOLOGY,
                MAX(CASE WHEN B.INPUT_DESCRIPTION = 'OS:DISPLAY::DISPLAY_TARGET_AVAILABLE::' THEN B.VALUE END) AS TARGET_AVAILABLE,
                MAX(CASE WHEN B.INPUT_DESCRIPTION = 'OS:DISPLAY::DISPLAY_TARGET_ACTIVE::' THEN B.VALUE END) AS TARGET_ACTIVE,
                MAX(CASE WHEN A.INPUT_DESCRIPTION = 'OS:DISPLAY::DISPLAY_FRIENDLY_NAME::' THEN A.VALUE END) AS FRIENDLY_NAME,
                MAX(CASE WHEN A.INPUT_DESCRIPTION = 'OS:DISPLAY::DISPLAY_GDI_NAME::' THEN A.VALUE END) AS GDI_NAME,
                MAX(CASE WHEN B.INPUT_DESCRIPTION = 'OS:DISPLAY::DISPLAY_RESOLUTION_WIDTH_PIXELS::' THEN B.VALUE END) AS WIDTH,
                MAX(CASE WHEN B.INPUT_DESCRIPTION = 'OS:DISPLAY::DISPLAY_RESOLUTION_HEIGHT_PIXELS::' THEN B.VALUE END) AS HEIGHT,
                MAX(CASE WHEN B.INPUT_DESCRIPTION = 'OS:DISPLAY::DISPLAY_REFRESH_RATE_NUMERATOR::' THEN B.VALUE END) AS RR_NUM,
                MAX(CASE WHEN B.INPUT_DESCRIPTION = 'OS:DISPLAY::DISPLAY_REFRESH_RATE_DENOMINATOR::' THEN B.VALUE END) AS RR_DEN
                FROM
                (
                    SELECT S.PRIVATE_DATA,
                    I.INPUT_DESCRIPTION,
                    S.MEASUREMENT_TIME,
                    S.VALUE,
					S.SESSION_ID
                    FROM INPUTS I
                    INNER JOIN COUNTERS_STRING_TIME_DATA  S
                    ON I.ID_INPUT = S.ID_INPUT AND I.SESSION_ID = S.SESSION_ID
                    WHERE(
                        I.INPUT_DESCRIPTION = 'OS:DISPLAY::DISPLAY_TARGET_VIDEO_OUTPUT_TECHNOLOGY::'
                        OR I.INPUT_DESCRIPTION = 'OS:DISPLAY::DISPLAY_FRIENDLY_NAME::'
                        OR I.INPUT_DESCRIPTION = 'OS:DISPLAY::DISPLAY_GDI_NAME::'
                    )
                )
                A INNER JOIN
                (
                    SELECT U.PRIVATE_DATA,
                    D.INPUT_DESCRIPTION,
                    U.MEASUREMENT_TIME,
                    U.VALUE,
					U.SESSION_ID
                    FROM INPUTS D
                    INNER JOIN COUNTERS_ULL_TIME_DATA U
                    ON D.ID_INPUT = U.ID_INPUT AND D.SESSION_ID = U.SESSION_ID
                    WHERE(
                        D.INPUT_DESCRIPTION = 'OS:DISPLAY::DISPLAY_TARGET_ID::'
                        OR D.INPUT_DESCRIPTION = 'OS:DISPLAY::DISPLAY_ADAPTER_ID::'
                        OR D.INPUT_DESCRIPTION = 'OS:DISPLAY::DISPLAY_TARGET_AVAILABLE::'
                        OR D.INPUT_DESCRIPTION = 'OS:DISPLAY::DISPLAY_TARGET_ACTIVE::'
                        OR D.INPUT_DESCRIPTION = 'OS:DISPLAY::DISPLAY_TARGET_STATE::'
                        OR D.INPUT_DESCRIPTION = 'OS:DISPLAY::DISPLAY_RESOLUTION_WIDTH_PIXELS::'
                        OR D.INPUT_DESCRIPTION = 'OS:DISPLAY::DISPLAY_RESOLUTION_HEIGHT_PIXELS::'
                        OR D.INPUT_DESCRIPTION = 'OS:DISPLAY::DISPLAY_REFRESH_RATE_NUMERATOR::'
                        OR D.INPUT_DESCRIPTION = 'OS:DISPLAY::DISPLAY_REFRESH_RATE_DENOMINATOR::'
                        OR D.INPUT_DESCRIPTION = 'OS:DISPLAY::DISPLAY_TOPOLOGY::'
                    )
                )B

                ON A.PRIVATE_DATA = B.PRIVATE_DATA AND A.MEASUREMENT_TIME = B.MEASUREMENT_TIME AND A.SESSION_ID = B.SESSION_ID
                GROUP BY B.MEASUREMENT_TIME, B.PRIVATE_DATA, B.SESSION_ID 
        
                UNION

                SELECT CT.MEASUREMENT_TIME as MEASUREMENT_TIME, 
                0 as PRIVATE_DATA,
				II.SESSION_ID,
                CT.VALUE AS TOPOLOGY,
                -1 AS TARGET_ID,
                -1 AS ADAPTER_ID,
                'AC_DC' AS VIDEO_OUT_TECHNOLOGY,
                -1 AS TARGET_AVAILABLE,
                -1 AS TARGET_ACTIVE,
                'NA' AS FRIENDLY_NAME,
                'NA' AS GDI_NAME,
                0 AS WIDTH,
                0 AS HEIGHT,
                0 AS RR_NUM,
                1 AS RR_DEN

                FROM INPUTS II INNER JOIN COUNTERS_ULL_TIME_DATA CT
                ON II.ID_INPUT = CT.ID_INPUT and II.SESSION_ID = CT.SESSION_ID
                WHERE II.INPUT_DESCRIPTION='ACPI-BATTERY:::AC_DC::'

                UNION

                SELECT UU.MEASUREMENT_TIME as MEASUREMENT_TIME,
                0 as PRIVATE_DATA,
				UU.session_id,
                -1 AS TOPOLOGY,
                0 AS TARGET_ID,
                -1 AS ADAPTER_ID,
                'STATE_END' AS VIDEO_OUT_TECHNOLOGY,
                -1 AS TARGET_AVAILABLE,
                -1 AS TARGET_ACTIVE,
                'NA' AS FRIENDLY_NAME,
                'NA' AS GDI_NAME,
                0 AS WIDTH,
                0 AS HEIGHT,
                0 AS RR_NUM,
                1 AS RR_DEN

                FROM
                INPUTS II INNER JOIN COUNTERS_ULL_TIME_DATA UU
		        ON II.ID_INPUT = UU.ID_INPUT 
				and II.session_id = UU.session_id
		        WHERE INPUT_DESCRIPTION='OS:::SSTATE_DOWN::' 
				

	            UNION 
				
                SELECT VALUE as MEASUREMENT_TIME,
                0 as PRIVATE_DATA,
				SESSION_ID,
                -1 AS TOPOLOGY,
                0 AS TARGET_ID,
                -1 AS ADAPTER_ID,
                'STATE_END' AS VIDEO_OUT_TECHNOLOGY,
                -1 AS TARGET_AVAILABLE,
                -1 AS TARGET_ACTIVE,
                'NA' AS FRIENDLY_NAME,
                'NA' AS GDI_NAME,
                0 AS WIDTH,
                0 AS HEIGHT,
                0 AS RR_NUM,
                1 AS RR_DEN

                FROM DB_META_DATA
				WHERE KEY = 'CLOSE_TIME_LOCAL' AND SESSION_ID < 1000

				ORDER BY MEASUREMENT_TIME ASC, PRIVATE_DATA ASC
    ";
            DBQueryEngine dbEngine = new DBQueryEngine();
            try
            {
                //Initialize Db connection
                dbEngine.InitDBConnection(options.IdcDatabaseFilename, options.Logger);

                //Query data from idc database
                DataTable DevicesDataTable = dbEngine.RetrieveTableData(Sqlcmd);
                // A null or uninitialized table means the query failed; an empty table means there
                // is nothing to analyze, and either case ends the run with a log entry.
                if (DevicesDataTable == null || !DevicesDataTable.IsInitialized)
                {
                    task.LogAtlMessage(SvcLogger.LogLevel.Error, SvcLogger.AtlErrorCodes.INSTRUMENTATION_VALIDATION_ERROR, "AudioDevices: Failed to retrieve data", DisplayAnalyzerTask.ID);
                    return;
                }

                if (DevicesDataTable.Rows.Count <= 0)
                {
                    task.LogAtlMessage(SvcLogger.LogLevel.Warning, SvcLogger.AtlErrorCodes.SVC_ERROR, "AudioDevices: No output data", DisplayAnalyzerTask.ID);
                    return;
                }

                string DisplayDevicesHeader;
                string DisplayTopologyHeader;
                // Both output files get a header built the same way from the system GUID.
                dbEngine.GetV8RowHeader(options.SystemGuid, out DisplayDevicesHeader, '\u0001');
                dbEngine.GetV8RowHeader(options.SystemGuid, out DisplayTopologyHeader, '\u0001');

                // Output schemas; the writers below fill these columns by position, so the order
                // here and the indexes used there must stay in step.
                DataTable displayTable = new DataTable();
                DataTable topologyTable = new DataTable();
                displayTable.Columns.Add("Ts", typeof(string));
                displayTable.Columns.Add("DisplayId", typeof(int));
                displayTable.Columns.Add("AdapterId", typeof(long));
                displayTable.Columns.Add("Port", typeof(string));
                displayTable.Columns.Add("SinkIndex", typeof(int));
                displayTable.Columns.Add("ConnectionType", typeof(string));
                displayTable.Columns.Add("VendorName", typeof(string));
                displayTable.Columns.Add("Status", typeof(int));
                displayTable.Columns.Add("ResolutionWidth", typeof(int));
                displayTable.Columns.Add("ResolutionHeight", typeof(int));
                displayTable.Columns.Add("RefreshRate", typeof(double));
                displayTable.Columns.Add("DurationAC", typeof(int));
                displayTable.Columns.Add("DurationDC", typeof(int));

                topologyTable.Columns.Add("Ts", typeof(string));
                topologyTable.Columns.Add("DisplayTopology", typeof(string));
                topologyTable.Columns.Add("NumDisplays", typeof(int));
                topologyTable.Columns.Add("NumCollageDisplays", typeof(int));
                topologyTable.Columns.Add("NumTiledDisplays", typeof(int));
                // Eight display id columns at indexes 5 to 12, filled from TopologyRow.DisplayId.
                topologyTable.Columns.Add("Display0", typeof(int));
                topologyTable.Columns.Add("Display1", typeof(int));
                topologyTable.Columns.Add("Display2", typeof(int));
                topologyTable.Columns.Add("Display3", typeof(int));
                topologyTable.Columns.Add("Display4", typeof(int));
                topologyTable.Columns.Add("Display5", typeof(int));
                topologyTable.Columns.Add("Display6", typeof(int));
                topologyTable.Columns.Add("Display7", typeof(int));
                topologyTable.Columns.Add("DurationAC", typeof(int));
                topologyTable.Columns.Add("DurationDC", typeof(int));


                // Battery mode stays unknown until the first AC/DC row. lastTimestamp and
                // AnyDataFound let the final flush close entries at the last row seen, unless that
                // row was a state end.
                TypeBatteryMode batteryMode = TypeBatteryMode.BatteryUnknown;
                DateTime lastTimestamp = default(DateTime);
                int AnyDataFound = 0;

                DataTable idleIntervalData = null;
                // Idle intervals are fetched only when idle awareness is on; otherwise null is
                // passed to every duration update.
                if (options.CollectorIdleAwarenessSetting != AnalyzerHelper.IdleAwarestate.NotConsidered)
                {
                    //Retrieve the LBP DRIPS periods
                    idleIntervalData = AnalyzerHelper.Instance.GetIdleIntervals(DateTime.MinValue, options.IdcDatabaseFilename, options.Logger, options.CollectorIdleAwarenessSetting, 0d);
                }



                //loop through the rows to build data info according to timestamps
                foreach (DataRow row in DevicesDataTable.Rows)
                {
                    // Columns are read by position in query order, and a database null becomes -1,
                    // or 1 for the refresh denominator. For the string columns
                    // DBNull.Value.ToString() yields an empty string, so the ?? fallbacks apply
                    // only to a C# null.
                    DateTime measurementTimeStamp = (DateTime)row[0];
                    int topology = (row[3] != System.DBNull.Value) ? Convert.ToInt32(row[3]) : -1;
                    int targetidfull = (row[4] != System.DBNull.Value) ? Convert.ToInt32(row[4]) : -1;
                    long adapterid = (row[5] != System.DBNull.Value) ? Convert.ToInt64(row[5]) : -1;
                    string videoouttech = (row[6]?.ToString() ?? "OTHER");
                    int targetavailable = (row[7] != System.DBNull.Value) ? Convert.ToInt32(row[7]) : -1;
                    int targetactive = (row[8] != System.DBNull.Value) ? Convert.ToInt32(row[8]) : -1;
                    // The friendly name column serves as the vendor name.
                    string vendorname = (row[9]?.ToString() ?? "UNKNOWN");
                    string gdiname = (row[10]?.ToString() ?? "UNKNOWN");
                    int width = (row[11] != System.DBNull.Value) ? Convert.ToInt32(row[11]) : -1;
                    int height = (row[12] != System.DBNull.Value) ? Convert.ToInt32(row[12]) : -1;
                    int rrnumerator = (row[13] != System.DBNull.Value) ? Convert.ToInt32(row[13]) : -1;
                    int rrdenominator = (row[14] != System.DBNull.Value) ? Convert.ToInt32(row[14]) : 1;
                    //Check battery state
                    if (row[KeyVot].ToString().Equals(KeyStateEnd))//if end state message is received
                    {
                        UpdateDurationForActiveEntries(batteryMode, measurementTimeStamp, 1,idleIntervalData,options.CollectorIdleAwarenessSetting);
                        UpdateTopologyInTable(batteryMode);
                        _currentTopologyList.Clear();
                        _currentTopology = -1;
                        batteryMode = TypeBatteryMode.BatteryUnknown;
                        lastTimestamp = measurementTimeStamp;
                        AnyDataFound = 0;
                    }
                    else if (row[KeyVot].ToString().Equals(KeyBatteryState))
                    {
                        // Power source change: durations up to now are closed under the old mode
                        // but entries stay open, so later time counts under the new mode. TOPOLOGY
                        // carries the AC/DC reading here: 0 gives DC, 1 gives AC, anything else
                        // unknown.
                        UpdateDurationForActiveEntries(batteryMode, measurementTimeStamp, 0, idleIntervalData, options.CollectorIdleAwarenessSetting);
                        if (topology == 0)
                        {
                            batteryMode = TypeBatteryMode.BatteryDC;
                        }
                        else if (topology == 1)
                        {
                            batteryMode = TypeBatteryMode.BatteryAC;
                        }
                        else
                        {
                            batteryMode = TypeBatteryMode.BatteryUnknown;
                        }
                        lastTimestamp = measurementTimeStamp;
                        AnyDataFound = 1;
                    }
                    else //all other topologies
                    {
                        // Display and topology events; ts is this row's own time.
                        ProcessDisplayEvent(targetidfull, adapterid, videoouttech, targetavailable, targetactive, vendorname, gdiname, width, height, rrnumerator, rrdenominator, topology, batteryMode, measurementTimeStamp, options.CollectorIdleAwarenessSetting, idleIntervalData);
                        lastTimestamp = measurementTimeStamp;
                        AnyDataFound = 1;
                    }
                }
                //update durations for last topology found
                if (AnyDataFound == 1)
                {
                    // Closes whatever is still open at the last row's time when no state end
                    // followed it.
                    UpdateDurationForActiveEntries(batteryMode, lastTimestamp, 1, idleIntervalData, options.CollectorIdleAwarenessSetting);
                    UpdateTopologyInTable(batteryMode);
                    _currentTopologyList.Clear();
                    _currentTopology = -1;
                }
                // Either empty list stops the run before anything is written, so neither file is
                // produced.
                if (_displayList.Count == 0)
                {
                    task.LogAtlMessage(SvcLogger.LogLevel.Warning, SvcLogger.AtlErrorCodes.SVC_ERROR, "DisplayDevices: No output data", DisplayAnalyzerTask.ID);
                    return;
                }
                if (_topologyList.Count == 0)
                {
                    task.LogAtlMessage(SvcLogger.LogLevel.Warning, SvcLogger.AtlErrorCodes.SVC_ERROR, "DisplayTopology: No output data", DisplayAnalyzerTask.ID);
                    return;
                }


                //write into Display table
                foreach (DisplayRow item in _displayList)
                {
                    // Entries whose AC and DC durations both round to 0 are dropped. For example
                    // 0.4 and 0.3 round to 0 and 0, so the row is skipped; 0.5 also rounds to 0
                    // under the default round-to-even rule, while 0.6 rounds to 1 and is kept. The
                    // columns then receive the unrounded durations.
                    int durationAC = (int)Math.Round(item.DurationAC);
                    int durationDC = (int)Math.Round(item.DurationDC);
                    if (durationAC + durationDC == 0)
                    {
                        continue;
                    }
                    var newRow = displayTable.NewRow();
                    newRow[0] = item.Ts.ToString(DisplayAnalyzerTask.DATETIME_FORMAT_ATL);
                    newRow[1] = item.DisplayIdx;
                    newRow[2] = item.AdapterId;
                    newRow[3] = item.Port;
                    // The sink index comes from the masked bits of the stored 12-bit target id,
                    // shifted down by 8.
                    newRow[4] = (item.TargetId & (int)Constants.MaskSinkIndex) >> 8;
                    newRow[5] = item.VideoOutTechnology;
                    newRow[6] = item.VendorName;
                    newRow[7] = item.TargetStatus;
                    newRow[8] = item.ResolutionWidth;
                    newRow[9] = item.ResolutionHeight;
                    newRow[10] = item.RefreshRate;
                    newRow[11] = item.DurationAC;
                    newRow[12] = item.DurationDC;
                    displayTable.Rows.Add(newRow);
                }
                // With every row filtered out, no display recorded any duration.
                if (displayTable.Rows.Count == 0)
                {
                    task.LogAtlMessage(SvcLogger.LogLevel.Warning, SvcLogger.AtlErrorCodes.SVC_ERROR, "DisplayDevices: Battery AC/DC mode unknown", DisplayAnalyzerTask.ID);
                    return;
                }
                LogQueryResultsConfig displayLogConfig = new LogQueryResultsConfig();
                displayLogConfig.Prefix = DisplayDevicesHeader;
                displayLogConfig.DirectoryPath = options.CollectorDataLocation;
                displayLogConfig.FilenamePrefix = DisplayDevicesFilePrefix;
                // The display file is written before the topology loop, so it stays written even
                // if the topology output is skipped afterwards.
                dbEngine.logDataTableResults(displayLogConfig, displayTable);

                //write into topology table
                foreach (TopologyRow item in _topologyList)
                {
                    int durationAC = (int)Math.Round(item.DurationAC);
                    int durationDC = (int)Math.Round(item.DurationDC);
                    if (durationAC + durationDC == 0)
                    {
                        continue;
                    }
                    var newRow = topologyTable.NewRow();
                    newRow[0] = item.Ts.ToString(DisplayAnalyzerTask.DATETIME_FORMAT_ATL);
                    // Topology codes map to labels; any other code becomes UNKNOWN.
                    switch (item.Topology)
                    {
                        case DisplayTopology.DisplayconfigTopologyInternal:
                            newRow[1] = "INTERNAL";
                            break;
                        case DisplayTopology.DisplayconfigTopologyExternal:
                            newRow[1] = "EXTERNAL";
                            break;
                        case DisplayTopology.DisplayconfigTopologyExtend:
                            newRow[1] = "EXTEND";
                            break;
                        case DisplayTopology.DisplayconfigTopologyClone:
                            newRow[1] = "CLONE";
                            break;
                        default:
                            newRow[1] = "UNKNOWN";
                            break;
                    }
                    newRow[2] = item.NumDisplays;
                    newRow[3] = item.NumCollageDisplays;
                    newRow[4] = item.NumTiledDisplays;
                    // Copies the first MaxDisplays entries of DisplayId into the display columns,
                    // starting at index 5.
                    for (int i = 0; i < (int)Constants.MaxDisplays; i++)
                    {
                        newRow[5 + i] = item.DisplayId[i];
                    }
                    newRow[13] = item.DurationAC;
                    newRow[14] = item.DurationDC;
                    topologyTable.Rows.Add(newRow);
                }
                if (topologyTable.Rows.Count == 0)
                {
                    task.LogAtlMessage(SvcLogger.LogLevel.Warning, SvcLogger.AtlErrorCodes.SVC_ERROR, "DisplayTopology: Battery AC/DC mode unknown", DisplayAnalyzerTask.ID);
                    return;
                }
                LogQueryResultsConfig topologyLogConfig = new LogQueryResultsConfig();
                topologyLogConfig.Prefix = DisplayTopologyHeader;
                topologyLogConfig.DirectoryPath = options.CollectorDataLocation;
                topologyLogConfig.FilenamePrefix = DisplayTopologyFilePrefix;
                dbEngine.logDataTableResults(topologyLogConfig, topologyTable);
            }
            catch (Exception ex)
            {
                //Log the exception raised while running the task
                task.LogAtlMessage(SvcLogger.LogLevel.Error, SvcLogger.AtlErrorCodes.SVC_ERROR, "Exception while running Display analyzer task: " + ex.Message, DisplayAnalyzerTask.ID);
            }
            finally
            {
                // Disposes the engine on every path out of the try, including the early returns
                // and a logged exception.
                if (dbEngine != null)
                    dbEngine.Dispose();
            }

        }
    }
}
