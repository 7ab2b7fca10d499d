/*
 * Predicts where the player would rejoin the track if it headed for the pit exit now, from a
 * stream of leaderboard ticks. Observe works out each car's pace, its pit-state history and a
 * continuous distance in laps through PitExitLapCounter. It learns a per-segment lap-time profile
 * from cars on track, aligns the stop chrono and tracks the current pit visit. It then estimates
 * the player's stop and time to the exit and advances every other car by that time, lane cars
 * after their own delay. Results go to the Exit* properties, cleared on every call, and to packet
 * keys that are set here but never cleared.
 */
using System;
using System.Globalization;
using DorriVio.Net;
using DorriVio.Packets;
using SimHub.Logging;
using Entry = DorriVio.Packets.LeaderboardPacket.Entry;

namespace DorriVio.Mapping
{
    /// <summary>
    /// Predicts the position a car would have back on track if it left the pits now,
    /// and flags the cars it would meet at the pit exit. Every key is omitted rather than
    /// zeroed when it cannot be obtained.
    /// </summary>
    internal sealed class PitExitPredictor
    {
        // A last lap slower than the class best by more than this ratio is replaced by the class best.
        public const double PaceMaxRatio = 1.10;

        /// <summary>
        /// At most this many traffic cars are copied into ExitTrafficIdx, nearest first;
        /// ExitTrafficTotal still counts every car inside the window.
        /// </summary>
        public const int TrafficMax = 4;
        /// <summary>
        /// Half-width of the traffic window: a car not in the lane counts as traffic when its track
        /// gap at the exit is within plus or minus 5 000 ms, boundary included.
        /// </summary>
        public const int TrafficWindowMs = 5_000;
        /// <summary>
        /// Gaps beyond plus or minus 60 s are not written to GapAtExitMs, but Targets still uses
        /// them when picking the closest class car ahead or behind.
        /// </summary>
        public const int GapEmitMaxMs = 60_000;

        /// <summary>
        /// Half-width of the strip window; unlike traffic, the strip also takes lane cars, so it
        /// can hold cars the traffic list leaves out.
        /// </summary>
        public const int StripWindowMs = 15_000;
        /// <summary>
        /// Cap on strip entries; with rivals 350 ms apart on both sides, SelfTestStripCap expects
        /// exactly the 16 nearest on each side.
        /// </summary>
        public const int StripMax = 32;

        // Used only when LMU reports neither a rest estimate nor a last stop of the player.
        public const float LmuDefaultStopS = 30f;

        // Added to LMU's rest estimate for the time spent setting up the stop.
        public const float LmuRestSetupAllowanceS = 2f;

        // Equal-width segments of the lap.
        public const int ProfileSegments = 20;
        /// <summary>
        /// UpdateWeights publishes a profile only when every one of the ProfileSegments segments
        /// has at least this many accepted samples.
        /// </summary>
        public const int ProfileMinSamples = 3;

        // A tick further apart than this, or a step of more than this share of the lap, is
        // discarded and starts a new sequence.
        public const long ProfileMaxTickMs = 2_000;
        /// <summary>
        /// 0.05 laps is exactly one of the twenty segments, so one step can cross at most about one
        /// boundary before the sequence is restarted.
        /// </summary>
        public const double ProfileMaxStepLaps = 0.05;

        // Tables indexed by a car's idx are MaxIdx wide; tables indexed by entry are MaxEntries wide.
        private const int MaxIdx = 256;
        /// <summary>
        /// _classBest and _classBestGen are indexed by the byte ClassId, which always fits the
        /// MaxIdx slots; per-entry tables rely on Observe capping the count at MaxEntries.
        /// </summary>
        private const int MaxEntries = 64;
        /// <summary>
        /// Tick counter: a class best counts for the current tick only when its _classBestGen
        /// equals _gen, so the per-class table never needs clearing between ticks.
        /// </summary>
        private int _gen;

        // What the game reports when it reports nothing: pit_state's 255.
        private const byte UnknownState = 255;

        // How far past the box the player must be for the stop to count as done.
        public const double BoxPassedLaps = 0.002;

        /// <summary>
        /// Set once the chrono has been seen in the current lane visit; together with a missing
        /// chrono and a frozen lane state it lets Observe treat the stop as finished.
        /// </summary>
        private bool _laneStopSeen;

        // The rest estimate of the current visit, logged once when the visit ends.
        private float? _visitRestTotalS;
        /// <summary>
        /// Seconds of chrono runs already closed in this visit; a run is added when the chrono
        /// disappears, so runs of 3 s and 20 s give 23 s.
        /// </summary>
        private double _laneChronoDone;

        // The stop chrono is held for at most this many ticks while the track positions
        // have stopped moving.
        public const int ChronoHoldMaxTicks = 2;

        /// <summary>
        /// Consecutive AlignChrono calls in which no car's TrackPos changed; any movement resets it
        /// to 0.
        /// </summary>
        private int _posStaleTicks;
        /// <summary>
        /// Chrono value last returned by AlignChrono, the one held while the positions stand still.
        /// </summary>
        private float? _chronoAligned;

        // Class position by distance at the start of the current pit visit.
        private int _realEntryPos;

        /// <summary>
        /// Track position, 0 to 1, of the ghost computed by ExitGhost.
        /// </summary>
        public float? ExitTrackPos { get; private set; }
        /// <summary>
        /// Set only in races: 1 plus the cars of the player's class projected past the player's
        /// exit distance.
        /// </summary>
        public int? ExitPosClass { get; private set; }
        public int? ExitPosOverall { get; private set; }
        /// <summary>
        /// Class position now minus projected class position, so a drop reads negative: 2nd now and
        /// 4th at the exit gives -2.
        /// </summary>
        public int? ExitPlacesLostClass { get; private set; }
        /// <summary>
        /// The whole predicted stop before any chrono time is taken off; null when the game
        /// publishes no stop time.
        /// </summary>
        public float? ExitStopS { get; private set; }
        /// <summary>
        /// The same seconds as LastExitTimeS as a float; null whenever no prediction was made.
        /// </summary>
        public float? ExitRemainingS { get; private set; }
        /// <summary>
        /// Class position at pit entry minus class position now, both by distance, so falling from
        /// 2nd to 4th in the lane reads -2.
        /// </summary>
        public int? ExitPlacesLostReal { get; private set; }
        /// <summary>
        /// Parity constants only drive ParityRun in the self-tests; a track run ends at 300 s of
        /// simulated clock.
        /// </summary>
        private const int ParityEndMs = 300_000;
        private const int ParityLaneEndMs = 253_100;
        /// <summary>
        /// In lane mode the player is in the lane from 247 s, its game lap count frozen at
        /// ParityLaneFrozenLaps, and the run ends at 253.1 s.
        /// </summary>
        private const int ParityLaneStartMs = 247_000;
        private const int ParityLaneFrozenLaps = 4;

        /// <summary>
        /// Seconds to the pit exit from the last Observe, NaN when nothing was predicted; it keeps
        /// the full double that ExitRemainingS rounds to float.
        /// </summary>
        internal double LastExitTimeS { get; private set; }
        /// <summary>
        /// True once UpdateWeights has published _weights; sample counts only grow, so it stays
        /// true until Reset.
        /// </summary>
        internal bool ProfileReady { get; private set; }

        /// <summary>
        /// Turns each car's game laps and track position into a distance in laps that keeps
        /// counting across the line, also where the game's own count lags, as in the lane.
        /// </summary>
        private readonly PitExitLapCounter _lapCounter = new PitExitLapCounter();
        /// <summary>
        /// Running sum and count of measured shares per segment; _weights holds their normalized
        /// means once the profile is ready.
        /// </summary>
        private readonly double[] _profSum = new double[ProfileSegments];
        private readonly int[] _profCnt = new int[ProfileSegments];
        private readonly double[] _weights = new double[ProfileSegments];
        /// <summary>
        /// Per-car profile sequence, by Idx: whether one is open, the time and distance of its last
        /// sample, and the last boundary crossed with its interpolated time.
        /// </summary>
        private readonly bool[] _lastHas = new bool[MaxIdx];
        private readonly long[] _lastT = new long[MaxIdx];
        private readonly double[] _lastD = new double[MaxIdx];
        private readonly bool[] _lastBoundaryHas = new bool[MaxIdx];
        private readonly double[] _lastBoundaryMs = new double[MaxIdx];
        private readonly long[] _lastBoundary = new long[MaxIdx];
        /// <summary>
        /// Per-class best lap of the current tick, valid only where _classBestGen matches _gen.
        /// </summary>
        private readonly int[] _classBest = new int[MaxIdx];
        private readonly int[] _classBestGen = new int[MaxIdx];
        /// <summary>
        /// Per-entry tables rebuilt each tick and indexed by position in packet.Entries, not by
        /// Idx.
        /// </summary>
        private readonly double[] _distance = new double[MaxEntries];
        private readonly bool[] _distanceKnown = new bool[MaxEntries];
        private readonly int[] _pace = new int[MaxEntries];
        private readonly int[] _entryClassBest = new int[MaxEntries];
        /// <summary>
        /// Exit gap in ms measured at the player's pace, positive when the car is behind the player
        /// at the exit; _trackGap wraps the same gap onto one lap so a car laps ahead or behind can
        /// still be close on track.
        /// </summary>
        private readonly int[] _gap = new int[MaxEntries];
        private readonly int[] _trackGap = new int[MaxEntries];
        /// <summary>
        /// Marks the entries Project handled this tick; Targets reads only those.
        /// </summary>
        private readonly bool[] _projected = new bool[MaxEntries];
        /// <summary>
        /// Seconds before a lane car is back at the pit exit, filled by LaneDelays; 0 when nothing
        /// is known.
        /// </summary>
        private readonly double[] _delay = new double[MaxEntries];
        /// <summary>
        /// Scratch space shared by the traffic and strip passes of Targets; _entryOfIdx maps an Idx
        /// back to its entry index for those passes.
        /// </summary>
        private readonly int[] _sortKey = new int[MaxEntries];
        private readonly int[] _sortIdx = new int[MaxEntries];
        private readonly int[] _entryOfIdx = new int[MaxIdx];
        /// <summary>
        /// Pit state of the previous tick per Idx; Reset fills it with UnknownState.
        /// </summary>
        private readonly byte[] _prevPit = new byte[MaxIdx];
        /// <summary>
        /// True while a car's lane visit began with the step from state 0 to state 2; a car in the
        /// lane without it is taken as being in the garage.
        /// </summary>
        private readonly bool[] _fromTrack = new bool[MaxIdx];
        private readonly bool[] _garage = new bool[MaxEntries];
        /// <summary>
        /// Highest chrono value of the run in progress, -1 when no run is open.
        /// </summary>
        private float _laneChronoRun = -1f;
        /// <summary>
        /// Track position per Idx from the previous AlignChrono call, used to tell whether anything
        /// moved.
        /// </summary>
        private readonly float?[] _posPrev = new float?[MaxIdx];
        /// <summary>
        /// Cars of the player's class that were behind it when the visit began, and those of them
        /// that have since got ahead of it.
        /// </summary>
        private readonly bool[] _behindAtEntry = new bool[MaxIdx];
        private readonly bool[] _passedInVisit = new bool[MaxIdx];

        public PitExitPredictor()
        {
            // Reset is needed even for a fresh instance because _prevPit must start at
            // UnknownState rather than at the array default of 0.
            Reset();
        }

        /// <summary>
        /// Returns to the first-tick state; tables not cleared here are rewritten before being
        /// read: a closed sequence resets _lastBoundaryHas, and class bests are checked against the
        /// ever-increasing _gen.
        /// </summary>
        public void Reset()
        {
            System.Array.Clear(_profSum, 0, ProfileSegments);
            System.Array.Clear(_profCnt, 0, ProfileSegments);
            System.Array.Clear(_weights, 0, ProfileSegments);
            System.Array.Clear(_lastHas, 0, MaxIdx);
            // With 255 as the previous state, a car first seen in the lane counts as in the
            // garage, since only a 0 to 2 step marks a car as coming from the track.
            for (int i = 0; i < MaxIdx; i++) _prevPit[i] = UnknownState;
            System.Array.Clear(_fromTrack, 0, MaxIdx);
            _lapCounter.Reset();
            ProfileReady = false;
            ResetChronoAlign();
            _visitRestTotalS = null;
            ResetLaneStop();
            ResetVisitMemory();
            ClearOutputs();
        }

        /// <summary>
        /// _realEntryPos 0 means no visit is open; ClassPosByDistance never returns less than 1, so
        /// 0 cannot be a real entry position.
        /// </summary>
        private void ResetVisitMemory()
        {
            _realEntryPos = 0;
            System.Array.Clear(_behindAtEntry, 0, MaxIdx);
            System.Array.Clear(_passedInVisit, 0, MaxIdx);
        }

        /// <summary>
        /// Observe calls this on every tick outside the lane; nulling the estimate afterwards keeps
        /// it to one log line per visit.
        /// </summary>
        private void LogRestStop()
        {
            // Only visits in which the chrono ran are logged; a run still open is included in the
            // total.
            if (_visitRestTotalS != null && _laneStopSeen)
                SimHub.Logging.Current.Info("DorriVio: LMU REST estimate " +
                    _visitRestTotalS.Value.ToString("F1", CultureInfo.InvariantCulture) +
                    " s at pit entry, stop chrono (79) " +
                    (_laneChronoDone + Math.Max(0f, _laneChronoRun))
                        .ToString("F1", CultureInfo.InvariantCulture) + " s");
            _visitRestTotalS = null;
        }

        /// <summary>
        /// Called on every tick outside the lane, after LogRestStop has read these values, so each
        /// visit starts with no chrono time.
        /// </summary>
        private void ResetLaneStop()
        {
            _laneStopSeen = false;
            _laneChronoDone = 0;
            _laneChronoRun = -1f;
        }

        private void ResetChronoAlign()
        {
            System.Array.Clear(_posPrev, 0, MaxIdx);
            _posStaleTicks = 0;
            _chronoAligned = null;
        }

        // The chrono sample behind this tick: while the track positions have not moved for at
        // most ChronoHoldMaxTicks ticks the previous sample is held; otherwise the new one is taken.
        internal float? AlignChrono(Entry[] entries, int count, float? chronoS)
        {
            // Any car whose TrackPos changed since its last sample marks the tick as moving; cars
            // without a TrackPos are skipped and keep their old sample.
            bool posMoving = false;
            for (int i = 0; i < count; i++)
            {
                Entry e = entries[i];
                if (e.TrackPos == null) continue;
                int idx = e.Idx;
                float p = e.TrackPos.Value;
                float? prev = _posPrev[idx];
                if (prev != null && prev.Value != p) posMoving = true;
                _posPrev[idx] = p;
            }

            // From the self-test: positions still for two ticks hold 1.3 while the chrono reads
            // 1.4 and 1.5; on the third still tick 1.6 is taken as it comes.
            _posStaleTicks = posMoving ? 0 : _posStaleTicks + 1;
            // A hold needs both a current chrono and a previous aligned one: a null chrono is
            // passed through, and the first value after a null is taken directly.
            if (!posMoving && _posStaleTicks <= ChronoHoldMaxTicks && chronoS != null
                && _chronoAligned != null)
                return _chronoAligned;

            _chronoAligned = chronoS;
            return _chronoAligned;
        }

