/*
 * Computes the player's live delta against the best lap by tracing lap time per track-position
 * cell and, when the lap counter changes, copying a qualifying trace into the best table. Update
 * is the per-tick entry point. It funnels into Step, which detects lap changes and handles
 * position jumps, clock resets and time drops. Step then calls FillTo to interpolate the trace and
 * RecomputeHeldDelta to look up the best lap's time at the same position. TryPromoteCurrentToBest
 * runs before StartLapTrace on a lap change, because promotion reads the trace and last sample
 * that StartLapTrace clears. SelfTest replays synthetic laps through Step and passes only when
 * every scenario does.
 */
using System;
using DorriVio.Packets;
using GameReaderCommon;

namespace DorriVio.Mapping
{
    /// <summary>
    /// The player's "live vs. best" delta: signed milliseconds the current lap is behind
    /// (positive) or ahead (negative) of the best recorded lap at the same track position.
    ///
    /// The lap is traced into a 2000-cell table of lap time by track position. A finished
    /// lap replaces the best trace when it did not pass through the pits, its time was not
    /// corrupted, its recorded time is within 1.5 s of the reported last lap time, its
    /// coverage spans cells [40..1960], and it is the first best or matches/beats the
    /// reported best lap time. The delta is recomputed on each forward position change and
    /// grows once it has been held longer than 500 ms.
    /// </summary>
    internal sealed class DeltaCalculator
    {
        /// <summary>
        /// Ways the lap clock can restart relative to the lap counter in the low-rate scenario:
        /// together with the counter, on a frame between position updates, or on the frame a
        /// position update arrives.
        /// </summary>
        private enum LapTimeReset { WithLapChange, AtLineBetweenPositionUpdates, OnPositionUpdate }

        /// <summary>
        /// Track position handed to the lap-change tick in the first self-test scenario.
        /// </summary>
        private const float BogusBestTransitionTrackPos = 0.00015f;

        /// <summary>
        /// Cells cover track position 0..1 in steps of 1/2000; the tables hold CellCount + 1
        /// entries so position 1.0 maps to cell 2000.
        /// </summary>
        private const int CellCount = 2000;
        /// <summary>
        /// Marks a cell with no time yet; also the value of the cell-index fields before any cell
        /// is filled.
        /// </summary>
        private const int Unfilled = -1;

        /// <summary>
        /// A trace qualifies for promotion only if it began at or before cell 40 (2% of the lap)
        /// and reached cell 1960 (98%). The 1960 bound also sets where a trace may not start and
        /// where a clock reset counts as early.
        /// </summary>
        private const int CoverageStartMaxCell = 40;
        private const int CoverageEndMinCell = CellCount - 40;
        /// <summary>
        /// The gap between the reported last lap time and the trace's last time must be below this
        /// for promotion.
        /// </summary>
        private const double PromotionToleranceMs = 1500;

        private const int LineCrossingGuardCells = 40;

        /// <summary>
        /// Largest raw clock step allowed between ticks while an early reset's offset is applied.
        /// </summary>
        private const int EarlyResetMaxRawStepMs = 1000;
        /// <summary>
        /// A held delta older than this, in lap time, grows one-for-one with lap time.
        /// </summary>
        private const int HeldDeltaStaleMs = 500;
        /// <summary>
        /// Extra time given to lap one in the self-test scenarios, so lap two is expected to run
        /// 500 ms ahead.
        /// </summary>
        private const int FirstLapOffsetMs = 500;

        /// <summary>
        /// One frame at 60 Hz, about 16.67 ms, used by the self-test frame loops.
        /// </summary>
        private const double FrameMs = 1000.0 / 60;

        private bool _hasBest;
        /// <summary>
        /// First sample of the current lap, copied to the best fields on promotion.
        /// </summary>
        private double _firstSampleX;
        private int _firstSampleMs;
        /// <summary>
        /// Where the best trace's first and last samples lay; RecomputeHeldDelta interpolates
        /// toward them in the partial cells before the best's first filled cell and after its last.
        /// </summary>
        private double _bestFirstSampleX;
        private int _bestFirstSampleMs;
        private double _bestLastSampleX;
        private int _bestLastSampleMs;

