/*
 * Feeds hand-built SimHub GameData and PluginManager properties through GameDataMapper and the
 * game adapters. It serializes the resulting StatusPacket or TelemetryPacket with MsgPackWriter
 * and reads it back through MsgPack.Map, so most asserts address fields by numeric wire key.
 * TelemetryRig repeats the per-tick order: status cleared, mapped and enriched, then telemetry
 * cleared, mapped and enriched, then fuel and stint. Its lap log, compound cache, delta calculator
 * and leaderboard builder persist across ticks, which is what lets per-lap fuel figures build up
 * over several lap-line crossings.
 */
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Linq;
using DorriVio.Mapping;
using DorriVio.Mapping.Adapters;
using DorriVio.Net;
using DorriVio.Packets;
using GameReaderCommon;
using SimHub.Plugins;
using Xunit;
using static DorriVio.Tests.Support;

namespace DorriVio.Tests;

public class StatusTelemetryTests
{
    /// <summary>
    /// Prefixes of the raw game properties that the iRacing adapter reads from the PluginManager;
    /// the tests set them with SetPropertyValue.
    /// </summary>
    private const string Tel = "DataCorePlugin.GameRawData.Telemetry.";
    private const string SessionTime = "DataCorePlugin.GameRawData.CurrentSessionInfo._SessionTime";
    private const string SessionLaps = "DataCorePlugin.GameRawData.CurrentSessionInfo._SessionLaps";

    /// <summary>
    /// Passes 4321 to Serialize and first asserts that key 0 carries it back, so the callers only
    /// check the remaining keys.
    /// </summary>
    private static Dictionary<long, object> SerializeStatus(StatusPacket status)
    {
        var w = new MsgPackWriter();
        status.Serialize(w, 4321);
        var m = MsgPack.Map(w);
        Assert.Equal(4321L, m.Int(0));
        return m;
    }

    // Job: status to the tablets, generic mapping then the iRacing adapter, serialized.
    [Fact]
    public void Status_FromGameDataAndIRacingRawProperties_IsSerialized()
    {
        var pm = new PluginManager();
        // 14.5 h in seconds, Skies 1, half precipitation, wetness 4, and a 5 m/s wind at -π/2 rad.
        // These come back as 52200 s, condition 5, 50 %, 18 km/h (5 × 3.6) and 270° (-90° + 360).
        pm.SetPropertyValue(Tel + "SessionTimeOfDay", 14.5 * 3600);
        pm.SetPropertyValue(Tel + "Skies", 1);
        pm.SetPropertyValue(Tel + "Precipitation", 0.5);
        pm.SetPropertyValue(Tel + "TrackWetness", 4);
        pm.SetPropertyValue(Tel + "WindVel", 5.0);
        pm.SetPropertyValue(Tel + "WindDir", -Math.PI / 2);
        pm.SetPropertyValue(SessionTime, 5400.0);
        var player = new Opponent { Name = "Ada Lovelace", CarNumber = "42", IsPlayer = true, Position = 3 };
        // The player is the second opponent, and key 12 must give its car number 42 even though
        // the first opponent leads.
        var data = Game("IRacing", new StatusDataBase
        {
            TrackId = "spa", TrackName = "Spa-Francorchamps", TrackConfig = "Endurance",
            SessionTypeName = "Race", SessionTimeLeft = TimeSpan.FromMinutes(45),
            AirTemperature = 21.5, RoadTemperature = 30.0, PlayerName = "Ada Lovelace",
            CarClass = "GT3", CarModel = "Porsche 911 GT3 R", Position = 3,
            Opponents = new List<Opponent> { new Opponent { Name = "X", CarNumber = "1", Position = 1 }, player },
        });

        var status = new StatusPacket();
        status.Clear();
        // Same order as TelemetryRig.Tick: the generic fields first, then the adapter adds what it
        // reads from the raw properties in pm.
        GameDataMapper.MapStatusGeneric(data, status);
        new IRacingAdapter().EnrichStatus(pm, data, status);
        var m = SerializeStatus(status);

        Assert.Equal(1L, m.Int(1));                       // iRacing
        Assert.True(m.Bool(2));
        Assert.True(m.Bool(3));
        Assert.Equal(3L, m.Int(4));                       // race
        Assert.Equal("Spa-Francorchamps · Endurance", m.Str(5));
        // 45 minutes left is 2700 s.
        Assert.Equal(2700L, m.Int(6));
        Assert.Equal(52200L, m.Int(7));                   // 14:30 local time
        var weather = m.Sub(8);
        Assert.Equal(5L, weather.Int(1));                 // rain above 30 % overrides the sky
        Assert.False(weather.Bool(2));
        Assert.Equal(2L, weather.Int(3));
        Assert.Equal(50f, weather.Float(4), 3);
        Assert.Equal(18f, weather.Float(5), 3);
        Assert.Equal(270f, weather.Float(6), 3);
        Assert.Equal(21.5f, m.Float(9));
        Assert.Equal(30f, m.Float(10));
        Assert.Equal("Ada Lovelace", m.Str(11));
        Assert.Equal("42", m.Str(12));
        Assert.Equal("GT3", m.Str(13));
        Assert.Equal("Porsche 911 GT3 R", m.Str(14));
        Assert.Equal(5400L, m.Int(15));
    }