        /// <summary>
        /// Run at the start of every prediction, so a tick that bails out leaves every property
        /// null and LastExitTimeS at NaN.
        /// </summary>
        private void ClearOutputs()
        {
            ExitTrackPos = null; ExitPosClass = null; ExitPosOverall = null;
            ExitPlacesLostClass = null; ExitStopS = null; ExitRemainingS = null;
            ExitPlacesLostReal = null;
            LastExitTimeS = double.NaN;
        }

        /// <summary>
        /// Any name other than the three listed, including null, maps to Game.Other.
        /// </summary>
        public static Game GameOf(string gameName)
        {
            if (gameName == "IRacing") return Game.IRacing;
            if (gameName == "Automobilista2") return Game.Ams2;
            if (gameName == "LMU") return Game.Lmu;
            return Game.Other;
        }

        /// <summary>
        /// One leaderboard tick. The order of the steps matters: class bests first, then per-car
        /// pace, pit history and distance, which the profile, chrono alignment, visit tracking and
        /// projection all read. The packet is written too: exit keys and pass flags are set but
        /// never cleared here, so the caller clears them between ticks as Board.ClearExitKeys does.
        /// </summary>
        public void Observe(
            LeaderboardPacket packet, long nowMs, Game game, float? lossS,
            float? entryPos, float? exitPos, float? boxPos, float? stopFuelS,
            float? stopTyresS, TelemetryPacket.PitMenuInfo menu,
            float? lastPlayerStopS, float? chronoS, float? lmuRestTotalS = null, 
            bool lmuDriveThrough = false, PitLossTracker laneStops = null,
            bool race = true)
        {
            Entry[] entries = packet.Entries;
            // Entries beyond MaxEntries are ignored, since every per-entry table is MaxEntries
            // wide.
            int count = Math.Min(packet.EntryCount, MaxEntries);

            // Advancing _gen invalidates every class best of the previous tick without touching
            // the table.
            _gen++;
            int bestAll = 0;
            for (int i = 0; i < count; i++)
            {
                Entry e = entries[i];
                // Missing or non-positive best laps are skipped, so a class with no valid best
                // keeps an old generation and reads as 0 below.
                if (e.BestMs == null || e.BestMs.Value <= 0) continue;
                int ms = e.BestMs.Value;
                if (_classBestGen[e.ClassId] != _gen || ms < _classBest[e.ClassId])
                {
                    _classBest[e.ClassId] = ms;
                    _classBestGen[e.ClassId] = _gen;
                }

                // Fastest best lap over all classes, the pace fallback for a class with no best
                // lap this tick.
                if (bestAll == 0 || ms < bestAll) bestAll = ms;
            }

            int playerPos = -1;
            // BeginTick comes before the per-car Observe calls of the same tick, the order the
            // field-offset self-test also follows.
            _lapCounter.BeginTick();
            for (int i = 0; i < count; i++)
            {
                Entry e = entries[i];
                int idx = e.Idx;

                // The class best of this tick when the class has one, otherwise none.
                _entryClassBest[i] = _classBestGen[e.ClassId] == _gen ? _classBest[e.ClassId] : 0;
                // With a class best of 90 000 ms the limit is 99 000: a last lap of 98 000 is
                // kept, one of 100 000 is replaced by 90 000.
                _pace[i] = CarPaceMs(e.LastMs, _entryClassBest[i], bestAll);
                // The first entry flagged IsPlayer is taken as the player; any later flag is
                // ignored.
                if (playerPos < 0 && e.IsPlayer) playerPos = i;

                byte state = e.PitState ?? UnknownState;
                byte prev = _prevPit[idx];

                // States 0 and unknown clear the flag; 0 to 2 sets it; any other state reached
                // from 0 or unknown clears it; a move between lane states keeps it. So 0, 2, 1, 3
                // is a car from the track, while 0, 1 is a car in the garage.
                if (state == UnknownState || state == 0)
                    _fromTrack[idx] = false;
                else if (state == 2 && prev == 0)
                    _fromTrack[idx] = true;
                else if (prev == UnknownState || prev == 0)
                    _fromTrack[idx] = false;

                _prevPit[idx] = state;
                // A car in the lane that did not come from the track is in the garage.
                _garage[i] = InLane(e) && !_fromTrack[idx];
                // _distance[i] is the car's distance in laps (whole laps plus track position).
                // _distanceKnown says whether the counter could produce it this tick.
                _distanceKnown[i] = _lapCounter.Observe(
                    idx, e.Laps, e.TrackPos, e.IsConnected, _garage[i], out _distance[i]);
            }

            // The profile learns from every car on track before the player is looked at, so it
            // keeps growing on ticks where nothing is predicted.
            ObserveProfile(entries, count, nowMs);
            // The aligned chrono replaces the raw one for every later step, including the visit's
            // chrono bookkeeping below.
            chronoS = AlignChrono(entries, count, chronoS);

            ClearOutputs();
            // playerLane needs a found player in state 1, 2 or 3; a player in the garage counts
            // here but is stopped by the bail below.
            bool playerLane = playerPos >= 0 && InLane(entries[playerPos]);
            // Outside the lane the visit is logged and cleared; in the lane with a chrono the open
            // run keeps its highest value; in the lane without one, an open run is closed into
            // _laneChronoDone.
            if (!playerLane)
            {
                LogRestStop();
                ResetLaneStop();
            }
            else if (chronoS != null)
            {
                _laneStopSeen = true;
                // Negative chrono values are floored at 0, and the max keeps the run from going
                // back down while it stays open.
                _laneChronoRun = Math.Max(_laneChronoRun, Math.Max(0f, chronoS.Value));
            }
            else if (_laneChronoRun >= 0f)
            {
                _laneChronoDone += _laneChronoRun;
                _laneChronoRun = -1f;
            }

            // Recorded before the bail below, so the visit's estimate is logged even when
            // nothing can be predicted.
            if (playerLane && lmuRestTotalS != null && game == Game.Lmu && !lmuDriveThrough)
                _visitRestTotalS = lmuRestTotalS;

            // Visit tracking runs before the bail, so ExitPlacesLostReal and passed flags work
            // even with loss and pit positions unknown; outside a race it gets false and clears
            // its memory.
            ObserveRealLoss(entries, count, playerPos, playerLane && race);

            // Any missing input ends the tick with every property null except ExitPlacesLostReal,
            // and without writing gaps, ahead/behind or traffic keys.
            if (playerPos < 0 || !entries[playerPos].IsConnected || _garage[playerPos]
                || !_distanceKnown[playerPos] || _pace[playerPos] <= 0
                || lossS == null || entryPos == null || exitPos == null)
                return;

            // The player's own stop.
            float? stopLeftS = PredictedStop(game, stopFuelS, stopTyresS, menu, lastPlayerStopS, lmuRestTotalS, lmuDriveThrough);
            // With no published stop the prediction goes on with no stop time, while ExitStopS
            // stays null.
            double playerStop = stopLeftS ?? 0.0;

            double playerDistance = _distance[playerPos];
            int playerPace = _pace[playerPos];
            // Lane and track timings only need the fraction of the lap; the whole laps come back
            // in dxExit.
            double playerFrac = Mod1(playerDistance);
            double entry = entryPos.Value, exit = exitPos.Value, loss = lossS.Value;

            bool profiled = ProfileReady;
            double t;
            double laps;
            if (playerLane)
            {
                // Past the box (or, without a box position, released from it) and with the chrono
                // gone, the stop is over; otherwise what remains is the stop less the chrono's time.
                bool laneFrozen = boxPos != null
                    ? CircularOffset(playerFrac, boxPos.Value) > BoxPassedLaps
                    : entries[playerPos].PitState == 3;
                // Chrono time of the whole visit: closed runs plus the run in progress, so 3 s
                // followed by an open 20 s gives 23 s.
                double elapsedStopS = _laneChronoDone + Math.Max(0f, _laneChronoRun);
                // With the box at 0.05: at 0.02 with no chrono the player is still short of it, so
                // 25 - 3 = 22 s remain; at 0.06 the offset 0.01 exceeds BoxPassedLaps and the stop
                // becomes 0.
                if (_laneStopSeen && chronoS == null && laneFrozen)
                {
                    playerStop = 0.0;
                }
                else
                {
                    // Stop left: a 25 s stop with the chrono at 10 s leaves 15 s, never less than
                    // zero.
                    playerStop = Math.Max(0.0, playerStop - elapsedStopS);
                }

                // In the lane, laps becomes the rest of the lane and the loss is scaled by the
                // share of the lane still ahead.
                t = ExitTimeLaneS(
                    playerFrac, entry, exit, playerPace, loss,
                    playerStop, out laps, out _);
            }
            else
            {
                // Player at 0.5, entry 0.9, exit 0.1: 0.4 + 0.2 laps; at 100 s a lap with a 20 s
                // loss and a 25 s stop that is 60 + 20 + 25 = 105 s.
                t = ExitTimeTrackS(
                    playerFrac, entry, exit, playerPace, loss, playerStop,
                    profiled ? _weights : null, out laps);
            }
            // dxExit is the player's distance in laps when it reaches the pit exit, counted on the
            // same scale as _distance.
            double dxExit = playerDistance + laps;

            // Lane delays must be ready before Project, which subtracts them from t for lane cars.
            LaneDelays(entries, count, playerPos, entry, exit, loss, laneStops);
            int aboveAll, aboveClass, aheadNowClass;
            Project(entries, count, playerPos, t, dxExit, exit,
                profiled ? _weights : null, out aboveAll, out aboveClass, out aheadNowClass);

            // Positions are 1 plus the cars projected ahead; in the scenario self-test three class
            // rivals pass the exit distance, giving 4th in class.
            int ownPosClass = 1 + aboveClass;
            // Outside a race the positions stay null, while timings, ghost and packet keys are
            // still produced.
            if (race)
            {
                ExitPosClass = ownPosClass;
                ExitPosOverall = 1 + aboveAll;
                ExitPlacesLostClass = 1 + aheadNowClass - ownPosClass;
            }

            ExitStopS = stopLeftS;
            // Exit distance 6.1 with t = 105 s at 100 s a lap goes 1.05 laps back to 5.05, a track
            // position of 0.05.
            ExitTrackPos = (float)ExitGhost(profiled ? _weights : null, dxExit, t, playerPace);
            ExitRemainingS = (float)t;
            LastExitTimeS = t;

            // Runs after ObserveRealLoss, so PassedWhileStopped is already set and those cars are
            // not flagged again as passing.
            Targets(packet, entries, count, playerPos, race);
        }

        // Places lost since the player entered the pit lane, measured by distance within its
        // class, and the cars of its class that were behind at entry and have since passed it.
        // The memory is cleared once the visit ends.
        private void ObserveRealLoss(Entry[] entries, int count, int player, bool playerInLane)
        {
            // The visit ends when the player is absent, out of the lane, outside a race or in the
            // garage; the memory is cleared once, keyed on _realEntryPos.
            if (player < 0 || !playerInLane || _garage[player])
            {
                if (_realEntryPos != 0) ResetVisitMemory();
                return;
            }

            // While the player is disconnected or its distance unknown no loss is reported, but
            // cars already passed keep their flag on the packet.
            if (!entries[player].IsConnected || !_distanceKnown[player])
            {
                MarkPassed(entries, count);
                return;
            }

            int pos = ClassPosByDistance(entries, count, player);
            byte classId = entries[player].ClassId;
            double d = _distance[player];
            // The first tick of a visit records the entry position and which class rivals are
            // behind; later ticks only watch those rivals getting ahead.
            bool entering = _realEntryPos == 0;
            if (entering) _realEntryPos = pos;

            for (int i = 0; i < count; i++)
            {
                Entry e = entries[i];
                if (i == player || e.ClassId != classId || !e.IsConnected || _garage[i]
                    || !_distanceKnown[i]) continue;

                // Only rivals eligible on the entry tick can ever be flagged; a car disconnected
                // or in the garage then stays unflagged for the whole visit.
                if (entering) _behindAtEntry[e.Idx] = _distance[i] < d;
                else if (_behindAtEntry[e.Idx] && _distance[i] > d) _passedInVisit[e.Idx] = true;
            }

            // From the self-test: 2nd at entry, then 4th by distance after three rivals moved
            // ahead, gives 2 - 4 = -2.
            ExitPlacesLostReal = _realEntryPos - pos;
            // Flags are rewritten from the visit memory every tick, so they survive the caller
            // clearing packet keys; a passed flag is never taken back within a visit, even when
            // the rival pits.
            MarkPassed(entries, count);
        }

        // Flags every car that has passed the player during this visit.
        private void MarkPassed(Entry[] entries, int count)
        {
            for (int i = 0; i < count; i++)
                if (_passedInVisit[entries[i].Idx]) entries[i].PassedWhileStopped = true;
        }

        // Position by distance among the going cars of one class, 1-based.
        internal int ClassPosByDistance(Entry[] entries, int count, int player)
        {
            byte classId = entries[player].ClassId;
            double d = _distance[player];
            // Ties do not count: a rival at exactly the player's distance leaves the position
            // unchanged.
            int pos = 1;
            for (int i = 0; i < count; i++)
            {
                Entry e = entries[i];
                if (i == player || e.ClassId != classId || !e.IsConnected || _garage[i]
                    || !_distanceKnown[i]) continue;
                if (_distance[i] > d) pos++;
            }

            return pos;
        }

        // Where the player would be back on track after the stop: the exit distance moved back
        // by the time the stop takes, through the profile when one is known.
        internal static double ExitGhost(double[] w, double dxExit, double t, int paceMs)
        {
            // tau is t expressed in laps at the player's pace; with a profile it moves back
            // through ProfileAdvance as time, otherwise as plain distance.
            double tau = t * 1000.0 / paceMs;
            return Mod1(w == null ? dxExit - tau : ProfileAdvance(w, dxExit, -tau));
        }

        // The wait a lane car adds before it is back on track: the rest of its lane run, plus
        // what remains of its stop while it sits still, or the whole typical stop while it has
        // not stopped yet and is not leaving.
        internal static double LaneDelayS(
            byte pitState, double stillS, bool stillNow, double typicalS, double restLaneS)
        {
            // Still now: the rest of the lane plus what remains of the typical stop, 38 + (30 -
            // 12) = 56 s; a car still for longer than typical gives 38.
            if (stillNow)
                return restLaneS + Math.Max(0.0, typicalS - stillS);
            // Not still but already stopped, or in state 3: only the drive out remains, 38 s.
            if (stillS > 0.0 || pitState == 3)
                return restLaneS;
            // Not stopped yet: the whole typical stop is added, 38 + 30 = 68 s.
            return restLaneS + typicalS;
        }

