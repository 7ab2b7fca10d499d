// Stand-in for SimHub's game data model (GameReaderCommon): SimHub can't be had here.
// Plain data that the host side (a test) fills, as SimHub fills it from a running game.
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;

namespace GameReaderCommon
{
    public class GameData
    {
        public string GameName { get; set; }
        public bool GameRunning { get; set; }
        public bool GamePaused { get; set; }
        public StatusDataBase NewData { get; set; }
        public Guid SessionId { get; set; }
    }

    public class StatusDataBase
    {
        public string TrackId { get; set; }
        public string TrackName { get; set; }
        public string TrackConfig { get; set; }
        public string SessionTypeName { get; set; }
        public string PlayerName { get; set; }
        public string CarClass { get; set; }
        public string CarModel { get; set; }
        public string CarId { get; set; }
        public string Gear { get; set; }

        public TimeSpan SessionTimeLeft { get; set; }
        public TimeSpan LastLapTime { get; set; }
        public TimeSpan BestLapTime { get; set; }
        public TimeSpan CurrentLapTime { get; set; }

        public TimeSpan? Sector1LastLapTime { get; set; }
        public TimeSpan? Sector2LastLapTime { get; set; }
        public TimeSpan? Sector3LastLapTime { get; set; }
        public TimeSpan? Sector1BestTime { get; set; }
        public TimeSpan? Sector2BestTime { get; set; }
        public TimeSpan? Sector3BestTime { get; set; }
        public TimeSpan? Sector1BestLapTime { get; set; }
        public TimeSpan? Sector2BestLapTime { get; set; }
        public TimeSpan? Sector3BestLapTime { get; set; }

        public double AirTemperature { get; set; }
        public double RoadTemperature { get; set; }
        public double Throttle { get; set; }
        public double Brake { get; set; }
        public double SpeedKmh { get; set; }
        public double Rpms { get; set; }
        public double Fuel { get; set; }
        public double MaxFuel { get; set; }
        public double BrakeBias { get; set; }
        public double TrackPositionPercent { get; set; }
        public double LastPitStopDuration { get; set; }
        public double TyrePressureFrontLeft { get; set; }
        public double TyrePressureFrontRight { get; set; }
        public double TyrePressureRearLeft { get; set; }
        public double TyrePressureRearRight { get; set; }
        public double TyreTemperatureFrontLeft { get; set; }
        public double TyreTemperatureFrontRight { get; set; }
        public double TyreTemperatureRearLeft { get; set; }
        public double TyreTemperatureRearRight { get; set; }
        public double TyreWearFrontLeft { get; set; }
        public double TyreWearFrontRight { get; set; }
        public double TyreWearRearLeft { get; set; }
        public double TyreWearRearRight { get; set; }
        public double BrakeTemperatureFrontLeft { get; set; }
        public double BrakeTemperatureFrontRight { get; set; }
        public double BrakeTemperatureRearLeft { get; set; }
        public double BrakeTemperatureRearRight { get; set; }

        public int CurrentLap { get; set; }
        public int TotalLaps { get; set; }
        public int Position { get; set; }
        public int OpponentsCount { get; set; }
        public int CompletedLaps { get; set; }
        public int IsInPitLane { get; set; }
        public int IsInPit { get; set; }
        public int PitLimiterOn { get; set; }
        public int CurrentSectorIndex { get; set; }
        public int EngineMap { get; set; }

        public int? TCLevel { get; set; }
        public int? ABSLevel { get; set; }
        public int? SectorsCount { get; set; }

        public double? DeltaToSessionBest { get; set; }
        public double? EstimatedFuelRemaingLaps { get; set; }
        public double? PitLimiterSpeed { get; set; }

        public double[] CarCoordinates { get; set; }
        public List<Opponent> Opponents { get; set; } = new List<Opponent>();
        public ReadOnlyCollection<SectorHistoryEntry> SectorDetails { get; set; }
        public List<BestOpponentSplit> BestSessionSplitsPlayerClass { get; set; }

        /// <summary>The game's own raw data object, as the host side set it.</summary>
        public object RawData { get; set; }

        public object GetRawDataObject() => RawData;
    }

    public class SectorHistoryEntry
    {
        public int SectorIndex { get; set; }
        public TimeSpan SectorTime { get; set; }
    }

    public class BestOpponentSplit
    {
        public int SectorIndex { get; set; }
        public TimeSpan SplitTime { get; set; }
    }

    public class SectorTimes
    {
        private readonly Dictionary<int, TimeSpan> _splits = new Dictionary<int, TimeSpan>();

        public void SetSectorSplit(int sector, TimeSpan time) => _splits[sector] = time;

        public TimeSpan? GetSectorSplit(int sector) => _splits.TryGetValue(sector, out var t) ? t : (TimeSpan?)null;
    }

    public class Opponent
    {
        public string Name { get; set; }
        public string Id { get; set; }
        public string CarNumber { get; set; }
        public string CarClass { get; set; }
        public string CarClassID { get; set; }
        public string CarClassColor { get; set; }
        public string CarName { get; set; }
        public string CarModelExtraInfo { get; set; }
        public string ShortName { get; set; }
        public string FrontTyreCompound { get; set; }

        public int Position { get; set; }
        public int? CurrentLap { get; set; }
        public int? LapsToLeader { get; set; }
        public int? PitCount { get; set; }
        public int? StartPosition { get; set; }

        public double? PitEnterAtLap { get; set; }
        public double? GaptoLeader { get; set; }
        public double? GaptoPlayer { get; set; }
        public double? TrackPositionPercent { get; set; }
        public double? IRacing_IRating { get; set; }

        public TimeSpan BestLapTime { get; set; }
        public TimeSpan LastLapTime { get; set; }
        public SectorTimes LastLapSectorTimes { get; set; }

        public bool IsCarInPit { get; set; }
        public bool IsCarInPitLane { get; set; }
        public bool StandingStillInPitLane { get; set; }
        public bool IsPlayer { get; set; }
        public bool IsConnected { get; set; }

        public object ExtraData { get; set; }
        public Dictionary<string, object> GameSpecificData { get; set; }
    }
}