    /// <summary>
    /// Holds one game's StatusDataBase and adapter plus the stateful helpers that the mappers take.
    /// Repeated Tick calls therefore share lap log, compound cache, delta and leaderboard state.
    /// Tests change Nd or Pm between ticks and read Tel after the last one.
    /// </summary>
    private sealed class TelemetryRig
    {
        public readonly PluginManager Pm = new PluginManager();
        public readonly StatusDataBase Nd;
        public readonly GameData Data;
        public readonly IGameAdapter Adapter;
        public readonly StatusPacket Status = new StatusPacket();
        public readonly TelemetryPacket Tel = new TelemetryPacket();
        private readonly PlayerLapLog _lapLog = new PlayerLapLog();
        private readonly TyreCompoundCache _cache = new TyreCompoundCache();
        private readonly DeltaCalculator _delta = new DeltaCalculator();
        private readonly LeaderboardBuilder _builder = new LeaderboardBuilder();

        public TelemetryRig(string game, IGameAdapter adapter, string session)
        {
            Adapter = adapter;
            Nd = new StatusDataBase
            {
                TrackId = "monza", TrackName = "Monza", SessionTypeName = session, MaxFuel = 100, SpeedKmh = 250,
                Gear = "5", Rpms = 7200, Throttle = 100, Position = 4, OpponentsCount = 20, EngineMap = -1,
            };
            Data = Game(game, Nd);
        }

        /// <summary>One telemetry tick in DataUpdateCore's order (status first, as on the first tick).</summary>
        public void Tick(double trackPos, int completed, double fuel, double lastLapS)
        {
            Nd.TrackPositionPercent = trackPos;
            Nd.CompletedLaps = completed;
            // CurrentLap always follows as CompletedLaps + 1, so the two never disagree within a
            // tick.
            Nd.CurrentLap = completed + 1;
            Nd.Fuel = fuel;
            Nd.LastLapTime = TimeSpan.FromSeconds(lastLapS);
            Status.Clear();
            GameDataMapper.MapStatusGeneric(Data, Status);
            Adapter.EnrichStatus(Pm, Data, Status);
            Tel.Clear();
            GameDataMapper.MapTelemetryGeneric(Data, Tel, _cache, _delta, _builder);
            Adapter.EnrichTelemetry(Pm, Data, Tel);
            // Fuel and stint run only after both packets are filled for this tick, and they are
            // given both packets plus the persistent lap log.
            GameDataMapper.MapFuelAndStint(Data, Tel, Status, _lapLog);
        }