        // The delay of every car currently in the lane, 0 for the others or when nothing is known.
        private void LaneDelays(Entry[] entries, int count, int player, double entry, double exit,
            double loss, PitLossTracker laneStops)
        {
            for (int i = 0; i < count; i++)
            {
                _delay[i] = 0;
                Entry o = entries[i];
                // A car needs a tracker, a typical stop for its class and a still record; without
                // any of them its delay stays 0.
                if (laneStops == null || i == player || !InLane(o) || _garage[i]
                    || !_distanceKnown[i] || _pace[i] <= 0) continue;
                float? typical = laneStops.TypicalStopS(o.ClassId);
                if (typical == null) continue;
                double stillS;
                bool stillNow;
                if (!laneStops.LaneStill(o.Idx, out stillS, out stillNow)) continue;
                // Lane time with no stop left, taken at the lane car's own pace.
                double restLane = ExitTimeLaneS(Mod1(_distance[i]), entry, exit, _pace[i], loss, 0,
                    out _, out _);
                // PitState.Value is not null here because InLane has already checked it.
                _delay[i] = LaneDelayS(o.PitState.Value, stillS, stillNow, typical.Value, restLane);
            }
        }

        /// <summary>
        /// States 1, 2 and 3 are lane states; 0, 255 and any other value are not.
        /// </summary>
        internal static bool InLane(Entry e)
        {
            return e.PitState != null && (e.PitState.Value == 1 || e.PitState.Value == 2 || e.PitState.Value == 3);
        }

        // The player's stop time: iRacing's fuel-only stop while an open menu marks no tyre,
        // its tyre stop otherwise; LMU's zero for a drive-through, its rest estimate plus the
        // setup allowance, else the player's last stop, else the default; the tyre stop for
        // every other game. Null when the game publishes nothing.
        internal static float? PredictedStop(Game game, float? stopFuelS, float? stopTyresS,
            TelemetryPacket.PitMenuInfo menu, float? lastPlayerStopS, float? lmuRestTotalS = null, bool lmuDriveThrough = false)
        {
            switch (game)
            {
                case Game.Lmu:
                    if (lmuDriveThrough) return 0f;
                    // An estimate of 0 still gives the 2 s allowance, and an estimate always wins
                    // over the player's last stop.
                    if (lmuRestTotalS != null) return lmuRestTotalS.Value + LmuRestSetupAllowanceS;
                    return lastPlayerStopS ?? LmuDefaultStopS;

                case Game.Ams2:
                    return stopTyresS;

                case Game.IRacing:
                    // Without a present menu the tyre stop is used; with one, a single tyre marked
                    // true is enough for the tyre stop, and none marked gives the fuel-only stop.
                    bool tyresMarked = true;
                    if (menu != null && menu.Present)
                    {
                        tyresMarked = false;
                        for (int t = 0; t < 4; t++)
                            if (menu.TyreChange[t] == true) tyresMarked = true;
                    }

                    return tyresMarked ? stopTyresS : stopFuelS;

                default:
                    return stopTyresS;
            }
        }

        // The car's pace: its own last lap while it stays within the ratio of the class best,
        // the class best otherwise, and the session best only when the class has no best lap.
        internal static int CarPaceMs(int? lastMs, int classBestMs, int sessionBestMs)
        {
            // A null, zero or negative last lap falls back to the class best; with no class best
            // the last lap is not used at all.
            if (classBestMs > 0)
                return lastMs != null && lastMs.Value > 0
                    && lastMs.Value <= classBestMs * PaceMaxRatio
                    ? lastMs.Value : classBestMs;
            // 0 when no car in the session has a best lap; callers then skip the car, since they
            // all require a pace above 0.
            return sessionBestMs;
        }

        // The share of a lap each segment takes, measured on cars running on track: segment
        // boundaries are timed by interpolation between ticks, and a segment counts only when
        // both of its boundaries were crossed in one sequence.
        private void ObserveProfile(Entry[] entries, int count, long nowMs)
        {
            bool any = false;
            for (int i = 0; i < count; i++)
            {
                Entry e = entries[i];
                int idx = e.Idx;
                int pace = _pace[i];
                // Cars in the lane, disconnected, without a distance or without a pace break their
                // sequence, so no segment is timed across a pit visit.
                if (!_distanceKnown[i] || InLane(e) || !e.IsConnected || pace <= 0)
                {
                    _lastHas[idx] = false;
                    continue;
                }

                double d = _distance[i];
                // A repeated distance within ProfileMaxTickMs is a tick with no new position;
                // skipping it keeps _lastT at the sample where the distance last changed, so
                // interpolation spans the real move.
                if (_lastHas[idx] && d == _lastD[idx] && nowMs - _lastT[idx] <= ProfileMaxTickMs)
                    continue;

                // A backwards move, a jump over 0.05 laps or a gap over 2 s opens a new sequence
                // at this sample and drops the partly timed segment.
                if (!_lastHas[idx] || d < _lastD[idx] || d - _lastD[idx] > ProfileMaxStepLaps
                    || nowMs - _lastT[idx] > ProfileMaxTickMs)
                {
                    _lastHas[idx] = true;
                    _lastT[idx] = nowMs;
                    _lastD[idx] = d;
                    _lastBoundaryHas[idx] = false;
                    continue;
                }

                long lastT = _lastT[idx];
                double lastD = _lastD[idx];
                bool lastBoundaryHas = _lastBoundaryHas[idx];
                double lastBoundaryMs = _lastBoundaryMs[idx];
                long lastBoundary = _lastBoundary[idx];

                // Boundaries crossed are k/20 for every k above floor(lastD * 20) up to floor(d *
                // 20); from 2.04 to 2.06 that is k = 41 only.
                long kLast = (long)Math.Floor(d * ProfileSegments);
                for (long k = (long)Math.Floor(lastD * ProfileSegments) + 1; k <= kLast; k++)
                {
                    // From 2.04 at 1 000 ms to 2.06 at 1 200 ms, boundary 2.05 is crossed halfway,
                    // at 1 100 ms.
                    double boundaryMs = lastT + (nowMs - lastT) * ((double)k / ProfileSegments - lastD) / (d - lastD);
                    // A share is only measured between consecutive boundaries of one sequence; the
                    // first boundary after a restart only sets the start.
                    if (lastBoundaryHas && lastBoundary == k - 1)
                    {
                        // Share of the car's lap pace: 5 000 ms across a segment at 100 000 ms a
                        // lap is 0.05, the value a uniform track gives.
                        double share = (boundaryMs - lastBoundaryMs) / pace;
                        // Shares outside 0.3 to 3 times the uniform 0.05 are not recorded.
                        if (0.015 <= share && share <= 0.15)
                        {
                            // Boundary k closes segment k - 1, wrapped over whole laps: k = 41
                            // closes segment 0.
                            int s = (int)((k - 1) % ProfileSegments);
                            _profSum[s] += share;
                            _profCnt[s]++;
                            any = true;
                        }
                    }

                    lastBoundaryHas = true;
                    lastBoundaryMs = boundaryMs;
                    lastBoundary = k;
                }

                _lastT[idx] = nowMs;
                _lastD[idx] = d;
                _lastBoundaryHas[idx] = lastBoundaryHas;
                _lastBoundaryMs[idx] = lastBoundaryMs;
                _lastBoundary[idx] = lastBoundary;
            }

            // Weights are recomputed only on ticks that added a sample.
            if (any) UpdateWeights();
        }

        // The normalized mean share of each segment, once every segment has enough samples.
        private void UpdateWeights()
        {
            // Until every segment has ProfileMinSamples samples the profile stays unpublished;
            // counts only grow, so this early return only happens before the first publication.
            for (int s = 0; s < ProfileSegments; s++)
                if (_profCnt[s] < ProfileMinSamples) { ProfileReady = false; return; }

            double sum = 0;
            for (int s = 0; s < ProfileSegments; s++)
            {
                _weights[s] = _profSum[s] / _profCnt[s];
                sum += _weights[s];
            }

            // Normalizing makes the weights sum to 1, so one lap of time maps to exactly one lap
            // of distance.
            for (int s = 0; s < ProfileSegments; s++) _weights[s] /= sum;
            ProfileReady = true;
        }

        // Distance to time in laps through the segment weights, linear inside one segment:
        // the inverse of ProfileAdvance.
        internal static double ProfileTimeLaps(double[] w, double d)
        {
            int n = w.Length;
            double whole = Math.Floor(d);
            double local = (d - whole) * n;
            // Math.Min keeps k inside the table should (d - whole) * n round to n. Uniform weights
            // of 0.05 map d = 2.37 to 2 + 0.35 + 0.05 * 0.4 = 2.37.
            int k = Math.Min((int)local, n - 1);
            double acc = 0;
            for (int j = 0; j < k; j++) acc += w[j];
            return whole + acc + w[k] * (local - k);
        }

        // The distance reached from d after tau laps of time: the inverse of ProfileTimeLaps.
        internal static double ProfileAdvance(double[] w, double d, double tau)
        {
            int n = w.Length;
            // Works in time: d becomes time in laps, tau is added (negative moves back), then the
            // segment whose cumulative weight reaches the fractional time is found and
            // interpolated.
            double tn = ProfileTimeLaps(w, d) + tau;
            double whole = Math.Floor(tn);
            double local = tn - whole;
            double acc = 0;
            for (int s = 0; s < n; s++)
            {
                if (acc + w[s] >= local)
                    return whole + (s + (local - acc) / w[s]) / n;
                acc += w[s];
            }

            // Reached only when rounding leaves the cumulative weights just under the fractional
            // time; the end of that lap is returned.
            return whole + 1.0;
        }

        // Time to the pit exit from the track: the drive to the lane entry (through the profile
        // when known), the lane at pace, the pit loss and the stop.
        internal static double ExitTimeTrackS(double frac, double entry, double exit,
            int paceMs, double lossS, double stopS, double[] w, out double laps)
        {
            double toLane = Mod1(entry - frac);
            double inLane = Mod1(exit - entry);
            laps = toLane + inLane;
            // The profile applies only to the drive to the lane entry; the lane itself is taken at
            // plain pace.
            double unit = w == null
                ? toLane
                : ProfileTimeLaps(w, frac + toLane) - ProfileTimeLaps(w, frac);
            return (unit + inLane) * paceMs / 1000.0 + lossS + stopS;
        }

        // Time to the pit exit from inside the lane: the rest of the lane at pace, the share of
        // the pit loss still ahead, and what is left of the stop.
        internal static double ExitTimeLaneS(double frac, double entry, double exit,
            int paceMs, double lossS, double stopLeftS, out double rest, out double ratio)
        {
            double laneLaps = Mod1(exit - entry);
            rest = Mod1(exit - frac);
            // A position outside the lane span is snapped: less than half the outside span before
            // the entry counts as the full lane, otherwise as past the exit. With entry 0.9 and
            // exit 0.1, 0.85 leaves 0.2 laps and 0.15 leaves 0.
            if (rest > laneLaps)
                rest = rest - laneLaps < (1.0 - laneLaps) / 2.0 ? laneLaps : 0.0;
            // The share of the lane still ahead, which scales the loss: 0.08 of a 0.2-lap lane
            // gives 0.4; a zero-length lane gives 0.
            ratio = laneLaps > 0.0 ? rest / laneLaps : 0.0;
            // 0.08 laps at 100 s a lap, 40% of a 20 s loss and 22 s of stop give 8 + 8 + 22 = 38
            // s.
            return rest * paceMs / 1000.0 + lossS * ratio + stopLeftS;
        }

        /// <summary>
        /// Advances every other usable car by the player's time to the exit and compares it with
        /// dxExit. A car projected past dxExit counts as above overall and, when of the player's
        /// class, in class; aheadNowClass counts class cars ahead by distance now. Gaps use the
        /// player's pace, with positive meaning behind at the exit.
        /// </summary>
        private void Project(
            Entry[] entries, int count, int player, double t, double dxExit, double exitPos,
            double[] w, out int aboveAll, out int aboveClass, out int aheadNowClass)
        {
            aboveAll = 0;
            aboveClass = 0;
            aheadNowClass = 0;
            int playerPace = _pace[player];
            byte classId = entries[player].ClassId;
            double playerDistance = _distance[player];

            for (int i = 0; i < count; i++)
            {
                Entry e = entries[i];
                _projected[i] = false;
                if (i == player || !e.IsConnected || _garage[i]
                    || !_distanceKnown[i] || _pace[i] <= 0) continue;

                double d0 = _distance[i];
                double delay = 0.0;
                bool inLane = InLane(e);
                if (inLane)
                {
                    // A lane car short of the exit starts from the exit, after its own delay.
                    double margin = Mod1(exitPos - Mod1(d0));
                    // A lane car up to half a lap short of the exit is moved onto it; a larger
                    // margin means it is already past the exit and it stays where it is.
                    if (margin < 0.5) d0 += margin;
                    delay = _delay[i];
                }

                // Time left after the lane delay, in the car's own laps; a delay longer than t
                // makes tau negative.
                double tau = (t - delay) * 1000.0 / _pace[i];
                double dA = w == null ? d0 + tau : ProfileAdvance(w, d0, tau);
                // A lane car is never projected back behind where it stands now, which a negative
                // tau would otherwise do.
                if (inLane && dA < _distance[i]) dA = _distance[i];
                if (dA > dxExit)
                {
                    aboveAll++;
                    if (e.ClassId == classId) aboveClass++;
                }

                if (e.ClassId == classId && _distance[i] > playerDistance) aheadNowClass++;
                _projected[i] = true;
                // dxExit 6.1: a rival at 5.45 with 1.05 laps of time reaches 6.5, a gap of -40 000
                // ms.
                _gap[i] = (int)Math.Round((dxExit - dA) * playerPace);
                // Both distances are wrapped to one lap: a rival reaching 7.067 against 6.1 is
                // about -96 667 ms in the race but +3 333 ms on track.
                _trackGap[i] = (int)Math.Round(CircularOffset(Mod1(dxExit), Mod1(dA)) * playerPace);
            }
        }

