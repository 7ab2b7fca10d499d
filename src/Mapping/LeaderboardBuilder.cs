/*
 * Gives each car a session-stable slot number and each car class a class id, and keeps per-slot
 * state used when building leaderboard and roster packets: pit-visit tracking, held Rest* values,
 * distance smoothing, ratings, penalties and finish status. ResolveIdx keys slots by opponent id
 * first, falling back to id plus car number when that slot is already claimed under the current
 * stamp. SetCarRating, SetCarPenalties and SetCarFinishStatus only reach keys that already own a
 * slot. Reset advances SessionEpoch and clears slot, class, rating and pit state, while
 * RestartPitStopCount clears only the pit-count fields.
 */
using System;
using System.Collections.Generic;
using DorriVio.Net;
using DorriVio.Packets;

namespace DorriVio.Mapping
{
    internal sealed partial class LeaderboardBuilder
    {
        /// <summary>
        /// Runs the rating checks in sequence and returns false at the first failure, after logging
        /// it through LogFailure. It checks the wire form of a roster entry with and without
        /// ratings, dirty flagging in BuildRoster, the key join in SetCarRating, Reset advancing
        /// SessionEpoch, and the licence-name join.
        /// </summary>
        private static bool SelfTestRating()
        {
            var e = new RosterPacket.Entry();
            e.Clear();
            e.Idx = 2;
            e.CarNumber = "7";
            e.ClassId = 0;
            e.IRating = 2843;
            e.LicClass = 3;

            var w = new MsgPackWriter();
            e.Serialize(w);

            // [fixmap 5] idx nb cls irt lic
            byte[] expected =
            {
                0x85, 0x01,  2,      0x02, 0xA1, 0x37,
                0x03, 0x00,  0x08,   0xCD, 0x0B, 0x1B,
                0x09, 0x03
            };

            // Length is compared first so the byte loop below never indexes past the end of
            // expected, and a mismatch reports both byte counts.
            if (w.Length != expected.Length)
            {
                LogFailure("roster keys 8/9: " + w.Length + " bytes, expected " + expected.Length);
                return false;
            }
            // Compares the writer's buffer with the expected table one byte at a time and reports
            // the first differing offset, with both bytes in two-digit hex.
            for (int i = 0; i < expected.Length; i++)
            {
                if (w.Buffer[i] != expected[i])
                {
                    LogFailure("roster keys 8/9: byte " + i + " is 0x" + w.Buffer[i].ToString("x2")
                               + ", expected 0x" + expected[i].ToString("x2"));
                    return false;
                }
            }

            // Absent = no key at all.
            e.IRating = null;
            // With both rating fields null, the entry must shrink to 8 bytes and start with a
            // different header byte from the full case, so the two keys are left out of the
            // output.
            e.LicClass = null;
            w = new MsgPackWriter();
            e.Serialize(w);
            if (w.Length != 8 || w.Buffer[0] != 0x83)
            {
                LogFailure("roster keys 8/9 must be absent when null (got " + w.Length + " bytes)");
                return false;
            }

            // Ratings join to grid cars by car key; dirty flagging; reset.
            var b = new LeaderboardBuilder();
            var board = new LeaderboardPacket();
            var roster = new RosterPacket();
            var grid = new CarInput[2];
            grid[0] = MakeCar("A", "1", "GT3", "#00FF00", 1, 0, 0.0, null, null);
            grid[1] = MakeCar("B", "2", "GT3", "#00FF00", 2, 0, 1.0, null, null);
            // The test depends on this build giving cars A and B slots under those keys;
            // SetCarRating ignores any key without a slot.
            b.BuildLeaderboard(grid, 2, board, 0L);
            // The first BuildRoster sets the baseline, so an immediate second call with identical
            // input must report not dirty.
            b.BuildRoster(grid, 2, roster);

            // Nothing changed, no causes -> not dirty.
            if (b.BuildRoster(grid, 2, roster)) { LogFailure("roster must not be dirty twice in a row without a change"); return false; }

            // A keeps 2843 and class 3. B keeps iRating 1, but -1 is outside SetCarRating's 0–6
            // range and becomes null. The third key owns no slot, so that call returns without
            // changing anything.
            b.SetCarRating("A", 2843, 3);
            b.SetCarRating("B", 1, -1);                 // -1 = unknown licence class
            b.SetCarRating("not-on-the-grid", 5000, 4); // key not on the grid: dropped
            if (!b.BuildRoster(grid, 2, roster)) { LogFailure("roster must be dirty when an iRating appears"); return false; }

            var a = roster.Entries[0];
            if (a.IRating != 2843 || a.LicClass != 3 || roster.Entries[1].IRating != 1 || roster.Entries[1].LicClass != null)
            {
                LogFailure("roster rating values: A " + a.IRating + "/" + a.LicClass
                    + ", B " + roster.Entries[1].IRating + "/" + roster.Entries[1].LicClass);
                return false;
            }
            // An unchanged rating is not a cause.
            if (b.BuildRoster(grid, 2, roster)) { LogFailure("roster must not be dirty on an unchanged rating"); return false; }
            // Clearing the current ratings must make the next roster dirty and leave both fields
            // null on each entry.
            b.ClearAllRatings();
            if (!b.BuildRoster(grid, 2, roster) || roster.Entries[0].IRating != null || roster.Entries[0].LicClass != null)
            {
                LogFailure("ratings must be absent (and the roster dirty) after ClearAllRatings"); return false;
            }

            b.SetCarRating("A", 2843, 3);
            int epoch = b.SessionEpoch;
            b.Reset();
            if (b.SessionEpoch == epoch) { LogFailure("Reset must advance SessionEpoch"); return false; }

            // The licence-name join: exact, non-null, unambiguous.
            var drivers = new List<LeaderboardBuilder.FakeDriver>();
            drivers.Add(new LeaderboardBuilder.FakeDriver { UserName = "K. Lind",  LicString = "A 4.50" });
            drivers.Add(new LeaderboardBuilder.FakeDriver { UserName = "J. Doe",   LicString = "r 0.01" });
            drivers.Add(new LeaderboardBuilder.FakeDriver { UserName = "Pro Guy",  LicString = "Pro 4.99" });
            drivers.Add(new LeaderboardBuilder.FakeDriver { UserName = "Weird",    LicString = "Z 9.99" });
            drivers.Add(new LeaderboardBuilder.FakeDriver { UserName = "Twin",     LicString = "B 3.00" });
            drivers.Add(new LeaderboardBuilder.FakeDriver { UserName = "Twin",     LicString = "C 2.00" });
            drivers.Add(new LeaderboardBuilder.FakeDriver { UserName = "No Lic",   LicString = null });

            // The test expects an exact-name join: A gives 4, lowercase r gives 0 and Pro gives 5.
            // An unlisted letter, a name shared by two drivers, a null licence string, an unknown
            // name or a null name give no value. ReadDrivers must refuse both a plain string and
            // null.
            var licences = new DorriVio.Mapping.Adapters.IRacingLicences();
            if (!licences.ReadDrivers(drivers)) { LogFailure("licence reader must accept a list of drivers"); return false; }

            byte cl;
            if (!licences.TryGet("K. Lind", out cl) || cl != 4
                || !licences.TryGet("J. Doe", out cl) || cl != 0
                || !licences.TryGet("Pro Guy", out cl) || cl != 5)
            { LogFailure("licence join: A/R/Pro expected"); return false; }
            if (licences.TryGet("Weird", out cl) || licences.TryGet("Twin", out cl)
                || licences.TryGet("No Lic", out cl) || licences.TryGet("Nobody", out cl)
                || licences.TryGet(null, out cl))
            { LogFailure("licence join: unknown string, ambiguous name, null LicString and unknown name must stay absent"); return false; }
            if (licences.ReadDrivers("not a list") || licences.ReadDrivers(null))
            { LogFailure("licence reader must refuse a non-list"); return false; }

            return true;
        }