        /// <summary>Two laps: the first line crossing marks the fuel, the second closes a
        /// 2.5 L lap of 98.5 s.</summary>
        public Dictionary<long, object> DriveTwoLaps()
        {
            // Lap 0 burns 50.0 to 48.4, then the crossing at 47.5 with one lap completed sets the
            // fuel mark. Lap 1 runs 47.5 to 45.0, and the closing tick reports 98.5 s, giving 2.5
            // L for that lap.
            Tick(0.2, 0, 50.0, 0); Tick(0.5, 0, 49.3, 0); Tick(0.8, 0, 48.4, 0);
            Tick(0.02, 1, 47.5, 101.2);
            Tick(0.3, 1, 46.8, 101.2); Tick(0.6, 1, 46.0, 101.2); Tick(0.9, 1, 45.2, 101.2);
            Tick(0.01, 2, 45.0, 98.5);
            var w = new MsgPackWriter();
            Tel.Serialize(w, 99);
            return MsgPack.Map(w);
        }
    }

    // Job: telemetry over several ticks across the lap line gives fuel per lap and laps left.
    [Fact]
    public void Telemetry_AcrossLapLines_GivesFuelPerLapAndLapsLeft()
    {
        // Practice on iRacing: the pit-service flags, 30 L and compound 1 feed the menu under key
        // 81. The tyre compound type of Hard is what keys 52 and the menu's key 5 report in upper
        // case.
        var rig = new TelemetryRig("IRacing", new IRacingAdapter(), "Practice");
        rig.Pm.SetPropertyValue(Tel + "SteeringWheelAngle", 1.5);
        rig.Pm.SetPropertyValue(Tel + "SteeringWheelAngleMax", 6.0);
        rig.Pm.SetPropertyValue(Tel + "PitSvFlags", 0x13);
        rig.Pm.SetPropertyValue(Tel + "PitSvFuel", 30.0);
        rig.Pm.SetPropertyValue(Tel + "PitSvTireCompound", 1);
        rig.Pm.SetPropertyValue("DataCorePlugin.GameRawData.SessionData.DriverInfo.DriverTires02.TireCompoundType", "Hard");

        var m = rig.DriveTwoLaps();

        Assert.Equal(45f, m.Float(40));
        Assert.Equal(2.5f, m.Float(43), 3);               // last lap 47.5 -> 45.0
        Assert.Equal(2.5f, m.Float(45), 3);               // the 5-lap average used as reference
        Assert.Equal(18f, m.Float(42), 3);                // 45 L / 2.5 L per lap
        Assert.Equal(1773L, m.Int(41));                   // 18 laps x 98.5 s
        Assert.Equal(100f, m.Float(48));
        Assert.Equal(3L, m.Int(10));
        Assert.Equal(-0.25f, m.Float(3), 4);              // 1.5 of 6.0 to the left
        Assert.Equal(1L, m.Int(51));
        Assert.Equal("HARD", m.Str(52));
        var menu = m.Sub(81);
        Assert.Equal(30f, menu.Float(1));
        Assert.Equal(new object[] { true, true, false, false }, menu.Arr(2));
        Assert.True(menu.Bool(3));
        Assert.Equal("HARD", menu.Str(5));
        // Outside a race the strategy fields stay absent.
        foreach (long key in new long[] { 16, 47, 49, 73, 74, 76, 80, 83 }) Assert.False(m.ContainsKey(key), "key " + key);
    }

    [Fact]
    public void Telemetry_InARace_FillsStrategyAndKeepsTheGamesLapsEstimate()
    {
        // AssettoCorsa with GenericAdapter, so no raw properties are read. TotalLaps 20 makes a
        // lap-count race, and the game's estimate of 17 laps differs from the 45 / 2.5 = 18 the
        // practice test computes.
        var rig = new TelemetryRig("AssettoCorsa", new GenericAdapter(), "Race");
        rig.Nd.TotalLaps = 20;
        rig.Nd.EstimatedFuelRemaingLaps = 17.0;

        var m = rig.DriveTwoLaps();

        Assert.Equal(17f, m.Float(42));                   // the game's estimate wins over 45 / 2.5
        Assert.Equal(1674L, m.Int(41));                   // 17 x 98.5 s
        Assert.Equal(17.99f, m.Float(16), 3);             // 20 - (2 + 0.01) laps to the flag
        Assert.Equal(2.475f, m.Float(47), 3);             // 17.99 x 2.5 + one lap reserve - 45
        Assert.Equal(1f, m.Float(83));
        Assert.Equal(1L, m.Int(49));
        Assert.Equal(19L, m.Int(74));                     // floor(2.01 + (45 - 2.5) / 2.5)
    }