        /// <summary>
        /// Writes the projection onto the packet: per-entry exit gaps, the closest class cars ahead
        /// and behind, pass flags, the traffic list and the strip of track gaps. Only entries
        /// Project marked are considered.
        /// </summary>
        private void Targets(
            LeaderboardPacket packet, Entry[] entries, int count, int player, bool race)
        {
            byte classId = entries[player].ClassId;
            double playerDistance = _distance[player];
            int bestAheadIdx = -1, bestBehindIdx = -1;
            int passesCount = 0;

            for (int i = 0; i < count; i++)
            {
                if (!_projected[i]) continue;
                Entry e = entries[i];
                int gap = _gap[i];
                // Gaps up to 60 s either way, inclusive, are written.
                if (Math.Abs(gap) <= GapEmitMaxMs) e.GapAtExitMs = gap;

                if (e.ClassId != classId) continue;
                // Ahead is the class car whose negative gap is nearest zero, behind the one with
                // the smallest non-negative gap; a car level with the player counts as behind.
                if (gap < 0 && (bestAheadIdx < 0 || gap > _gap[bestAheadIdx])) bestAheadIdx = i;
                if (gap >= 0 && (bestBehindIdx < 0 || gap < _gap[bestBehindIdx])) bestBehindIdx = i;
                // Behind the player now and ahead at the exit: it passes while the player is stopped.
                if (race && gap < 0 && _distance[i] < playerDistance && !e.PassedWhileStopped)
                {
                    // Cars already flagged PassedWhileStopped this visit are not flagged here
                    // again.
                    e.PassesWhileStopped = true;
                    passesCount++;
                }
            }

            // Null when no class car is projected on that side.
            packet.ExitAheadIdx = bestAheadIdx >= 0 ? (byte)entries[bestAheadIdx].Idx : (byte?)null;
            packet.ExitBehindIdx = bestBehindIdx >= 0 ? (byte)entries[bestBehindIdx].Idx : (byte?)null;

            int trafficCount = 0;
            for (int i = 0; i < count; i++)
            {
                if (!_projected[i]) continue;
                int tgap = _trackGap[i];
                // Traffic leaves lane cars out; a gap of exactly TrafficWindowMs still counts.
                if (InLane(entries[i]) || Math.Abs(tgap) > TrafficWindowMs) continue;
                _sortKey[trafficCount] = Math.Abs(tgap);
                _sortIdx[trafficCount] = entries[i].Idx;
                _entryOfIdx[entries[i].Idx] = i;
                trafficCount++;
            }

            // Equal distances fall back to the lower Idx, so the order stays the same from tick to
            // tick.
            SortByKeyThenIdx(trafficCount);
            int near = Math.Min(trafficCount, TrafficMax);
            // ExitTrafficIdx is copied out before the strip pass reuses _sortKey and _sortIdx.
            for (int i = 0; i < near; i++) packet.ExitTrafficIdx[i] = (byte)_sortIdx[i];
            packet.ExitTrafficCount = near;
            // The total counts every car in the window: five in range with four listed gives total
            // 5, count 4.
            packet.ExitTrafficTotal = trafficCount;

            // The strip: the nearest StripMax cars within the strip window, with their signed
            // track gaps, lane cars included.
            int stripCount = 0;
            for (int i = 0; i < count; i++)
            {
                if (!_projected[i]) continue;
                int tgap = _trackGap[i];
                if (Math.Abs(tgap) > StripWindowMs) continue;
                _sortKey[stripCount] = Math.Abs(tgap);
                _sortIdx[stripCount] = entries[i].Idx;
                _entryOfIdx[entries[i].Idx] = i;
                stripCount++;
            }

            SortByKeyThenIdx(stripCount);
            int strip = Math.Min(stripCount, StripMax);
            // Only the nearest StripMax cars of the window get a track gap; farther ones get none.
            for (int k = 0; k < strip; k++)
            {
                int i = _entryOfIdx[_sortIdx[k]];
                entries[i].TrackGapAtExitMs = _trackGap[i];
            }

            // The traffic cars always carry their track gap too.
            for (int k = 0; k < near; k++)
            {
                // Every traffic car also meets the strip condition, so the strip pass has already
                // stored its entry in _entryOfIdx.
                int i = _entryOfIdx[packet.ExitTrafficIdx[k]];
                entries[i].TrackGapAtExitMs = _trackGap[i];
            }
        }

        // Insertion sort by key then by idx.
        private void SortByKeyThenIdx(int n)
        {
            // Insertion sort over at most MaxEntries items; the Idx tie-break gives a total order.
            for (int a = 1; a < n; a++)
            {
                int key = _sortKey[a], id = _sortIdx[a];
                int b = a - 1;
                while (b >= 0 && (_sortKey[b] > key || (_sortKey[b] == key && _sortIdx[b] > id)))
                {
                    _sortKey[b + 1] = _sortKey[b];
                    _sortIdx[b + 1] = _sortIdx[b];
                    b--;
                }

                _sortKey[b + 1] = key;
                _sortIdx[b + 1] = id;
            }
        }

        internal static double Mod1(double v)
        {
            // Fraction in [0, 1), negatives included: -0.2 gives 0.8.
            return v - Math.Floor(v);
        }

        // Offset from a reference, wrapped into (-0.5, 0.5].
        internal static double CircularOffset(double v, double reference)
        {
            // 0.95 against 0.05 gives 0.9, wrapped to -0.1.
            double m = v - reference;
            while (m > 0.5) m -= 1.0;
            while (m <= -0.5) m += 1.0;
            return m;
        }

        // ===================================================================================
        // Self-test. Failures are logged once each and the return carries the verdict.
        // ===================================================================================
        private static readonly TelemetryPacket.PitMenuInfo NoMenu = new TelemetryPacket.PitMenuInfo();

        /// <summary>
        /// Twenty raw segment weights summing to 96; ParityShares divides each by 96 so the shares
        /// sum to 1.
        /// </summary>
        private static readonly int[] ParityRaw = { 3, 3, 4, 5, 6, 6, 5, 4, 3, 3, 4, 5, 7, 8, 8, 7, 5, 4, 3, 3 };
        /// <summary>
        /// Class, lap time and starting phase of the nine parity cars, index for index.
        /// </summary>
        private static readonly int[] ParityClass = { 1, 1, 1, 2, 2, 2, 3, 3, 3 };
        private static readonly int[] ParityLapMs = { 90000, 90600, 91200, 100000, 100500, 101000, 110000, 111000, 112000 };
        private static readonly double[] ParityPhase = { 0.30, 0.10, 0.85, 0.55, 0.50, 0.40, 0.62, 0.45, 0.20 };

        /// <summary>
        /// Runs each scenario in order and stops at the first failure, whose message LogFailure has
        /// logged.
        /// </summary>
        internal static bool SelfTest()
        {
            return SelfTestScenario() && SelfTestLaneMode() && SelfTestQueueBeforeBox()
                   && SelfTestGarage() && SelfTestAbsent() && SelfTestStopRule()
                   && SelfTestLapCounter() && SelfTestFieldOffset() && SelfTestLineInLane()
                   && SelfTestProfile() && SelfTestParity() && SelfTestStripCap() && SelfTestSize60()
                   && SelfTestChronoAlign() && SelfTestChronoAlignStrip() && SelfTestLmuRest()
                   && SelfTestLaneDelay() && SelfTestLaneCars(true) && SelfTestLaneCars(false)
                   && SelfTestRealLoss() && SelfTestPassedMemory() && SelfTestPassedWire()
                   && SelfTestRaceOnly();
        }

        private static bool SelfTestLmuRest()
        {
            // With a rest estimate the allowance is added to it; without one, the last stop or the
            // default is used; another game ignores the estimate.
            if (Math.Abs(PredictedStop(Game.Lmu, null, null, null, null, 31.5f).Value - 33.5f) > 0.0001f
                || Math.Abs(PredictedStop(Game.Lmu, null, null, null, 23.7f, 31.5f).Value - 33.5f) > 0.0001f
                || Math.Abs(PredictedStop(Game.Lmu, null, null, null, 23.7f, 0f).Value - 2f) > 0.0001f
                || PredictedStop(Game.Lmu, null, null, null, 23.7f) != 23.7f
                || PredictedStop(Game.Lmu, null, null, null, null) != LmuDefaultStopS
                || PredictedStop(Game.Ams2, null, 40f, null, null, 31.5f) != 40f)
            {
                LogFailure("REST: stop rule");
                return false;
            }

            // A parity run with an estimate of 8 s: the stop is 8 + 2 = 10 s instead of the last
            // stop's 25 s, so T falls by 15 s, from 109.42 to 94.42.
            var t = new PitExitPredictor();
            ParityRun(t, false, ParityEndMs, 8f);
            if (t.ExitStopS != 10f || Math.Abs(t.LastExitTimeS - 94.42253531842586) > 1e-6)
            {
                LogFailure("REST: parity T " + t.LastExitTimeS.ToString("R") + " stop " + t.ExitStopS);
                return false;
            }

            // A drive-through costs no stop in LMU; another game ignores the flag.
            if (PredictedStop(Game.Lmu, null, null, null, 23.7f, 31.5f, true) != 0f
                || PredictedStop(Game.Lmu, null, null, null, null, null, true) != 0f
                || PredictedStop(Game.Ams2, null, 40f, null, null, 31.5f, true) != 40f)
            {
                LogFailure("REST: drive-through stop rule");
                return false;
            }

            // u is first warmed by a parity run; its drive-through tick then reads a board
            // produced by another run.
            var u = new PitExitPredictor();
            ParityRun(u, false, ParityEndMs, 8f);
            var r = ParityRun(new PitExitPredictor(), false, ParityEndMs);
            r.ClearExitKeys();
            u.Observe(r.Packet, ParityEndMs + 100, Game.Lmu,
                22f, 0.93f, 0.08f, null, null, 40f, null, 25f, null,
                    8f, lmuDriveThrough: true);
            if (u.ExitStopS != 0f)
            {
                LogFailure("REST: drive-through key 94 " + u.ExitStopS);
                return false;
            }

            var v = new PitExitPredictor();
            var e = ParityRun(v, false, ParityEndMs);
            e.ClearExitKeys();
            // With Game.Ams2 the rest estimate is ignored and the tyre stop of 40 s is used.
            v.Observe(e.Packet, ParityEndMs + 100, Game.Ams2,
                22f, 0.93f, 0.08f, null, null, 40f, null, 25f, null,
                    8f, false);
            if (v.ExitStopS != 40f)
            {
                LogFailure("REST: value taken by another game, stop " + v.ExitStopS);
                return false;
            }
            return true;
        }

        private static void LogFailure(string message)
        {
            SimHub.Logging.Current.Error("DorriVio: PitExitPredictor self-test FAILED - " + message);
        }

        private static bool SelfTestScenario()
        {
            // Nine cars in three classes with the player, idx 4, at 5.5 laps; at 100 s a lap, loss
            // 20 s, stop 25 s, entry 0.9 and exit 0.1, every expected value follows from T = 105 s
            // and dxExit = 6.1.
            var b = new Board();
            b.Set(0, 0, 1, 90000, 5.900, false);
            b.Set(1, 1, 1, 90000, 5.300, false);
            b.Set(2, 2, 2, 100000, 5.620);
            b.Set(3, 4, 2, 100000, 5.500, true);
            b.Set(4, 3, 2, 100000, 5.200);
            b.Set(5, 5, 2, 100000, 5.450);
            b.Set(6, 6, 2, 100000, 4.600);
            b.Set(7, 7, 3, 120000, 5.700);
            b.Set(8, 8, 3, 120000, 4.900);

            var p = new PitExitPredictor();
            b.ClearExitKeys();
            p.Observe(b.Packet, 1000, Game.Ams2, 20f, 0.9f, 0.1f, null, 10f, 25f,
                NoMenu, null, null);

            if (Math.Abs(p.LastExitTimeS - 105.0) > 1e-3)
            {
                LogFailure("scenario: T expected 105 s, got " + p.LastExitTimeS);
                return false;
            }

            if (p.ExitPosOverall != 7 || p.ExitPosClass != 4 || p.ExitPlacesLostClass != -2
                || p.ExitStopS != 25f)
            {
                LogFailure("scenario: pos " + p.ExitPosOverall + " class " + p.ExitPosClass
                    + " lost " + p.ExitPlacesLostClass + " stop " + p.ExitStopS);
                return false;
            }

            var e = b.Packet.Entries;
            // 5.45 reaches 6.5 (-40 000), 4.6 reaches 5.65 (+45 000) and 5.2 reaches 6.25 (-15
            // 000).
            if (e[5].GapAtExitMs != -40000 || e[6].GapAtExitMs != 45000
                || e[4].GapAtExitMs != -15000)
            {
                LogFailure("scenario: gaps " + e[5].GapAtExitMs + " " + e[6].GapAtExitMs
                    + " " + e[4].GapAtExitMs);
                return false;
            }

            if (e[0].GapAtExitMs != null)
            {
                LogFailure("scenario: a gap beyond 60 s must not be emitted");
                return false;
            }

            // Ahead is idx 3 at -15 000, the closest negative gap in class; behind is idx 6, the
            // only class car projected behind.
            if (b.Packet.ExitAheadIdx != 3 || b.Packet.ExitBehindIdx != 6)
            {
                LogFailure("scenario: ahead/behind " + b.Packet.ExitAheadIdx + "/"
                    + b.Packet.ExitBehindIdx);
                return false;
            }

            // Idx 3 and 5 are behind now and ahead at the exit; idx 2 was already ahead, and idx 1
            // is in another class.
            if (!e[4].PassesWhileStopped || !e[5].PassesWhileStopped
                || e[2].PassesWhileStopped || e[6].PassesWhileStopped || e[1].PassesWhileStopped)
            {
                LogFailure("scenario: passes (expected idx 3 and 5 only)");
                return false;
            }

            // Only idx 0, +3 333 ms on track, lies within the 5 s traffic window.
            if (b.Packet.ExitTrafficCount != 1 || b.Packet.ExitTrafficIdx[0] != 0
                || b.Packet.ExitTrafficTotal != 1)
            {
                LogFailure("scenario: traffic count " + b.Packet.ExitTrafficCount + " total "
                    + b.Packet.ExitTrafficTotal);
                return false;
            }

            int?[] expectedStrip = { 3333, null, null, null, -15000, null, null, null, null };
            for (int i = 0; i < 9; i++)
                if (e[i].TrackGapAtExitMs != expectedStrip[i])
                {
                    LogFailure("scenario: strip of entry " + i + " " + e[i].TrackGapAtExitMs
                        + " expected " + expectedStrip[i]);
                    return false;
                }

            if (p.ExitTrackPos == null || Math.Abs(p.ExitTrackPos.Value - 0.05f) > 1e-4)
            {
                LogFailure("scenario: ghost " + p.ExitTrackPos);
                return false;
            }

            // A disconnected car is ignored.
            e[0].IsConnected = false;
            b.ClearExitKeys();
            p.Observe(b.Packet, 1100, Game.Ams2, 20f, 0.9f, 0.1f, null, 10f, 25f,
                NoMenu, null, null);
            // Without idx 0 one fewer car is above, so 6th overall, and it gets no keys at all.
            if (p.ExitPosOverall != 6 || e[0].GapAtExitMs != null
                || e[0].TrackGapAtExitMs != null || b.Packet.ExitTrafficCount != 0)
            {
                LogFailure("scenario: disconnected car not ignored, pos " + p.ExitPosOverall);
                return false;
            }

            return true;
        }

