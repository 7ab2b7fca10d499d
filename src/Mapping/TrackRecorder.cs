using System;
using DorriVio.Mapping.Adapters;
using GameReaderCommon;
using SimHub.Plugins;

namespace DorriVio.Mapping
{
    /// <summary>
    /// Records the track outline during a lap.
    /// Detects a lap start via trackPos wrap-around near 1.0 → 0.0, sums X/Y of
    /// the live car position per arc-length bin, and at finish normalizes the average
    /// into the 200-point (x,y) pair format. Index 0 of Points is the start/finish bin.
    /// Resets to idle on Reset (caller-driven).
    ///
    /// Closure correction: for adapters that estimate their position, the drift
    /// between the first recorded sample and the sample at the closing line crossing
    /// is ramped across all bins so the outline connects, but only when both
    /// samples fall into bin 0.
    /// </summary>
    internal sealed class TrackRecorder
    {
        public const int BinCount = 200;
        public const int PointFloatCount = 400;
        public const int SectorBoundaryCount = 3;
        public const int StartFinishIndex = 0;

        private const float LineCrossingHighTrackPos = 0.9f;
        private const float LineCrossingLowTrackPos = 0.1f;
        private const int ReadyFillPercent = 95;

        private readonly double[] _sumX = new double[BinCount];
        private readonly double[] _sumY = new double[BinCount];
        private readonly int[] _count = new int[BinCount];
        private readonly float[] _points = new float[PointFloatCount];
        private readonly int?[] _sectorBoundaries = new int?[SectorBoundaryCount];

        private int _filledBins;
        private bool _started;
        private bool _lapCompletedSinceStart;
        private float? _lastTrackPos;
        private bool _ready;
        private int _version;
        private int _lastSectorIndex = -1;

        // Captured frame metadata (set once when finalized). Cleared on Reset.
        private TrackFrame _frame;
        private bool _hasFrame;

        // Closure-correction state: the world position of the first recorded bin
        // and of the bin recorded at the closing line crossing. Both are cleared
        // by ClearBins so a new recording starts fresh.
        private bool _hasClosureStart;
        private double _closureStartX;
        private double _closureStartY;
        private int _closureStartBin;
        private bool _hasClosureEnd;
        private double _closureEndX;
        private double _closureEndY;
        private int _closureEndBin;

        // Re-captured from the active adapter on each RecordTick.
        private bool _recordingEstimatesPosition;
        private bool _recordingMirrorY;

        public bool Ready { get { return _ready; } }
        public bool Started { get { return _started; } }
        public int Version { get { return _version; } }

        public float[] Points
        {
            get
            {
                // The internal array is returned without a copy, so callers see later changes and
                // must not write to it.
                return _points;
            }
        }

        public TrackFrame? Frame
        {
            get
            {
                if (!_ready || !_hasFrame) return null;
                return _frame;
            }
        }

        public int?[] SectorBoundaries
        {
            get
            {
                return _sectorBoundaries;
            }
        }

        public int FillPercent
        {
            get
            {
                // Integer division rounds down, e.g. 189 of 200 bins gives 94, which stays below
                // the 95% threshold.
                return _filledBins * 100 / BinCount;
            }
        }

        public void Reset()
        {
            ClearBins();
            _started = false;
            _lapCompletedSinceStart = false;
            _lastTrackPos = null;
            _lastSectorIndex = -1;
            _ready = false;
            _hasFrame = false;
            // Version increases on every state change so consumers can detect that Points or Frame
            // changed.
            _version++;
        }

        public void LoadFromStore(float[] points400, int?[] sectorBoundaries, TrackFrame? frame)
        {
            _hasFrame = frame != null;
            if (frame != null) _frame = frame.Value;
            // The caller must pass at least 400 floats and 3 sector entries; the bins are left
            // untouched since nothing is recorded while ready.
            Array.Copy(points400, _points, PointFloatCount);
            for (int i = 0; i < SectorBoundaryCount; i++) _sectorBoundaries[i] = sectorBoundaries[i];
            _ready = true;
            _started = false;
            _version++;
        }

        private void ClearBins()
        {
            for (int i = 0; i < BinCount; i++)
            {
                _sumX[i] = 0;
                _sumY[i] = 0;
                _count[i] = 0;
            }
            _filledBins = 0;
            _sectorBoundaries[0] = null;
            _sectorBoundaries[1] = null;
            _sectorBoundaries[2] = null;
            _hasClosureStart = false;
            _hasClosureEnd = false;
            _closureStartBin = 0;
            _closureEndBin = 0;
        }