        /// <summary>
        /// The anchor is the last sample that advanced the trace; FillTo interpolates from it to
        /// each later sample further along.
        /// </summary>
        private bool _hasAnchor;
        private double _anchorX;
        private int _anchorMs;

        /// <summary>
        /// _lastMs is the last accepted lap time after any early-reset offset; _lastTickStepMs is
        /// its last positive increase, used to continue the clock across an early reset.
        /// </summary>
        private int _lastMs;
        private int _lastTickStepMs;

        private bool _earlyReset;
        private int _earlyResetOffsetMs;
        private int _earlyResetRawLimitMs;
        private int _earlyResetLastRawMs;

        /// <summary>
        /// Set when an early reset is abandoned; each later tick of the lap returns null until the
        /// next lap starts.
        /// </summary>
        private bool _lapRejected;

        /// <summary>
        /// _heldDelta is the last computed delta and _heldAtMs the lap time it was computed at;
        /// BoundedHeldDelta ages it.
        /// </summary>
        private int? _heldDelta;
        private int _heldAtMs;

        /// <summary>
        /// Either flag blocks promotion of the current lap.
        /// </summary>
        private bool _lapPassedThroughPits;
        private bool _lapCorrupted;
        /// <summary>
        /// Last reported last-lap time already judged for promotion, so the same value is not
        /// judged twice.
        /// </summary>
        private TimeSpan? _lastConsideredLastLapTime;

        /// <summary>
        /// Per-cell lap times in milliseconds for the lap in progress and for the best lap, indexed
        /// 0..2000.
        /// </summary>
        private readonly int[] _current = new int[CellCount + 1];
        private readonly int[] _best = new int[CellCount + 1];
        private int _firstFilledCell = Unfilled;
        private int _lastFilledCell = Unfilled;
        private int _bestFirstCell = Unfilled;
        private int _bestLastCell = Unfilled;
        /// <summary>
        /// int.MinValue means no lap seen yet, so the first lap number received starts a trace
        /// without a promotion attempt.
        /// </summary>
        private int _lastLapCurrent = int.MinValue;

        /// <summary>
        /// Both tables must start all Unfilled; a new int array holds zeros, which would read as
        /// valid times.
        /// </summary>
        public DeltaCalculator()
        {
            ClearArray(_current);
            ClearArray(_best);
        }

        /// <summary>
        /// Forgets the best lap and the trace in progress; with _lastLapCurrent back at
        /// int.MinValue, the next tick starts a fresh trace without promoting anything.
        /// </summary>
        public void Reset()
        {
            ClearArray(_best);
            _hasBest = false;
            _bestFirstSampleX = 0;
            _bestFirstSampleMs = 0;
            _bestFirstCell = Unfilled;
            _bestLastSampleX = 0;
            _bestLastSampleMs = 0;
            _bestLastCell = Unfilled;
            StartLapTrace();
            _lastLapCurrent = int.MinValue;
            _lastConsideredLastLapTime = null;
        }

        /// <summary>
        /// Called from the telemetry tick. Feeds the player's lap, pit state, track position
        /// and lap time into the trace and sets <c>tel.DeltaBest</c> unless it is already set.
        /// </summary>
        public void Update(GameData data, TelemetryPacket tel)
        {
            var np = data.NewData;
            if (np == null) return;

            // Either the pit-lane or the in-pit flag marks the lap as having passed through the
            // pits.
            bool inPit = np.IsInPitLane != 0 || np.IsInPit != 0;
            // Step still runs when a delta is already set, so the trace keeps being built; it then
            // returns null and the existing value stays.
            int? delta = Step(np.CurrentLap, inPit, tel.TrackPos,
                              (int)np.CurrentLapTime.TotalMilliseconds,
                              np.LastLapTime, np.BestLapTime, tel.DeltaBest.HasValue);
            if (delta.HasValue)
                tel.DeltaBest = delta.Value;
        }