        private static bool SelfTestLaneMode()
        {
            var b = new Board();
            b.Set(0, 0, 1, 100000, 5.950, true);
            b.Set(1, 1, 1, 100000, 5.500);
            b.Set(2, 2, 1, 100000, 5.050);

            var p = new PitExitPredictor();
            // The first tick records state 0 for every car, so the later 0 to 2 step marks them as
            // coming from the track rather than the garage.
            p.Observe(b.Packet, 900, Game.Ams2, 20f, 0.9f, 0.1f, null, 10f, 25f, NoMenu, null, null);
            b.Packet.Entries[0].PitState = 2;
            b.Packet.Entries[2].PitState = 2;
            p.Observe(b.Packet, 950, Game.Ams2, 20f, 0.9f, 0.1f, null, 10f, 25f, NoMenu, null, null);
            b.Packet.Entries[2].PitState = 1;
            b.ClearExitKeys();
            p.Observe(b.Packet, 1000, Game.Ams2, 20f, 0.9f, 0.1f, null, 10f, 25f, NoMenu, null, null);
            // Player at 0.95 in the lane: 0.15 laps of a 0.2-lap lane left, so 15 s + 0.75 * 20 s
            // + 25 s = 55 s.
            if (Math.Abs(p.LastExitTimeS - 55.0) > 1e-3)
            {
                LogFailure("lane: T expected 55 s, got " + p.LastExitTimeS);
                return false;
            }

            // The lane car at 0.05 is moved to the exit at 0.1, then 0.55 laps on reaches 5.65
            // against 6.1: +45 000 ms.
            if (b.Packet.Entries[2].GapAtExitMs != 45000)
            {
                LogFailure("lane: car in the lane gap " + b.Packet.Entries[2].GapAtExitMs);
                return false;
            }

            // Mid-stop: the chrono at 10 s is taken off the stop.
            b.Packet.Entries[0].PitState = 1;
            b.ClearExitKeys();
            p.Observe(b.Packet, 1100, Game.Ams2, 20f, 0.9f, 0.1f, null, 10f, 25f,
                NoMenu, null, 10f);
            // The chrono at 10 s leaves 15 s of stop, so T is 45 s, while ExitStopS still reports
            // the full 25 s.
            if (Math.Abs(p.LastExitTimeS - 45.0) > 1e-3 || p.ExitStopS != 25f)
            {
                LogFailure("lane: with the chrono at 10 s, T expected 45 s, got " + p.LastExitTimeS);
                return false;
            }

            // Stop over.
            b.Packet.Entries[0].PitState = 3;
            b.ClearExitKeys();
            p.Observe(b.Packet, 1200, Game.Ams2, 20f, 0.9f, 0.1f, null, 10f, 25f,
                NoMenu, null, null);
            // No box position, so state 3 after a seen chrono ends the stop: 15 + 15 = 30 s, and
            // the ghost is 6.1 - 0.3 = 5.8.
            if (Math.Abs(p.LastExitTimeS - 30.0) > 1e-3)
            {
                LogFailure("lane: stop over, T expected 30 s, got " + p.LastExitTimeS);
                return false;
            }

            if (p.ExitTrackPos == null || Math.Abs(p.ExitTrackPos.Value - 0.8f) > 1e-4)
            {
                LogFailure("lane: ghost " + p.ExitTrackPos);
                return false;
            }

            return true;
        }

        private static bool SelfTestQueueBeforeBox()
        {
            var b = new Board();
            b.Set(0, 0, 1, 100000, 5.950, true);

            var p = new PitExitPredictor();
            p.Observe(b.Packet, 900, Game.Ams2, 20f, 0.9f, 0.1f, 0.05f, 10f, 25f, NoMenu, null, null);
            b.Packet.Entries[0].PitState = 2;
            b.Move(0, 6.020);
            p.Observe(b.Packet, 1000, Game.Ams2, 20f, 0.9f, 0.1f, 0.05f, 10f, 25f, NoMenu, null, 3f);
            p.Observe(b.Packet, 1100, Game.Ams2, 20f, 0.9f, 0.1f, 0.05f, 10f, 25f, NoMenu, null, null);
            // At 0.02, short of the box at 0.05, with no chrono: 8 s of lane, 8 s of loss and 25 -
            // 3 = 22 s of stop give 38 s.
            if (Math.Abs(p.LastExitTimeS - 38.0) > 1e-3)
            {
                LogFailure("queue: before the place, T expected 38 s, got " + p.LastExitTimeS);
                return false;
            }

            b.Move(0, 6.050);
            p.Observe(b.Packet, 1200, Game.Ams2, 20f, 0.9f, 0.1f, 0.05f, 10f, 25f, NoMenu, null, 20f);
            b.Move(0, 6.060);
            b.Packet.Entries[0].PitState = 3;
            p.Observe(b.Packet, 1300, Game.Ams2, 20f, 0.9f, 0.1f, 0.05f, 10f, 25f, NoMenu, null, null);
            // At 0.06, past the box with no chrono: 4 s of lane and 4 s of loss, stop 0, giving 8
            // s.
            if (Math.Abs(p.LastExitTimeS - 8.0) > 1e-3)
            {
                LogFailure("queue: past the place, T expected 8 s, got " + p.LastExitTimeS);
                return false;
            }

            return true;
        }

        private static bool SelfTestLaneDelay()
        {
            // With a typical stop of 30 s and 38 s of lane left: 68 s before stopping, 56 s after
            // 12 s still, and 38 s once stopped, leaving or over the typical stop.
            bool ok = LaneDelayS(2, 0f, false, 30f, 38f) == 68.0 &&
                      LaneDelayS(1, 0f, false, 30f, 38f) == 68.0 &&
                      LaneDelayS(1, 12f, true, 30f, 38f) == 56.0 &&
                      LaneDelayS(3, 12f, true, 30f, 38f) == 56.0 &&
                      LaneDelayS(1, 35.0, true, 30f, 38f) == 38.0 &&
                      LaneDelayS(3, 30f, false, 30f, 38f) == 38.0 &&
                      LaneDelayS(1, 30f, false, 30f, 38f) == 38.0 &&
                      LaneDelayS(3, 0f, false, 30f, 38f) == 38.0;
            if (!ok)
                LogFailure("lane delay: rule");
            return ok;
        }

        // Lane delays end to end, with the stop tracker sampling the board's own stopped cars.
        private static bool SelfTestLaneCars(bool withSample)
        {
            // The second mode runs the tracker without a sampled stop, so the expected gaps differ
            // between the two modes.
            string mode = withSample ? "lane cars: " : "lane cars (no sample): ";

            var b = new Board();
            b.Set(0, 0, 1, 100000, 5.500, true);
            b.Set(1, 1, 2, 100000, 5.800);
            b.Set(2, 2, 2, 100000, 5.800);
            b.Set(3, 3, 2, 100000, 5.800);
            b.Set(4, 4, 3, 100000, 5.800);
            b.Set(5, 5, 2, 100000, 5.800);
            b.Set(6, 6, 2, 100000, 5.300);

            var laneStops = new PitLossTracker();
            laneStops.StartSession();
            var p = new PitExitPredictor();
            long now = 0;

            // Each tick feeds the same board to the tracker first, then to the predictor, which
            // reads the tracker's stop data.
            Action tick = () =>
            {
                now += 1000;
                laneStops.Observe(b.Packet, now, null, null, null);
                b.ClearExitKeys();
                p.Observe(b.Packet, now, Game.Ams2, 20f, 0.9f, 0.1f, null, 10f, 25f,
                    NoMenu, null, null, laneStops: laneStops);
            };

            tick();

            Entry carA = b.Packet.Entries[5];
            // The car at entry 5 is scripted through a visit: ten ticks entering, still from tick
            // 11 to 40, leaving in state 3 and back on track at tick 61, so 30 s still at one tick
            // per second.
            for (int t = 0; t <= 61; t++)
            {
                if (!withSample) { tick(); continue; }
                carA.PitState = t == 61 ? (byte)0 : t > 40 ? (byte)3 : t > 10 ? (byte)1 : (byte)2;
                b.Move(5, t == 61 ? 6.120 : t > 40 ? 5.950 + 0.008 * (t - 40)
                    : t > 10 ? 5.950 : 5.900 + 0.005 * t);
                tick();
            }

            // The sampled visit must give a typical stop of 30 s for both classes 2 and 3.
            if (withSample && (laneStops.TypicalStopS(2) != 30f
                               || laneStops.TypicalStopS(3) != 30f))
            {
                LogFailure(mode + "typical stop " + laneStops.TypicalStopS(2) + " / "
                    + laneStops.TypicalStopS(3));
                return false;
            }

            // Four more lane cars start at staggered ticks; at tick 42 the player is on track (T
            // 105 s) and at 43 it enters the lane at 0.05 (T 35 s).
            for (int i = 0; i <= 43; i++)
            {
                LaneCar(b, 3, i, 0, 30);
                LaneCar(b, 2, i, 20, 100);
                LaneCar(b, 1, i, 40, 100);
                LaneCar(b, 4, i, 41, 100);
                if (i == 43) { b.Packet.Entries[0].PitState = 2; b.Move(0, 6.050); }
                tick();
                if (i == 42 && !CheckLaneCars(p, b, mode + "E: ", 105.0,
                    withSample ? new[] { -37000, 43000, 21800, -36000, -7000, -25000 }
                               : new[] { -5000, -5000, -5000, -5000, 25000, -25000 })) return false;

                if (i == 43 && !CheckLaneCars(p, b, mode + "E+1: ", 35.0,
                    withSample ? new[] { 18500, 12000, -9800, 19000, -37000, 45000 }
                               : new[] { -35000, -35000, -35000, -35000, -5000, 45000 })) return false;
            }

            return true;
        }

        // One lane car over a fixed clock: outside the lane until `start`, entering for ten ticks,
        // still for `stillTicks`, then leaving.
        private static void LaneCar(Board b, int i, int j, int start, int stillTicks)
        {
            // k counts ticks since start; the car moves 0.005 laps per tick while entering and
            // 0.008 per tick while leaving.
            int k = j - start;
            Entry e = b.Packet.Entries[i];
            if (k < 0) return;
            if (k <= 10)
            {
                e.PitState = (byte)(k == 10 ? 1 : 2);
                b.Move(i, 5.900 + 0.005 * k);
                return;
            }

            if (k <= 10 + stillTicks)
            {
                b.Move(i, 5.950);
                return;
            }

            e.PitState = 3;
            b.Move(i, 5.950 + 0.008 * (k - 10 - stillTicks));
        }

        private static bool CheckLaneCars(PitExitPredictor p, Board b, string mode,
            double expectedT, int[] expectedStrip)
        {
            if (Math.Abs(p.LastExitTimeS - expectedT) > 1e-3)
            {
                LogFailure(mode + "T " + p.LastExitTimeS + " expected " + expectedT);
                return false;
            }

            // Reads the predictor's own _projected and _trackGap for entries 1 to 6, null where
            // not projected, so the strip cap plays no part.
            for (int i = 0; i < expectedStrip.Length; i++)
                if ((p._projected[i + 1] ? (int?)p._trackGap[i + 1] : null) != expectedStrip[i])
                {
                    LogFailure(mode + "idx " + (i + 1) + " track gap " +
                               (p._projected[i + 1] ? (int?)p._trackGap[i + 1] : null) + " expected " +
                               expectedStrip[i]);
                    return false;
                }

            return true;
        }

        private static bool SelfTestGarage()
        {
            var b = new Board();
            b.Set(0, 0, 1, 100000, 5.500, true);
            b.Set(1, 1, 1, 100000, 5.050);

            var p = new PitExitPredictor();
            p.Observe(b.Packet, 900, Game.Ams2, 20f, 0.9f, 0.1f, null, 10f, 25f, NoMenu, null, null);
            // A car going straight from 0 to 1 never passed state 2, so it is taken as in the
            // garage and left out.
            b.Packet.Entries[1].PitState = 1;
            b.ClearExitKeys();
            p.Observe(b.Packet, 1000, Game.Ams2, 20f, 0.9f, 0.1f, null, 10f, 25f, NoMenu, null, null);
            if (p.ExitPosOverall != 1 || b.Packet.Entries[1].GapAtExitMs != null)
            {
                LogFailure("garage: a car in the garage must be ignored, pos " + p.ExitPosOverall);
                return false;
            }

            // The player itself in the garage.
            var q = new PitExitPredictor();
            // A fresh predictor first sees the player in state 1 after UnknownState, so the player
            // is in the garage and nothing is predicted.
            b.Packet.Entries[0].PitState = 1;
            b.ClearExitKeys();
            q.Observe(b.Packet, 1000, Game.Ams2, 20f, 0.9f, 0.1f, null, 10f, 25f, NoMenu, null, null);
            if (!AllAbsent(q, b))
            {
                LogFailure("garage: no prediction for a player in the garage");
                return false;
            }

            return true;
        }

        private static bool SelfTestAbsent()
        {
            var b = new Board();
            b.Set(0, 0, 1, 100000, 5.500, true);
            b.Set(1, 1, 1, 100000, 5.400);

            var p = new PitExitPredictor();
            // Each tick drops one input in turn, loss, pit exit, player TrackPos and connection;
            // only the tick with all of them predicts.
            p.Observe(b.Packet, 1000, Game.Ams2, null, 0.9f, 0.1f, null, 10f, 25f, NoMenu, null, null);
            if (!AllAbsent(p, b))
            {
                LogFailure("absent: key 84 missing must give nothing");
                return false;
            }

            p.Observe(b.Packet, 1100, Game.Ams2, 20f, 0.9f, null, null, 10f, 25f, NoMenu, null, null);
            if (!AllAbsent(p, b))
            {
                LogFailure("absent: pit exit missing must give nothing");
                return false;
            }

            b.Packet.Entries[0].TrackPos = null;
            p.Observe(b.Packet, 1200, Game.Ams2, 20f, 0.9f, 0.1f, null, 10f, 25f, NoMenu, null, null);
            if (!AllAbsent(p, b))
            {
                LogFailure("absent: player distance missing must give nothing");
                return false;
            }

            b.Move(0, 5.5);
            b.Packet.Entries[0].IsConnected = false;
            p.Observe(b.Packet, 1250, Game.Ams2, 20f, 0.9f, 0.1f, null, 10f, 25f, NoMenu, null, null);
            if (!AllAbsent(p, b))
            {
                LogFailure("absent: disconnected player must give nothing");
                return false;
            }

            b.Packet.Entries[0].IsConnected = true;
            p.Observe(b.Packet, 1300, Game.Ams2, 20f, 0.9f, 0.1f, null, 10f, 25f, NoMenu, null, null);
            if (p.ExitPosClass == null)
            {
                LogFailure("absent: prediction expected once everything is known");
                return false;
            }

            // The board is cleared before the last tick because Observe leaves older keys in
            // place; missing loss must then leave everything empty.
            b.ClearExitKeys();
            p.Observe(b.Packet, 1400, Game.Ams2, null, 0.9f, 0.1f, null, 10f, 25f, NoMenu, null, null);
            return AllAbsent(p, b);
        }

