/*
 * End-to-end tests: each one builds a database, runs the task and compares the report rows field
 * by field. The last test checks TopologyRow directly. The last two fields of each row are seconds
 * on AC and seconds on battery.
 */
using DisplayAnalyzer;
using Xunit;

public class ReportTests
{
    private const string Devices = DisplayDevices.DisplayDevicesFilePrefix;
    private const string Topologies = DisplayDevices.DisplayTopologyFilePrefix;

    [Fact]
    public void DisplayDevicesReportHasARowPerDisplayWithItsSecondsOnAcAndBattery()
    {
        using IdcDatabase db = new IdcDatabase().AcDc(0, 1).Topology(0, 4)
            .Display(0, 1, 0x102, "HDMI", "DELL P2419H", "D1", 2560, 1440, 5995, 100)
            .Display(0, 2, 0x200, "USB_TUNNEL", "Contoso 27", "D2")
            .AcDc(10, 0).Close(15).Execute();

        // AC lasts from minute 0 to 10 (600 s) and battery from 10 to 15 (300 s). The refresh rate
        // 5995/100 is shown as 59.95, and the default 60/1 as 60.
        Assert.Equal(new[]
        {
            "2026-01-05 09:00:00|0|32768|PORT_C|1|HDMI|Dell|1|2560|1440|59.95|600|300",
            "2026-01-05 09:00:00|1|32768|PORT_A|2|OTHER|Other|1|1920|1080|60|600|300",
        }, db.Report(Devices));
    }

    [Fact]
    public void DisplayTopologyReportHasARowPerTopologyWithItsDisplays()
    {
        using IdcDatabase db = new IdcDatabase().AcDc(0, 1).Topology(0, 1).Display(0, 1, 0x100, "INTERNAL", "LG Display", "D1")
            .AcDc(10, 0).Topology(15, 4).Display(15, 1, 0x100, "INTERNAL", "LG Display", "D1").Display(15, 2, 0x102, "HDMI", "Dell", "D2")
            .Close(20).Execute();

        // The INTERNAL topology lasts from 0 to 15: 600 s on AC, then 300 s on battery. EXTEND
        // lasts from 15 to 20, all on battery, and has one row for each display index, 0 and 1.
        Assert.Equal(new[]
        {
            "2026-01-05 09:00:00|INTERNAL|1|0|0|0|-1|-1|-1|-1|-1|-1|-1|600|300",
            "2026-01-05 09:15:00|EXTEND|1|0|0|0|-1|-1|-1|-1|-1|-1|-1|0|300",
            "2026-01-05 09:15:00|EXTEND|1|0|0|1|-1|-1|-1|-1|-1|-1|-1|0|300",
        }, db.Report(Topologies));
    }

    [Fact]
    public void ResolutionOrRefreshRateChangeClosesTheRowAndOpensANewOne()
    {
        using IdcDatabase db = new IdcDatabase().AcDc(0, 1)
            .Topology(0, 1).Display(0, 1, 0x100, "INTERNAL", "LG", "D1")
            .Topology(10, 1).Display(10, 1, 0x100, "INTERNAL", "LG", "D1", 1280, 720)
            .Topology(20, 1).Display(20, 1, 0x100, "INTERNAL", "LG", "D1", 1280, 720, 5995, 100)
            .Close(30).Execute();

        // Each change of mode ends the row before it, so the rows cover 0–10, 10–20 and 20–30,
        // each 600 s on AC.
        Assert.Equal(new[]
        {
            "2026-01-05 09:00:00|0|32768|PORT_A|1|INTERNAL|LG|1|1920|1080|60|600|0",
            "2026-01-05 09:10:00|0|32768|PORT_A|1|INTERNAL|LG|1|1280|720|60|600|0",
            "2026-01-05 09:20:00|0|32768|PORT_A|1|INTERNAL|LG|1|1280|720|59.95|600|0",
        }, db.Report(Devices));
    }

    [Fact]
    public void DisplayWhoseTargetBecomesUnavailableStopsAddingSeconds()
    {
        using IdcDatabase db = new IdcDatabase().AcDc(0, 1)
            .Topology(0, 4).Display(0, 1, 0x100, "INTERNAL", "LG", "D1").Display(0, 2, 0x102, "HDMI", "Dell", "D2")
            .Topology(10, 1).Display(10, 1, 0x100, "INTERNAL", "LG", "D1").Display(10, 2, 0x102, "HDMI", "Dell", "D2", available: 0)
            .Close(30).Execute();

        // The internal display counts 0 to 30 (1800 s). The HDMI display stops at minute 10 (600
        // s), when its target is logged with available 0.
        Assert.Equal(new[]
        {
            "2026-01-05 09:00:00|0|32768|PORT_A|1|INTERNAL|LG|1|1920|1080|60|1800|0",
            "2026-01-05 09:00:00|1|32768|PORT_C|1|HDMI|Dell|1|1920|1080|60|600|0",
        }, db.Report(Devices));
    }

    [Fact]
    public void DisplaysOnOneGdiNameAreOneCloneRowCountingCollageAndTiledTargets()
    {
        using IdcDatabase db = new IdcDatabase().AcDc(0, 1).Topology(0, 2)
            .Display(0, 1, 0x500100, "DISPLAYPORT_EXTERNAL", "Dell", "D1").Display(0, 2, 0x400201, "HDMI", "Dell", "D1")
            .Close(10).Execute();

        // Both targets share the GDI name "D1", so they form one CLONE row that lasts from 0 to
        // 10: 600 s on AC.
        Assert.Equal(new[] { "2026-01-05 09:00:00|CLONE|2|1|2|0|1|-1|-1|-1|-1|-1|-1|600|0" }, db.Report(Topologies));
    }

    [Fact]
    public void IsSameTopologyComparesTheDisplays()
    {
        TopologyRow extend = new TopologyRow { Topology = 4, NumDisplays = 1 };
        extend.DisplayId[0] = 3;
        // The copy constructor copies DisplayId, so changing other's entry leaves extend as it
        // was.
        TopologyRow same = new TopologyRow(extend);
        TopologyRow other = new TopologyRow(extend);
        other.DisplayId[0] = 5;

        Assert.True(extend.IsSameTopology(same));
        Assert.False(extend.IsSameTopology(other));
    }
}
