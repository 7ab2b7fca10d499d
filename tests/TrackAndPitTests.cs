/*
 * Exercises track-map recording and the storage of track maps and pit data. Lapper feeds a
 * TrackRecorder ticks that move a car round a circle. The tests check when a recording starts and
 * completes, and how pit visits and skipped stretches are handled by an estimating adapter and a
 * generic one. They also check that TrackMapStore writes a lap and reads it back while rejecting
 * bad files. The pit tests build entry, exit, box, loss, lane and refuel data, save it through
 * PitGeometryStore, and seed fresh trackers from a new store's load, awaiting every background
 * step with WaitFor.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using DorriVio.Mapping;
using DorriVio.Mapping.Adapters;
using DorriVio.Packets;
using GameReaderCommon;
using SimHub.Plugins;
using Xunit;
using static DorriVio.Tests.Support;

namespace DorriVio.Tests;

public class TrackAndPitTests
{
    private const string Tel = "DataCorePlugin.GameRawData.Telemetry.";

    /// <summary>256 ticks a lap (tick i sits at (i mod 256)/256), driving a 100 m circle;
    /// sector 2 starts at a quarter lap, sector 3 at half a lap.</summary>
    private sealed class Lapper
    {
        /// <summary>
        /// One status object is reused for every tick; Run only replaces its coordinates.
        /// </summary>
        private readonly StatusDataBase _nd = new StatusDataBase { TrackId = "monza" };
        private readonly GameData _data;
        private readonly IGameAdapter _adapter;
        private readonly PluginManager _pm;
        public readonly TrackRecorder Recorder = new TrackRecorder();

        public Lapper(IGameAdapter adapter, PluginManager pm)
        {
            _adapter = adapter;
            _pm = pm;
            _data = Game("AssettoCorsa", _nd);
            // These properties are set once and never changed, so every tick reports the same
            // velocity and heading.
            pm.SetPropertyValue(Tel + "VelocityX", 50.0);     // for the iRacing dead reckoning
            pm.SetPropertyValue(Tel + "VelocityY", 0.0);
            pm.SetPropertyValue(Tel + "YawNorth", 0.0);
        }

        public void Run(int from, int to, bool inPitLane = false)
        {
            for (int i = from; i <= to; i++)
            {
                // Tick 256 gives tp 0 (the line), tick 320 gives 0.25 and tick 511 gives 255/256;
                // any tick count wraps the same way.
                float tp = (i % 256) / 256f;
                double a = 2 * Math.PI * tp;
                // This is a circle centred at (500, -300) with radius 100 in the first and third
                // coordinates: tp 0 sits at (600, -300) and tp 0.5 at (400, -300).
                _nd.CarCoordinates = new[] { 500 + 100 * Math.Cos(a), 3.0, -300 + 100 * Math.Sin(a) };
                // tp 0.25 already counts as sector 2, so tick 320 opens it.
                int sector = tp < 0.25f ? 1 : tp < 0.5f ? 2 : 3;
                Recorder.RecordTick(tp, sector, inPitLane, false, _adapter, _pm, _data);
            }
        }
    }

    // Job: record a lap until ready, save it under the storage root, load it back.
    [Fact]
    public void TrackMap_RecordedLap_IsSavedAndLoaded()
    {
        using var st = new TempStorage();
        const string trackId = "assettocorsa-monza";
        var lap = new Lapper(new GenericAdapter(), st.Pm);
        lap.Run(230, 255);                             // run-up: nothing before the line counts
        Assert.False(lap.Recorder.Started);
        // Ticks 256..511 make one whole lap after the line is crossed at 256.
        lap.Run(256, 511);
        Assert.True(lap.Recorder.Started);
        Assert.False(lap.Recorder.Ready);
        lap.Run(512, 512);                             // back at the line
        var rec = lap.Recorder;
        Assert.True(rec.Ready);
        // The points carry two values per bin (index 200 starts bin 100), so sector starts at a
        // quarter and half lap land on bins 50 and 100 of a 200-bin lap.
        Assert.Equal(new int?[] { 0, 50, 100 }, rec.SectorBoundaries);
        // The asserts below expect normalised coordinates: the east end (x 600) near 1, the west
        // end (x 400) near 0, and the centre's other coordinate near 0.5.
        Assert.All(rec.Points, v => Assert.InRange(v, 0f, 1f));
        Assert.InRange(rec.Points[0], 0.99f, 1f);      // start/finish at the circle's east end
        Assert.InRange(rec.Points[1], 0.49f, 0.51f);
        Assert.InRange(rec.Points[200], 0f, 0.01f);    // half a lap (bin 100): the west end
        Assert.InRange(rec.Points[201], 0.48f, 0.52f);

        // BeginSave returns before the file is written, so the test polls for the file.
        new TrackMapStore().BeginSave(st.Pm, trackId, rec.Points, rec.SectorBoundaries, rec.Frame);
        string file = Path.Combine(st.Root, "RallaRen", "tracks", trackId + ".json");
        WaitFor(() => File.Exists(file) ? file : null);

        // A second store can read only from disk, so the round trip cannot pass through the first
        // store's memory.
        var store = new TrackMapStore();
        store.BeginLoad(st.Pm, trackId);
        var loaded = WaitFor(store.TryConsumeLoaded);
        Assert.True(loaded.Found);
        Assert.Equal(trackId, loaded.TrackId);
        Assert.Equal(rec.Points, loaded.Points);
        Assert.Equal(rec.SectorBoundaries, loaded.SectorBoundaries);
        // Frame is nullable, and both sides must have one for Value to succeed.
        Assert.Equal(rec.Frame.Value.Scale, loaded.Frame.Value.Scale);
        Assert.Equal(rec.Frame.Value.MinX, loaded.Frame.Value.MinX);
    }

    [Fact]
    public void TrackRecorder_PitEntry_RestartsAnEstimatedRecording_ButNotAGenericOne()
    {
        var estimated = new Lapper(new IRacingAdapter(), new PluginManager());
        var generic = new Lapper(new GenericAdapter(), new PluginManager());
        // Both lappers drive identical ticks, so any difference in outcome comes from the adapter
        // alone.
        foreach (var lap in new[] { estimated, generic })
        {
            lap.Run(230, 300);
            // These three pit-lane ticks sit at about tp 0.18, in the middle of the lap being
            // recorded.
            lap.Run(301, 303, inPitLane: true);
            lap.Run(304, 512);
        }
        Assert.False(estimated.Recorder.Ready);            // the pit visit threw the lap away...
        Assert.True(estimated.Recorder.Started);           // ...and the next line began a new one
        // A further full lap, from line to line at 768, completes the restarted recording.
        estimated.Run(513, 768);
        Assert.True(estimated.Recorder.Ready);
        Assert.True(generic.Recorder.Ready);               // pit samples left out, the gap filled in
    }

    [Fact]
    public void TrackRecorder_ThinLap_IsDiscardedWhenEstimated_ButFinishedMidLapWhenGeneric()
    {
        var estimated = new Lapper(new IRacingAdapter(), new PluginManager());
        var generic = new Lapper(new GenericAdapter(), new PluginManager());
        foreach (var lap in new[] { estimated, generic })
        {
            // Tick 406 is tp 150/256, about 0.59; ticks 407..489 are never fed.
            lap.Run(230, 256 + 150);                        // start, then about 60 % of a lap...
            lap.Run(490, 512);                              // ...a jump to the end and the line
            Assert.False(lap.Recorder.Ready);
        }
        Assert.False(estimated.Recorder.Started);
        Assert.True(generic.Recorder.Started);
        // Tick 747 is tp 235/256, about 0.92, so readiness comes before the line at 768 is
        // crossed.
        generic.Run(513, 512 + 235);
        Assert.True(generic.Recorder.Ready);               // 95 % reached before the next line
    }

    [Fact]
    public void TrackMapStore_MissingOtherVersionOutOfRangeOrCorruptFile_LoadsAsNotFound()
    {
        using var st = new TempStorage();
        string dir = Path.Combine(st.Root, "RallaRen", "tracks");
        Directory.CreateDirectory(dir);
        // The file holds 400 values, the same count as 200 bins of two values each.
        string points = string.Join(",", Enumerable.Repeat("0.5", 400));
        File.WriteAllText(Path.Combine(dir, "old.json"), "{\"version\":1,\"points\":[" + points + "],\"sector_boundaries\":[0,null,null]}");
        // Substring(4) drops the first "0.5,", so the list stays at 400 values and only the
        // leading 1.5 lies outside 0..1.
        File.WriteAllText(Path.Combine(dir, "off.json"), "{\"version\":2,\"points\":[1.5," + points.Substring(4) + "],\"sector_boundaries\":[0,null,null]}");
        // This file is truncated JSON.
        File.WriteAllText(Path.Combine(dir, "bad.json"), "{\"version\":2,\"points\":[0.5,");
        File.WriteAllText(Path.Combine(dir, "good.json"), "{\"version\":2,\"points\":[" + points + "],\"sector_boundaries\":[0,null,null]}");
        var store = new TrackMapStore();
        // "none" has no file at all. Only "good" may come back as found, yet every result still
        // echoes the requested id.
        foreach (var id in new[] { "none", "old", "off", "bad", "good" })
        {
            store.BeginLoad(st.Pm, id);
            var loaded = WaitFor(store.TryConsumeLoaded);
            Assert.Equal(id, loaded.TrackId);
            Assert.Equal(id == "good", loaded.Found);
        }
    }

    private static Func<string, string> PitPath(TempStorage st) =>
        trackId => Path.GetFullPath(st.Pm.GetCommonStoragePath(true, "RallaRen", "pit", trackId + ".json"));

    /// <summary>A store as the plugin makes it: deferred, refuel rates queued, then started.</summary>
    private static PitGeometryStore StartedStore(TempStorage st, out Dictionary<string, float> rates)
    {
        // The refuel load is queued before Start; WaitFor then confirms that the started worker
        // served it.
        var store = new PitGeometryStore(PitPath(st), true);
        store.BeginLoadRefuelRates();
        store.Start();
        rates = WaitFor(store.TryConsumeRefuelRates);
        return store;
    }

    private static double[] LaneWorld()
    {
        var world = new double[80];
        // This is 40 pairs along a straight line, with x rising 2.5 and z falling 0.75 per point.
        // The values are fixed so the reloaded lane can be compared element by element.
        for (int i = 0; i < 40; i++) { world[2 * i] = 410.25 + i * 2.5; world[2 * i + 1] = -312.5 - i * 0.75; }
        return world;
    }

    // Job: pit entry, exit, box, loss and lane per track, refuel rates for the machine.
    [Fact]
    public void PitData_LearnedAndSaved_ComesBackInTheNextSession()
    {
        using var st = new TempStorage();
        const string trackId = "iracing-spa";
        var store = StartedStore(st, out var initialRates);
        Assert.Empty(initialRates);

        // Entry, box and exit learned from the player's leaderboard row, as DataUpdateCore feeds PitGeometry.
        var builder = new LeaderboardBuilder();
        var board = new LeaderboardPacket();
        var geometry = new PitGeometry();
        var car = new CarInput { Id = "me", CarNumber = "7", ClassKey = "GT3", CarClassRaw = "GT3", Position = 1, Laps = 5, IsConnected = true, IsPlayer = true };
        long now = 0;
        // Each step advances the clock by 100, rebuilds the one-row leaderboard and hands it to
        // PitGeometry.
        void Step(float tp, bool lane, bool box, bool stopTimer)
        {
            car.TrackPos = tp; car.InPitLane = lane; car.InPit = box;
            builder.BuildLeaderboard(new[] { car }, 1, board, now += 100);
            geometry.Observe(board.Entries, board.EntryCount, stopTimer);
        }
        Step(0.94f, false, false, false);
        Step(0.95f, true, false, false);                 // into the lane
        Step(0.98f, true, true, true);                   // stopped in the box
        Step(0.02f, true, false, false);                 // leaving after the stop
        Step(0.05f, false, false, false);                // back on the track
        // Exit is the first off-lane position (0.05), not the last in-lane one after the stop
        // (0.02). The box is where the stop timer ran.
        Assert.Equal(new float?[] { 0.95f, 0.05f, 0.98f }, new[] { geometry.EntryPos, geometry.ExitPos, geometry.BoxPos });
        Assert.True(geometry.Dirty);

        var loss = new PitLossTracker();
        loss.StartSession();
        // Two classes are paired with two loss times to check that they survive the save in order.
        loss.SeedPrevious(new[] { "GT3", "LMP2" }, new[] { 24.5f, 27.25f });
        var lane = new PitLaneRecorder();
        lane.Seed(new PitGeometryStore.Lane(0.955f, 0.06f, LaneWorld()));

        var refuel = new RefuelRateTracker();
        refuel.SetContext("IRacing", "Car A");
        refuel.Update(0.0, 10f, true);
        // Forty samples 0.1 s apart add 0.3 L each, ending at 22 L at 4.0 s while the fill is
        // active.
        for (int i = 1; i <= 40; i++) refuel.Update(i * 0.1, 10f + 0.3f * i, true);
        Assert.True(refuel.Update(4.1, 22f, false));      // 11.7 L over 3.9 s

        // As FlushPitGeometrySave and the refuel save do it.
        var snap = geometry.TakeSnapshotForSave(trackId);
        loss.TakeSnapshotForSave(out var classes, out var values);
        store.BeginSave(new PitGeometryStore.Snapshot(snap.TrackId, snap.Entry, snap.Exit, snap.Box, classes, values, 0, lane.TakeSnapshotForSave()));
        store.BeginSaveRefuelRates(refuel.TakeSnapshotForSave());
        store.BeginLoadRefuelRates();                      // queued behind the saves
        // The refuel load finishing shows that the earlier saves ran, since all three share one
        // queue.
        WaitFor(store.TryConsumeRefuelRates);
        Assert.True(File.Exists(Path.Combine(st.Root, "RallaRen", "pit", trackId + ".json")));
        Assert.True(File.Exists(Path.Combine(st.Root, "RallaRen", "pit", "refuel_rates.json")));

        // Next session: a new store, loaded and seeded as ApplyPitGeometryLoadResult does.
        var next = StartedStore(st, out var rates);
        // The generation returned by BeginLoad identifies this request; matching it on the result
        // shows that the snapshot answers this load.
        int gen = next.BeginLoad(trackId);
        var loaded = WaitFor(next.TryConsumeLoaded);
        Assert.Equal(gen, loaded.Generation);
        var geometry2 = new PitGeometry();
        var lane2 = new PitLaneRecorder();
        var loss2 = new PitLossTracker();
        // The fresh trackers get only the loaded values, with no observations, as in a new
        // session.
        geometry2.Seed(loaded.Entry, loaded.Exit, loaded.Box);
        lane2.Seed(loaded.Lane);
        loss2.SeedPrevious(loaded.LossClasses, loaded.LossValues);
        Assert.Equal(new float?[] { 0.95f, 0.05f, 0.98f }, new[] { geometry2.EntryPos, geometry2.ExitPos, geometry2.BoxPos });
        Assert.True(lane2.HasLane);
        Assert.Equal(0.955f, lane2.From);
        Assert.Equal(0.06f, lane2.To);
        // The lane's World is compared value for value with a freshly built LaneWorld.
        Assert.Equal(LaneWorld(), lane2.TakeSnapshotForSave().World);
        loss2.TakeSnapshotForSave(out var classes2, out var values2);
        Assert.Equal(new[] { "GT3", "LMP2" }, classes2);
        Assert.Equal(new[] { 24.5f, 27.25f }, values2);

        var refuel2 = new RefuelRateTracker();
        refuel2.Seed(rates);
        // Rates are keyed by game and car (see the "IRacing|Car A" key below), so RateLps reports
        // the stored 3.0 only after the same context is set.
        refuel2.SetContext("IRacing", "Car A");
        // The comparison is made to two decimal places.
        Assert.Equal(3.0f, refuel2.RateLps.Value, 2);
    }

    [Fact]
    public void PitStore_OtherVersionReadsAsNoData_UnreadableFileGivesNoResult()
    {
        using var st = new TempStorage();
        var store = StartedStore(st, out _);
        string dir = Path.Combine(st.Root, "RallaRen", "pit");
        // Version 2 is another file version for this store. The file parses, so a result comes
        // back, but it carries no pit data.
        File.WriteAllText(Path.Combine(dir, "v2.json"), "{\"version\":2,\"entry\":[0.9],\"exit\":[0.1]}");
        // This file is truncated JSON.
        File.WriteAllText(Path.Combine(dir, "broken.json"), "{\"version\":1,\"entry\":[0.9");

        int gen = store.BeginLoad("v2");
        var snap = WaitFor(store.TryConsumeLoaded);
        Assert.Equal(gen, snap.Generation);
        Assert.Null(snap.Entry);
        Assert.Null(snap.Exit);

        store.BeginLoad("broken");
        store.BeginLoadRefuelRates();                      // runs after the load on the same worker
        WaitFor(store.TryConsumeRefuelRates);
        // An unreadable file produces no load result at all, unlike the other-version file above.
        Assert.Null(store.TryConsumeLoaded());
    }

    [Fact]
    public void PitStore_TrackDeleteCannotRemoveTheRefuelTable()
    {
        using var st = new TempStorage();
        var store = StartedStore(st, out _);
        // The table is saved first, then a delete is requested under the id that names it.
        store.BeginSaveRefuelRates(new Dictionary<string, float> { { "IRacing|Car A", 2.9f } });
        store.BeginDelete(PitGeometryStore.RefuelRatesFileId);
        store.BeginLoadRefuelRates();
        var rates = WaitFor(store.TryConsumeRefuelRates);
        // The saved rate is still there after the delete.
        Assert.Equal(2.9f, rates["IRacing|Car A"]);
    }

    [Fact]
    public void PitStore_LossSamplesPairUpToTheShorterArray()
    {
        using var st = new TempStorage();
        var store = StartedStore(st, out _);
        // Three classes are paired against only two values.
        store.BeginSave(new PitGeometryStore.Snapshot("t", new[] { 0.9f }, null, null, new[] { "GT3", "LMP2", "GTE" }, new[] { 20f, 25f }));
        store.BeginLoad("t");
        var snap = WaitFor(store.TryConsumeLoaded);
        // The unmatched third class is dropped.
        Assert.Equal(new[] { "GT3", "LMP2" }, snap.LossClasses);
        Assert.Equal(new[] { 20f, 25f }, snap.LossValues);
    }
}
