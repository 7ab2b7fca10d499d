/*
 * Turns per-tick leaderboard snapshots into a running estimate of how much time a pit stop costs.
 * Observe compares each car's pit state with its state from the previous tick. A 0→2 transition
 * inside the lane calls Begin, and later ticks call Advance, which adds up stationary time. A 3→0
 * return calls Complete, which books a loss sample through AddSample and a stationary sample
 * through AddStill. Recompute reduces the session samples, or the seeded previous-session set when
 * there are none, to a class-filtered, queue-trimmed median in LossS, Samples and Source.
 * TakeSnapshotForSave and SeedPrevious carry samples across sessions, and SelfTest replays
 * synthetic sessions through the nested Sim driver.
 */
using System;
using DorriVio.Packets;

namespace DorriVio.Mapping
{
    /// <summary>
    /// Measures the wall-clock cost of one pit stop from each car's pit state and track
    /// position.
    /// </summary>
    /// <remarks>
    /// Loss = elapsed time - stationary time - (reference lap x the lane's share of the lap).
    /// A stop begins on the transition from state 0 to state 2 and is booked on the return
    /// to state 0 from state 3.
    /// </remarks>
    internal sealed class PitLossTracker
    {
        /// <summary>
        /// Distance in laps from the anchor position below which a car counts as not having moved.
        /// A tick that moves further closes the current still span.
        /// </summary>
        public const float StillEpsLaps = 0.0002f;
        /// <summary>
        /// A still span adds to stationary time only when it lasts longer than this. Spans of 1000
        /// ms or less add nothing.
        /// </summary>
        public const long StillMinMs = 1000;
        /// Gap above which observation has stopped (tool minimised, blocking dialog). The
        /// active set is reset rather than scanned.
        public const long MaxTickGapMs = 2000;
        /// <summary>
        /// Position change between two ticks, in laps, beyond which an in-progress stop is
        /// abandoned rather than measured.
        /// </summary>
        public const float MaxJumpLaps = 0.05f;
        /// <summary>
        /// Complete rejects any lane span, from stop start to exit, longer than half a lap.
        /// </summary>
        public const float MaxSpanLaps = 0.5f;
        /// <summary>
        /// LastMs becomes the reference lap only when it is at most this ratio times the class's
        /// best on the current tick. For example, a best of 88000 gives a limit of 96800 ms.
        /// </summary>
        public const float RefMaxRatio = 1.1f;
        /// <summary>
        /// IsUsableLoss accepts this range, inclusive at both ends, for measured and seeded values
        /// alike.
        /// </summary>
        public const float MinLossS = 0f;
        public const float MaxLossS = 120f;
        /// <summary>
        /// QueueFilteredMedian trims samples that lie more than this many seconds above the median.
        /// </summary>
        public const float QueueMarginS = 3f;
        /// <summary>
        /// Until the player's class has at least this many samples, Aggregate pools every class.
        /// </summary>
        public const int ClassMinSamples = 3;
        /// <summary>
        /// Capacity of each sample buffer. When a buffer is full, its oldest entry is shifted out.
        /// </summary>
        public const int MaxSamples = 128;

        /// <summary>
        /// Values of Source: measured in this session, or taken from the seeded previous-session
        /// set.
        /// </summary>
        public const byte SourceSession = 0;
        public const byte SourcePrevious = 1;

        /// <summary>
        /// Per-car and per-class arrays have 256 slots, so any byte index fits.
        /// </summary>
        private const int MaxIdx = 256;
        /// <summary>
        /// Sentinel pit state for a car not yet seen or a null PitState. It is never 0, so a car's
        /// first observation cannot begin a stop.
        /// </summary>
        private const byte Unknown = 255;

        /// <summary>
        /// Pit state of each car at the last tick it appeared in. Observe compares it with the
        /// current state to detect transitions.
        /// </summary>
        private readonly byte[] _prevState = NewUnknownStates();
        private readonly bool[] _active = new bool[MaxIdx];
        /// <summary>
        /// Per-stop state set by Begin: start time and position, last position, and the anchor
        /// (position and time where the current still span began). _sameT holds the latest tick
        /// seen at the anchor.
        /// </summary>
        private readonly long[] _t0 = new long[MaxIdx];
        private readonly float[] _p0 = new float[MaxIdx];
        private readonly float[] _lastPos = new float[MaxIdx];
        private readonly float[] _anchorPos = new float[MaxIdx];
        private readonly long[] _anchorT = new long[MaxIdx];
        private readonly long[] _sameT = new long[MaxIdx];
        /// <summary>
        /// Stationary milliseconds from closed still spans. The open span is added when the value
        /// is read.
        /// </summary>
        private readonly long[] _stillMs = new long[MaxIdx];
        private readonly int[] _refMs = new int[MaxIdx];
        private readonly string[] _className = new string[MaxIdx];
        private readonly bool[] _isPlayer = new bool[MaxIdx];
        /// <summary>
        /// Player stops only: seconds from finished chronometer segments, and the largest reading
        /// of the open segment (-1 when none is open).
        /// </summary>
        private readonly double[] _chronoS = new double[MaxIdx];
        private readonly float[] _chronoSeg = new float[MaxIdx];
        /// <summary>
        /// Best lap per class on the current tick. An entry counts only when its _classBestGen
        /// equals _gen, so the array never needs clearing.
        /// </summary>
        private readonly int[] _classBest = new int[MaxIdx];
        private readonly int[] _classBestGen = new int[MaxIdx];
        private long _lastTickMs = -1;
        private int _gen;