    [Fact]
    public void Status_WhenNoGameRunsOrNoSession_CarriesOnlyGameZeroAndNotRunning()
    {
        // A null GameData and one with GameRunning false must both give the same bare packet, even
        // though the second has a track id.
        foreach (var data in new[] { null, new GameData { GameName = "IRacing", GameRunning = false, NewData = new StatusDataBase { TrackId = "spa" } } })
        {
            var status = new StatusPacket();
            status.Clear();
            GameDataMapper.MapStatusGeneric(data, status);
            var m = SerializeStatus(status);
            // Only keys 0 to 3 go out: the number given to Serialize, game code 0 and the two
            // flags, both false.
            Assert.Equal(new long[] { 0, 1, 2, 3 }, m.Keys.OrderBy(k => k));
            Assert.Equal(0L, m.Int(1));
            Assert.False(m.Bool(2));
            Assert.False(m.Bool(3));
        }
    }

    [Fact]
    public void Status_LeavesOutReadingsThatMeanNone_AndJoinsTrackAndLayoutOnce()
    {
        // Every field holds a value treated as none: blank TrackId and PlayerName, zero time left
        // and temperatures, and class None. The only opponent is not marked as the player, so no
        // car number goes out either, and only the car model survives beside the base keys.
        var data = Game("AssettoCorsa", new StatusDataBase
        {
            TrackId = "", TrackName = "Circuit GP", TrackConfig = "gp", SessionTypeName = "Hotlap",
            SessionTimeLeft = TimeSpan.Zero, AirTemperature = 0, RoadTemperature = 0, PlayerName = "",
            CarClass = "None", CarModel = "Ferrari 296 GT3",
            Opponents = new List<Opponent> { new Opponent { CarNumber = "9", Position = 1 } },
        });
        var status = new StatusPacket();
        status.Clear();
        GameDataMapper.MapStatusGeneric(data, status);
        var m = SerializeStatus(status);

        Assert.Equal(new long[] { 0, 1, 2, 3, 4, 5, 14 }, m.Keys.OrderBy(k => k));
        Assert.Equal(4L, m.Int(1));                       // a game without its own code
        Assert.False(m.Bool(3));                          // no track id: no session loaded
        Assert.Equal(5L, m.Int(4));                       // other session
        Assert.Equal("Circuit GP", m.Str(5));             // layout already in the name
    }

    [Fact]
    public void Status_SessionTypeNames_MapFirstMatchFirst()
    {
        // Maps one session name onto a fresh packet and returns the session type that
        // MapStatusGeneric set.
        byte? TypeOf(string name)
        {
            var status = new StatusPacket();
            GameDataMapper.MapStatusGeneric(Game("LMU", new StatusDataBase { TrackId = "t", SessionTypeName = name }), status);
            return status.SessionType;
        }
        Assert.Equal((byte?)1, TypeOf("Open Practice"));
        Assert.Equal((byte?)1, TypeOf("TESTING"));
        Assert.Equal((byte?)2, TypeOf("Lone Qualify"));
        Assert.Equal((byte?)3, TypeOf("Race 2"));
        Assert.Equal((byte?)4, TypeOf("Warmup"));
        Assert.Equal((byte?)1, TypeOf("Practice race"));  // practice is checked before race
        // An empty name gives no session type at all, unlike Hotlap, which maps to the
        // other-session code 5.
        Assert.Null(TypeOf(""));
    }