        /// <summary>
        /// Slots run 0..63. Once all are handed out, ResolveIdxByKey returns 63 for every new key
        /// without storing it, so overflow cars share that slot.
        /// </summary>
        internal const int MaxCars = 64;
        /// <summary>
        /// Once 8 class ids exist, ResolveClassId returns -1 for any new class key.
        /// </summary>
        internal const int MaxClasses = 8;

        /// <summary>
        /// Only ResolveIdxByKey adds entries and only Reset clears them, so a key keeps its slot
        /// for the session even after its car leaves the grid.
        /// </summary>
        private readonly Dictionary<string, int> _idxByOpponentId = new Dictionary<string, int>(MaxCars);
        private int _nextIdx;

        /// <summary>
        /// Forward map from class key to class id; _classKeyById is its reverse. ResolveClassId
        /// fills both together, and Reset clears both.
        /// </summary>
        private readonly Dictionary<string, int> _classIdByKey = new Dictionary<string, int>(MaxClasses);
        private readonly string[] _classKeyById = new string[MaxClasses];
        private readonly string[] _classColorById = new string[MaxClasses];
        private int _nextClassId;

        /// <summary>
        /// SOF values are keyed by class key string, not class id. SetClassSof writes them, and
        /// ClearAllClassSof or Reset drops them.
        /// </summary>
        private readonly Dictionary<string, int> _classSofOverride = new Dictionary<string, int>(MaxClasses);