        private void AbortInProgressRecording()
        {
            ClearBins();
            _started = false;
            _lapCompletedSinceStart = false;
        }

        public void RecordTick(float? trackPos, int currentSectorIndexBase1, bool inPitLane, bool inPit, IGameAdapter adapter, PluginManager pm, GameData data)
        {
            // Once ready, whether finalized or loaded, ticks are ignored until Reset.
            if (_ready) return;

            if (!trackPos.HasValue)
            {
                // Forgetting the last position means a lost signal can never pair with a later
                // sample into a false crossing.
                _lastTrackPos = null;
                return;
            }

            float currentTrackPos = trackPos.Value;
            _recordingEstimatesPosition = adapter.EstimatesPosition;
            _recordingMirrorY = adapter.MirrorY;

            // Estimating adapters abort the current attempt when the car enters the
            // pits; the next line crossing starts a fresh recording.
            if (_started && _recordingEstimatesPosition && (inPitLane || inPit))
            {
                AbortInProgressRecording();
                _lastTrackPos = currentTrackPos;
                _lastSectorIndex = currentSectorIndexBase1;
                return;
            }

            // Non-estimating adapters keep recording through pit visits; the
            // inPitLane/inPit filters below keep pit samples out of _sumX/_sumY.

            bool lineCrossed = _lastTrackPos.HasValue
                && _lastTrackPos.Value >= LineCrossingHighTrackPos
                && currentTrackPos <= LineCrossingLowTrackPos
                && currentTrackPos < _lastTrackPos.Value
                && !inPitLane
                && !inPit;
            bool wasStarted = _started;

            if (!_started)
            {
                if (!lineCrossed)
                {
                    _lastTrackPos = currentTrackPos;
                    _lastSectorIndex = currentSectorIndexBase1;
                    return;
                }

                _started = true;
                // Bins gathered before the first crossing are dropped, so bin 0 always begins at
                // the line.
                ClearBins();
                _sectorBoundaries[0] = 0;
                // The adapter's own accumulated state is restarted at the same moment so its
                // estimated positions share the line as their origin.
                adapter.ResetTrackRecording();
                _lastSectorIndex = currentSectorIndexBase1;
            }

            bool legalLineCross = false;
            // The crossing that sets _started is not counted as legal, so the closing sample and
            // lap completion come only from a later crossing.
            if (wasStarted && lineCrossed)
            {
                legalLineCross = true;
            }

            double worldX;
            double worldY;
            if (!inPitLane && !inPit && adapter.TryGetXY(pm, data, out worldX, out worldY))
            {
                int bin = BinFor(currentTrackPos);
                FillBin(bin, worldX, worldY);
                // Only the first sample of the recording is kept, and it is cleared by ClearBins
                // on restart or abort.
                if (!_hasClosureStart)
                {
                    _closureStartX = worldX;
                    _closureStartY = worldY;
                    _closureStartBin = bin;
                    _hasClosureStart = true;
                }
                // closureEnd: the sample recorded at the closing line crossing.
                if (legalLineCross && !_hasClosureEnd)
                {
                    _closureEndX = worldX;
                    _closureEndY = worldY;
                    _closureEndBin = bin;
                    _hasClosureEnd = true;
                }
            }

            // Only a forward 1→2 or 2→3 step records a boundary, so jumping back or skipping a
            // sector leaves the boundary unchanged; a later forward step overwrites it.
            if (_lastSectorIndex == 1 && currentSectorIndexBase1 == 2)
            {
                _sectorBoundaries[1] = BinFor(currentTrackPos);
            }
            else if (_lastSectorIndex == 2 && currentSectorIndexBase1 == 3)
            {
                _sectorBoundaries[2] = BinFor(currentTrackPos);
            }
            _lastSectorIndex = currentSectorIndexBase1;

            _lastTrackPos = currentTrackPos;

            if (legalLineCross)
            {
                _lapCompletedSinceStart = true;
                // For estimating adapters, a closing crossing with less than 95% coverage discards
                // the whole lap instead of waiting to fill more bins on a second lap.
                if (_recordingEstimatesPosition && FillPercent < ReadyFillPercent)
                {
                    AbortInProgressRecording();
                    return;
                }
            }

            // Non-estimating adapters may keep filling after the first crossing and finalize
            // mid-lap once coverage reaches 95%, e.g. 190 of 200 bins.
            if (_lapCompletedSinceStart && FillPercent >= ReadyFillPercent)
            {
                FinalizeRecording();
            }
        }

        private void FillBin(int bin, double x, double y)
        {
            if (_count[bin] == 0)
            {
                _filledBins++;
            }
            _sumX[bin] += x;
            _sumY[bin] += y;
            _count[bin]++;
        }