        /// <summary>
        /// Loss samples with their class names, for this session and for the seeded previous
        /// session. _scratch is shared sort space for Aggregate and TypicalStopS.
        /// </summary>
        private readonly string[] _sessClass = new string[MaxSamples];
        private readonly float[] _sessValue = new float[MaxSamples];
        private readonly string[] _prevClass = new string[MaxSamples];
        private readonly float[] _prevValue = new float[MaxSamples];
        private readonly float[] _scratch = new float[MaxSamples];
        private int _sessCount;
        private int _prevCount;
        /// <summary>
        /// SeedPrevious sets this even when no value is usable, so TakeSnapshotForSave then returns
        /// empty arrays rather than null.
        /// </summary>
        private bool _previousKnown;
        private string _playerClass;

        /// <summary>
        /// Stationary-time samples keyed by class id. _stillGen changes whenever they change, which
        /// invalidates the per-class cache in _typical. It starts at 1, so the zeroed _typicalGen
        /// entries begin stale.
        /// </summary>
        private readonly byte[] _stillClass = new byte[MaxSamples];
        private readonly float[] _stillValue = new float[MaxSamples];
        private int _stillCount;
        private int _stillGen = 1;
        private readonly int[] _typicalGen = new int[MaxIdx];
        private readonly float[] _typical = new float[MaxIdx];
        private readonly byte[] _classId = new byte[MaxIdx];

        /// <summary>
        /// LossS is the median loss in seconds, Samples the count behind it (0 for a
        /// previous-session value), and Source the buffer it came from. All three are null when no
        /// sample exists.
        /// </summary>
        public float? LossS { get; private set; }
        public int? Samples { get; private set; }
        public byte? Source { get; private set; }
        /// <summary>Stationary seconds of the player's last completed stop.</summary>
        public float? LastPlayerStopS { get; private set; }
        /// <summary>
        /// Set when a session sample is booked. StartSession and TakeSnapshotForSave clear it;
        /// SeedPrevious leaves it alone.
        /// </summary>
        public bool Dirty { get; private set; }

        private static byte[] NewUnknownStates()
        {
            var states = new byte[MaxIdx];
            for (var i = 0; i < MaxIdx; i++) states[i] = Unknown;
            return states;
        }

        /// <summary>
        /// Clears session samples, the previous-session set, every car's pit state and stop, and
        /// the player class. Class bests need no clearing because _gen guards them, and Begin
        /// overwrites the per-stop arrays.
        /// </summary>
        public void StartSession()
        {
            _sessCount = 0;
            _stillCount = 0;
            // Bumping the generation makes TypicalStopS recompute from the emptied buffer.
            _stillGen++;
            _prevCount = 0;
            _previousKnown = false;
            for (var i = 0; i < MaxIdx; i++)
            {
                _prevState[i] = Unknown;
                _active[i] = false;
                _className[i] = null;
            }
            _lastTickMs = -1;
            _playerClass = null;
            LastPlayerStopS = null;
            Dirty = false;
            Recompute();
        }

        /// <summary>Rebuilds the previous-session snapshot from a captured array pair.</summary>
        public void SeedPrevious(string[] classes, float[] values)
        {
            // Takes the last 128 or fewer pairs, skipping unusable values; the shorter array
            // bounds the range. With 200 pairs, reading starts at index 72.
            _prevCount = 0;
            if (classes != null && values != null)
            {
                var n = Math.Min(classes.Length, values.Length);
                for (var i = Math.Max(0, n - MaxSamples); i < n; i++)
                {
                    if (!IsUsableLoss(values[i])) continue;
                    _prevClass[_prevCount] = classes[i];
                    _prevValue[_prevCount] = values[i];
                    _prevCount++;
                }
            }
            // Null input still marks the previous set as known, with zero values.
            _previousKnown = true;
            Recompute();
        }