        internal int IdxByOpponentCount
        {
            get { return _idxByOpponentId.Count; }
        }

        internal int ClassIdByKeyCount
        {
            get { return _classIdByKey.Count; }
        }

        internal int ClassSofOverrideCount
        {
            get { return _classSofOverride.Count; }
        }

        private readonly bool[] _wasInPitLane = new bool[MaxCars];
        private readonly bool[] _stoppedSinceEntry = new bool[MaxCars];

        internal const float PitHoldMoveLaps = 0.0002f;

        private readonly float[] _pitHoldPos = new float[MaxCars];
        private readonly bool[] _pitHoldArmed = new bool[MaxCars];
        private readonly bool[] _pitHoldFollow = new bool[MaxCars];

        private readonly bool[] _pitSimHubConfirmed = new bool[MaxCars];

        /// <summary>
        /// Sentinel meaning no pending timestamp in the *SinceMs arrays. RestartPitStopCount and
        /// ResetDistanceGuard write it, and GuardedDistance tests for it.
        /// </summary>
        private const long NoTime = long.MinValue;
        internal const int PitStopConfirmMs = 2000;
        internal const int PitExitConfirmMs = 2000;

        private readonly bool[] _pitCountSeen = new bool[MaxCars];
        private readonly bool[] _pitVisitActive = new bool[MaxCars];
        private readonly bool[] _pitVisitFromTrack = new bool[MaxCars];
        private readonly bool[] _pitVisitStopped = new bool[MaxCars];
        private readonly long[] _pitInSinceMs = new long[MaxCars];
        private readonly long[] _pitOutSinceMs = new long[MaxCars];
        private readonly int[] _pitStopCount = new int[MaxCars];
        /// <summary>
        /// Set by RestartPitStopCount and cleared by MarkPitCountGap, which leaves the counts
        /// themselves untouched.
        /// </summary>
        private bool _pitCountTrusted;

        private readonly int?[] _pendingPitEntryLap = new int?[MaxCars];
        private readonly bool[] _pitHoldRestSpent = new bool[MaxCars];
        internal const long RestCommitWindowMs = 10000;
        internal const long RestHoldMs = 3000;

        private readonly int?[] _lastPitLapByIdx = new int?[MaxCars];
        private readonly int?[] _lastGamePitCountByIdx = new int?[MaxCars];
        private readonly bool[] _pitEntryDisconnected = new bool[MaxCars];
        private readonly bool[] _pitLapCommittedThisVisit = new bool[MaxCars];
        private readonly bool[] _restWinArmed = new bool[MaxCars];
        private readonly int?[] _restWinLap = new int?[MaxCars];
        private readonly long[] _restWinSinceMs = new long[MaxCars];
        private readonly bool[] _restWinPluginStop = new bool[MaxCars];