        /// <summary>
        /// Covers the position, ghost and stop properties and every exit key on the board, but not
        /// ExitRemainingS or ExitPlacesLostReal.
        /// </summary>
        private static bool AllAbsent(PitExitPredictor p, Board b)
        {
            if (p.ExitTrackPos != null || p.ExitPosClass != null || p.ExitPosOverall != null
                || p.ExitPlacesLostClass != null || p.ExitStopS != null)
                return false;
            if (b.Packet.ExitAheadIdx != null || b.Packet.ExitBehindIdx != null
                || b.Packet.ExitTrafficCount != 0)
                return false;
            for (int i = 0; i < b.Packet.EntryCount; i++)
                if (b.Packet.Entries[i].GapAtExitMs != null
                    || b.Packet.Entries[i].PassesWhileStopped
                    || b.Packet.Entries[i].TrackGapAtExitMs != null)
                    return false;
            return true;
        }

        private static bool SelfTestStopRule()
        {
            var menu = new TelemetryPacket.PitMenuInfo();

            if (PredictedStop(Game.IRacing, 8f, 28.5f, menu, null) != 28.5f)
            {
                LogFailure("stop: iRacing without menu");
                return false;
            }

            // After UpdatePresent with fuel set and no tyre marked, the fuel-only stop is
            // expected.
            menu.FuelL = 20f;
            menu.TyreChange[0] = false;
            menu.UpdatePresent();
            if (PredictedStop(Game.IRacing, 8f, 28.5f, menu, null) != 8f)
            {
                LogFailure("stop: iRacing fuel only");
                return false;
            }

            menu.TyreChange[2] = true;
            if (PredictedStop(Game.IRacing, 8f, 28.5f, menu, null) != 28.5f)
            {
                LogFailure("stop: iRacing one tyre");
                return false;
            }

            if (PredictedStop(Game.IRacing, null, null, menu, null) != null)
            {
                LogFailure("stop: iRacing absent");
                return false;
            }

            if (PredictedStop(Game.Ams2, 8f, 14.4f, null, null) != 14.4f)
            {
                LogFailure("stop: AMS2");
                return false;
            }

            if (PredictedStop(Game.Lmu, null, null, null, null) != LmuDefaultStopS)
            {
                LogFailure("stop: LMU default");
                return false;
            }

            if (PredictedStop(Game.Lmu, null, null, null, 23.7f) != 23.7f)
            {
                LogFailure("stop: LMU last stop");
                return false;
            }

            if (PredictedStop(Game.Other, 8f, 28.5f, null, null) != 28.5f)
            {
                LogFailure("stop: other game uses 89");
                return false;
            }

            if (PredictedStop(Game.Other, null, null, null, null) != null)
            {
                LogFailure("stop: other game without 89");
                return false;
            }

            // End to end with no stop time at all: ExitStopS stays null and T is 60 s of driving
            // plus 20 s of loss.
            var b = new Board();
            b.Set(0, 0, 1, 100000, 5.5, true);
            var p = new PitExitPredictor();
            p.Observe(b.Packet, 1000, Game.Other, 20f, 0.9f, 0.1f, null, null, null,
                null, null, null);
            return p.ExitPosClass == 1 && p.ExitStopS == null
                   && Math.Abs(p.LastExitTimeS - 80.0) < 1e-3;
        }

        private static bool SelfTestLapCounter()
        {
            var c = new PitExitLapCounter();
            double d = double.NaN;

            // From the game's lap 0, each wrap of the track position, 0.95 to 0.02 and 0.97 to
            // 0.03, is expected to add a lap: 2 laps, distance 2.03.
            foreach (float tp in new[] { 0.95f, 0.02f, 0.2f, 0.4f, 0.6f, 0.8f, 0.97f, 0.03f })
                c.Observe(1, 0, tp, true, false, out d);
            if (c.LapsOf(1) != 2 || Math.Abs(d - 2.03) > 1e-6)
            {
                LogFailure("laps: LMU start, expected 2 laps counted, got " + c.LapsOf(1));
                return false;
            }

            // A lower game count is expected not to lower the counted laps.
            c.Observe(1, 1, 0.1f, true, false, out d);
            if (c.LapsOf(1) != 2) { LogFailure("laps: lowered to the game"); return false; }

            // Positions near the line without a wrap, 0.996 then 0.9999, are expected to add no
            // lap even as the game moves to 5; the wrap to 0.003 does.
            c.Observe(2, 4, 0.9f, true, false, out d);
            c.Observe(2, 4, 0.996f, true, false, out d);
            c.Observe(2, 5, 0.9999f, true, false, out d);
            if (c.LapsOf(2) != 4) { LogFailure("laps: transient taken as a missed crossing"); return false; }
            c.Observe(2, 5, 0.003f, true, false, out d);
            if (c.LapsOf(2) != 5)
            {
                LogFailure("laps: transient, expected 5 after the wrap, got " + c.LapsOf(2));
                return false;
            }

            // After the game's lap numbers jump mid-lap, both cars are expected at 4 laps.
            c.Observe(3, 3, 0.2f, true, false, out d);
            c.Observe(3, 4, 0.21f, true, false, out d);
            c.Observe(4, 3, 0.7f, true, false, out d);
            c.Observe(4, 5, 0.71f, true, false, out d);
            if (c.LapsOf(3) != 4 || c.LapsOf(4) != 4)
            {
                LogFailure("laps: resync on the game, got " + c.LapsOf(3) + " / " + c.LapsOf(4));
                return false;
            }

            // Flicker back and forth across the line is expected to end on 3 laps.
            c.Observe(5, 2, 0.999f, true, false, out d);
            c.Observe(5, 2, 0.0001f, true, false, out d);
            c.Observe(5, 3, 0.99999f, true, false, out d);
            c.Observe(5, 3, 0.001f, true, false, out d);
            if (c.LapsOf(5) != 3)
            {
                LogFailure("laps: flicker at the line, expected 3, got " + c.LapsOf(5));
                return false;
            }

            // A jump from 0.4 to 0.8 with no line crossing is expected to fall back to the game's
            // 0.
            foreach (float tp in new[] { 0.9f, 0.99f, 0.05f, 0.2f, 0.4f })
                c.Observe(6, 0, tp, true, false, out d);
            c.Observe(6, 0, 0.8f, true, false, out d);
            if (c.LapsOf(6) != 0 || Math.Abs(d - 0.8) > 1e-6)
            {
                LogFailure("laps: teleport, expected the game's 0, got " + c.LapsOf(6));
                return false;
            }

            // Garage and disconnected ticks are expected to take the game's count, with counting
            // resumed from it afterwards.
            c.Observe(1, 1, 0.06f, true, true, out d);
            if (c.LapsOf(1) != 1) { LogFailure("laps: garage, expected the game's laps"); return false; }
            foreach (float tp in new[] { 0.2f, 0.4f, 0.6f, 0.8f, 0.99f, 0.01f })
                c.Observe(1, 1, tp, true, false, out d);
            if (c.LapsOf(1) != 2)
            {
                LogFailure("laps: counting after the garage, got " + c.LapsOf(1));
                return false;
            }

            c.Observe(1, 1, 0.02f, false, false, out d);
            if (c.LapsOf(1) != 1) { LogFailure("laps: disconnected, expected the game's laps"); return false; }
            // A null track position is expected to give no distance.
            if (c.Observe(1, 1, null, true, false, out _))
            {
                LogFailure("laps: track_pos absent must give no distance");
                return false;
            }

            // After Reset no part of the old count is expected to remain.
            c.Observe(2, 9, 0.3f, true, false, out d);
            c.Reset();
            c.Observe(2, 0, 0.31f, true, false, out d);
            return c.LapsOf(2) == 0 && Math.Abs(d - 0.31) < 1e-6;
        }

        private static bool SelfTestFieldOffset()
        {
            var c = new PitExitLapCounter();
            double d;
            // Three cars counted through two wraps from game lap 0 are expected at 2 laps and
            // confirmed.
            foreach (float tp in new[] { 0.9f, 0.99f, 0.05f, 0.25f, 0.45f, 0.65f, 0.85f, 0.99f, 0.05f, 0.28f })
            {
                c.BeginTick();
                for (int idx = 0; idx < 3; idx++)
                    c.Observe(idx, 0, tp, true, false, out d);
            }

            if (c.LapsOf(0) != 2 || c.IsProvisional(0))
            {
                LogFailure("field: start cars expected 2 and not provisional, got " + c.LapsOf(0));
                return false;
            }

            c.BeginTick();
            for (int idx = 0; idx < 3; idx++)
                c.Observe(idx, 0, 0.35f, true, false, out d);
            // A car joining later while the game says 0 is expected to take the field offset of 2,
            // provisionally.
            c.Observe(9, 0, 0.6f, true, false, out d);
            if (c.FieldOffset != 2 || c.LapsOf(9) != 2 || !c.IsProvisional(9) || Math.Abs(d - 2.6) > 1e-6)
            {
                LogFailure("field: late car expected 2 (offset " + c.FieldOffset + "), got " + c.LapsOf(9));
                return false;
            }

            c.BeginTick();
            c.Observe(0, 0, 0.36f, true, false, out d);
            // A car flagged in the garage is expected at the game's 0, provisional.
            c.Observe(1, 0, 0.36f, true, true, out d);
            c.Observe(2, 0, 0.36f, true, false, out d);
            c.Observe(9, 0, 0.62f, true, false, out d);
            if (c.LapsOf(1) != 0 || !c.IsProvisional(1))
            {
                LogFailure("field: garage expected 0, got " + c.LapsOf(1));
                return false;
            }

            foreach (float tp in new[] { 0.8f, 0.99f, 0.01f })
            {
                c.BeginTick();
                c.Observe(0, 0, 0.4f, true, false, out d);
                c.Observe(9, 0, tp, true, false, out d);
            }

            // After its own wrap and the game's lap 1 the late car is expected at 3, confirmed.
            c.BeginTick();
            c.Observe(0, 0, 0.41f, true, false, out d);
            c.Observe(9, 1, 0.02f, true, false, out d);
            if (c.LapsOf(9) != 3 || c.IsProvisional(9))
            {
                LogFailure("field: realign expected 3 and confirmed, got " + c.LapsOf(9));
                return false;
            }

            for (int i = 0; i < 30; i++)
            {
                c.BeginTick();
                c.Observe(0, 0, 0.41f, true, false, out d);
            }

            // A car absent for 30 ticks is expected back provisional at the game's 1 plus the
            // offset of 2.
            c.BeginTick();
            c.Observe(0, 1, 0.42f, true, false, out d);
            c.Observe(2, 1, 0.3f, true, false, out d);
            if (c.LapsOf(2) != 3 || !c.IsProvisional(2))
            {
                LogFailure("field: absent car expected 1 + 2, got " + c.LapsOf(2));
                return false;
            }

            c.BeginTick();
            // Car 0 at game lap 0 and position 0 is expected to drop to 0 laps, confirmed.
            c.Observe(0, 0, 0f, true, false, out d);
            return c.LapsOf(0) == 0 && !c.IsProvisional(0);
        }

        // The start line crossed while the player is in the lane.
        private static bool SelfTestLineInLane()
        {
            var b = new Board();
            b.Set(0, 0, 1, 100000, 5.900, true);
            b.Set(1, 1, 1, 100000, 5.800);

            var p = new PitExitPredictor();
            p.Observe(b.Packet, 900, Game.Ams2, 20f, 0.9f, 0.1f, null, 10f, 25f, NoMenu, null, null);
            b.Packet.Entries[0].PitState = 2;
            b.Move(0, 5.95);
            b.Move(1, 5.85);
            p.Observe(b.Packet, 1000, Game.Ams2, 20f, 0.9f, 0.1f, null, 10f, 25f, NoMenu, null, null);

            // The player crosses the line in the lane while the game's laps stay at 5; counted as
            // 6.02 it has 8 s of lane, 8 s of loss and 25 s of stop: 41 s.
            b.Packet.Entries[0].TrackPos = 0.02f;
            b.Move(1, 5.90);
            b.ClearExitKeys();
            p.Observe(b.Packet, 1100, Game.Ams2, 20f, 0.9f, 0.1f, null, 10f, 25f, NoMenu, null, null);
            if (Math.Abs(p.LastExitTimeS - 41.0) > 1e-3 || p.ExitRemainingS == null
                || Math.Abs(p.ExitRemainingS.Value - 41f) > 1e-3f)
            {
                LogFailure("line in the lane: T expected 41 s, got " + p.LastExitTimeS + " / "
                    + p.ExitRemainingS);
                return false;
            }

            // The rival at 5.90 reaches 6.31 against 6.10, -21 000 ms; 2nd in class from 1st now
            // gives -1.
            if (p.ExitPlacesLostClass != -1 || p.ExitPosClass != 2
                || b.Packet.Entries[1].GapAtExitMs != -21000)
            {
                LogFailure("line in the lane: lost " + p.ExitPlacesLostClass + " pos " + p.ExitPosClass
                    + " gap " + b.Packet.Entries[1].GapAtExitMs);
                return false;
            }

            return true;
        }

        // The profile learnt from nine cars driving a known profile, and the inverse pair
        // the projection stands on.
        private static bool SelfTestProfile()
        {
            var p = new PitExitPredictor();
            ParityRun(p, false, ParityEndMs);
            if (!p.ProfileReady)
            {
                LogFailure("profile: not ready after 300 s of 9 cars");
                return false;
            }

            double[] learnt = ParityShares();
            // After 300 s of nine cars, each learnt weight must match the driven share within
            // 0.002.
            for (int s = 0; s < ProfileSegments; s++)
                if (Math.Abs(p._weights[s] - learnt[s]) > 0.002)
                {
                    LogFailure("profile: segment " + s + " learnt " + p._weights[s]
                               + " expected " + learnt[s]);
                    return false;
                }

            // ProfileAdvance and ProfileTimeLaps must invert each other, across whole laps and for
            // advances over a lap.
            foreach (double d in new[] { 0.0, 0.37, 2.95, 7.5 })
                foreach (double tau in new[] { 0.01, 0.4, 1.3 })
                    if (Math.Abs(
                            ProfileTimeLaps(learnt, ProfileAdvance(learnt, d, tau))
                            - (ProfileTimeLaps(learnt, d) + tau)) > 1e-9)
                    {
                        LogFailure("profile: inverse at d=" + d + " tau=" + tau);
                        return false;
                    }

            // A fresh predictor must have no profile.
            return !new PitExitPredictor().ProfileReady;
        }

