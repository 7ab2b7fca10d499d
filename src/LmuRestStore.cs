// LmuRestStore — the REST-poller side's slot for the PIT-relevant subsets of /rest, nothing
// else.
//
// Read side: every accessor is O(1) under Volatile.Read. The game-data tick composes frames
// from whatever is in here without touching the network or JSON parsing.
//
// Staleness is judged by the consumer: each value carries its AtMs stamp, and IsFresh tells
// whether it is still within MaxAgeMs.
//
// Write side: the pollers publish whole instances through the typed Publish methods;
// the value object is immutable once published, so a Volatile.Write of the reference is the
// entire synchronisation.
using System.Diagnostics;
using System.Threading;

namespace DorriVio
{
    // --- value objects: one immutable instance per poll, stamped with LmuRestClock.NowMs ---

    internal sealed class LmuPitstopEstimate
    {
        public readonly float TotalS;
        public readonly long AtMs;
        public LmuPitstopEstimate(float totalS, long atMs) { TotalS = totalS; AtMs = atMs; }
    }

    internal sealed class LmuGameState
    {
        public readonly LmuPitState PitState;
        public readonly long AtMs;
        public LmuGameState(LmuPitState pitState, long atMs) { PitState = pitState; AtMs = atMs; }
    }

    internal sealed class LmuPitMenu
    {
        public readonly bool HasVirtualEnergy;
        public readonly float? FuelRatio;
        public readonly float? EnergyTargetPct;
        /// <summary>
        /// The three tyre arrays are kept as handed in; they are not copied, so whoever builds the
        /// menu must not change them after publishing.
        /// </summary>
        public readonly bool?[] TyreChange;
        public readonly string[] TyreCompound;
        public readonly bool?[] TyreUsed;
        public readonly long AtMs;
        public LmuPitMenu(bool hasVirtualEnergy, float? fuelRatio, float? energyTargetPct,
                          bool?[] tyreChange, string[] tyreCompound, bool?[] tyreUsed, long atMs)
        {
            HasVirtualEnergy = hasVirtualEnergy;
            FuelRatio = fuelRatio;
            EnergyTargetPct = energyTargetPct;
            TyreChange = tyreChange;
            TyreCompound = tyreCompound;
            TyreUsed = tyreUsed;
            AtMs = atMs;
        }
    }

    internal sealed class LmuRepairAndRefuel
    {
        public readonly double? FuelFillRateLps;
        public readonly double? FuelInsertS, FuelRemoveS;
        public readonly bool? FuelConcurrent;
        public readonly double? EnergyFillRate;
        public readonly double? EnergyInsertS, EnergyRemoveS;
        public readonly bool? EnergyConcurrent;
        public readonly double? FourTyreChangeS;
        public readonly bool? TyreConcurrent;
        public readonly double? CurrentFuelL, MaxFuelL;
        public readonly double? CurrentEnergy, MaxEnergy;
        public readonly long AtMs;
        public LmuRepairAndRefuel(double? fuelFillRateLps, double? fuelInsertS, double? fuelRemoveS,
                                  bool? fuelConcurrent, double? energyFillRate, double? energyInsertS,
                                  double? energyRemoveS, bool? energyConcurrent, double? fourTyreChangeS,
                                  bool? tyreConcurrent, double? currentFuelL, double? maxFuelL,
                                  double? currentEnergy, double? maxEnergy, long atMs)
        {
            FuelFillRateLps = fuelFillRateLps;
            FuelInsertS = fuelInsertS;
            FuelRemoveS = fuelRemoveS;
            FuelConcurrent = fuelConcurrent;
            EnergyFillRate = energyFillRate;
            EnergyInsertS = energyInsertS;
            EnergyRemoveS = energyRemoveS;
            EnergyConcurrent = energyConcurrent;
            FourTyreChangeS = fourTyreChangeS;
            TyreConcurrent = tyreConcurrent;
            CurrentFuelL = currentFuelL;
            MaxFuelL = maxFuelL;
            CurrentEnergy = currentEnergy;
            MaxEnergy = maxEnergy;
            AtMs = atMs;
        }
    }

    internal sealed class LmuSessionInfo
    {
        public readonly float LapDistanceM;
        public readonly long AtMs;
        public LmuSessionInfo(float lapDistanceM, long atMs) { LapDistanceM = lapDistanceM; AtMs = atMs; }
    }