        /// <summary>
        /// Last non-empty set of Rest* values per slot, with the time it was captured, kept for
        /// ApplyHeldRest to replay.
        /// </summary>
        private readonly int?[] _heldRestStops = new int?[MaxCars];
        private readonly int?[] _heldRestPenalties = new int?[MaxCars];
        private readonly LmuPitState?[] _heldRestPitState = new LmuPitState?[MaxCars];
        private readonly byte?[] _heldRestFinishStatus = new byte?[MaxCars];
        private readonly long[] _heldRestAtMs = new long[MaxCars];
        private readonly bool[] _heldRestSeen = new bool[MaxCars];
        /// <summary>
        /// Replay in ApplyHeldRest only happens while this is true. Reset sets it to false.
        /// </summary>
        internal bool RestSnapshotFresh { get; set; }

        /// <summary>
        /// If any of the four Rest* fields is present, all four are stored together with nowMs. If
        /// all four are absent, the stored set is copied back into the caller's car, but only while
        /// RestSnapshotFresh is true and no more than RestHoldMs has passed. Example: stored at
        /// 5000, empty at 7500 gives a replay (2500 ≤ 3000), and empty at 8100 gives none (3100
        /// &gt; 3000).
        /// </summary>
        private void ApplyHeldRest(int idx, ref CarInput car, long nowMs)
        {
            if (car.RestPitStops.HasValue || car.RestPenalties.HasValue || car.RestPitState.HasValue || car.RestFinishStatus.HasValue)
            {
                _heldRestStops[idx] = car.RestPitStops;
                _heldRestPenalties[idx] = car.RestPenalties;
                _heldRestPitState[idx] = car.RestPitState;
                _heldRestFinishStatus[idx] = car.RestFinishStatus;
                _heldRestAtMs[idx] = nowMs;
                _heldRestSeen[idx] = true;
            }
            else if (RestSnapshotFresh && _heldRestSeen[idx] && nowMs - _heldRestAtMs[idx] <= RestHoldMs)
            {
                // The held set is restored as a whole, including fields that were null when it was
                // captured.
                car.RestPitStops = _heldRestStops[idx];
                car.RestPenalties = _heldRestPenalties[idx];
                car.RestPitState = _heldRestPitState[idx];
                car.RestFinishStatus = _heldRestFinishStatus[idx];
            }
        }

        internal int SessionEpoch { get; private set; }

        /// <summary>
        /// A slot whose _idxClaimStamp equals this value has already been handed out under the
        /// current stamp. ResolveIdx uses this to detect two cars asking for the same key.
        /// </summary>
        private int _claimStamp;

        private readonly int[] _startPositionByIdx = new int[MaxCars];
        private readonly int[] _startClassByIdx = new int[MaxCars];
        private readonly int[] _startRankByIdx = new int[MaxCars];
        private readonly int[] _idxClaimStamp = new int[MaxCars];
        private readonly int?[] _penaltiesByIdx = new int?[MaxCars];
        private readonly byte?[] _finishByIdx = new byte?[MaxCars];
        /// <summary>
        /// Current rating per slot. SetCarRating writes it, and ClearAllRatings and Reset null it.
        /// </summary>
        private readonly int?[] _iratingByIdx = new int?[MaxCars];
        private readonly byte?[] _licClassByIdx = new byte?[MaxCars];
        private readonly int?[] _lastIratingByIdx = new int?[MaxCars];
        private readonly byte?[] _lastLicClassByIdx = new byte?[MaxCars];
        private readonly string[] _lastCarNumberByIdx = new string[MaxCars];
        private readonly byte[] _lastClassIdByIdx = new byte[MaxCars];
        private readonly string[] _lastDriverShortByIdx = new string[MaxCars];
        private readonly string[] _lastMfrByIdx = new string[MaxCars];
        private readonly string[] _lastCarModelByIdx = new string[MaxCars];
        private readonly bool[] _lastRosterKnown = new bool[MaxCars];
        private readonly string[] _rawCarModelByIdx = new string[MaxCars];
        private readonly string[] _rawShortNameByIdx = new string[MaxCars];
        private readonly string[] _rawDriverNameByIdx = new string[MaxCars];
        private readonly string[] _classNameById = new string[MaxClasses];
        private readonly string[] _classLastRawColorById = new string[MaxClasses];
        private readonly int[] _idxForCar = new int[MaxCars];
        private readonly int[] _classIdForCar = new int[MaxCars];
        private readonly int[] _validCarOriginalIndex = new int[MaxCars];
        private readonly int[] _order = new int[MaxCars];
        private readonly int[] _classOrder = new int[MaxClasses];