        /// <summary>
        /// Advances the trace by one tick and returns the delta to report, or null when there is
        /// none or deltaAlreadySet is true. A lap change first promotes the finished trace and
        /// clears it; only then is the pit flag recorded, so pit state on the changing tick counts
        /// against the new lap.
        /// </summary>
        private int? Step(int lapCurrent, bool inPit, float? trackPos, int currentLapMs,
                          TimeSpan lastLapTime, TimeSpan bestLapTime, bool deltaAlreadySet)
        {
            bool lapChanged = lapCurrent != _lastLapCurrent;
            if (lapChanged)
            {
                // The first lap number seen has no finished trace behind it, so promotion is
                // skipped.
                if (_lastLapCurrent != int.MinValue)
                    TryPromoteCurrentToBest(lastLapTime, bestLapTime);
                StartLapTrace();
                _lastLapCurrent = lapCurrent;
            }

            if (inPit) _lapPassedThroughPits = true;

            // Nothing from the lap-change tick enters the new trace; position and time are first
            // used on the next tick.
            if (lapChanged) return null;
            if (_lapRejected) return null;

            // Without a position no delta can be matched, so the held value is dropped rather than
            // aged.
            if (!trackPos.HasValue)
            {
                _heldDelta = null;
                return null;
            }

            // Position scales to cell units and is clamped, e.g. 0.5 gives x = 1000.0 and 1.02
            // gives 2000.
            double x = trackPos.Value * (double)CellCount;
            if (x < 0) x = 0;
            else if (x > CellCount) x = CellCount;

            int ms = currentLapMs;

            // The first usable sample of a lap becomes the anchor. It fills its own cell only when
            // it lies exactly on a cell boundary; otherwise FillTo starts from the next cell.
            if (!_hasAnchor)
            {
                // A lap trace never starts near the end of the lap.
                if ((int)x > CoverageEndMinCell) return null;

                _hasAnchor = true;
                _anchorX = x;
                _anchorMs = ms;
                _lastMs = ms;
                _firstSampleX = x;
                _firstSampleMs = ms;

                int cell = (int)x;
                if (cell == x)
                {
                    _current[cell] = ms;
                    _firstFilledCell = cell;
                    _lastFilledCell = cell;
                }

                RecomputeHeldDelta(x, ms);
                // With a best found, RecomputeHeldDelta has just set _heldAtMs to ms, so the age
                // passed is 0 and the raw delta comes back. Otherwise _heldDelta is still null
                // from StartLapTrace, and so is the result.
                return deltaAlreadySet ? null : BoundedHeldDelta(ms - _heldAtMs);
            }

            // Backwards by more than half a lap: ignore the sample.
            if (x < _anchorX - CellCount / 2) return null;

            // The lap clock reset near the line before the lap counter changed: keep
            // counting from where it was, as long as the raw clock keeps rising slowly.
            if (!_earlyReset && ms < _lastMs / 2 && x >= CoverageEndMinCell)
            {
                // Example: with _lastMs 89055, _lastTickStepMs 45 and raw ms 30, the offset is
                // 89070 and this tick reads 89100. After that the raw clock must stay below 44527,
                // half the old time, and rise by at most 1000 ms per tick.
                _earlyReset = true;
                _earlyResetOffsetMs = _lastMs + _lastTickStepMs - ms;
                _earlyResetRawLimitMs = _lastMs / 2;
                _earlyResetLastRawMs = ms;
            }
            else if (_earlyReset)
            {
                // A raw clock that climbs back to half the old time, or jumps too far, ends the
                // early reset. The lap is discarded and cannot be promoted.
                if (ms >= _earlyResetRawLimitMs || ms - _earlyResetLastRawMs > EarlyResetMaxRawStepMs)
                {
                    _lapRejected = true;
                    _lapCorrupted = true;
                    _heldDelta = null;
                    return null;
                }
            }

            // Also applied on the detecting tick, where the raw value was just recorded.
            if (_earlyReset)
            {
                _earlyResetLastRawMs = ms;
                ms += _earlyResetOffsetMs;
            }

            // Outside an early reset, a backwards lap time marks the lap corrupted so it cannot
            // become best. Later ticks still run and are compared to the unchanged _lastMs.
            if (ms < _lastMs)
            {
                _lapCorrupted = true;
                _heldDelta = null;
                return null;
            }

            // Only a rising clock updates the step, so a repeated time keeps the previous step for
            // a later early reset.
            if (ms > _lastMs) _lastTickStepMs = ms - _lastMs;
            _lastMs = ms;

            // Only forward movement extends the trace and recomputes the delta. A standing or
            // slightly backward car keeps its held delta, which BoundedHeldDelta then ages.
            if (x > _anchorX)
            {
                FillTo(x, ms);
                RecomputeHeldDelta(x, ms);
            }

            return deltaAlreadySet ? null : BoundedHeldDelta(ms - _heldAtMs);
        }