        private static double[] ParityShares()
        {
            var shares = new double[ParityRaw.Length];
            for (int s = 0; s < shares.Length; s++) shares[s] = ParityRaw[s] / 96.0;
            return shares;
        }

        private static Board ParityRun(
            PitExitPredictor p, bool lane, int endMs, float? lmuRestTotalS = null)
        {
            double[] shares = ParityShares();
            var b = new Board();

            for (int ms = 0; ms <= endMs; ms += 100)
            {
                bool edge = ms == endMs;
                for (int i = 0; i < 9; i++)
                {
                    // Each car's distance is driven through the known shares from 2 laps plus its
                    // phase, so positions follow the profile in time.
                    double d = ProfileAdvance(
                        shares, 0.0,
                        2.0 + ParityPhase[i] + ms / (double)ParityLapMs[i]);
                    long whole = (long)Math.Floor(d);
                    float frac = (float)(d - whole);
                    // In lane mode the player is in the lane from ParityLaneStartMs; car 7 is
                    // marked in the lane on the last two ticks, a 0 to 2 step that counts as
                    // coming from the track.
                    bool inLane = lane && i == 4 && ms >= ParityLaneStartMs;
                    // From the lane start the lane car keeps its lap count.
                    int laps = inLane ? ParityLaneFrozenLaps : (int)whole;
                    bool lineInLane = (i == 7 && ms >= endMs - 100) || inLane;
                    Entry e = b.Packet.Entries[i];
                    e.Clear();
                    e.Idx = (byte)i;
                    e.ClassId = (byte)ParityClass[i];
                    e.Laps = laps;
                    e.TrackPos = frac;
                    e.LastMs = ParityLapMs[i];
                    e.BestMs = ParityLapMs[i];
                    e.IsPlayer = i == 4;
                    // On the final tick car 8 disconnects and lane cars switch to state 1; in lane
                    // mode the chrono then reads 10 s.
                    e.IsConnected = !(edge && i == 8);
                    e.PitState = lineInLane ? (edge ? (byte)1 : (byte)2) : (byte)0;
                }

                b.Packet.EntryCount = 9;
                b.ClearExitKeys();
                // LMU with a last stop of 25 s and no menu: the stop is 25 s unless a rest
                // estimate is passed.
                p.Observe(b.Packet, ms, Game.Lmu, 22f, 0.93f, 0.08f, null, null, null,
                    null, 25f, edge && lane ? 10f : (float?)null, lmuRestTotalS);
            }

            return b;
        }

        private static bool SelfTestParity()
        {
            // Expected values per car use int.MinValue for no key; the lane case also feeds the
            // chrono's 10 s on the final tick.
            if (!ParityCase(false, 109.42253531842586, 8, 3, -1, 0.9380087851,
                    new[] { int.MinValue, -58180, int.MinValue, -59703, 0, -44152, -28183, -10346, int.MinValue }, 5,
                    -1, new int[0], new[] { 5 },
                    new[] { int.MinValue, int.MinValue, int.MinValue, int.MinValue, 0, int.MinValue, int.MinValue, -10346, int.MinValue }))
                return false;

            if (!ParityCase(true, 27.49359886112654, 8, 3, -1, 0.7538736496,
                    new[] { -39031, -15337, int.MinValue, -29871, 0, -13816, -13229, -23701, int.MinValue }, 5,
                    -1, new int[0], new[] { 5 },
                    new[] { int.MinValue, int.MinValue, int.MinValue, int.MinValue, 0, -13816, -13229, int.MinValue, int.MinValue }))
                return false;

            return SelfTestParityTrafficNear();
        }

        private static bool ParityCase(bool lane, double expectedT, int expectedPos,
            int expectedPosClass, int expectedLost, double expectedGhost, int[] expectedGaps,
            int expectedAhead, int expectedBehind, int[] expectedTraffic, int[] expectedPasses,
            int[] expectedStrip)
        {
            string mode = lane ? "parity (lane): " : "parity (track): ";

            var p = new PitExitPredictor();
            Board b = ParityRun(p, lane, lane ? ParityLaneEndMs : ParityEndMs);
            // ExitRemainingS must equal T rounded to float exactly.
            if (!p.ProfileReady || Math.Abs(p.LastExitTimeS - expectedT) > 1e-9
                || p.ExitRemainingS != (float)expectedT)
            {
                LogFailure(mode + "T " + p.LastExitTimeS.ToString("R") + " / " + p.ExitRemainingS
                    + " expected " + expectedT.ToString("R"));
                return false;
            }

            // The game's laps are frozen at 4 in the lane, but the counter must have counted the
            // crossing to 5.
            if (lane && p._lapCounter.LapsOf(4) != 5)
            {
                LogFailure(mode + "player laps counted " + p._lapCounter.LapsOf(4));
                return false;
            }

            if (p.ExitPosOverall != expectedPos || p.ExitPosClass != expectedPosClass
                || p.ExitPlacesLostClass != expectedLost
                || p.ExitStopS != 25f || p.ExitTrackPos == null
                || Math.Abs(p.ExitTrackPos.Value - expectedGhost) > 1e-6)
            {
                LogFailure(mode + "pos " + p.ExitPosOverall + " class " + p.ExitPosClass
                    + " lost " + p.ExitPlacesLostClass + " ghost " + p.ExitTrackPos);
                return false;
            }

            for (int i = 0; i < 9; i++)
            {
                Entry e = b.Packet.Entries[i];
                if (i == 4) continue;
                int? gap = expectedGaps[i] == int.MinValue ? (int?)null : expectedGaps[i];
                if (e.GapAtExitMs != gap)
                {
                    LogFailure(mode + "gap of idx " + i + " " + e.GapAtExitMs + " expected " + gap);
                    return false;
                }

                int? strip = expectedStrip[i] == int.MinValue ? (int?)null : expectedStrip[i];
                if (e.TrackGapAtExitMs != strip)
                {
                    LogFailure(mode + "strip of idx " + i + " " + e.TrackGapAtExitMs + " expected " + strip);
                    return false;
                }

                bool passes = Array.IndexOf(expectedPasses, i) >= 0;
                if (e.PassesWhileStopped != passes)
                {
                    LogFailure(mode + "passes_while_stopped of idx " + i);
                    return false;
                }
            }

            byte? exAhead = expectedAhead >= 0 ? (byte)expectedAhead : (byte?)null;
            byte? exBehind = expectedBehind >= 0 ? (byte)expectedBehind : (byte?)null;
            if (b.Packet.ExitAheadIdx != exAhead || b.Packet.ExitBehindIdx != exBehind
                || b.Packet.ExitTrafficCount != expectedTraffic.Length)
            {
                LogFailure(mode + "ahead " + b.Packet.ExitAheadIdx + " behind " + b.Packet.ExitBehindIdx
                    + " traffic " + b.Packet.ExitTrafficCount);
                return false;
            }

            for (int k = 0; k < expectedTraffic.Length; k++)
                if (b.Packet.ExitTrafficIdx[k] != expectedTraffic[k])
                {
                    LogFailure(mode + "traffic[" + k + "] " + b.Packet.ExitTrafficIdx[k]);
                    return false;
                }

            return true;
        }

        // Only the nearest StripMax cars carry a track gap, each with its sign.
        private static bool SelfTestStripCap()
        {
            var b = new Board();
            b.Set(0, 0, 1, 100000, 5.500, true);
            int k = 1;
            // Rivals 0.0035 laps apart on both sides of 5.05 all advance the same 1.05 laps, so
            // they sit 350 ms apart on track with the sign opposite to their offset.
            for (int gap = -19; gap <= 20; gap++)
            {
                if (gap == 0) continue;
                b.Set(k, k, 1, 100000, 5.050 + gap * 0.0035);
                k++;
            }

            var p = new PitExitPredictor();
            b.ClearExitKeys();
            p.Observe(b.Packet, 1000, Game.Ams2, 20f, 0.9f, 0.1f, null, 10f, 25f, NoMenu, null, null);

            int emitted = 0;
            for (int i = 1; i < k; i++)
            {
                Entry e = b.Packet.Entries[i];
                // Maps entry i back to its offset: entries 1 to 19 are -19 to -1, entries 20 to 39
                // are 1 to 20.
                int gap = i <= 19 ? i - 20 : i - 19;
                bool inRange = Math.Abs(gap) <= StripMax / 2;
                if ((e.TrackGapAtExitMs != null) != inRange
                    || (inRange && Math.Abs(e.TrackGapAtExitMs.Value + gap * 350) > 2))
                {
                    LogFailure("strip cap: k " + gap + " got " + e.TrackGapAtExitMs);
                    return false;
                }

                if (e.TrackGapAtExitMs != null) emitted++;
            }

            // The player itself never gets a track gap, since Project skips it.
            if (emitted != StripMax || b.Packet.Entries[0].TrackGapAtExitMs != null)
            {
                LogFailure("strip cap: " + emitted + " emitted, expected " + StripMax);
                return false;
            }

            return true;
        }

        // Traffic keys take the nearest cars on track within their window, lane cars excluded;
        // the strip keeps the wider window.
        private static bool SelfTestParityTrafficNear()
        {
            var b = new Board();
            b.Set(0, 0, 2, 100000, 5.500, true);
            b.Set(1, 1, 2, 100000, 5.060);
            b.Set(2, 2, 1, 100000, 5.030);
            b.Set(3, 3, 2, 100000, 5.100);
            b.Set(4, 4, 2, 100000, 4.9999);
            b.Set(5, 5, 2, 100000, 5.080);
            b.Set(6, 6, 3, 100000, 5.010);
            b.Set(7, 7, 2, 100000, 5.085);

            var p = new PitExitPredictor();
            p.Observe(b.Packet, 900, Game.Ams2, 20f, 0.9f, 0.1f, null, 10f, 25f, NoMenu, null, null);
            b.Packet.Entries[5].PitState = 2;
            b.ClearExitKeys();
            p.Observe(b.Packet, 1000, Game.Ams2, 20f, 0.9f, 0.1f, null, 10f, 25f, NoMenu, null, null);

            // Within 5 s: idx 1 (1 000), 2 (2 000), 7 (3 500), 6 (4 000) and 3 (5 000); the lane
            // car idx 5 is left out, so total 5 with the nearest four listed, and idx 4 at 5 010
            // misses traffic but stays on the strip.
            int[] expectedNear = { 1, 2, 7, 6 };
            if (b.Packet.ExitTrafficCount != expectedNear.Length || b.Packet.ExitTrafficTotal != 5)
            {
                LogFailure("traffic near: count " + b.Packet.ExitTrafficCount + " total "
                    + b.Packet.ExitTrafficTotal);
                return false;
            }

            for (int k = 0; k < expectedNear.Length; k++)
                if (b.Packet.ExitTrafficIdx[k] != expectedNear[k])
                {
                    LogFailure("traffic near: [" + k + "] " + b.Packet.ExitTrafficIdx[k] + " expected "
                               + expectedNear[k]);
                    return false;
                }

            Entry[] e = b.Packet.Entries;
            int[] expectedStrip = { int.MinValue, -1000, 2000, -5000, 5010, -5000, 4000, -3500 };
            for (int i = 0; i < expectedStrip.Length; i++)
            {
                int? expected = expectedStrip[i] == int.MinValue ? (int?)null : expectedStrip[i];
                if (e[i].TrackGapAtExitMs != expected)
                {
                    LogFailure("traffic near: key 32 of idx " + i + " " + e[i].TrackGapAtExitMs
                               + " expected " + expected);
                    return false;
                }
            }

            return true;
        }

        // Places lost in the pits through a visit: entry, in-lane moves, a disconnected rival,
        // a disconnected player, back on track, and a new visit.
        private static bool SelfTestRealLoss()
        {
            var b = new Board();
            b.Set(0, 0, 1, 100000, 5.8, true);
            b.Set(1, 1, 1, 100000, 5.9);
            b.Set(2, 2, 1, 100000, 5.7);
            b.Set(3, 3, 1, 100000, 5.6);
            b.Set(4, 4, 1, 100000, 5.65);
            b.Set(5, 5, 2, 100000, 5.75);

            var p = new PitExitPredictor();
            long t = 0;
            var seq = new int?[7];
            // Loss and pit positions are null, so no prediction is made and only the visit
            // tracking produces a value.
            p.Observe(b.Packet, t += 100, Game.Ams2, null, null, null, null, null, null, NoMenu, null, null);
            seq[0] = p.ExitPlacesLostReal;
            b.Packet.Entries[0].PitState = 2;
            b.Move(0, 5.81);
            p.Observe(b.Packet, t += 100, Game.Ams2, null, null, null, null, null, null, NoMenu, null, null);
            seq[1] = p.ExitPlacesLostReal;
            b.Packet.Entries[0].PitState = 1;
            b.Move(0, 5.82);
            b.Move(2, 5.84);
            b.Move(3, 5.83);
            b.Move(4, 5.81);
            b.Move(5, 5.9);
            p.Observe(b.Packet, t += 100, Game.Ams2, null, null, null, null, null, null, NoMenu, null, null);
            seq[2] = p.ExitPlacesLostReal;
            b.Packet.Entries[1].IsConnected = false;
            p.Observe(b.Packet, t += 100, Game.Ams2, null, null, null, null, null, null, NoMenu, null, null);
            seq[3] = p.ExitPlacesLostReal;
            b.Packet.Entries[0].IsConnected = false;
            p.Observe(b.Packet, t += 100, Game.Ams2, null, null, null, null, null, null, NoMenu, null, null);
            seq[4] = p.ExitPlacesLostReal;
            b.Packet.Entries[0].IsConnected = true;
            b.Packet.Entries[0].PitState = 0;
            b.Move(0, 5.85);
            p.Observe(b.Packet, t += 100, Game.Ams2, null, null, null, null, null, null, NoMenu, null, null);
            seq[5] = p.ExitPlacesLostReal;
            b.Packet.Entries[0].PitState = 2;
            b.Move(0, 5.86);
            p.Observe(b.Packet, t += 100, Game.Ams2, null, null, null, null, null, null, NoMenu, null, null);
            seq[6] = p.ExitPlacesLostReal;

            // 2nd at entry gives 0; three rivals ahead, -2; one rival disconnected, -1; player
            // disconnected, null; back on track, null; a new visit starts again at 0.
            int?[] expected =
                { null, 0, -2, -1, null, null, 0 };
            for (int i = 0; i < 7; i++)
                if (seq[i] != expected[i])
                {
                    LogFailure("real loss: tick " + i + " got " + seq[i] + ", expected " + expected[i]);
                    return false;
                }

            return true;
        }