        private readonly int[] _classBestMsScratch = new int[MaxClasses];
        private readonly int[] _classCarCountScratch = new int[MaxClasses];
        private readonly int[] _classBestConnectedMsScratch = new int[MaxClasses];

        /// <summary>
        /// Last accepted distance per slot (laps plus track position), whether it is known, and
        /// when a large jump was first seen. Only GuardedDistance and ResetDistanceGuard use these.
        /// </summary>
        private readonly double[] _distanceByIdx = new double[MaxCars];
        private readonly bool[] _distanceKnownByIdx = new bool[MaxCars];
        private readonly long[] _distanceJumpSinceMs = new long[MaxCars];
        internal const double DistanceJumpLaps = 0.5;
        internal const int DistanceJumpHoldMs = 300;

        private readonly double[] _distanceForCar = new double[MaxCars];
        private readonly bool[] _distanceKnownForCar = new bool[MaxCars];

        private bool _newCarSeenThisBuild;
        private readonly Comparison<int> _compareClassesDelegate;
        private readonly Comparison<int> _compareCarsDelegate;
        private CarInput[] _currentCars;

        /// <summary>
        /// Storing the comparison methods as delegates once lets each sort reuse the same instances
        /// instead of creating a new delegate per call.
        /// </summary>
        internal LeaderboardBuilder()
        {
            _compareClassesDelegate = CompareClasses;
            _compareCarsDelegate = CompareCarsCurrent;
            // Puts every jump timestamp at NoTime instead of the array default of 0.
            ResetDistanceGuard();
        }

        internal void Reset()
        {
            // Clears pit counting and marks it untrusted. TrustedRestartSeen is left as it is.
            RestartPitStopCount(false);
            RestSnapshotFresh = false;
            // Advanced before anything is cleared. SelfTestRating requires the value to differ
            // after each Reset.
            SessionEpoch++;
            for (int s = 0; s < MaxCars; s++)
            {
                _iratingByIdx[s] = null;
                _licClassByIdx[s] = null;
                _lastIratingByIdx[s] = null;
                _lastLicClassByIdx[s] = null;
                _heldRestSeen[s] = false;
                _heldRestStops[s] = null;
                _heldRestPenalties[s] = null;
                _heldRestPitState[s] = null;
                _heldRestFinishStatus[s] = null;
            }
            // Restarting slot and class numbering from 0 means cars met after a Reset can land in
            // different slots than before.
            _idxByOpponentId.Clear();
            _nextIdx = 0;
            _classIdByKey.Clear();
            _nextClassId = 0;
            _classSofOverride.Clear();
            for (int c = 0; c < MaxClasses; c++)
            {
                _classKeyById[c] = null;
                _classColorById[c] = null;
                _classNameById[c] = null;
                _classLastRawColorById[c] = null;
            }
            for (int i = 0; i < MaxCars; i++)
            {
                _wasInPitLane[i] = false;
                _stoppedSinceEntry[i] = false;
                _pitHoldPos[i] = 0f;
                _pitHoldArmed[i] = false;
                _pitHoldFollow[i] = false;
                _pitSimHubConfirmed[i] = false;
                _pitHoldRestSpent[i] = false;
                _startPositionByIdx[i] = 0;
                _startClassByIdx[i] = 0;
                _startRankByIdx[i] = 0;
                _penaltiesByIdx[i] = null;
                _finishByIdx[i] = null;
                _lastCarNumberByIdx[i] = null;
                _lastClassIdByIdx[i] = 0;
                _lastDriverShortByIdx[i] = null;
                _lastMfrByIdx[i] = null;
                _lastCarModelByIdx[i] = null;
                _lastRosterKnown[i] = false;
                _rawCarModelByIdx[i] = null;
                _rawShortNameByIdx[i] = null;
                _rawDriverNameByIdx[i] = null;
            }
            ResetDistanceGuard();
            PlayerPosClass = null;
            PlayerClassCarCount = null;
        }