        /// <summary>
        /// Returns the held delta unchanged for its first 500 ms of lap time, then adds the excess,
        /// so a stopped car's delta grows. Example: held 200 at lap time 45000 and asked at 47000
        /// gives 200 + (2000 - 500) = 1700.
        /// </summary>
        private int? BoundedHeldDelta(int sinceHeldMs)
        {
            if (!_heldDelta.HasValue) return null;
            int overdueMs = sinceHeldMs - HeldDeltaStaleMs;
            return overdueMs > 0 ? _heldDelta.Value + overdueMs : _heldDelta.Value;
        }

        /// <summary>
        /// Fills each cell after the anchor's cell up to x's cell by linear interpolation, then
        /// moves the anchor to x. Example: anchor 10.5 at 1000 ms and x 12.5 at 1100 ms set cell 11
        /// to 1025 and cell 12 to 1075. Its caller passes x &gt; _anchorX, so spanX is never zero.
        /// </summary>
        private void FillTo(double x, int ms)
        {
            int firstCell = (int)_anchorX + 1;
            int lastCell = (int)x;
            if (lastCell > CellCount) lastCell = CellCount;

            // When both samples fall in the same cell, no cell is crossed and only the anchor
            // moves.
            if (firstCell <= lastCell)
            {
                double spanX = x - _anchorX;
                double spanMs = ms - _anchorMs;
                for (int cell = firstCell; cell <= lastCell; cell++)
                    _current[cell] = _anchorMs + (int)Math.Round((cell - _anchorX) * spanMs / spanX);

                if (_firstFilledCell < 0) _firstFilledCell = firstCell;
                _lastFilledCell = lastCell;
            }

            _anchorX = x;
            _anchorMs = ms;
        }

        /// <summary>
        /// Looks up the best lap's time at x and stores ms minus it, positive when behind. Example:
        /// best 4500 at cell 100 and 4545 at cell 101, with x 100.4 and ms 4600, give 4518 and a
        /// delta of 82. If no best value is found, the previous held delta is kept.
        /// </summary>
        private void RecomputeHeldDelta(double x, int ms)
        {
            if (!_hasBest) return;

            int cell = (int)x;
            int bestMs;
            // Position 1.0 maps to the extra last cell, which has no neighbor to interpolate with.
            if (cell >= CellCount)
            {
                bestMs = _best[CellCount];
                if (bestMs == Unfilled) return;
            }
            else
            {
                int here = _best[cell];
                int next = _best[cell + 1];
                double fraction = x - cell;

                // Cases in order: exactly on a filled cell; between two filled cells; before the
                // best's first filled cell, from the best's first sample; after its last filled
                // cell, toward the best's last sample. The last two require x inside the best's
                // sampled span, which keeps their divisors positive.
                if (here != Unfilled && fraction == 0)
                    bestMs = here;
                else if (here != Unfilled && next != Unfilled)
                    bestMs = here + (int)Math.Round((next - here) * fraction);
                else if (next != Unfilled && cell + 1 == _bestFirstCell && x >= _bestFirstSampleX)
                    bestMs = _bestFirstSampleMs + (int)Math.Round(
                        (next - _bestFirstSampleMs) * (x - _bestFirstSampleX) / (cell + 1 - _bestFirstSampleX));
                else if (here != Unfilled && cell == _bestLastCell && x <= _bestLastSampleX)
                    bestMs = here + (int)Math.Round((_bestLastSampleMs - here) * fraction / (_bestLastSampleX - cell));
                else
                    return;
            }

            _heldDelta = ms - bestMs;
            _heldAtMs = ms;
        }