    // One element of a standings snapshot.
    internal sealed class LmuRestCar
    {
        public readonly bool IsPlayer;
        public readonly string CarNumber, CarClass, DriverName;
        public readonly int? PitStops;
        public readonly int? Penalties;
        public readonly LmuPitState? PitState;
        public readonly byte? FinishStatus;
        public LmuRestCar(bool isPlayer, string carNumber, string carClass, string driverName,
                          int? pitStops, int? penalties, LmuPitState? pitState, byte? finishStatus)
        {
            IsPlayer = isPlayer; CarNumber = carNumber; CarClass = carClass; DriverName = driverName;
            PitStops = pitStops; Penalties = penalties; PitState = pitState; FinishStatus = finishStatus;
        }
    }

    internal sealed class LmuStandings
    {
        /// <summary>
        /// Null when the player's pit position along the lap is unknown.
        /// </summary>
        public readonly float? PlayerPitLapDistanceM;
        /// <summary>
        /// PlayerIndex is stored as given and is not checked against the length of Cars here.
        /// </summary>
        public readonly LmuRestCar[] Cars;
        public readonly int PlayerIndex;
        public readonly long AtMs;
        public LmuStandings(float? playerPitLapDistanceM, LmuRestCar[] cars, int playerIndex, long atMs)
        {
            PlayerPitLapDistanceM = playerPitLapDistanceM;
            Cars = cars;
            PlayerIndex = playerIndex;
            AtMs = atMs;
        }
    }

    /// <summary>Monotonic clock shared by pollers (stamp) and the plugin (compare) — one time base, so ages are real elapsed time.</summary>
    internal static class LmuRestClock
    {
        /// <summary>
        /// Started once when the class is first used, so NowMs counts from then and only ever
        /// grows; values are comparable only with each other, not with wall-clock time.
        /// </summary>
        static readonly Stopwatch Watch = Stopwatch.StartNew();
        public static long NowMs { get { return Watch.ElapsedMilliseconds; } }
    }

    internal sealed class LmuRestStore
    {
        /// <summary>
        /// Three seconds: a value stamped at 10000 ms is still fresh at 13000 ms and stale at 13001
        /// ms.
        /// </summary>
        public const long MaxAgeMs = 3000;

        /// <summary>
        /// Each field holds either null or a fully built instance; replacing the reference is the
        /// only write, so a reader never sees a half-updated value.
        /// </summary>
        LmuPitstopEstimate _estimate;
        LmuGameState _gameState;
        LmuPitMenu _pitMenu;
        LmuRepairAndRefuel _repairAndRefuel;
        LmuSessionInfo _sessionInfo;
        LmuStandings _standings;

        // --- read side: null while the value was never published ---
        public LmuPitstopEstimate Estimate { get { return Volatile.Read(ref _estimate); } }
        public LmuGameState GameState { get { return Volatile.Read(ref _gameState); } }
        public LmuPitMenu PitMenu { get { return Volatile.Read(ref _pitMenu); } }
        public LmuRepairAndRefuel RepairAndRefuel { get { return Volatile.Read(ref _repairAndRefuel); } }
        public LmuSessionInfo SessionInfo { get { return Volatile.Read(ref _sessionInfo); } }
        public LmuStandings Standings { get { return Volatile.Read(ref _standings); } }

        // Standings row count, 0 if never published.
        internal int StandingsCarCount
        {
            get
            {
                // Read the reference once into a local so the null check and the Length come from
                // the same snapshot even if a poller publishes in between.
                LmuStandings s = Standings;
                return s != null && s.Cars != null ? s.Cars.Length : 0;
            }
        }

        // --- write side: pollers publish one immutable instance per poll ---
        public void Publish(LmuSessionInfo value) { Volatile.Write(ref _sessionInfo, value); }
        public void Publish(LmuStandings value) { Volatile.Write(ref _standings, value); }
        public void Publish(LmuRepairAndRefuel value) { Volatile.Write(ref _repairAndRefuel, value); }
        public void Publish(LmuPitMenu value) { Volatile.Write(ref _pitMenu, value); }
        public void Publish(LmuPitstopEstimate value) { Volatile.Write(ref _estimate, value); }
        public void Publish(LmuGameState value) { Volatile.Write(ref _gameState, value); }

        /// <summary>Drop everything.</summary>
        public void Clear()
        {
            Volatile.Write(ref _estimate, null);
            Volatile.Write(ref _gameState, null);
            Volatile.Write(ref _pitMenu, null);
            Volatile.Write(ref _repairAndRefuel, null);
            Volatile.Write(ref _sessionInfo, null);
            Volatile.Write(ref _standings, null);
        }

        /// <summary>
        /// A stamp taken later than nowMs gives a negative age and counts as fresh; both stamps
        /// must come from LmuRestClock.NowMs so the difference is real elapsed time.
        /// </summary>
        public static bool IsFresh(long atMs, long nowMs) { return nowMs - atMs <= MaxAgeMs; }
    }
}
