/*
 * Checks Settings the way the plugin loads them. A settings file is written under a temporary
 * storage root, read through SimHub's common-settings calls via a stub IPlugin, and then
 * validated. Out-of-range values must come back as defaults while valid ones survive, and the
 * saved result must read back field for field. A second test calls Validate directly on edge ports
 * and rates and on a null IP.
 */
using System.IO;
using SimHub.Plugins;
using Xunit;

namespace DorriVio.Tests;

public class SettingsTests
{
    /// <summary>
    /// An IPlugin whose Init and End do nothing. It exists only to give ReadCommonSettings and
    /// SaveCommonSettings a host whose PluginManager points at the temporary storage.
    /// </summary>
    private sealed class Host : IPlugin
    {
        public PluginManager PluginManager { get; set; }
        public void Init(PluginManager pluginManager) { }
        public void End(PluginManager pluginManager) { }
    }

    private static Settings ReadAsInit(Host host)
    {
        // As DorriVioPlugin.Init: read through SimHub, then validate before any port is used.
        var s = host.ReadCommonSettings(SettingsName, () => new Settings());
        s.Validate();
        return s;
    }

    private const string SettingsName = "DorriVio";   // DorriVioPlugin.SettingsName

    // Job: settings read, bad values reverted, saved and read back.
    [Fact]
    public void Settings_BadValuesRevertOnRead_AndTheSavedFileReadsBackTheSame()
    {
        using var st = new TempStorage();
        var host = new Host { PluginManager = st.Pm };
        // The test writes the settings file itself at PluginsData/DorriVio.json under the
        // temporary root, where the read is expected to load it from.
        string file = Path.Combine(st.Root, "PluginsData", "DorriVio.json");
        Directory.CreateDirectory(Path.GetDirectoryName(file));
        // BroadcastPort 20999 and RecordSessions are valid. Every other numeric value and the host
        // name in ManualIp are expected to revert, and CheckForUpdates and RerecordTrackMap are
        // absent from the file.
        File.WriteAllText(file, "{\"DataPort\":70000,\"HelloPort\":0,\"BroadcastPort\":20999,\"LmuRestPort\":-1," +
                                "\"TelemetryHz\":45,\"LeaderboardHz\":7,\"ManualIp\":\"tablet.local\",\"RecordSessions\":true}");

        var s = ReadAsInit(host);
        Assert.Equal(Protocol.DefaultDataPort, s.DataPort);
        Assert.Equal(Protocol.DefaultHelloPort, s.HelloPort);
        Assert.Equal(20999, s.BroadcastPort);
        Assert.Equal(Settings.DefaultLmuRestPort, s.LmuRestPort);
        Assert.Equal(60, s.TelemetryHz);
        Assert.Equal(10, s.LeaderboardHz);
        Assert.Equal("", s.ManualIp);
        Assert.True(s.RecordSessions);                 // valid values are kept
        Assert.True(s.CheckForUpdates);                // missing values take their defaults

        // Changing a field just before saving makes the round trip show the saved value rather
        // than a fresh default.
        s.RerecordTrackMap = true;
        host.SaveCommonSettings(SettingsName, s);
        var again = ReadAsInit(host);
        Assert.Equal(
            new object[] { s.DataPort, s.HelloPort, s.BroadcastPort, s.LmuRestPort, s.TelemetryHz, s.LeaderboardHz, s.ManualIp, s.RecordSessions, s.RerecordTrackMap },
            new object[] { again.DataPort, again.HelloPort, again.BroadcastPort, again.LmuRestPort, again.TelemetryHz, again.LeaderboardHz, again.ManualIp, again.RecordSessions, again.RerecordTrackMap });
    }

    [Fact]
    public void Validate_KeepsEdgePortsLowRatesAndAnIp_AndTurnsANullIpIntoDiscovery()
    {
        // 65535 is kept while 65536 reverts, and 30 and 5 Hz are kept, so these values mark ends
        // that Validate accepts.
        var s = new Settings { DataPort = 1, HelloPort = 65535, BroadcastPort = 65536, TelemetryHz = 30, LeaderboardHz = 5, ManualIp = "192.168.1.42" };
        s.Validate();
        Assert.Equal(new[] { 1, 65535, Protocol.DefaultBroadcastPort, 30, 5 }, new[] { s.DataPort, s.HelloPort, s.BroadcastPort, s.TelemetryHz, s.LeaderboardHz });
        Assert.Equal("192.168.1.42", s.ManualIp);

        s.ManualIp = null;
        s.Validate();
        Assert.Equal("", s.ManualIp);
    }
}