        /// <summary>
        /// Clears everything tied to the lap in progress, but not the best table, _lastLapCurrent
        /// or _lastConsideredLastLapTime.
        /// </summary>
        private void StartLapTrace()
        {
            ClearArray(_current);
            _firstFilledCell = Unfilled;
            _lastFilledCell = Unfilled;
            _hasAnchor = false;
            _anchorX = 0;
            _anchorMs = 0;
            _lastMs = 0;
            _lastTickStepMs = 0;
            _earlyReset = false;
            _earlyResetOffsetMs = 0;
            _earlyResetRawLimitMs = 0;
            _earlyResetLastRawMs = 0;
            _lapRejected = false;
            _firstSampleX = 0;
            _firstSampleMs = 0;
            _heldDelta = null;
            _heldAtMs = 0;
            _lapPassedThroughPits = false;
            _lapCorrupted = false;
        }

        /// <summary>
        /// Copies the finished trace into the best table when it is clean, covers the lap and
        /// agrees in time with the reported last lap.
        /// </summary>
        private void TryPromoteCurrentToBest(TimeSpan lastLapTime, TimeSpan bestLapTime)
        {
            if (_lastFilledCell < 0 || _firstFilledCell < 0 || _lapPassedThroughPits || _lapCorrupted)
                return;
            if (lastLapTime == TimeSpan.Zero) return;
            // The reported time is remembered before the later checks, so each value is judged at
            // most once; a lap change arriving with an unchanged last lap time promotes nothing.
            if (_lastConsideredLastLapTime.HasValue && lastLapTime == _lastConsideredLastLapTime.Value)
                return;
            _lastConsideredLastLapTime = lastLapTime;

            // Example: a reported 90000 against a trace ending at 89955 differs by 45 ms and
            // passes.
            if (Math.Abs(lastLapTime.TotalMilliseconds - _lastMs) >= PromotionToleranceMs) return;
            if (_firstFilledCell > CoverageStartMaxCell || _lastFilledCell < CoverageEndMinCell) return;

            bool promote = !_hasBest;
            // Ties count, so a lap equal to the reported best replaces the stored trace; a zero
            // reported best never promotes once a best exists.
            if (!promote && bestLapTime != TimeSpan.Zero && lastLapTime <= bestLapTime)
                promote = true;

            if (promote)
            {
                Array.Copy(_current, _best, CellCount + 1);
                _bestFirstSampleX = _firstSampleX;
                _bestFirstSampleMs = _firstSampleMs;
                _bestFirstCell = _firstFilledCell;
                // The anchor is the last accepted sample, later used to interpolate past the
                // best's last filled cell.
                _bestLastSampleX = _anchorX;
                _bestLastSampleMs = _anchorMs;
                _bestLastCell = _lastFilledCell;
                _hasBest = true;
            }
        }

        private static void ClearArray(int[] array)
        {
            for (int i = 0; i < array.Length; i++)
                array[i] = Unfilled;
        }