        private void ResetDistanceGuard()
        {
            for (int i = 0; i < MaxCars; i++)
            {
                _distanceByIdx[i] = 0.0;
                _distanceKnownByIdx[i] = false;
                _distanceJumpSinceMs[i] = NoTime;
            }
        }

        /// <summary>
        /// Returns false with distance 0 when TrackPos is missing. Otherwise distance is Laps +
        /// TrackPos, but a change of more than DistanceJumpLaps from the last accepted value is
        /// held back for DistanceJumpHoldMs. Example: last 10.95, reading 11.60 (jump 0.65) first
        /// seen at t=1000; at 1200 it still returns 10.95; at 1300 it accepts 11.60.
        /// </summary>
        private bool GuardedDistance(int idx, CarInput car, long nowMs, out double distance)
        {
            // Forgetting the last value means the next reading with a track position is accepted
            // without any jump check.
            if (!car.TrackPos.HasValue)
            {
                _distanceKnownByIdx[idx] = false;
                _distanceJumpSinceMs[idx] = NoTime;
                distance = 0.0;
                return false;
            }

            double candidate = (double)car.Laps + (double)car.TrackPos.Value;
            if (_distanceKnownByIdx[idx] && Math.Abs(candidate - _distanceByIdx[idx]) > DistanceJumpLaps)
            {
                // The hold timer starts at the first jumped reading and is not restarted by later
                // jumped readings.
                if (_distanceJumpSinceMs[idx] == NoTime)
                    _distanceJumpSinceMs[idx] = nowMs;
                if (nowMs - _distanceJumpSinceMs[idx] < DistanceJumpHoldMs)
                {
                    distance = _distanceByIdx[idx];
                    return true;
                }
            }

            // Also reached when a jump has lasted the full hold time, or when a reading falls back
            // within 0.5 lap of the held value. Either way the timer is cleared.
            _distanceByIdx[idx] = candidate;
            _distanceKnownByIdx[idx] = true;
            _distanceJumpSinceMs[idx] = NoTime;
            distance = candidate;
            return true;
        }

        /// <summary>
        /// Converts the seconds gap to rounded milliseconds, for example 12.3456 s gives 12346. A
        /// car in position 1 without a gap counts as 0. Any other car without a gap returns false.
        /// </summary>
        private static bool SimHubGapToLeaderMs(CarInput car, out int gapMs)
        {
            if (car.GapToLeaderS.HasValue)
            {
                gapMs = (int)Math.Round(car.GapToLeaderS.Value * 1000.0);
                return true;
            }
            if (car.Position == 1)
            {
                gapMs = 0;
                return true;
            }
            gapMs = 0;
            return false;
        }

        /// <summary>
        /// If both gaps to the leader are known, the result is their difference, e.g. 15200 - 12000
        /// = 3200 ms. Otherwise it falls back to laps behind times the reference lap, e.g. 0.05 ×
        /// 90000 = 4500. With neither available it returns null.
        /// </summary>
        private static int? GapWithinLapMs(bool carSimHubKnown, int carSimHubMs,
            bool aheadSimHubKnown, int aheadSimHubMs, double behindLaps, int refLapMs)
        {
            if (carSimHubKnown && aheadSimHubKnown)
                return carSimHubMs - aheadSimHubMs;
            if (refLapMs > 0)
                return (int)Math.Round(behindLaps * refLapMs);
            return null;
        }