        /// <summary>
        /// playerStopElapsedS is the player's measured stationary time so far (null when not
        /// stopped). laneEntry/laneExit are the pit-lane bounds: a stop only begins with the
        /// car inside them.
        /// </summary>
        public void Observe(LeaderboardPacket packet, long nowMs, float? playerStopElapsedS,
            float? laneEntry = null, float? laneExit = null)
        {
            var entries = packet.Entries;
            var entryCount = packet.EntryCount;

            // Paused, minimised, or a dialog over the game: reset rather than count the
            // wall gap as driving.
            if (_lastTickMs >= 0 && nowMs - _lastTickMs > MaxTickGapMs)
            {
                for (var i = 0; i < MaxIdx; i++) _active[i] = false;
            }
            _lastTickMs = nowMs;

            // A new generation each tick retires the class bests of earlier ticks.
            _gen++;
            string playerClass = null;
            // This first pass fills the class bests and finds the player's class before any stop
            // begins, so Begin reads the current tick's values.
            for (var i = 0; i < entryCount; i++)
            {
                var e = entries[i];
                if (e.BestMs.HasValue && e.BestMs.Value > 0)
                {
                    var cls = e.ClassId;
                    if (_classBestGen[cls] != _gen || e.BestMs.Value < _classBest[cls])
                    {
                        _classBest[cls] = e.BestMs.Value;
                        _classBestGen[cls] = _gen;
                    }
                }
                // The first player entry decides. An unlisted class becomes the empty string,
                // which Aggregate treats as no class filter.
                if (e.IsPlayer && playerClass == null)
                    playerClass = ClassName(packet, e.ClassId) ?? string.Empty;
            }

            var completed = false;
            for (var i = 0; i < entryCount; i++)
            {
                var e = entries[i];
                var idx = e.Idx;
                var prev = _prevState[idx];
                var curr = e.PitState.HasValue ? e.PitState.Value : Unknown;
                var hasPos = e.TrackPos.HasValue && PitGeometry.IsUsable(e.TrackPos.Value);

                // An active stop is abandoned on unknown state, disconnection, an unusable
                // position, or a jump of more than 0.05 laps from the last position.
                if (_active[idx])
                {
                    if (curr == Unknown || !e.IsConnected || !hasPos
                        || Math.Abs(Offset(e.TrackPos.Value, _lastPos[idx])) > MaxJumpLaps)
                    {
                        _active[idx] = false;
                    }
                    else
                    {
                        Advance(idx, nowMs, e.TrackPos.Value, playerStopElapsedS);
                        // Every return to state 0 ends the stop. completed is set only when
                        // Complete actually books a sample.
                        if (curr == 0 && prev != 0)
                        {
                            // A visit that ends without serving (state 3) is not a stop sample.
                            _active[idx] = false;
                            if (prev == 3 && Complete(idx, nowMs, e.TrackPos.Value)) completed = true;
                        }
                    }
                }

                // This check runs after the active branch and uses the same prev. Begin overwrites
                // whatever per-stop state was left behind.
                if (prev == 0 && curr == 2 && e.IsConnected && hasPos
                    && !PitGeometry.OutsideLane(laneEntry, laneExit, e.TrackPos))
                    Begin(idx, e, packet, nowMs, e.TrackPos.Value);

                // The state is recorded for every listed entry, active or not. Cars missing from
                // the packet keep their old state.
                _prevState[idx] = curr;
            }

            // A change of player class re-filters the aggregate even when no stop completed.
            var classChanged = playerClass != null && !string.Equals(playerClass, _playerClass, StringComparison.Ordinal);
            if (classChanged) _playerClass = playerClass;
            if (completed) Dirty = true;
            if (completed || classChanged) Recompute();
        }

        /// <summary>
        /// Chooses the reference lap. LastMs 90000 with class best 88000 gives 90000. LastMs 100000
        /// exceeds 96800, so 88000 is used. With neither value the result is 0, which Complete
        /// rejects.
        /// </summary>
        private void Begin(int idx, LeaderboardPacket.Entry e, LeaderboardPacket packet, long nowMs, float pos)
        {
            var cls = e.ClassId;
            var classBest = _classBestGen[cls] == _gen ? (int?)_classBest[cls] : null;
            int refMs = 0;
            if (e.LastMs.HasValue && e.LastMs.Value > 0 && (!classBest.HasValue || e.LastMs.Value <= classBest.Value * RefMaxRatio))
                refMs = e.LastMs.Value;
            else if (classBest.HasValue)
                refMs = classBest.Value;

            _active[idx] = true;
            _t0[idx] = nowMs;
            _p0[idx] = pos;
            _lastPos[idx] = pos;
            _anchorPos[idx] = pos;
            _anchorT[idx] = nowMs;
            _sameT[idx] = nowMs;
            _stillMs[idx] = 0;
            _refMs[idx] = refMs;
            // The class is captured on entry, so the sample keeps the class the car had at the
            // start of the stop.
            _className[idx] = ClassName(packet, cls) ?? string.Empty;
            _classId[idx] = e.ClassId;
            _isPlayer[idx] = e.IsPlayer;
            _chronoS[idx] = 0;
            _chronoSeg[idx] = -1;
        }