        /// <summary>
        /// Runs each scenario on fresh instances and returns true only if all pass, stopping at the
        /// first failure.
        /// </summary>
        internal static bool SelfTest()
        {
            return DeltaAppearsInSecondLap(BogusBestTransitionTrackPos, true)
                && DeltaAppearsInSecondLap(null, false)
                && LowRateTrackPosGivesSteadyDelta(LapTimeReset.WithLapChange)
                && LowRateTrackPosGivesSteadyDelta(LapTimeReset.AtLineBetweenPositionUpdates)
                && LowRateTrackPosGivesSteadyDelta(LapTimeReset.OnPositionUpdate)
                && StoppedCarDeltaKeepsGrowing()
                && TimeDropCorruptionRule(0.5f, true, true)
                && TimeDropCorruptionRule(0.99f, false, true)
                && TimeDropCorruptionRule(0.99f, true, false)
                && FalseEarlyResetGivesNoDelta();
        }

        /// <summary>
        /// Traces lap one at 90 s pace (45 ms per cell) and then crosses into lap two, where lap
        /// one becomes the first best. It drives lap two at 89.5 s pace and passes if any tick
        /// yields a delta.
        /// </summary>
        private static bool DeltaAppearsInSecondLap(float? transitionTrackPos, bool transitionMsIsStale)
        {
            var calc = new DeltaCalculator();
            for (int cell = 0; cell < CellCount; cell++)
                calc.Step(1, false, cell / (float)CellCount, (int)(cell * 90000L / CellCount),
                          TimeSpan.Zero, TimeSpan.Zero, false);

            var lastLap = TimeSpan.FromMilliseconds(90000);
            int transitionMs = transitionMsIsStale ? 89900 : 0;
            // Promotion runs on this tick, with the trace ending at 89955 ms against the reported
            // 90000.
            calc.Step(2, false, transitionTrackPos, transitionMs, lastLap, TimeSpan.Zero, false);

            bool sawDelta = false;
            for (int cell = 1; cell < CellCount; cell++)
            {
                int? delta = calc.Step(2, false, cell / (float)CellCount, (int)(cell * 89500L / CellCount),
                                       lastLap, TimeSpan.Zero, false);
                if (delta.HasValue) sawDelta = true;
            }
            return sawDelta;
        }