        internal bool NewCarSeenThisTick
        {
            get { return _newCarSeenThisBuild; }
        }

        internal bool IsRaceSession { get; set; }
        internal int? PlayerPosClass { get; private set; }
        internal int? PlayerClassCarCount { get; private set; }

        /// <summary>
        /// Clears each slot's pit-visit and pit-count fields and records whether counting restarts
        /// from a trusted point. The pit-hold fields are not touched here.
        /// </summary>
        internal void RestartPitStopCount(bool trusted)
        {
            _pitCountTrusted = trusted;
            // Only ever set to true here, and Reset does not clear it.
            if (trusted)
                TrustedRestartSeen = true;
            for (int i = 0; i < MaxCars; i++)
            {
                _pitCountSeen[i] = false;
                _pitVisitActive[i] = false;
                _pitVisitFromTrack[i] = false;
                _pitVisitStopped[i] = false;
                _pitInSinceMs[i] = NoTime;
                _pitOutSinceMs[i] = NoTime;
                _pitStopCount[i] = 0;
                _pendingPitEntryLap[i] = null;
                _lastPitLapByIdx[i] = null;
                _lastGamePitCountByIdx[i] = null;
                _pitEntryDisconnected[i] = false;
                _pitLapCommittedThisVisit[i] = false;
                _restWinArmed[i] = false;
                _restWinLap[i] = null;
                _restWinPluginStop[i] = false;
            }
        }

        internal void MarkPitCountGap()
        {
            _pitCountTrusted = false;
        }

        internal static string CarKeyFor(string opponentId, string carNumber)
        {
            if (!string.IsNullOrEmpty(opponentId))
                return string.IsNullOrEmpty(carNumber) ? opponentId : opponentId + "\u001F" + carNumber;
            return string.IsNullOrEmpty(carNumber) ? null : carNumber;
        }

        /// <summary>
        /// Takes the class id if there is one, then the class name unless it is "None". Otherwise
        /// every such car shares the "*" key.
        /// </summary>
        internal static string ClassKeyFor(string carClassId, string carClass)
        {
            if (!string.IsNullOrEmpty(carClassId)) return carClassId;
            if (!string.IsNullOrEmpty(carClass) && carClass != "None") return carClass;
            return "*";
        }

        /// <summary>
        /// Accepts an optional 0x or # prefix and six or eight hex digits. With eight digits the
        /// first two are dropped. The result is "#" plus uppercase digits, otherwise null. Example:
        /// " 0xff00ff00 " gives "ff00ff00", then "00ff00", then "#00FF00"; "#abc" gives null.
        /// </summary>
        internal static string NormalizeColor(string raw)
        {
            if (string.IsNullOrEmpty(raw)) return null;

            string s = raw.Trim();
            if (s.Length >= 2 && s[0] == '0' && (s[1] == 'x' || s[1] == 'X'))
                s = s.Substring(2);
            else if (s.Length >= 1 && s[0] == '#') s = s.Substring(1);
            if (s.Length == 8) s = s.Substring(2);
            if (s.Length != 6) return null;

            for (int i = 0; i < 6; i++)
            {
                char c = s[i];
                bool hex = (c >= '0' && c <= '9') || (c >= 'a' && c <= 'f') || (c >= 'A' && c <= 'F');
                if (!hex) return null;
            }
            return "#" + s.ToUpperInvariant();
        }

        /// <summary>
        /// An empty or null key is ignored. A repeated key overwrites the previous value.
        /// </summary>
        internal void SetClassSof(string classKey, int sof)
        {
            if (string.IsNullOrEmpty(classKey)) return;
            _classSofOverride[classKey] = sof;
        }

        internal void ClearAllClassSof()
        {
            _classSofOverride.Clear();
        }

        internal void SetCarPenalties(string carKey, int penalties)
        {
            int idx;
            // Negative counts and keys without a slot are ignored, so a call before the car's
            // first build has no effect.
            if (penalties < 0 || string.IsNullOrEmpty(carKey)) return;
            if (!_idxByOpponentId.TryGetValue(carKey, out idx)) return;
            _penaltiesByIdx[idx] = penalties;
        }