        /// <summary>
        /// Tracks still spans by anchor. Suppose the anchor is set at t=0 and ticks stay there
        /// until sameT=24900. A tick that moves 0.00042 laps (more than 0.0002) then adds 24900 ms
        /// and re-anchors at the new position.
        /// </summary>
        private void Advance(int idx, long nowMs, float pos, float? playerStopElapsedS)
        {
            if (Math.Abs(Offset(pos, _anchorPos[idx])) > StillEpsLaps)
            {
                // The span runs to the last tick at the anchor, not to now, so the interval in
                // which the car moved is not counted.
                var held = _sameT[idx] - _anchorT[idx];
                if (held > StillMinMs) _stillMs[idx] += held;
                _anchorPos[idx] = pos;
                _anchorT[idx] = nowMs;
            }
            _sameT[idx] = nowMs;
            _lastPos[idx] = pos;

            // For the player, stationary time comes from playerStopElapsedS. The largest reading
            // is kept while it is non-null, and the segment is banked once it turns null, so
            // separate stationary periods add up.
            if (_isPlayer[idx])
            {
                if (playerStopElapsedS.HasValue)
                    _chronoSeg[idx] = Math.Max(_chronoSeg[idx], Math.Max(0f, playerStopElapsedS.Value));
                else if (_chronoSeg[idx] >= 0f)
                {
                    _chronoS[idx] += _chronoSeg[idx];
                    _chronoSeg[idx] = -1;
                }
            }
        }

        private bool Complete(int idx, long nowMs, float exitPos)
        {
            // The player uses chronometer time, including any open segment. Other cars use closed
            // spans plus the open span when it exceeds 1000 ms.
            double stillS;
            if (_isPlayer[idx])
                stillS = _chronoS[idx] + Math.Max(0f, _chronoSeg[idx]);
            else
            {
                var heldNow = _sameT[idx] - _anchorT[idx];
                stillS = (_stillMs[idx] + (heldNow > StillMinMs ? heldNow : 0)) / 1000.0;
            }

            // Wrapping handles a lane that crosses the lap line. An exit at 0.0925 from a start at
            // 0.957 gives 0.1355.
            var lane = Wrap(exitPos - _p0[idx]);
            if (lane > MaxSpanLaps || _refMs[idx] <= 0) return false;

            // Traced through Sim.Visit with 25 s still: 55.0 s elapsed − 24.9 s still − 0.1355 ×
            // 90 s (12.195) = 17.905 s.
            var loss = (nowMs - _t0[idx]) / 1000.0 - stillS - lane * (_refMs[idx] / 1000.0);
            // On rejection no sample is booked and LastPlayerStopS is left unchanged; the caller
            // has already ended the stop.
            if (!IsUsableLoss((float)loss)) return false;

            AddSample(_className[idx], (float)loss);
            AddStill(_classId[idx], (float)stillS);
            if (_isPlayer[idx]) LastPlayerStopS = (float)stillS;
            return true;
        }

        private void AddSample(string className, float value)
        {
            // A full buffer drops its oldest sample by shifting everything left one slot, keeping
            // index 0 as the oldest.
            if (_sessCount == MaxSamples)
            {
                Array.Copy(_sessClass, 1, _sessClass, 0, MaxSamples - 1);
                Array.Copy(_sessValue, 1, _sessValue, 0, MaxSamples - 1);
                _sessCount--;
            }
            _sessClass[_sessCount] = className;
            _sessValue[_sessCount] = value;
            _sessCount++;
        }

        private void AddStill(byte classId, float stillS)
        {
            if (_stillCount == MaxSamples)
            {
                Array.Copy(_stillClass, 1, _stillClass, 0, MaxSamples - 1);
                Array.Copy(_stillValue, 1, _stillValue, 0, MaxSamples - 1);
                _stillCount--;
            }
            _stillClass[_stillCount] = classId;
            _stillValue[_stillCount] = stillS;
            _stillCount++;
            // Bumping the generation invalidates every class's cached typical stop.
            _stillGen++;
        }

        /// <summary>
        /// The median stationary time of this class's session samples, falling back to all
        /// classes when the car's class has none, and null when no stop has been seen.
        /// </summary>
        internal float? TypicalStopS(byte classId)
        {
            // Recomputes only when stationary samples changed since this class was last cached;
            // NaN caches "no value". Only positive values count. With 24.9 and 34.9 booked for
            // class 1 only, class 2 falls back to the pool, and both classes get 29.9.
            if (_typicalGen[classId] != _stillGen)
            {
                var n = 0;
                for (var i = 0; i < _stillCount; i++)
                    if (_stillClass[i] == classId && _stillValue[i] > 0f) _scratch[n++] = _stillValue[i];
                if (n == 0)
                {
                    for (var i = 0; i < _stillCount; i++)
                        if (_stillValue[i] > 0f) _scratch[n++] = _stillValue[i];
                }
                if (n > 0)
                {
                    // Sorts _scratch in place. Aggregate reuses that array, so nothing here
                    // survives beyond this call.
                    Array.Sort(_scratch, 0, n);
                    _typical[classId] = MedianOfSorted(_scratch, n);
                }
                else
                    _typical[classId] = float.NaN;
                _typicalGen[classId] = _stillGen;
            }
            var v = _typical[classId];
            return float.IsNaN(v) ? (float?)null : v;
        }