        /// <summary>
        /// Drives three laps at 60 Hz with positions only every 12th frame. Passes if, on laps two
        /// and three, the delta stays within 20 ms of the expected value and changes only on frames
        /// with a new position.
        /// </summary>
        private static bool LowRateTrackPosGivesSteadyDelta(LapTimeReset reset)
        {
            bool onUpdate = reset == LapTimeReset.OnPositionUpdate;
            double lapMs = onUpdate ? 90050 : 90000;
            double startMs = onUpdate ? 120 : FrameMs / 4;
            double positionLagMs = onUpdate ? 200 : 0;

            var calc = new DeltaCalculator();
            int frames = (int)((startMs + 3 * lapMs) / FrameMs);

            int sampledLap = 0;
            float? sampledPos = null;
            int clockLapAtSample = 0;
            TimeSpan lastLap = TimeSpan.Zero;
            TimeSpan bestLap = TimeSpan.Zero;
            int? previousDelta = null;
            bool checking = false;
            int lapsChecked = 0;
            float? lapStartPos = null;

            for (int frame = 1; frame <= frames; frame++)
            {
                double now = frame * FrameMs;
                if (now < startMs) continue;

                int clockLap = 1 + (int)((now - startMs) / lapMs);
                bool positionChanged = false;

                // Track position only updates every 12th frame.
                if (frame % 12 == 0)
                {
                    double sampleTime = now - positionLagMs;
                    if (sampleTime >= startMs)
                    {
                        int lap = 1 + (int)((sampleTime - startMs) / lapMs);
                        if (lap <= 3)
                        {
                            float pos = (float)((sampleTime - startMs - (lap - 1) * lapMs) / lapMs);
                            if (lap != sampledLap && sampledLap != 0)
                            {
                                // Lap one runs 500 ms long, so lap two is expected 500 ms ahead;
                                // lap three, compared with lap two's promoted trace, is expected
                                // level.
                                lastLap = TimeSpan.FromMilliseconds(lapMs + LapOffsetMs(sampledLap));
                                if (bestLap == TimeSpan.Zero || lastLap < bestLap) bestLap = lastLap;
                                lapStartPos = pos;
                                checking = false;
                            }
                            positionChanged = !sampledPos.HasValue || sampledPos.Value != pos;
                            sampledLap = lap;
                            sampledPos = pos;
                        }
                    }
                    clockLapAtSample = clockLap;
                }

                if (sampledLap == 0 || clockLap > 3) continue;

                // Picks which lap's start the lap clock counts from, per reset mode.
                int timingLap = reset == LapTimeReset.WithLapChange ? sampledLap
                              : reset == LapTimeReset.AtLineBetweenPositionUpdates ? clockLap
                              : clockLapAtSample;
                double timingLapStart = startMs + (timingLap - 1) * lapMs;
                int currentLapMs = (int)(now - timingLapStart) + LapOffsetMs(timingLap);

                int? delta = calc.Step(sampledLap, false, sampledPos, currentLapMs, lastLap, bestLap, false);

                // Checking for a lap starts once the position moves off that lap's first sample.
                if (sampledLap >= 2 && !checking && lapStartPos.HasValue && sampledPos!.Value != lapStartPos.Value)
                {
                    checking = true;
                    lapsChecked++;
                }

                if (checking)
                {
                    int expected = sampledLap == 2 ? -500 : 0;
                    if (!delta.HasValue || Math.Abs(delta.Value - expected) > 20) return false;
                    if (previousDelta.HasValue && previousDelta.Value != delta.Value && !positionChanged)
                        return false;
                }
                previousDelta = delta;
            }
            return lapsChecked == 2;
        }

        private static int LapOffsetMs(int lap)
        {
            return lap == 1 ? FirstLapOffsetMs : 0;
        }

        /// <summary>
        /// Runs lap one at 90 s pace, then lap two with the car standing still from 45 s to 50 s.
        /// Passes if the delta stays in the expected band and grows by at least 1980 ms between 47
        /// s and 49 s.
        /// </summary>
        private static bool StoppedCarDeltaKeepsGrowing()
        {
            const int Frames = 11099;
            const double LapOneStartMs = FrameMs / 4;
            const double LapTwoStartMs = 90000 + FrameMs / 4;

            var calc = new DeltaCalculator();
            var lapTime = TimeSpan.FromMilliseconds(90000);

            int sampledLap = 0;
            float? sampledPos = null;
            float? lapTwoStartPos = null;
            bool checking = false;
            int? deltaAt47s = null;
            int? deltaAt49s = null;

            for (int frame = 1; frame <= Frames; frame++)
            {
                double now = frame * FrameMs;
                int clockLap = now < LapTwoStartMs ? 1 : 2;
                double lapElapsed = now - (clockLap == 1 ? LapOneStartMs : LapTwoStartMs);

                if (frame % 12 == 0)
                {
                    // On lap two the car stands still from 45 s to 50 s.
                    double distanceMs = lapElapsed;
                    if (clockLap == 2)
                        distanceMs = lapElapsed < 45000 ? lapElapsed
                                   : lapElapsed < 50000 ? 45000
                                   : lapElapsed - 5000;
                    float pos = (float)(distanceMs / 90000);
                    if (clockLap == 2 && sampledLap == 1) lapTwoStartPos = pos;
                    sampledLap = clockLap;
                    sampledPos = pos;
                }

                if (sampledLap == 0) continue;

                double lapStart = sampledLap == 1 ? LapOneStartMs : LapTwoStartMs;
                int currentLapMs = (int)(now - lapStart);
                TimeSpan lastLap = sampledLap == 2 ? lapTime : TimeSpan.Zero;
                int? delta = calc.Step(sampledLap, false, sampledPos, currentLapMs, lastLap, lastLap, false);

                if (sampledLap == 2 && !checking && sampledPos!.Value != lapTwoStartPos!.Value)
                    checking = true;

                if (checking)
                {
                    double expected = Math.Min(Math.Max(lapElapsed - 45000, 0), 5000);
                    // The 500 ms lower slack covers the held delta not growing during its first
                    // 500 ms.
                    if (!delta.HasValue || delta.Value > expected + 20 || delta.Value < expected - 500 - 20)
                        return false;
                    if (!deltaAt47s.HasValue && lapElapsed >= 47000) deltaAt47s = delta.Value;
                    if (!deltaAt49s.HasValue && lapElapsed >= 49000) deltaAt49s = delta.Value;
                }
            }
            return deltaAt47s.HasValue && deltaAt49s.HasValue && deltaAt49s.Value - deltaAt47s.Value >= 1980;
        }