    [Fact]
    public void IRacingStatus_NightOutside06To20_RainThresholds_AndNoWeatherWithoutReadings()
    {
        var adapter = new IRacingAdapter();
        var data = Game("IRacing", new StatusDataBase { TrackId = "t" });
        // Runs only the adapter on a fresh packet per call, so each case sees just the properties
        // of the PluginManager passed in.
        StatusPacket Enrich(PluginManager pm)
        {
            var s = new StatusPacket();
            adapter.EnrichStatus(pm, data, s);
            return s;
        }

        // With no weather property set, the adapter leaves Weather null rather than sending an
        // empty object, and SessionClock stays null too.
        var none = new PluginManager();
        none.SetPropertyValue(SessionTime, 25.0 * 3600);  // longer than a day: no duration
        var s0 = Enrich(none);
        Assert.Null(s0.Weather);
        Assert.Null(s0.SessionClock);
        Assert.Null(s0.SessionDurationS);

        var pm = new PluginManager();
        // Exactly 20:00 here, then one minute later below, brackets the night threshold from the
        // day side.
        pm.SetPropertyValue(Tel + "SessionTimeOfDay", 20.0 * 3600);
        pm.SetPropertyValue(Tel + "Skies", 1);
        pm.SetPropertyValue(Tel + "Precipitation", 0.8);
        pm.SetPropertyValue(Tel + "TrackWetness", 7);
        var s1 = Enrich(pm);
        Assert.False(s1.Weather.IsNight);                 // 20:00 still counts as day
        Assert.Equal((byte?)6, s1.Weather.Condition);     // heavy rain
        Assert.Equal((byte?)3, s1.Weather.TrackState);
        // No wind properties are set on this manager, so wind speed stays null while the rest of
        // the weather is filled.
        Assert.Null(s1.Weather.WindKmh);

        // Same manager: the time of day moves one minute past 20:00 and rain drops to zero, while
        // the other properties carry over.
        pm.SetPropertyValue(Tel + "SessionTimeOfDay", 20.0 * 3600 + 60);
        pm.SetPropertyValue(Tel + "Precipitation", 0.0);
        var s2 = Enrich(pm);
        Assert.True(s2.Weather.IsNight);
        Assert.Equal((byte?)1, s2.Weather.Condition);     // no rain: the sky value stays
        // Zero rain is sent as 0 % rather than left out.
        Assert.Equal(0f, s2.Weather.RainPct);

        // A number sent as a string reads the same where the culture writes a decimal comma.
        var culture = System.Threading.Thread.CurrentThread.CurrentCulture;
        // de-DE writes decimals with a comma, so a culture-dependent parse of "0.8" would not give
        // 0.8; getting 80 % shows the reading ignores the thread culture. The finally restores the
        // culture for later tests on this thread.
        System.Threading.Thread.CurrentThread.CurrentCulture = new System.Globalization.CultureInfo("de-DE");
        try
        {
            pm.SetPropertyValue(Tel + "Precipitation", "0.8");
            Assert.Equal(80f, Enrich(pm).Weather.RainPct);
        }
        finally { System.Threading.Thread.CurrentThread.CurrentCulture = culture; }
    }

    [Fact]
    public void Telemetry_ConvertsInputsAndDropsImpossibleReadings()
    {
        // Throttle 150 clamps to 1, brake -5 to 0, gear R becomes -1, and 812.9 rpm truncates to
        // 812. 26.0 psi becomes 1.7926 bar. Zero pressure, brake temperature, pit limiter speed
        // and MaxFuel count as no reading, and EngineMap -1 as no map.
        var nd = new StatusDataBase
        {
            Throttle = 150, Brake = -5, Gear = "R", Rpms = 812.9, TrackPositionPercent = 1.2,
            TyrePressureFrontLeft = 26.0, TyreTemperatureFrontLeft = 500, TyreWearFrontLeft = 87.5,
            TyrePressureFrontRight = 0, TyreTemperatureFrontRight = 85, BrakeTemperatureFrontRight = 0,
            EngineMap = -1, PitLimiterSpeed = 0, IsInPit = 1, DeltaToSessionBest = -0.4567,
            BestLapTime = TimeSpan.FromMilliseconds(90000), MaxFuel = 0,
        };
        var tel = new TelemetryPacket();
        tel.Clear();
        GameDataMapper.MapTelemetryGeneric(Game("AssettoCorsa", nd), tel, new TyreCompoundCache(), new DeltaCalculator(), new LeaderboardBuilder());

        Assert.Equal(1f, tel.Throttle);
        Assert.Equal(0f, tel.Brake);
        Assert.Equal(-1, tel.Gear);
        Assert.Equal(812, tel.Rpm);
        Assert.Null(tel.TrackPos);                        // outside 0..1 is dropped, not clamped
        Assert.Equal(1.7926f, tel.Tyres[0].Pressure.Value, 3);
        Assert.Null(tel.Tyres[0].Temp);                   // 500 °C is no reading
        Assert.Equal(87.5f, tel.Tyres[0].Wear);
        Assert.Null(tel.Tyres[1].Pressure);
        Assert.Equal(85f, tel.Tyres[1].Temp);
        Assert.Null(tel.Tyres[1].BrakeTemp);
        Assert.Null(tel.EngineMap);
        Assert.Null(tel.PitLimiterKmh);
        Assert.Null(tel.FuelCapacityL);
        Assert.True(tel.InPit);
        // -0.4567 s becomes -456 ms, truncated toward zero. The lap estimate is the 90000 ms best
        // lap plus that delta: 89544.
        Assert.Equal(-456, tel.DeltaBest);
        Assert.Equal(89544, tel.LapEstMs);
    }