        /// <summary>
        /// Still seconds of the car's in-progress stop, and whether it is stationary right
        /// now. Returns false when the car has no stop in progress.
        /// </summary>
        internal bool LaneStill(int idx, out double stillS, out bool stillNow)
        {
            // Uses the non-player formula, even for the player car. For example, 50 ticks of 100
            // ms at the anchor give heldNow 5000 > 1000, so stillNow is true and stillS is 5.0.
            if (!_active[idx]) { stillS = 0; stillNow = false; return false; }
            var heldNow = _sameT[idx] - _anchorT[idx];
            stillNow = heldNow > StillMinMs;
            stillS = (_stillMs[idx] + (stillNow ? heldNow : 0)) / 1000.0;
            return true;
        }

        /// <summary>
        /// Linear search of the packet's class table. Returns null when the id is not listed.
        /// </summary>
        private static string ClassName(LeaderboardPacket packet, int classId)
        {
            for (var i = 0; i < packet.ClassCount; i++)
                if (packet.Classes[i].Id == classId) return packet.Classes[i].Name;
            return null;
        }

        private void Recompute()
        {
            // Session samples take precedence over previous ones, even when there is only one.
            if (_sessCount > 0)
            {
                Aggregate(_sessClass, _sessValue, _sessCount, out var value, out var n);
                LossS = value;
                Samples = n;
                Source = SourceSession;
            }
            else if (_prevCount > 0)
            {
                Aggregate(_prevClass, _prevValue, _prevCount, out var value, out _);
                LossS = value;
                Samples = 0; // 0 marks a previous-session value.
                Source = SourcePrevious;
            }
            else
            {
                LossS = null;
                Samples = null;
                Source = null;
            }
        }

        /// <summary>Class-filtered queue-filtered median; mixed classes pool when the class has too few.</summary>
        private void Aggregate(string[] classes, float[] values, int count, out float value, out int n)
        {
            n = 0;
            // Keeps only samples whose class name matches the player's class exactly (ordinal).
            if (!string.IsNullOrEmpty(_playerClass))
            {
                for (var i = 0; i < count; i++)
                    if (string.Equals(classes[i], _playerClass, StringComparison.Ordinal))
                        _scratch[n++] = values[i];
            }
            // With fewer than 3 matches, all values are copied over the filtered ones. In the
            // self-test, an LMP2 player with 4 GT3 and 2 LMP2 samples uses all 6. A third LMP2
            // sample switches to those 3 alone.
            if (n < ClassMinSamples)
            {
                Array.Copy(values, _scratch, count);
                n = count;
            }
            value = QueueFilteredMedian(_scratch, n);
        }

        /// <summary>
        /// Sorts a in place and needs n ≥ 1. The cutoff is computed once from the full median.
        /// Values above it are dropped from the top, but at least one value always remains.
        /// </summary>
        internal static float QueueFilteredMedian(float[] a, int n)
        {
            Array.Sort(a, 0, n);
            var cutoff = MedianOfSorted(a, n) + QueueMarginS;
            var keep = n;
            while (keep > 1 && a[keep - 1] > cutoff) keep--;
            return MedianOfSorted(a, keep);
        }

        private static float MedianOfSorted(float[] a, int n)
        {
            // Odd n takes the middle value; even n averages the two middle values. n must be at
            // least 1.
            return (n & 1) == 1 ? a[n / 2] : (a[n / 2 - 1] + a[n / 2]) / 2f;
        }

        /// <summary>
        /// Copies the samples for persistence and clears Dirty.
        /// </summary>
        public void TakeSnapshotForSave(out string[] classes, out float[] values)
        {
            // Dirty is cleared even when there is nothing to return.
            Dirty = false;
            string[] srcClass;
            float[] srcValue;
            int count;
            // Follows the same source order as Recompute, and returns new arrays of exactly count
            // elements.
            if (_sessCount > 0)
            {
                srcClass = _sessClass;
                srcValue = _sessValue;
                count = _sessCount;
            }
            else if (_previousKnown)
            {
                srcClass = _prevClass;
                srcValue = _prevValue;
                count = _prevCount;
            }
            else
            {
                classes = null;
                values = null;
                return;
            }
            classes = new string[count];
            values = new float[count];
            Array.Copy(srcClass, classes, count);
            Array.Copy(srcValue, values, count);
        }

        internal static bool IsUsableLoss(float v)
        {
            return !float.IsNaN(v) && !float.IsInfinity(v) && v >= MinLossS && v <= MaxLossS;
        }

        /// <summary>
        /// Signed shortest distance around the lap, in (-0.5, 0.5]. For example, 0.98 against 0.02
        /// gives -0.04.
        /// </summary>
        private static float Offset(float v, float reference)
        {
            var d = v - reference;
            while (d > 0.5f) d -= 1f;
            while (d <= -0.5f) d += 1f;
            return d;
        }

        /// <summary>
        /// Maps into [0, 1). For example, -0.8645 becomes 0.1355.
        /// </summary>
        private static float Wrap(float v)
        {
            while (v >= 1f) v -= 1f;
            while (v < 0f) v += 1f;
            return v;
        }

        // ---------------------------------------------------------------- Self-test ---