        /// <summary>
        /// At cell 1980 lap two's clock drops to 30 ms and starts an early reset; offset 89070
        /// restores 89100, matching the best, so the delta is about zero. The next raw time, 89145,
        /// exceeds the 44527 limit, so the lap must show no later deltas and end corrupted.
        /// </summary>
        private static bool FalseEarlyResetGivesNoDelta()
        {
            var calc = new DeltaCalculator();
            for (int cell = 0; cell < CellCount; cell++)
                calc.Step(1, false, cell / (float)CellCount, (int)(cell * 90000L / CellCount),
                          TimeSpan.Zero, TimeSpan.Zero, false);

            var lapTime = TimeSpan.FromMilliseconds(90000);
            calc.Step(2, false, null, 0, lapTime, lapTime, false);

            bool sawDelta = false;
            for (int cell = 1; cell < CellCount; cell++)
            {
                int ms = cell == 1980 ? 30 : (int)(cell * 90000L / CellCount);
                int? delta = calc.Step(2, false, cell / (float)CellCount, ms, lapTime, lapTime, false);
                if (cell < 1980)
                {
                    sawDelta |= delta.HasValue;
                }
                else if (cell == 1980)
                {
                    if (delta.HasValue && Math.Abs(delta.Value) > 20) return false;
                }
                else if (delta.HasValue)
                {
                    return false;
                }
            }
            return sawDelta && calc._lapCorrupted;
        }

        /// <summary>
        /// Traces one lap with the clock dropped at a given position, either to 50 ms or to 1000 ms
        /// below the previous sample. The lap must become best exactly when it is not corrupted.
        /// Only the near-zero drop at 0.99 counts as an early reset: 0.5 lies before cell 1960, and
        /// a 1000 ms drop is not below half the last time.
        /// </summary>
        private static bool TimeDropCorruptionRule(float dropAtTrackPos, bool dropToNearZero, bool expectCorrupted)
        {
            var calc = new DeltaCalculator();
            bool dropped = false;
            int dropMs = 0;
            int previousMs = 0;

            for (int cell = 0; cell < CellCount; cell++)
            {
                float pos = cell / (float)CellCount;
                int ms = (int)(cell * 90000L / CellCount);
                if (!dropped && cell > 1 && pos >= dropAtTrackPos)
                {
                    int droppedToMs = dropToNearZero ? 50 : previousMs - EarlyResetMaxRawStepMs;
                    dropMs = ms - droppedToMs;
                    dropped = true;
                }
                calc.Step(1, false, pos, ms - dropMs, TimeSpan.Zero, TimeSpan.Zero, false);
                previousMs = ms;
            }

            if (!dropped || calc._lapCorrupted != expectCorrupted) return false;

            var lapTime = TimeSpan.FromMilliseconds(90000);
            // The lap-change tick triggers promotion.
            calc.Step(2, false, 0.0001f, 0, lapTime, lapTime, false);
            return calc._hasBest == !expectCorrupted;
        }
    }
}