        // A car behind at entry that passes the player is flagged for the rest of the visit,
        // and the memory empties once the player is back on track.
        private static bool SelfTestPassedMemory()
        {
            var b = new Board();
            b.Set(0, 0, 1, 100000, 5.8, true);
            b.Set(1, 1, 1, 100000, 5.9);
            b.Set(2, 2, 1, 100000, 5.7);
            b.Set(3, 3, 1, 100000, 5.6);
            b.Set(4, 4, 2, 100000, 5.75);

            var p = new PitExitPredictor();
            long t = 0;
            p.Observe(b.Packet, t += 100, Game.Ams2, 20f, 0.9f, 0.1f, null, null, 10f,
                NoMenu, null, null);
            b.Packet.Entries[0].PitState = 2;
            b.Move(0, 5.81);
            b.ClearExitKeys();
            p.Observe(b.Packet, t += 100, Game.Ams2, 20f, 0.9f, 0.1f, null, null, 10f,
                NoMenu, null, null);
            var e = b.Packet.Entries;
            if (e[2].PassedWhileStopped || e[3].PassedWhileStopped)
            {
                LogFailure("passed memory: flagged at the entry");
                return false;
            }

            b.Packet.Entries[0].PitState = 1;
            b.Move(0, 5.82);
            b.Move(2, 5.84);
            b.Move(3, 5.62);
            b.Move(4, 5.90);
            b.ClearExitKeys();
            p.Observe(b.Packet, t += 100, Game.Ams2, 20f, 0.9f, 0.1f, null, null, 10f,
                NoMenu, null, null);
            // Idx 2 got ahead while the player was in the lane and is flagged, but not as passing
            // again; idx 3 stayed behind and idx 4 is of another class.
            if (!e[2].PassedWhileStopped || e[2].PassesWhileStopped || e[3].PassedWhileStopped
                || e[4].PassedWhileStopped || e[1].PassedWhileStopped || p.ExitPosClass == null)
            {
                LogFailure("passed memory: in the lane, idx 2 " + e[2].PassedWhileStopped + "/"
                    + e[2].PassesWhileStopped + " idx 3 " + e[3].PassedWhileStopped + " idx 4 "
                    + e[4].PassedWhileStopped);
                return false;
            }

            // The passed car pits in turn: the flag stays.
            b.Packet.Entries[2].PitState = 2;
            b.Move(2, 5.83);
            b.ClearExitKeys();
            p.Observe(b.Packet, t += 100, Game.Ams2, 20f, 0.9f, 0.1f, null, null, 10f,
                NoMenu, null, null);
            if (!e[2].PassedWhileStopped)
            {
                LogFailure("passed memory: lost when the passed car pits in turn");
                return false;
            }

            // The player back on track: the memory empties.
            b.Packet.Entries[0].PitState = 0;
            b.Move(0, 5.85);
            b.ClearExitKeys();
            p.Observe(b.Packet, t += 100, Game.Ams2, 20f, 0.9f, 0.1f, null, null, 10f,
                NoMenu, null, null);
            if (e[2].PassedWhileStopped)
            {
                LogFailure("passed memory: still flagged back on track");
                return false;
            }

            return true;
        }

        // Key 34 is written after key 31, and the worst-case boards keep their sizes.
        private static bool SelfTestPassedWire()
        {
            var e = new Entry();
            e.Clear();
            e.Idx = 1;
            e.ClassId = 0;
            e.IsConnected = true;
            e.PassesWhileStopped = true;

            var w = new MsgPackWriter();
            e.Serialize(w);
            int withoutPassed = w.Length;
            // Each key is followed by its one-byte value, so Buffer[Length - 2] holds the last key
            // written.
            byte lastKey = w.Buffer[w.Length - 2];

            e.PassedWhileStopped = true;
            w.Reset();
            e.Serialize(w);
            // With both flags set the entry keeps the same length and ends with key 34, so key 34
            // is written in place of key 31.
            if (w.Length != withoutPassed || lastKey != 31
                || w.Buffer[w.Length - 2] != 34 || w.Buffer[w.Length - 1] != 0xC3)
            {
                LogFailure("passed wire: " + w.Length + " bytes (" + withoutPassed + " expected), last key " + w.Buffer[w.Length - 2]);
                return false;
            }

            // No key 31 with that value may appear anywhere earlier in the entry.
            for (int i = 0; i < w.Length - 2; i++)
                if (w.Buffer[i] == 31 && i > 0 && w.Buffer[i + 1] == 0xC3)
                {
                    LogFailure("passed wire: key 31 written with key 34");
                    return false;
                }

            // Worst-case boards of 60 and 64 entries with the flag set must keep the sizes pinned
            // in SelfTestSize60.
            foreach (int n in new[] { 60, MaxEntries })
            {
                LeaderboardPacket pkt = LeaderboardBuilder.WorstCaseBoard(n);
                for (int i = 0; i < pkt.EntryCount; i++)
                    pkt.Entries[i].PassedWhileStopped = true;

                w.Reset();
                pkt.Serialize(w, 123456789U);
                int expected = n == 60 ? 7798 : 8158;
                if (w.Length != expected || w.Length > 8184)
                {
                    LogFailure("passed wire: worst-case " + n + " cars with key 34 is " + w.Length
                        + " bytes, expected " + expected);
                    return false;
                }
            }

            return true;
        }

        // Outside a race the position keys and the pit-visit keys stay absent, while the
        // per-entry projection keys are still written.
        private static bool SelfTestRaceOnly()
        {
            var a = new Board();
            a.Set(0, 0, 1, 90000, 5.900, false);
            a.Set(1, 1, 1, 90000, 5.300);
            a.Set(2, 2, 2, 100000, 5.620);
            a.Set(3, 4, 2, 100000, 5.500, true);
            a.Set(4, 3, 2, 100000, 5.200);
            a.Set(5, 5, 2, 100000, 5.450);
            a.Set(6, 6, 2, 100000, 4.600);
            a.Set(7, 7, 3, 120000, 5.700);
            a.Set(8, 8, 3, 120000, 4.900);
            var p = new PitExitPredictor();
            a.ClearExitKeys();
            // The scenario of SelfTestScenario with race false: positions stay null and no pass is
            // flagged, while the other keys are unchanged.
            p.Observe(a.Packet, 1000, Game.Ams2, 20f, 0.9f, 0.1f,
                null, 10f, 25f, NoMenu, null, null, race: false);
            Entry[] e = a.Packet.Entries;
            if (p.ExitPosClass != null || p.ExitPosOverall != null || p.ExitPlacesLostClass != null
                || p.ExitTrackPos == null || p.ExitStopS != 25f || p.ExitRemainingS == null)
            {
                LogFailure("race only: 91-93 " + p.ExitPosClass + "/" + p.ExitPosOverall + "/"
                    + p.ExitPlacesLostClass + " 90 " + p.ExitTrackPos + " 94 " + p.ExitStopS);
                return false;
            }

            for (int i = 0; i < 9; i++)
                if (e[i].PassesWhileStopped)
                {
                    LogFailure("race only: key 31 on entry " + i);
                    return false;
                }

            if (e[5].GapAtExitMs != -40000 || a.Packet.ExitAheadIdx != 3
                || a.Packet.ExitBehindIdx != 6 || a.Packet.ExitTrafficCount != 1
                || e[0].TrackGapAtExitMs != 3333)
            {
                LogFailure("race only: keys 30 / 5-7 / 32 changed");
                return false;
            }

            var b = new Board();
            b.Set(0, 0, 1, 100000, 5.800, true);
            b.Set(1, 1, 1, 100000, 5.700);
            var q = new PitExitPredictor();
            q.Observe(b.Packet, 100, Game.Ams2, 20f, 0.9f, 0.1f,
                null, null, 10f, NoMenu, null, null, race: false);
            b.Packet.Entries[0].PitState = 2;
            b.Move(0, 5.81);
            b.ClearExitKeys();
            q.Observe(b.Packet, 200, Game.Ams2, 20f, 0.9f, 0.1f,
                null, null, 10f, NoMenu, null, null, race: false);
            b.Packet.Entries[0].PitState = 1;
            b.Move(1, 5.84);
            b.ClearExitKeys();
            q.Observe(b.Packet, 300, Game.Ams2, 20f, 0.9f, 0.1f,
                null, null, 10f, NoMenu, null, null, race: false);
            // Outside a race no visit is opened, so there is no real loss and no passed flag.
            if (q.ExitPlacesLostReal != null || b.Packet.Entries[1].PassedWhileStopped)
            {
                LogFailure("race only: key 96 " + q.ExitPlacesLostReal + " / key 34 "
                    + b.Packet.Entries[1].PassedWhileStopped);
                return false;
            }

            return true;
        }

        // The chrono is held while positions stand still, for at most ChronoHoldMaxTicks ticks.
        private static bool SelfTestChronoAlign()
        {
            // Car 1's positions repeat in pairs and triples while the chrono keeps rising; the
            // expected column shows the held values and the release after two held ticks.
            float[] feed = { 0.10f, 0.10f, 0.11f, 0.11f, 0.12f, 0.12f, 0.12f, 0.12f, 0.13f, 0.13f, 0.13f };
            float?[] seedInput =
                { null, 1f, 1.1f, 1.2f, 1.3f, 1.4f, 1.5f, 1.6f, 1.7f, null, 2f };
            float?[] expected =
                { null, 1f, 1.1f, 1.1f, 1.3f, 1.3f, 1.3f, 1.6f, 1.7f, null, 2f };
            var b = new Board();
            b.Set(0, 0, 1, 100000, 5.0, true);
            b.Set(1, 1, 1, 100000, 5.0);
            var p = new PitExitPredictor();
            for (int i = 0; i < feed.Length; i++)
            {
                b.Packet.Entries[1].TrackPos = feed[i];
                float? got = p.AlignChrono(b.Packet.Entries, b.Packet.EntryCount, seedInput[i]);
                if (got != expected[i])
                {
                    LogFailure("chrono align: tick " + i + " expected " + expected[i] + ", got " + got);
                    return false;
                }
            }

            return true;
        }

        // End to end: with the chrono running during the stop and a rival advancing in steps,
        // the rival's track gap at the exit stays put.
        private static bool SelfTestChronoAlignStrip()
        {
            var b = new Board();
            b.Set(0, 0, 1, 100000, 5.950, true);
            b.Set(1, 1, 1, 100000, 5.800);
            var p = new PitExitPredictor();
            p.Observe(b.Packet, 0, Game.Ams2, 20f, 0.9f, 0.1f, 0.05f, 10f, 25f, NoMenu, null, null);

            b.Packet.Entries[0].PitState = 2;
            b.Move(0, 6.020);
            p.Observe(b.Packet, 100, Game.Ams2, 20f, 0.9f, 0.1f, 0.05f, 10f, 25f, NoMenu, null, null);

            b.Packet.Entries[0].PitState = 1;
            b.Move(0, 6.050);
            int? first = null;
            // The rival moves 0.002 laps every second tick while the chrono rises 0.1 s each tick;
            // holding the chrono on still ticks keeps t and the rival's advance in step.
            for (int i = 0; i < 20; i++)
            {
                b.Move(1, 5.80 + 0.002 * (i / 2 + 1));
                b.ClearExitKeys();
                p.Observe(b.Packet, 200 + 100 * i, Game.Ams2, 20f, 0.9f, 0.1f, 0.05f, 10f, 25f,
                    NoMenu, null, 5f + 0.1f * i);
                int? strip = b.Packet.Entries[1].TrackGapAtExitMs;
                if (strip == null)
                {
                    LogFailure("chrono align strip: tick " + i + " no key 32");
                    return false;
                }

                if (first == null) first = strip;
                if (Math.Abs(strip.Value - first.Value) > 2)
                {
                    LogFailure("chrono align strip: tick " + i + " key 32 " + strip
                        + " moved from " + first);
                    return false;
                }
            }

            // At i = 0 the stop left is 25 - 5 = 20 s, so t = 5 + 5 + 20 = 30 s and dxExit 6.10;
            // the rival at 5.802 reaches 6.102, a track gap of -200 ms.
            if (Math.Abs(first.Value - -200) > 2)
            {
                LogFailure("chrono align strip: key 32 expected -200, got " + first);
                return false;
            }

            return true;
        }

        // The worst-case boards of 60 and 64 cars with every exit key.
        private static bool SelfTestSize60()
        {
            // The 60-car board is checked against the size limit, then both board sizes are pinned
            // exactly.
            int limit = 8184;
            var g = LeaderboardBuilder.WorstCaseBoard(60);

            var w = new MsgPackWriter();
            g.Serialize(w, 123456789U);
            if (w.Length > limit)
            {
                LogFailure("60-car Leaderboard with the exit keys is " + w.Length + " bytes (> "
                           + limit + ")");
                return false;
            }

            int at60 = w.Length;
            w.Reset();
            LeaderboardBuilder.WorstCaseBoard(MaxEntries).Serialize(w, 123456789U);
            if (at60 != 7798 || w.Length != 8158)
            {
                LogFailure("worst-case Leaderboard: 60 cars " + at60 + " bytes (7798 expected), 64 cars "
                    + w.Length + " (8158 expected)");
                return false;
            }

            return true;
        }

        // A scripted board for the self-tests.
        private sealed class Board
        {
            public readonly LeaderboardPacket Packet = new LeaderboardPacket();

            /// <summary>
            /// Places entry i with its Idx, class, equal last and best laps, state 0 and a
            /// distance, and grows EntryCount to cover it.
            /// </summary>
            public void Set(int i, int idx, byte classId, int lapMs, double d, bool player = false)
            {
                Entry e = Packet.Entries[i];
                e.Clear();
                e.Idx = (byte)idx;
                e.ClassId = classId;
                e.IsConnected = true;
                e.IsPlayer = player;
                e.PitState = 0;
                e.LastMs = lapMs;
                e.BestMs = lapMs;
                Move(i, d);
                if (i + 1 > Packet.EntryCount) Packet.EntryCount = i + 1;
            }

            // d is the distance in laps: the whole part gives the laps, the rest the track position.
            public void Move(int i, double d)
            {
                Packet.Entries[i].Laps = (int)Math.Floor(d);
                Packet.Entries[i].TrackPos = (float)(d - Math.Floor(d));
            }

            /// <summary>
            /// Observe only ever sets these keys, so each scripted tick clears them first to see
            /// that tick's output alone.
            /// </summary>
            public void ClearExitKeys()
            {
                Packet.ExitAheadIdx = null;
                Packet.ExitBehindIdx = null;
                Packet.ExitTrafficCount = 0;
                Packet.ExitTrafficTotal = 0;
                for (int i = 0; i < Packet.EntryCount; i++)
                {
                    Packet.Entries[i].GapAtExitMs = null;
                    Packet.Entries[i].PassesWhileStopped = false;
                    Packet.Entries[i].PassedWhileStopped = false;
                    Packet.Entries[i].TrackGapAtExitMs = null;
                }
            }
        }

        /// <summary>
        /// Selects the stop rule in PredictedStop, and for Lmu whether Observe records a rest
        /// estimate.
        /// </summary>
        public enum Game : byte
        {
            Other = 0,
            IRacing = 1,
            Ams2 = 2,
            Lmu = 3,
        }
    }
}