        /// <summary>
        /// Deterministic run of the accumulator against synthetic snapshots.
        /// </summary>
        internal static bool SelfTest()
        {
            // Runs the scenarios in order, stopping at the first failure.
            return SelfTestOpponentStop() && SelfTestPlayerStopOnChrono() && SelfTestRejections()
                && SelfTestClassOrCircuitAggregate() && SelfTestPreviousSession() && SelfTestQueueFilter()
                && SelfTestTypicalStop() && SelfTestTeleportGarage();
        }

        /// <summary>
        /// The lane bounds 0.9592 to 0.0946 wrap past the lap line. The first Tick only records the
        /// state, because prev is still Unknown.
        /// </summary>
        private static bool SelfTestTeleportGarage()
        {
            // State 2 outside the lane bounds begins no stop.
            var q = new Sim(1, new[] { "GT3" }, new byte[] { 1 });
            var e = q.Packet.Entries[0];
            e.TrackPos = 0.10183786f;
            q.Tick(100);
            e.PitState = 2;
            q.Now += 100;
            q.Tracker.Observe(q.Packet, q.Now, null, 0.9592f, 0.0946f);
            if (q.Tracker._active[0]) return false;
            // A 2→1 change is not 0→2, so no stop begins whatever the position.
            e.PitState = 1;
            e.TrackPos = 0.07333917f;
            q.Now += 100;
            q.Tracker.Observe(q.Packet, q.Now, null, 0.9592f, 0.0946f);
            if (q.Tracker._active[0]) return false;

            // Without lane bounds the same position begins a stop.
            var q2 = new Sim(1, new[] { "GT3" }, new byte[] { 1 });
            var f = q2.Packet.Entries[0];
            f.TrackPos = 0.10183786f;
            q2.Tick(100);
            f.PitState = 2;
            q2.Tick(100);
            if (!q2.Tracker._active[0]) return false;

            // Inside the lane bounds a stop begins.
            var q3 = new Sim(1, new[] { "GT3" }, new byte[] { 1 });
            var g = q3.Packet.Entries[0];
            g.TrackPos = 0.955f;
            q3.Tick(100);
            g.PitState = 2;
            g.TrackPos = 0.959f;
            q3.Now += 100;
            q3.Tracker.Observe(q3.Packet, q3.Now, null, 0.9592f, 0.0946f);
            return q3.Tracker._active[0];
        }

        private static bool Near(float? v, float expected, float tol)
        {
            return v.HasValue && Math.Abs(v.Value - expected) <= tol;
        }

        /// <summary>Opponent stop: one session sample, marked dirty.</summary>
        private static bool SelfTestOpponentStop()
        {
            var s = new Sim(2, new[] { "GT3" }, new byte[] { 1, 1 });
            if (s.Tracker.LossS.HasValue) return false;
            // By the trace in Complete, a 25 s visit books 17.905 s.
            s.Visit(1, 25, false);
            return Near(s.Tracker.LossS, 17.905f, 0.4f) && s.Tracker.Samples == 1
                && s.Tracker.Source == PitLossTracker.SourceSession && s.Tracker.Dirty;
        }

        /// <summary>The opponent median a stop is measured against: per class with fallback.</summary>
        private static bool SelfTestTypicalStop()
        {
            // Sim numbers classes from 1, so car 2 is LMP2, with id 2.
            var s = new Sim(3, new[] { "GT3", "LMP2" }, new byte[] { 1, 1, 2 });
            if (s.Tracker.TypicalStopS(1).HasValue || s.Tracker.LaneStill(0, out _, out _)) return false;
            s.Visit(0, 25, false);
            if (!Near(s.Tracker.TypicalStopS(1), 24.9f, 0.01f)
                || !Near(s.Tracker.TypicalStopS(2), 24.9f, 0.01f)) return false; // fallback pool
            s.Visit(1, 35, false);
            if (!Near(s.Tracker.TypicalStopS(1), 29.9f, 0.01f)
                || !Near(s.Tracker.TypicalStopS(2), 29.9f, 0.01f)) return false;

            // Live still time of an in-progress stop.
            var idx = 2;
            var e = s.Packet.Entries[idx];
            e.TrackPos = 0.95f; s.Tick(100);
            e.PitState = 2; e.TrackPos = 0.957f; s.Tick(100);
            // Moving 0.003 laps from 0.957 re-anchors at 0.96 with nothing held yet.
            e.TrackPos = 0.96f; s.Tick(100);          // moved, anchor here
            if (!s.Tracker.LaneStill(idx, out var still, out var stillNow) || stillNow || still != 0) return false;
            e.PitState = 1;
            for (var i = 0; i < 50; i++) s.Tick(100); // stationary for 5s
            if (!s.Tracker.LaneStill(idx, out still, out stillNow) || !stillNow || Math.Abs(still - 5.0) > 1e-9) return false;
            // Moving away closes the 5000 ms span and leaves no open span.
            e.PitState = 3; e.TrackPos = 0.965f; s.Tick(100);
            if (!s.Tracker.LaneStill(idx, out still, out stillNow) || stillNow || Math.Abs(still - 5.0) > 1e-9) return false;
            s.Tracker.StartSession();
            return s.Tracker.TypicalStopS(1) is null && s.Tracker.TypicalStopS(2) is null;
        }