        private static int BinFor(float trackPos)
        {
            // trackPos 0.0–1.0 maps to 200 equal bins, e.g. 0.4975 gives bin 99; 1.0 and values
            // outside the range are clamped to 0..199.
            int bin = (int)(trackPos * BinCount);
            if (bin < 0) bin = 0;
            else if (bin >= BinCount) bin = BinCount - 1;
            return bin;
        }

        /// <summary>
        /// Applies a per-bin alpha-ramped shift so the outline reads as a closed loop.
        /// alpha[i] = i / count, so bin 0 is unchanged while the last bin receives
        /// nearly the full (driftX, driftY) shift.
        /// </summary>
        internal static void ApplyClosureCorrection(double[] avgX, double[] avgY, int count, double driftX, double driftY)
        {
            for (int i = 0; i < count; i++)
            {
                // alpha stays below 1, so the last bin (199) receives 199/200 of the drift and bin
                // 0 receives none.
                double alpha = (double)i / count;
                avgX[i] -= driftX * alpha;
                avgY[i] -= driftY * alpha;
            }
        }

        private void FinalizeRecording()
        {
            // Step 1: per-bin average.
            for (int i = 0; i < BinCount; i++)
            {
                if (_count[i] > 0)
                {
                    _sumX[i] /= _count[i];
                    _sumY[i] /= _count[i];
                }
            }

            // Step 2: interpolate any empty bins circularly, before closure correction.
            InterpolateEmptyBinsCircularly(_sumX, _sumY, _count, BinCount);

            // Step 3: closure correction, only for estimating adapters and only when
            // both closure samples landed in bin 0. driftX/Y are signed end-minus-start.
            if (_recordingEstimatesPosition
                && _hasClosureStart
                && _hasClosureEnd
                && _closureStartBin == 0
                && _closureEndBin == 0)
            {
                double driftX = _closureEndX - _closureStartX;
                double driftY = _closureEndY - _closureStartY;
                // With no drift, the correction would be a no-op, so it is skipped.
                if (driftX != 0 || driftY != 0)
                {
                    ApplyClosureCorrection(_sumX, _sumY, BinCount, driftX, driftY);
                }
            }

            // Step 4: mirror-Y for adapters whose world frame is mirrored.
            if (_recordingMirrorY)
            {
                // Mirroring happens after closure correction, so the drift was measured and
                // removed in the unmirrored frame.
                for (int i = 0; i < BinCount; i++) _sumY[i] = -_sumY[i];
            }

            // Normalize the corrected averages into _points and capture the frame.
            _frame = TrackNormalization.NormalizeToScreen(_sumX, _sumY, BinCount, _points);
            _hasFrame = true;

            _ready = true;
            _version++;
        }

        internal static void InterpolateEmptyBinsCircularly(double[] avgX, double[] avgY, int[] counts, int binCount)
        {
            int firstFilledIdx = -1;
            for (int i = 0; i < binCount; i++)
            {
                if (counts[i] > 0) { firstFilledIdx = i; break; }
            }
            // With no filled bins there is nothing to interpolate from, and the arrays are left as
            // they are.
            if (firstFilledIdx < 0) return;

            int prevFilled = firstFilledIdx;
            for (int step = 0; step < binCount; step++)
            {
                int idx = (firstFilledIdx + step) % binCount;
                if (counts[idx] > 0)
                {
                    prevFilled = idx;
                    continue;
                }
                int gap = 1;
                int next = (idx + 1) % binCount;
                // Cannot loop forever: the scan started at a filled bin, so walking forward
                // circularly always reaches one before returning to idx.
                while (counts[next] == 0) { gap++; next = (next + 1) % binCount; }
                for (int offset = 0; offset < gap; offset++)
                {
                    // Writes start after prevFilled, which equals idx - 1 here because every
                    // earlier bin is already filled or was just filled.
                    int writeIdx = (prevFilled + 1 + offset) % binCount;
                    // The gap is split evenly between the two filled neighbours, e.g. a gap of 3
                    // gets t = 0.25, 0.5, 0.75.
                    double t = (double)(offset + 1) / (gap + 1);
                    avgX[writeIdx] = avgX[prevFilled] + (avgX[next] - avgX[prevFilled]) * t;
                    avgY[writeIdx] = avgY[prevFilled] + (avgY[next] - avgY[prevFilled]) * t;
                    // Marking the written bins as filled means the outer loop skips them and
                    // treats the last one as prevFilled, so each gap is filled exactly once.
                    counts[writeIdx] = 1;
                }
            }
        }
    }
}