    [Fact]
    public void Telemetry_SectorTimesFromSplits_AndTheirColours()
    {
        // Sector times come from cumulative splits: 65.0 − 30.0 = 35.0 s for sector 2, and 33.0 s
        // for sector 3 from the last lap. Colours compare each time with the class-best split of
        // 30.0 s for sector 1 and the best-lap sectors of 35.0 and 32.5 s.
        var nd = new StatusDataBase
        {
            CurrentSectorIndex = 3, SectorsCount = 3,
            // This lap's splits at 30.0 s and 65.0 s; sector 3 comes from the last lap.
            SectorDetails = new ReadOnlyCollection<SectorHistoryEntry>(new List<SectorHistoryEntry>
            {
                new SectorHistoryEntry { SectorIndex = 1, SectorTime = TimeSpan.FromSeconds(31.0) },
                new SectorHistoryEntry { SectorIndex = 1, SectorTime = TimeSpan.FromSeconds(30.0) },
                new SectorHistoryEntry { SectorIndex = 2, SectorTime = TimeSpan.FromSeconds(65.0) },
            }),
            Sector3LastLapTime = TimeSpan.FromSeconds(33.0),
            Sector1BestTime = TimeSpan.FromSeconds(30.5),
            Sector2BestTime = TimeSpan.FromSeconds(34.0),
            Sector3BestTime = TimeSpan.FromSeconds(32.0),
            Sector2BestLapTime = TimeSpan.FromSeconds(35.0),
            Sector3BestLapTime = TimeSpan.FromSeconds(32.5),
            BestSessionSplitsPlayerClass = new List<BestOpponentSplit> { new BestOpponentSplit { SectorIndex = 1, SplitTime = TimeSpan.FromSeconds(30.0) } },
        };
        var tel = new TelemetryPacket();
        tel.Clear();
        GameDataMapper.MapTelemetryGeneric(Game("LMU", nd), tel, new TyreCompoundCache(), new DeltaCalculator(), new LeaderboardBuilder());
        var w = new MsgPackWriter();
        tel.Serialize(w, 0);
        var m = MsgPack.Map(w);

        Assert.Equal(2L, m.Int(20));                      // 1-based sector 3 sent 0-based
        Assert.Equal(3L, m.Int(24));
        Assert.Equal(new object[] { 30000L, 35000L, 33000L }, m.Arr(21));  // last split entry wins
        // Deltas to each sector best in ms: 30.0 − 30.5 = −0.5 s, 35.0 − 34.0 = +1.0 s and 33.0 −
        // 32.0 = +1.0 s.
        Assert.Equal(new object[] { -500L, 1000L, 1000L }, m.Arr(22));
        // Class best, best-lap sector, slower than both.
        Assert.Equal(new object[] { 3L, 2L, 1L }, m.Arr(23));
    }
}