        /// <summary>Player stop: the stationary time comes from the chronometer.</summary>
        private static bool SelfTestPlayerStopOnChrono()
        {
            var s = new Sim(1, new[] { "GT3" }, new byte[] { 1 });
            if (s.Tracker.LastPlayerStopS.HasValue) return false;
            // Chronometer readings run 0.0 to 29.9, giving 29.9. Elapsed time grows to 60 s, so
            // the loss is again 60 − 29.9 − 12.195 = 17.905.
            s.Visit(0, 30, true);
            return Near(s.Tracker.LossS, 17.905f, 0.2f) && s.Tracker.Samples == 1
                && Near(s.Tracker.LastPlayerStopS, 29.9f, 0.01f);
        }

        /// <summary>No stop begun, dropout, tick gap.</summary>
        private static bool SelfTestRejections()
        {
            // Never entered state 2: no stop began.
            var a = new Sim(3, new[] { "GT3" }, new byte[] { 1, 1, 1 });
            // On the first Tick every car's prev is Unknown. The walker goes Unknown→1→3→0 and
            // never makes a 0→2 transition.
            var walker = a.Packet.Entries[0];
            walker.PitState = 1; walker.TrackPos = 0.05f;
            a.Tick(100);
            walker.PitState = 3;
            a.Tick(100);
            walker.PitState = 0; walker.TrackPos = 0.093f;
            a.Tick(100);

            // Disconnected mid-stop.
            var transit = a.Packet.Entries[1];
            // Car 1 already has prev 0 from the earlier ticks, so this begins a stop. The
            // disconnect aborts it, and the later 3→0 finds no active stop.
            transit.PitState = 2; transit.TrackPos = 0.957f;
            a.Tick(100);
            transit.IsConnected = false;
            a.Tick(100);
            transit.IsConnected = true;
            transit.PitState = 3;
            a.Tick(100);
            transit.PitState = 0; transit.TrackPos = 0.093f;
            a.Tick(100);

            // A 5s tick gap drops the stop.
            var cross = a.Packet.Entries[2];
            cross.PitState = 2; cross.TrackPos = 0.957f;
            a.Tick(100);
            cross.PitState = 3; cross.TrackPos = 0.06f;
            // The 5000 ms gap exceeds 2000, so every active stop is reset before this tick is
            // processed.
            a.Tick(5000);
            cross.PitState = 0; cross.TrackPos = 0.093f;
            a.Tick(100);
            return !a.Tracker.LossS.HasValue && !a.Tracker.Dirty;
        }

        /// <summary>All classes pool until the player's class has enough samples.</summary>
        private static bool SelfTestClassOrCircuitAggregate()
        {
            // The player, entry 0, is in LMP2. Cars 5–7 use a 80 s reference: 55 − 24.9 − 0.1355 ×
            // 80 = 19.26.
            var s = new Sim(8, new[] { "GT3", "LMP2" }, new byte[] { 2, 1, 1, 1, 1, 2, 2, 2 });
            s.Packet.Entries[0].IsPlayer = true;
            s.Packet.Entries[5].LastMs = 80000;
            s.Packet.Entries[6].LastMs = 80000;
            s.Packet.Entries[7].LastMs = 80000;
            for (var i = 1; i <= 4; i++) s.Visit(i, 25, false); // GT3 opponents
            s.Tick(100);
            float gt3 = 17.905f;
            if (!Near(s.Tracker.LossS, gt3, 0.4f) || s.Tracker.Samples != 4) return false;
            s.Visit(5, 25, false);
            s.Visit(6, 25, false);
            s.Tick(100);
            if (s.Tracker.Samples != 6 || !Near(s.Tracker.LossS, gt3, 0.4f)) return false;
            s.Visit(7, 25, false);
            s.Tick(100);
            float mixed = 19.26f;
            return s.Tracker.Samples == 3 && Near(s.Tracker.LossS, mixed, 0.4f)
                && s.Tracker.Source == PitLossTracker.SourceSession;
        }