        internal void SetCarFinishStatus(string carKey, int status)
        {
            int idx;
            // Only statuses 0..3 are stored. Anything else, or a key without a slot, leaves the
            // previous value in place.
            if (status < 0 || status > 3 || string.IsNullOrEmpty(carKey)) return;
            if (!_idxByOpponentId.TryGetValue(carKey, out idx)) return;
            _finishByIdx[idx] = (byte)status;
        }

        internal void ClearAllFinishStatus()
        {
            for (int i = 0; i < MaxCars; i++) _finishByIdx[i] = null;
        }

        internal void SetCarRating(string carKey, int irating, int licClass)
        {
            int idx;
            if (string.IsNullOrEmpty(carKey)) return;
            if (!_idxByOpponentId.TryGetValue(carKey, out idx)) return;
            // A negative iRating and a licence class outside 0..6 are each stored as absent,
            // independently of each other.
            _iratingByIdx[idx] = irating >= 0 ? (int?)irating : null;
            _licClassByIdx[idx] = licClass >= 0 && licClass <= 6 ? (byte?)licClass : null;
        }

        internal void ClearAllRatings()
        {
            for (int i = 0; i < MaxCars; i++)
            {
                _iratingByIdx[i] = null;
                _licClassByIdx[i] = null;
            }
        }

        internal void ClearAllPenalties()
        {
            for (int i = 0; i < MaxCars; i++) _penaltiesByIdx[i] = null;
        }

        private int ResolveIdx(string opponentId, string carNumber)
        {
            int candidate = ResolveIdxByKey(opponentId);
            if (_idxClaimStamp[candidate] != _claimStamp)
            {
                _idxClaimStamp[candidate] = _claimStamp;
                return candidate;
            }
            // Once the table is full, every new key maps to slot 63. Returning it here even when
            // already claimed ends the loop instead of probing forever.
            if (candidate == MaxCars - 1 && _nextIdx >= MaxCars)
            {
                _idxClaimStamp[candidate] = _claimStamp;
                return candidate;
            }

            string fallback = opponentId + "\u001F" + carNumber;
            int probe = 0;
            while (true)
            {
                candidate = ResolveIdxByKey(fallback);
                if (_idxClaimStamp[candidate] != _claimStamp)
                {
                    _idxClaimStamp[candidate] = _claimStamp;
                    return candidate;
                }
                if (candidate == MaxCars - 1 && _nextIdx >= MaxCars)
                {
                    _idxClaimStamp[candidate] = _claimStamp;
                    return candidate;
                }
                fallback = opponentId + "\u001F" + carNumber + "\u001F" + probe;
                probe++;
            }
        }

        /// <summary>
        /// A known key returns its slot. A new key takes the next free slot and raises the new-car
        /// flag read by NewCarSeenThisTick. When no slot is free, it returns MaxCars - 1 without
        /// recording the key.
        /// </summary>
        private int ResolveIdxByKey(string opponentId)
        {
            int idx;
            if (_idxByOpponentId.TryGetValue(opponentId, out idx)) return idx;
            if (_nextIdx < MaxCars)
            {
                idx = _nextIdx;
                _idxByOpponentId[opponentId] = idx;
                _nextIdx++;
                _newCarSeenThisBuild = true;
                return idx;
            }
            return MaxCars - 1;
        }

        /// <summary>
        /// Class ids are given out in order of first appearance, up to MaxClasses. Later classes
        /// get -1 and are not recorded.
        /// </summary>
        private int ResolveClassId(string classKey)
        {
            int id;
            if (_classIdByKey.TryGetValue(classKey, out id)) return id;
            if (_nextClassId < MaxClasses)
            {
                id = _nextClassId;
                _classIdByKey[classKey] = id;
                _classKeyById[id] = classKey;
                _nextClassId++;
                return id;
            }
            return -1;
        }

        private const int NoBest = int.MaxValue;
        internal bool TrustedRestartSeen;
        internal const int FinishStatusMaxGrid = 60;
    }
}