        /// <summary>Previous-session fallback: source, dirty flag, save, session wins, empty.</summary>
        private static bool SelfTestPreviousSession()
        {
            var s = new Sim(2, new[] { "GT3" }, new byte[] { 1, 1 });
            s.Packet.Entries[0].IsPlayer = true;
            // This first tick sets the player class to GT3.
            s.Tick(100); // player class known
            // GT3 has too few samples, so all usable values pool: {20, 22, 23, 24} -> 22.5.
            s.Tracker.SeedPrevious(new[] { "GT3", "GT3", "LMP2", "LMP2", "LMP2" },
                new[] { 20f, 22f, 23f, 24f, float.NaN });
            if (!Near(s.Tracker.LossS, 22.5f, 0.01f) || s.Tracker.Samples != 0
                || s.Tracker.Source != PitLossTracker.SourcePrevious || s.Tracker.Dirty) return false;

            // One measured session sample replaces the previous-session value.
            s.Visit(1, 25, false);
            float measured = 17.905f;
            if (!Near(s.Tracker.LossS, measured, 0.4f) || s.Tracker.Source != PitLossTracker.SourceSession
                || s.Tracker.Samples != 1) return false;

            s.Tracker.TakeSnapshotForSave(out var classes, out var values);
            if (classes == null || classes.Length != 1 || Math.Abs(values[0] - measured) > 0.4f || s.Tracker.Dirty) return false;

            // StartSession forgets the previous set, so the snapshot is null.
            s.Tracker.StartSession();
            s.Tracker.TakeSnapshotForSave(out classes, out values);
            if (s.Tracker.LossS.HasValue || classes != null) return false;
            s.Tracker.SeedPrevious(new[] { "GT3" }, new[] { measured });
            if (!Near(s.Tracker.LossS, measured, 0.001f) || s.Tracker.Source != PitLossTracker.SourcePrevious
                || s.Tracker.Samples != 0) return false;

            s.Tracker.StartSession();
            // Null input marks the previous set as known but holds no values, so the estimate
            // stays null.
            s.Tracker.SeedPrevious(null, null);
            return !s.Tracker.LossS.HasValue && s.Tracker.Samples == null && s.Tracker.Source == null;
        }

        private static bool SelfTestQueueFilter()
        {
            // Sorted: 25, 25.4, 25.8, 26, 33, 34; cutoff 25.9 + 3 = 28.9.
            var a = new[] { 25f, 25.4f, 25.8f, 26f, 33f, 34f };
            // 34 and 33 exceed the cutoff and are trimmed, leaving (25.4 + 25.8) / 2 = 25.6. A
            // single value is returned as is.
            var med = QueueFilteredMedian(a, 6);
            var b = new[] { 40f };
            return Math.Abs(med - 25.6f) < 0.001f && Math.Abs(QueueFilteredMedian(b, 1) - 40f) < 0.000001f;
        }

        /// <summary>Synthetic session driving a tracker.</summary>
        private sealed class Sim
        {
            public long Now;
            public readonly LeaderboardPacket Packet = new LeaderboardPacket();
            public readonly PitLossTracker Tracker = new PitLossTracker();

            /// <summary>
            /// Class ids start at 1. Every car starts connected, in state 0 at 0.5, with LastMs
            /// 90000 and BestMs 88000.
            /// </summary>
            public Sim(int cars, string[] classNames, byte[] classOfCar)
            {
                Packet.ClassCount = classNames.Length;
                for (var i = 0; i < classNames.Length; i++)
                {
                    Packet.Classes[i].Id = (byte)(i + 1);
                    Packet.Classes[i].Name = classNames[i];
                }
                Packet.EntryCount = cars;
                for (var i = 0; i < cars; i++)
                {
                    var e = Packet.Entries[i];
                    e.Idx = (byte)i;
                    e.ClassId = classOfCar[i];
                    e.IsConnected = true;
                    e.PitState = 0;
                    e.TrackPos = 0.5f;
                    e.LastMs = 90000;
                    e.BestMs = 88000;
                }
                Tracker.StartSession();
            }

            /// <summary>
            /// Advances the clock and passes an optional player chronometer reading, without lane
            /// bounds.
            /// </summary>
            public void Tick(long dtMs, float? stop = null)
            {
                Now += dtMs;
                Tracker.Observe(Packet, Now, stop);
            }

            /// <summary>One full visit; the player's chronometer counts only while stopped.</summary>
            public void Visit(int idx, double stillS, bool player)
            {
                // One state-0 tick at 0.95, then 200 state-2 ticks from 0.957 (Begin fires on the
                // first), stillS×10 state-1 ticks at 0.05, 100 state-3 ticks to 0.092, and a
                // state-0 tick at 0.0925. For 25 s still, that is 55.0 s from Begin.
                var e = Packet.Entries[idx];
                e.IsPlayer = player;
                e.PitState = 0; e.TrackPos = 0.950f;
                Tick(100);
                e.PitState = 2;
                for (var i = 0; i < 200; i++)
                {
                    e.TrackPos = Wrap(0.957f + 0.093f * i / 200f); // 0.093 laps in 20s
                    Tick(100);
                }
                e.PitState = 1;
                e.TrackPos = 0.05f;
                // 25 s gives 250 ticks. The player's readings run 0.0 to 24.9, so its chronometer
                // total is 24.9.
                var ticks = (int)Math.Round(stillS * 10);
                for (var i = 0; i < ticks; i++)
                    Tick(100, player ? (float?)(i * 0.1f) : null);
                e.PitState = 3;
                for (var i = 1; i <= 100; i++)
                {
                    e.TrackPos = 0.05f + 0.042f * i / 100f;
                    Tick(100);
                }
                e.PitState = 0; e.TrackPos = 0.0925f;
                Tick(100);
                // The car is left as a non-player after the visit.
                e.IsPlayer = false;
            }
        }
    }
}
