using System;
using DorriVio.Mapping.Adapters;
using DorriVio.Packets;
using GameReaderCommon;
using SimHub.Plugins;

namespace DorriVio.Mapping
{
    internal sealed class PitLaneRecorder
    {
        /// <summary>Outcome of offering a finished visit to the store. The caller logs the reason;
        /// the recorder itself never logs.</summary>
        public enum Outcome : byte
        {
            /// <summary>Nothing was finished.</summary>
            None,
            Accepted,
            NoSamples,
            SpanTooShort,
            SpanTooLong,
            FillTooLow,
            OutOfFrame,
            /// <summary>The visit was broken off (position jump, lost track position or changed source);
            /// the partial window is discarded.</summary>
            Aborted,
            /// <summary>The visit's ends lie too far from the known pit entry and exit.</summary>
            Truncated,
            /// <summary>World closure distance exceeded 10% of the lane length; visit discarded.</summary>
            ClosureTooLarge
        }

        public const int BinCount = PitGeometryStore.Lane.PerLapBinCount; // 1000
        public const int PointCount = PitGeometryStore.Lane.FixedPointCount; // 40
        public const int FloatCount = PitGeometryStore.Lane.WorldFloatCount; // 80
        public const int MinSpanBins = 5; // 0.005
        public const int MaxSpanBins = 200; // 0.2
        public const int MinFillPercent = 60;
        public const float TeleportJump = 0.02f;
        public const float EndTolerance = 0.02f; // the same modulo-1 distance TeleportJump uses: consecutive
                                                 // bins are 0.001 apart, so this is +/-20 bins
        public const float StillSpeedKmh = 5f;
        public const double MaxLaneSpeedMs = 250.0 / 3; // 300 kph
        public const double MinJumpM = 25; // floor for short intervals
        /// <summary>
        /// A visit recorded from estimated positions may be closed onto the ribbon when the gap
        /// between its end and the ribbon is at most this fraction of the lane length; larger gaps
        /// discard the visit.
        /// </summary>
        public const double MaxClosureFraction = 0.1;

        private readonly double[] _sumX = new double[BinCount]; // current visit, indexed [0,1000)
        private readonly double[] _sumY = new double[BinCount];
        private readonly int[] _count = new int[BinCount];
        private readonly double[] _laneX = new double[MaxSpanBins + 1];
        private readonly double[] _laneY = new double[MaxSpanBins + 1];
        private readonly int[] _laneCount = new int[MaxSpanBins + 1];
        private readonly double[] _candidate = new double[FloatCount];
        // the accepted lane's world points as x, y pairs
        private readonly double[] _world = new double[FloatCount];

        // the accepted lane
        private bool _hasLane;
        private float _from;
        private float _to;
        // the visit in progress; _visitOutline != null when positions are estimated and anchored to the ribbon
        private bool _visit;
        private bool _visitHasSample;
        private int _fromBin;
        private int _maxOffset;
        private float _lastTp;
        private bool _hasLastXY;
        private double _lastX;
        private double _lastY;
        private double _lastXYTimeS;
        // last-call carriers; valid whenever _prevKnown is true
        private bool _prevKnown;
        private bool _prevInLane;
        private bool _prevInPit;
        private float _prevTp;

        private float[] _visitOutline; // the outline handed in by the visit-opening call
        private bool _anchored; // the visit's anchor offset was measured on its first sample
        private double _anchorDx; // ribbon point minus raw world, fixed for the rest of the visit
        private double _anchorDy;
        private bool _learnedSinceReset;

        public int Version { get; private set; }
        public bool Dirty { get; private set; } // the lane changed since the last snapshot; cleared by TakeSnapshotForSave
        public bool HasLane { get { return _hasLane; } }
        public float From { get { return _from; } }
        public float To { get { return _to; } }

        /// <summary>
        /// Span and fill of the most recently finished visit (0 while a visit is open or before
        /// any). Unchanged by Seed/Reset.
        /// </summary>
        public int LastSpanBins { get; private set; }

        public int LastFillPercent { get; private set; }

        /// <summary>Closure gap of the most recent estimated visit as a percentage of its length; -1 when none.</summary>
        public double LastClosurePercent { get; private set; } = -1;

        public void Reset()
        {
            bool hadLane = _hasLane;
            _visit = false;
            _prevKnown = false;
            _hasLane = false;
            _learnedSinceReset = false;
            Dirty = false;
            // Version moves only when a held lane is dropped, so consumers redraw only on a real
            // change.
            if (hadLane) Version++;
        }

        public void Seed(PitGeometryStore.Lane lane)
        {
            // A seed is ignored after a lane has been learned since the last Reset, and when it is
            // malformed. Seeding does not set Dirty, since the lane already came from storage.
            if (lane == null || _learnedSinceReset || !IsUsable(lane)) return;
            Array.Copy(lane.World, _world, FloatCount);
            _from = lane.From;
            _to = lane.To;
            _hasLane = true;
            Version++;
        }

        internal static bool IsUsable(PitGeometryStore.Lane lane)
        {
            // A usable lane has exactly 80 finite values, valid end positions and a non-empty
            // span.
            if (lane.World == null || lane.World.Length != FloatCount || !PitGeometry.IsUsable(lane.From) ||
                !PitGeometry.IsUsable(lane.To) || lane.From == lane.To)
                return false;
            for (int i = 0; i < FloatCount; i++)
            {
                double v = lane.World[i];
                if (double.IsNaN(v) || double.IsInfinity(v)) return false;
            }
            return true;
        }

        public PitGeometryStore.Lane TakeSnapshotForSave()
        {
            // Dirty is cleared even when there is no lane, so a dropped lane is not saved again.
            Dirty = false;
            if (!_hasLane) return null;
            // The snapshot gets its own copy, so later learning cannot change a lane that is
            // waiting to be saved.
            var world = new double[FloatCount];
            Array.Copy(_world, world, FloatCount);
            return new PitGeometryStore.Lane(_from, _to, world);
        }

        public bool TryWriteNormalized(TrackFrame frame, float[] outFlat)
        {
            if (!_hasLane) return false;
            return Normalize(_world, frame, outFlat);
        }

        private static bool Normalize(double[] world, TrackFrame frame, float[] outFlat)
        {
            for (int i = 0; i < PointCount; i++)
            {
                double sx, sy;
                frame.Map(world[2 * i], world[2 * i + 1], out sx, out sy);
                float fx = (float)sx, fy = (float)sy;
                // The negated comparisons also reject NaN. A failure part-way may leave outFlat
                // partly written.
                if (!(fx >= 0f) || !(fx <= 1f) || !(fy >= 0f) || !(fy <= 1f)) return false;
                if (outFlat != null)
                {
                    outFlat[2 * i] = fx;
                    outFlat[2 * i + 1] = fy;
                }
            }
            return true;
        }

        /// <summary>
        /// Per-tick entry point: reads the adapter's position only while a visit is open or about to
        /// open, and resets an estimating adapter's recording when a visit opens.
        /// </summary>
        public Outcome RecordTick(float? trackPos, bool inPitLane, bool inPit, float? speedKmh, double nowS,
            TrackFrame? frame, float[] outline, float? pitEntryPos, float? pitExitPos, IGameAdapter adapter,
            PluginManager pm, GameData data)
        {
            bool estimates = adapter != null && adapter.EstimatesPosition;
            // An estimating adapter without a full 200-point outline (400 floats) gets no frame,
            // so nothing is read, reset or recorded and any open visit is dropped by Step.
            if (adapter == null || estimates && (outline == null || outline.Length < TrackMapPacket.PointFloatCount))
                frame = null;
            bool gotXY = false;
            double x = 0, y = 0;
            if (frame.HasValue && trackPos.HasValue && inPitLane)
            {
                // The adapter is read only while a visit is open or this tick opens one, so
                // TryGetXY is never called outside a visit.
                bool opens = OpensVisit(trackPos.Value);
                if (_visit || opens)
                {
                    // The estimating adapter's recording is reset once per opened visit, before
                    // the first position of that visit is read.
                    if (estimates && opens) adapter.ResetTrackRecording();
                    gotXY = adapter.TryGetXY(pm, data, out x, out y);
                }
            }
            return Step(trackPos, inPitLane, inPit, speedKmh, nowS, frame, adapter != null && adapter.MirrorY,
                gotXY, x, y, pitEntryPos, pitExitPos, estimates ? outline : null);
        }

        private bool OpensVisit(float tp)
        {
            // A visit opens only on the tick the car enters the lane from the track: the previous
            // tick must be known, outside both lane and box, and within TeleportJump of this one.
            // A car that starts in the box, comes straight out of the box, or jumps into the lane
            // opens nothing.
            return !_visit && _prevKnown && !_prevInLane && !_prevInPit &&
                Math.Abs(Offset(tp, _prevTp)) <= TeleportJump;
        }

        internal Outcome Step(float? trackPos, bool inPitLane, bool inPit, float? speedKmh, double nowS,
            TrackFrame? frame, bool mirrorY, bool gotXY, double x, double y, float? pitEntryPos = null,
            float? pitExitPos = null, float[] outline = null)
        {
            // Non-finite positions are treated as missing so they never reach the bin sums or the
            // jump check.
            if (gotXY && (double.IsNaN(x) || double.IsInfinity(x) || double.IsNaN(y) || double.IsInfinity(y)))
                gotXY = false;
            // A mirroring adapter reports y flipped; it is flipped back before any use.
            if (gotXY && mirrorY) y = -y;
            bool moving = speedKmh.HasValue && speedKmh.Value >= StillSpeedKmh;
            // Without a frame no world point can be mapped, so any open visit is dropped silently
            // (None, not Aborted) and the next tick cannot open one.
            if (!frame.HasValue)
            {
                _visit = false;
                _prevKnown = false;
                return Outcome.None;
            }
            // Losing the track position ends an open visit as Aborted; the previous tick is
            // forgotten so the next one cannot open a visit either.
            if (!trackPos.HasValue)
            {
                bool wasVisit = _visit;
                _visit = false;
                _prevKnown = false;
                return wasVisit ? Outcome.Aborted : Outcome.None;
            }
            float tp = trackPos.Value;
            var outcome = Outcome.None;
            if (_visit)
            {
                // Leaving the lane is the only way a visit is finished and judged; every other end
                // discards it.
                if (!inPitLane)
                {
                    _visit = false;
                    outcome = Finish(frame.Value, pitEntryPos, pitExitPos);
                }
                else if ((outline != null) != (_visitOutline != null))
                {
                    _visit = false;
                    outcome = Outcome.Aborted;
                }
                else
                {
                    // Anchoring happens before the jump check, so the estimated point is compared
                    // with the previous anchored point in the same shifted frame.
                    if (gotXY && _visitOutline != null) Anchor(frame.Value, tp, ref x, ref y);
                    // Either a track-position jump over TeleportJump (20 bins) or a world jump
                    // faster than MaxJumpM allows breaks the visit off, for example a trip to the
                    // garage and back.
                    if (Math.Abs(Offset(tp, _lastTp)) > TeleportJump || WorldJump(gotXY, x, y, nowS))
                    {
                        _visit = false;
                        outcome = Outcome.Aborted;
                    }
                    else if (!Sample(tp, gotXY && moving, x, y))
                    {
                        _visit = false;
                        outcome = Outcome.SpanTooLong;
                    }
                }
            }
            else if (inPitLane && OpensVisit(tp))
            {
                // The previous visit's Last* statistics are cleared only here, so they stay
                // readable after a finish until the next visit opens.
                _visit = true;
                _visitHasSample = false;
                _hasLastXY = false;
                _visitOutline = outline;
                _anchored = false;
                LastSpanBins = 0;
                LastFillPercent = 0;
                LastClosurePercent = -1;
                if (gotXY && _visitOutline != null) Anchor(frame.Value, tp, ref x, ref y);
                Sample(tp, gotXY && moving, x, y);
            }
            // The last world point is refreshed even when the sample was skipped for low speed, so
            // the jump limit always measures from the most recent position.
            if (_visit && gotXY)
            {
                _hasLastXY = true;
                _lastX = x;
                _lastY = y;
                _lastXYTimeS = nowS;
            }
            // The _prev* fields are updated on every tick that has a frame and a position;
            // OpensVisit depends on them.
            if (_visit) _lastTp = tp;
            _prevKnown = true;
            _prevInLane = inPitLane;
            _prevInPit = inPit;
            _prevTp = tp;
            return outcome;
        }

        // estimated positions are shifted so that the visit's first sample lies on the ribbon
        private void Anchor(TrackFrame frame, float tp, ref double x, ref double y)
        {
            // The offset is measured once, on the first position of the visit, and then kept
            // fixed, so the estimated path keeps its own shape and only its origin is moved onto
            // the ribbon.
            if (!_anchored)
            {
                double rx, ry;
                RibbonWorld(_visitOutline, frame, tp, out rx, out ry);
                _anchorDx = rx - x;
                _anchorDy = ry - y;
                _anchored = true;
            }
            x += _anchorDx;
            y += _anchorDy;
        }

        // point on the 200-point screen ribbon at track position p, linearly interpolated
        internal static void Ribbon(float[] points, double p, out double x, out double y)
        {
            // The ribbon has 200 points; for example p = 0.4975 gives d = 99.5, the midpoint
            // between points 99 and 100. p near 1 wraps from point 199 back to point 0.
            double d = Wrap(p) * TrackMapPacket.PointCount;
            // The modulo guards d == 200, which can occur when Wrap rounds a value just below 1 up
            // to 1.
            int i = (int)d % TrackMapPacket.PointCount;
            int j = (i + 1) % TrackMapPacket.PointCount;
            double t = d - Math.Floor(d);
            x = points[2 * i] + (points[2 * j] - points[2 * i]) * t;
            y = points[2 * i + 1] + (points[2 * j + 1] - points[2 * i + 1]) * t;
        }

        private static void RibbonWorld(float[] points, TrackFrame frame, double p, out double x, out double y)
        {
            double sx, sy;
            Ribbon(points, p, out sx, out sy);
            frame.Unmap(sx, sy, out x, out y);
        }

        private bool WorldJump(bool gotXY, double x, double y, double nowS)
        {
            if (!gotXY || !_hasLastXY) return false;
            double dx = x - _lastX, dy = y - _lastY;
            // The limit grows with elapsed time, with a floor of MinJumpM. At 60 Hz, 1/60 s gives
            // 1.39 m, so the 25 m floor applies; at 1 s it is 83.3 m.
            double limit = MaxJumpM(Math.Max(0, nowS - _lastXYTimeS));
            return dx * dx + dy * dy > limit * limit;
        }

        // false when the visit ran past MaxSpanBins; samples behind the start are ignored
        private bool Sample(float tp, bool use, double x, double y)
        {
            if (!use) return true;
            int bin = BinFor(tp);
            if (!_visitHasSample)
            {
                _visitHasSample = true;
                _fromBin = bin;
                _maxOffset = 0;
                // Only the 201 bins the visit can reach are cleared, not all 1000. The clear wraps
                // around the bin ring.
                for (int i = 0; i <= MaxSpanBins; i++)
                {
                    int k = (bin + i) % BinCount;
                    _sumX[k] = 0;
                    _sumY[k] = 0;
                    _count[k] = 0;
                }
            }
            // Offset counts bins forward from the first sample, modulo 1000, so a lane that
            // crosses the start/finish line stays contiguous. For example first bin 955 and bin 40
            // give offset 85.
            int offset = (bin - _fromBin + BinCount) % BinCount;
            // Offsets of 500 or more are taken as behind the start, for example a roll-back, and
            // are ignored rather than ending the visit.
            if (offset >= BinCount / 2) return true;
            // Offsets from 201 to 499 mean the visit is longer than MaxSpanBins; Step then ends it
            // as SpanTooLong.
            if (offset > MaxSpanBins) return false;
            _sumX[bin] += x;
            _sumY[bin] += y;
            _count[bin]++;
            if (offset > _maxOffset) _maxOffset = offset;
            return true;
        }

        private Outcome Finish(TrackFrame frame, float? pitEntryPos, float? pitExitPos)
        {
            // NoSamples means no tick was both moving and had a world position, for example when
            // the speed was always missing.
            if (!_visitHasSample) return Outcome.NoSamples;
            int span = _maxOffset;
            int bins = span + 1;
            int filled = 0;
            // Each bin's samples are averaged into one point per bin, so a long stay in one bin
            // weighs no more than a short pass through another.
            for (int i = 0; i < bins; i++)
            {
                int k = (_fromBin + i) % BinCount;
                int n = _count[k];
                if (n > 0)
                {
                    _laneX[i] = _sumX[k] / n;
                    _laneY[i] = _sumY[k] / n;
                    _laneCount[i] = 1;
                    filled++;
                }
                else
                {
                    _laneCount[i] = 0;
                }
            }
            LastSpanBins = span;
            // Integer percent. For example 51 filled out of 101 bins gives 50.
            LastFillPercent = filled * 100 / bins;
            if (span < MinSpanBins) return Outcome.SpanTooShort;
            // This is compared by cross-multiplying to avoid rounding: filled/bins must be at
            // least 60%. A 0.004 step fills about one bin in four and fails.
            if (filled * 100 < MinFillPercent * bins) return Outcome.FillTooLow;
            // Gaps between filled bins are filled in before resampling. The start bin is always
            // filled because the first sample sets _fromBin, and the bin at span is always filled
            // because it set _maxOffset.
            TrackRecorder.InterpolateEmptyBinsCircularly(_laneX, _laneY, _laneCount, bins);
            // The ends are the centres of their bins. For example bin 955 gives 0.9555. To wraps
            // modulo 1, so To < From when the lane crosses the line.
            float from = (float)((_fromBin + 0.5) / BinCount);
            float to = (float)(((_fromBin + span) % BinCount + 0.5) / BinCount);
            // The ends are checked against the pit entry and exit only when both are known; a
            // visit short by more than 20 bins at either end is discarded.
            if (pitEntryPos.HasValue && pitExitPos.HasValue &&
                (Math.Abs(Offset(from, pitEntryPos.Value)) > EndTolerance ||
                 Math.Abs(Offset(to, pitExitPos.Value)) > EndTolerance))
                return Outcome.Truncated;
            // Estimated visits must end on the ribbon; this runs before resampling because it
            // corrects _laneX/_laneY in place.
            if (_visitOutline != null && !CloseOnRibbon(frame, to, span)) return Outcome.ClosureTooLarge;
            for (int i = 0; i < PointCount; i++)
            {
                // The span is resampled to 40 evenly spaced points. For example with span 140,
                // point i sits at bin i*140/39, and point 39 sits exactly on bin 140.
                double pos = (double)i * span / (PointCount - 1);
                int lo = (int)pos;
                if (lo >= span)
                {
                    _candidate[2 * i] = _laneX[span];
                    _candidate[2 * i + 1] = _laneY[span];
                }
                else
                {
                    double t = pos - lo;
                    _candidate[2 * i] = _laneX[lo] + (_laneX[lo + 1] - _laneX[lo]) * t;
                    _candidate[2 * i + 1] = _laneY[lo] + (_laneY[lo + 1] - _laneY[lo]) * t;
                }
            }
            // A candidate is adopted only if every point maps into [0,1] on screen. A rejected
            // visit of any kind leaves the held lane, Version and Dirty untouched.
            if (!Normalize(_candidate, frame, null)) return Outcome.OutOfFrame;
            Array.Copy(_candidate, _world, FloatCount);
            _from = from;
            _to = to;
            _hasLane = true;
            // Once a lane has been learned, later Seed calls are ignored until Reset, so a saved
            // lane never overwrites a fresher one.
            _learnedSinceReset = true;
            Dirty = true;
            Version++;
            return Outcome.Accepted;
        }

        // pulls the lane's end onto the ribbon at `to`; false when the gap is too large
        private bool CloseOnRibbon(TrackFrame frame, float to, int span)
        {
            // The lane length is the polyline length over the averaged bins, in world units.
            int bins = span + 1;
            double length = 0;
            for (int i = 0; i < span; i++)
                length += Dist(_laneX[i], _laneY[i], _laneX[i + 1], _laneY[i + 1]);
            double rx, ry;
            RibbonWorld(_visitOutline, frame, to, out rx, out ry);
            double dx = _laneX[span] - rx, dy = _laneY[span] - ry;
            double closure = Math.Sqrt(dx * dx + dy * dy);
            // A zero-length or NaN length cannot give a ratio, so the visit is refused.
            if (!(length > 0))
            {
                LastClosurePercent = -1;
                return false;
            }
            LastClosurePercent = closure * 100 / length;
            // The gap must be at most 10% of the lane length. For example a 1.5 m gap on a 300 m
            // lane is 0.5% and is closed; 40 m on 300 m is refused.
            if (closure > MaxClosureFraction * length) return false;
            // The whole end gap is passed as a correction scaled by bins/span (for example
            // 141/140).
            TrackRecorder.ApplyClosureCorrection(_laneX, _laneY, bins, dx * bins / span, dy * bins / span);
            return true;
        }

        private static int BinFor(float trackPos)
        {
            int bin = (int)(trackPos * BinCount);
            if (bin < 0) bin = 0;
            else if (bin >= BinCount) bin = BinCount - 1;
            return bin;
        }

        // signed distance from reference to v on the unit circle, in (-0.5, 0.5]
        private static float Offset(float v, float reference)
        {
            // This maps the difference onto (-0.5, 0.5]. For example v = 0.02 and reference = 0.98
            // give 0.04, not -0.96.
            float d = v - reference;
            while (d > 0.5f) d--;
            while (d <= -0.5f) d++;
            return d;
        }

        private const float Kmh = 60f; // test driving speed

        // elliptical-oval centerline (x = cx + rx*cos(angle), y = cy + ry*sin(angle), angle = 2*pi*p),
        // with a lane depression toward the centre -- synthetic, for the self-test only.
        private const double OvalCx = 1000.0;
        private const double OvalCy = -500.0;
        private const double OvalRx = 400.0;
        private const double OvalRy = 150.0;

        /// <summary>
        /// The world-jump limit the recorder applies over the time since the last world sample,
        /// never below <see cref="MinJumpM"/>.
        /// </summary>
        public static double MaxJumpM(double dtS)
        {
            double limit = MaxLaneSpeedMs * dtS;
            return limit > MinJumpM ? limit : MinJumpM;
        }
        private static void Oval(double p, out double x, out double y)
        {
            double a = 2 * Math.PI * p;
            x = OvalCx + OvalRx * Math.Cos(a);
            y = OvalCy + OvalRy * Math.Sin(a);
        }
        // lane depression peaks mid-lane, zero at both ends so the segment junctions stay continuous
        private static void Lane(double from, double span, double depth, double p, out double x, out double y)
        {
            // The local position is wrapped so that a test lane crossing p = 0 keeps rising from
            // its start.
            double local = (p - from) % 1.0;
            if (local < 0) local += 1.0;
            local /= span;
            double d = depth * Math.Sin(Math.PI * Math.Min(1.0, Math.Max(0.0, local)));
            double ox, oy;
            Oval(p, out ox, out oy);
            x = OvalCx + (ox - OvalCx) * (1.0 - d);
            y = OvalCy + (oy - OvalCy) * (1.0 - d);
        }
        private static TrackFrame OvalFrame(float[] points)
        {
            double[] ox = new double[TrackMapPacket.PointCount], oy = new double[TrackMapPacket.PointCount];
            for (int i = 0; i < TrackMapPacket.PointCount; i++) Oval((double)i / TrackMapPacket.PointCount, out ox[i], out oy[i]);
            return TrackNormalization.NormalizeToScreen(ox, oy, TrackMapPacket.PointCount, points);
        }
        // Drive: ten ticks on the oval before the lane, the lane itself, then one tick past its end that
        // carries the pit boundaries.
        private static Outcome Drive(PitLaneRecorder r, TrackFrame frame, double from, double span,
            double depth, double step, float? pitEntry = null, float? pitExit = null)
        {
            var clock = new TestClock();
            int warm = 10;
            for (int i = warm; i >= 1; i--)
            {
                double wx, wy;
                double wp = Wrap(from - i * 0.001);
                Oval(wp, out wx, out wy);
                r.Step((float)wp, false, false, Kmh, clock.Next(), frame, false, true, wx, wy);
            }
            var outcome = Outcome.None;
            for (double o = 0; o <= span + 1e-9; o += step)
            {
                double p = Wrap(from + o), lx, ly;
                Lane(from, span, depth, p, out lx, out ly);
                outcome = r.Step((float)p, true, false, Kmh, clock.Next(), frame, false, true, lx, ly);
                if (outcome != Outcome.None) return outcome;
            }
            double q = Wrap(from + span + step), ox2, oy2;
            Oval(q, out ox2, out oy2);
            return r.Step((float)q, false, false, Kmh, clock.Next(), frame, false, true, ox2, oy2,
                pitEntry, pitExit);
        }
        private static double Wrap(double p) { p %= 1.0; return p < 0 ? p + 1 : p; }
        private static double Dist(double ax, double ay, double bx, double by)
        {
            double dx = ax - bx, dy = ay - by; return Math.Sqrt(dx * dx + dy * dy);
        }
        // DriveWithStop: like Drive, but at the given visit tick (-1: never) the car first stands in the box
        // for `stopTicks` samples, offset by `boxDx`; with `garageDx` != 0 the second half of the stop is
        // at `garageDx` and the car rolls back in 0.09 m steps. Returns the first non-None outcome;
        // `hasLane` reports whether a lane is held afterwards.
        private static Outcome DriveWithStop(PitLaneRecorder r, TrackFrame frame, double from, double span,
            double depth, double step, int stopAtTick, int stopTicks, double boxDx, double garageDx,
            out bool hasLane)
        {
            var clock = new TestClock();
            var first = Outcome.None;
            int warm = 10;
            for (int i = warm; i >= 1; i--)
            {
                double wx, wy;
                double wp = Wrap(from - i * 0.001);
                Oval(wp, out wx, out wy);
                Keep(ref first, r.Step((float)wp, false, false, Kmh, clock.Next(), frame, false, true, wx, wy));
            }
            int tick = 0;
            for (double o = 0; o <= span + 1e-9; o += step)
            {
                double p = Wrap(from + o), lx, ly;
                Lane(from, span, depth, p, out lx, out ly);
                if (tick == stopAtTick)
                {
                    for (int i = 0; i < stopTicks; i++)
                    {
                        bool homeward = garageDx != 0 && i >= stopTicks / 2;
                        double x = lx + (homeward ? garageDx : boxDx);
                        Keep(ref first, r.Step((float)p, true, true, 0f, clock.Next(), frame, false, true, x, ly));
                    }
                    if (garageDx != 0)
                        for (double d = garageDx; d > 0; d -= 0.09)
                            Keep(ref first, r.Step((float)p, true, false, 20f, clock.Next(), frame,
                                false, true, lx + d, ly));
                }
                Keep(ref first, r.Step((float)p, true, false, Kmh, clock.Next(), frame, false, true, lx, ly));
                tick++;
            }
            double q = Wrap(from + span + step), ox2, oy2;
            Oval(q, out ox2, out oy2);
            Keep(ref first, r.Step((float)q, false, false, Kmh, clock.Next(), frame, false, true, ox2, oy2));
            hasLane = r.HasLane;
            return first;
        }
        private static void Keep(ref Outcome first, Outcome o) { if (first == Outcome.None) first = o; }
        // A stop in the box leaves the accepted lane exactly as if the car never stopped; without a speed
        // no sample is used; a jump to the garage and back breaks the visit off.
        private static bool SelfTestStopAndGarage()
        {
            var clock = new TestClock();
            var frame = OvalFrame(new float[TrackMapPacket.PointFloatCount]);
            // a single clean stop
            bool hasLane;
            var r1 = new PitLaneRecorder();
            if (DriveWithStop(r1, frame, 0.955, 0.14, 0.15, 0.0005, -1, 0, 0, 0, out hasLane) != Outcome.Accepted)
                return false;
            var a = new float[FloatCount]; r1.TryWriteNormalized(frame, a);
            var r2 = new PitLaneRecorder();
            if (DriveWithStop(r2, frame, 0.955, 0.14, 0.15, 0.0005, 140, 300, 8, 0, out hasLane) != Outcome.Accepted)
                return false;
            var b = new float[FloatCount]; r2.TryWriteNormalized(frame, b);
            for (int i = 0; i < FloatCount; i++) if (a[i] != b[i]) return false;
            if (r2.From != r1.From || r2.To != r1.To) return false;
            // a visit driven without any speed reading keeps no sample
            var r3 = new PitLaneRecorder();
            r3.Step(0.49f, false, false, Kmh, clock.Next(), frame, false, true, OvalCx, OvalCy);
            for (double p = 0.5; p < 0.56; p += 0.0005)
            {
                double lx, ly; Lane(0.5, 0.06, 0.1, p, out lx, out ly);
                r3.Step((float)p, true, false, null, clock.Next(), frame, false, true, lx, ly);
            }
            if (r3.Step(0.561f, false, false, Kmh, clock.Next(), frame, false, true, OvalCx, OvalCy) !=
                Outcome.NoSamples) return false;
            // a 60 m jump to the garage during the stop aborts the visit without learning anything
            var r4 = new PitLaneRecorder();
            return DriveWithStop(r4, frame, 0.955, 0.14, 0.15, 0.0005, 140, 300, 8, 60, out hasLane) ==
                Outcome.Aborted && !hasLane && !r4.Dirty;
        }

        // Truncated: a visit whose ends lie more than EndTolerance from the known pit entry and exit is
        // discarded without touching the accepted lane; with either boundary unknown no check is made.
        private static bool SelfTestTruncated()
        {
            var frame = OvalFrame(new float[TrackMapPacket.PointFloatCount]);
            var r = new PitLaneRecorder();
            float? entry = 0.955f, exit = 0.095f; // the lane runs 0.14 from entry to exit
            if (Drive(r, frame, 0.955, 0.07, 0.15, 0.0005, entry, exit) != Outcome.Truncated) return false; // ends short of the exit
            if (r.HasLane || r.Dirty) return false;
            if (Drive(r, frame, 0.955, 0.14, 0.15, 0.0005, entry, exit) != Outcome.Accepted) return false;
            int v = r.Version; double to = r.To;
            r.TakeSnapshotForSave();
            if (Drive(r, frame, 0.955, 0.07, 0.15, 0.0005, entry, exit) != Outcome.Truncated) return false;
            if (r.Version != v || r.To != to || r.Dirty) return false; // learning state untouched
            if (Drive(r, frame, 0.99, 0.105, 0.15, 0.0005, entry, exit) != Outcome.Truncated) return false; // starts past the entry
            if (r.Version != v) return false;
            if (Drive(new PitLaneRecorder(), frame, 0.955, 0.07, 0.15, 0.0005) != Outcome.Accepted) return false;
            // only one boundary known: no check either
            return Drive(new PitLaneRecorder(), frame, 0.955, 0.07, 0.15, 0.0005, entry, null) ==
                Outcome.Accepted;
        }
        internal static bool SelfTest()
        {
            return SelfTestLaneAcrossTheLine() && SelfTestTruncated() && SelfTestStopAndGarage() &&
                SelfTestJumpLimit() && SelfTestLaneWithinLapAndReplace() && SelfTestRejects() &&
                SelfTestSeed() && SelfTestRecordTickGates() && SelfTestIRacingClosure() &&
                SelfTestNoOpenOnJump() && SelfTestPacketFits();
        }
        private static bool SelfTestLaneAcrossTheLine()
        {
            var points = new float[TrackMapPacket.PointFloatCount];
            var frame = OvalFrame(points);
            var r = new PitLaneRecorder();
            if (Drive(r, frame, 0.955, 0.14, 0.15, 0.0005) != Outcome.Accepted || !r.HasLane || !r.Dirty)
                return false;
            double span = Wrap(r.To - r.From);
            if (!(r.To < r.From) || Math.Abs(r.From - 0.955) > 0.0015 || Math.Abs(span - 0.14) > 0.002)
                return false;
            var w = new float[FloatCount];
            if (!r.TryWriteNormalized(frame, w)) return false;
            for (int i = 0; i < FloatCount; i++) if (!(w[i] >= 0) || !(w[i] <= 1)) return false;
            // outer endpoints lie on the ribbon
            double lx, ly;
            Ribbon(points, r.From, out lx, out ly);
            if (Dist(w[0], w[1], lx, ly) >= 0.01) return false;
            Ribbon(points, r.To, out lx, out ly);
            if (Dist(w[78], w[79], lx, ly) >= 0.01) return false;
            // the middle departs from the ribbon: it is genuinely a lane
            int k = 20;
            Ribbon(points, r.From + k * span / (PointCount - 1), out lx, out ly);
            return Dist(w[2 * k], w[2 * k + 1], lx, ly) > 0.03;
        }
        // the floor applies at short intervals, the speed limit at long ones
        private static bool SelfTestJumpLimit()
        {
            return MaxJumpM(1.0 / 60) == MinJumpM &&
                MaxJumpM(0.1) == MinJumpM &&
                Math.Abs(MaxJumpM(1.0) - MaxLaneSpeedMs) < 1e-9;
        }
        private static bool SelfTestLaneWithinLapAndReplace()
        {
            var frame = OvalFrame(new float[TrackMapPacket.PointFloatCount]);
            var r = new PitLaneRecorder();
            if (Drive(r, frame, 0.3, 0.1, 0.1, 0.0007) != Outcome.Accepted ||
                !(r.From < r.To)) return false;
            var v = r.Version;
            var w1 = new float[FloatCount]; r.TryWriteNormalized(frame, w1);
            // A second complete, fully valid visit at a different position replaces the first.
            if (Drive(r, frame, 0.31, 0.08, 0.20, 0.0005) != Outcome.Accepted ||
                r.Version != v + 1 || Math.Abs(r.From - 0.31f) > 0.0015f) return false;
            var w2 = new float[FloatCount]; r.TryWriteNormalized(frame, w2);
            return w1[0] != w2[0];
        }
        private static bool SelfTestRejects()
        {
            var clock = new TestClock();
            var frame = OvalFrame(new float[TrackMapPacket.PointFloatCount]);
            var base_ = new PitLaneRecorder();
            // too short: a 0.002 visit spans fewer than MinSpanBins
            if (Drive(base_, frame, 0.5, 0.002, 0.0, 0.0002) != Outcome.SpanTooShort || base_.HasLane)
                return false;
            // fill too low: steps of 0.004 fill only every fourth bin
            if (Drive(base_, frame, 0.5, 0.1, 0.1, 0.004) != Outcome.FillTooLow ||
                base_.HasLane) return false;
            // too long: a 0.3 visit runs past MaxSpanBins
            if (Drive(base_, frame, 0.2, 0.3, 0.1, 0.0005) != Outcome.SpanTooLong ||
                base_.HasLane) return false;
            // accepted, then out of frame: no replacement, old lane, version and dirty preserved
            if (Drive(base_, frame, 0.95, 0.1, 0.1, 0.0005) != Outcome.Accepted)
                return false;
            int v = base_.Version; float from = base_.From;
            if (Drive(base_, frame, 0.95, 0.1, -0.2, 0.0005) != Outcome.OutOfFrame ||
                base_.Version != v || base_.From != from || !base_.HasLane) return false;
            // a car that starts out in the pit box never opens a visit
            var r = new PitLaneRecorder();
            for (double p = 0.05; p < 0.09; p += 0.0005)
                r.Step((float)p, true, true, Kmh, clock.Next(), frame, false, true, OvalCx, OvalCy);
            if (r.Step(0.095f, false, false, Kmh, clock.Next(), frame, false, true,
                OvalCx, OvalCy) != Outcome.None || r.HasLane) return false;
            // nor does a lane entered straight from the box
            r.Step(0.1f, false, true, Kmh, clock.Next(), frame, false, true, OvalCx, OvalCy);
            for (double p = 0.1; p < 0.16; p += 0.0005)
            {
                double lx, ly; Lane(0.1, 0.06, 0.1, p, out lx, out ly);
                r.Step((float)p, true, false, Kmh, clock.Next(), frame, false, true, lx, ly);
            }
            if (r.Step(0.165f, false, false, Kmh, clock.Next(), frame, false, true,
                OvalCx, OvalCy) != Outcome.None || r.HasLane) return false;
            // a jump in track position breaks the visit off; nothing is closed afterwards
            var r2 = new PitLaneRecorder();
            r2.Step(0.49f, false, false, Kmh, clock.Next(), frame, false, true, OvalCx, OvalCy);
            for (double p = 0.5; p < 0.55; p += 0.0005)
            {
                double lx, ly; Lane(0.5, 0.1, 0.1, p, out lx, out ly);
                r2.Step((float)p, true, false, Kmh, clock.Next(), frame, false, true, lx, ly);
            }
            if (r2.Step(0.85f, true, false, Kmh, clock.Next(), frame, false, true,
                OvalCx, OvalCy) != Outcome.Aborted) return false;
            if (r2.Step(0.86f, false, false, Kmh, clock.Next(), frame, false, true,
                OvalCx, OvalCy) != Outcome.None || r2.HasLane) return false;
            // losing the track position mid-visit breaks it off too
            r2.Step(0.49f, false, false, Kmh, clock.Next(), frame, false, true, OvalCx, OvalCy);
            r2.Step(0.5f, true, false, Kmh, clock.Next(), frame, false, true, OvalCx, OvalCy);
            if (r2.Step(null, true, false, Kmh, clock.Next(), frame, false, false, 0, 0) != Outcome.Aborted)
                return false;
            // a sane visit is still accepted, and a tick without a frame does nothing
            var sane = new PitLaneRecorder();
            return Drive(sane, frame, 0.3, 0.1, 0.1, 0.0005) == Outcome.Accepted &&
                new PitLaneRecorder().Step(0.3f, false, false, Kmh, clock.Next(), null, false, true, 0, 0) ==
                Outcome.None;
        }
        // snapshot/seed contract: seeding a reset recorder adopts the saved lane (version moves) without
        // marking it dirty; a recorder that has learned since its reset ignores seeds; malformed or
        // out-of-range seeds are ignored entirely.
        private static bool SelfTestSeed()
        {
            var frame = OvalFrame(new float[TrackMapPacket.PointFloatCount]);
            var r = new PitLaneRecorder();
            if (Drive(r, frame, 0.955, 0.14, 0.15, 0.0005) != Outcome.Accepted) return false;
            var snap = r.TakeSnapshotForSave();
            if (snap == null || r.Dirty) return false;

            var r2 = new PitLaneRecorder();
            r2.Reset();
            int v0 = r2.Version;
            r2.Seed(snap);
            if (!r2.HasLane || r2.Version != v0 + 1 || r2.Dirty) return false;
            if (r2.From != snap.From || r2.To != snap.To) return false;

            // a recorder that learned a lane keeps it
            var r3 = new PitLaneRecorder();
            if (Drive(r3, frame, 0.3, 0.1, 0.1, 0.0005) != Outcome.Accepted) return false;
            float oldFrom = r3.From;
            r3.Seed(snap);
            if (r3.From != oldFrom) return false; // seed after learning: silently ignored

            // malformed and out-of-range seeds are rejected outright
            var badWorld = (double[])snap.World.Clone();
            badWorld[7] = double.NaN;
            var r4 = new PitLaneRecorder();
            r4.Seed(new PitGeometryStore.Lane(snap.From, snap.To, badWorld));
            r4.Seed(new PitGeometryStore.Lane(snap.From, snap.To, new double[10])); // wrong length
            r4.Seed(new PitGeometryStore.Lane(0.5f, 0.5f, (double[])snap.World.Clone())); // empty span
            r4.Seed(new PitGeometryStore.Lane(1.5f, 0.5f, (double[])snap.World.Clone())); // position out of range
            if (r4.HasLane) return false;
            r2.Reset();
            return !r2.HasLane && r2.TakeSnapshotForSave() == null;
        }
        // RecordTick: the adapter is read only inside a visit, an estimating adapter needs a full outline,
        // its recording is reset once per opened visit, and a mirroring adapter's y axis is flipped back.
        private static bool SelfTestRecordTickGates()
        {
            var clock = new TestClock();
            var points = new float[TrackMapPacket.PointFloatCount];
            var frame = OvalFrame(points);
            var est = new StubAdapter { Estimates = true };
            var live = new PitLaneRecorder();

            // an estimating adapter without an outline gets no frame: nothing is read, reset or recorded
            live.RecordTick(0.49f, false, false, Kmh, clock.Next(), frame, null, null, null, est, null, null);
            for (double p = 0.5; p < 0.56; p += 0.0005)
                live.RecordTick((float)p, true, false, Kmh, clock.Next(), frame, null, null, null, est, null, null);
            live.RecordTick(0.57f, false, false, Kmh, clock.Next(), frame, null, null, null, est, null, null);
            if (est.Calls != 0 || est.Resets != 0 || live.HasLane) return false;

            // with the outline: nothing is read outside the lane
            est = new StubAdapter { Estimates = true };
            var solid = new PitLaneRecorder();
            solid.RecordTick(0.29f, false, false, Kmh, clock.Next(), frame, points, null, null, est, null, null);
            if (est.Calls != 0 || est.Resets != 0) return false;

            // positions offset by an arbitrary origin are anchored to the ribbon
            {
                double bx, by;
                Lane(0.3, 0.1, 0.1, 0.3, out bx, out by);
                for (double p = 0.3; p <= 0.4 + 1e-9; p += 0.0005)
                {
                    double lx, ly;
                    Lane(0.3, 0.1, 0.1, p, out lx, out ly);
                    est.X = 37.0 + (lx - bx);
                    est.Y = -12.0 + (ly - by);
                    solid.RecordTick((float)p, true, false, Kmh, clock.Next(), frame, points, null, null, est, null, null);
                }
            }
            var solidBuf = new float[FloatCount];
            if (solid.RecordTick(0.401f, false, false, Kmh, clock.Next(), frame, points, null, null, est, null, null) !=
                Outcome.Accepted || est.Resets != 1 ||
                !solid.TryWriteNormalized(frame, solidBuf) || !EndsOnRibbon(points, solid, solidBuf, 0.01))
                return false;

            // a mirroring adapter with exact positions: y is flipped back and no recording is reset
            var mirrored = new StubAdapter { Mirror = true };
            var exact = new PitLaneRecorder();
            exact.RecordTick(0.29f, false, false, Kmh, clock.Next(), frame, points, null, null, mirrored, null, null);
            if (mirrored.Calls != 0) return false;
            for (double p = 0.3; p <= 0.4 + 1e-9; p += 0.0005)
            {
                double x, y;
                Lane(0.3, 0.1, 0.1, p, out x, out y);
                mirrored.X = x;
                mirrored.Y = -y;
                exact.RecordTick((float)p, true, false, Kmh, clock.Next(), frame, points, null, null, mirrored, null, null);
            }
            return exact.RecordTick(0.401f, false, false, Kmh, clock.Next(), frame, points, null, null, mirrored, null, null) ==
                Outcome.Accepted && mirrored.Resets == 0 &&
                exact.TryWriteNormalized(frame, new float[FloatCount]);
        }

        // both ends of the normalized lane lie within tol of the ribbon at From and To
        private static bool EndsOnRibbon(float[] points, PitLaneRecorder r, float[] lane, double tol)
        {
            double ex, ey;
            Ribbon(points, r.From, out ex, out ey);
            if (Dist(lane[0], lane[1], ex, ey) >= tol) return false;
            Ribbon(points, r.To, out ex, out ey);
            return Dist(lane[78], lane[79], ex, ey) < tol;
        }

        // DriveEstimated: like Drive/DriveWithStop, but every world sample is dead-reckoned from an
        // arbitrary start, each step rotated by a heading error, and the outline is handed in so the
        // visit is recorded on the estimated path.
        private static Outcome DriveEstimated(PitLaneRecorder r, TrackFrame frame, float[] points,
            double from, double span, double depth, double step, double headingErrorDeg,
            int stopAtTick = -1, int stopTicks = 0)
        {
            var clock = new TestClock();
            double ch = Math.Cos(headingErrorDeg * Math.PI / 180), cs = Math.Sin(headingErrorDeg * Math.PI / 180);
            for (int i = 10; i >= 1; i--)
                r.Step((float)Wrap(from - i * 0.001), false, false, Kmh, clock.Next(), frame, false, false,
                    0, 0, null, null, points);
            double ex = 250, ey = -80, prevX = 0, prevY = 0;
            bool first = true;
            var outcome = Outcome.None;
            int tick = 0;
            for (double o = 0; o <= span + 1e-9; o += step)
            {
                double p = Wrap(from + o), lx, ly;
                Lane(from, span, depth, p, out lx, out ly);
                if (!first)
                {
                    double dx = lx - prevX, dy = ly - prevY;
                    ex += dx * ch - dy * cs;
                    ey += dx * cs + dy * ch;
                }
                first = false; prevX = lx; prevY = ly;
                if (tick == stopAtTick)
                    for (int i = 0; i < stopTicks; i++)
                        Keep(ref outcome, r.Step((float)p, true, true, 0f, clock.Next(), frame, false, true,
                            ex, ey, null, null, points));
                Keep(ref outcome, r.Step((float)p, true, false, Kmh, clock.Next(), frame, false, true,
                    ex, ey, null, null, points));
                if (outcome != Outcome.None) return outcome;
                tick++;
            }
            return r.Step((float)Wrap(from + span + step), false, false, Kmh, clock.Next(), frame, false,
                false, 0, 0, null, null, points);
        }

        // Estimated positions: a small heading error (2 degrees) is closed onto the ribbon end and stays
        // close to the lane recorded from exact positions; a large one (12 degrees) exceeds the closure
        // bound and is refused without touching the accepted lane. A stop inside the span changes nothing.
        private static bool SelfTestIRacingClosure()
        {
            var points = new float[TrackMapPacket.PointFloatCount];
            var frame = OvalFrame(points);
            var r = new PitLaneRecorder();
            if (Drive(r, frame, 0.955, 0.14, 0.15, 0.0005) != Outcome.Accepted) return false;
            var plain = new float[FloatCount];
            r.TryWriteNormalized(frame, plain);

            var r2 = new PitLaneRecorder();
            if (DriveEstimated(r2, frame, points, 0.955, 0.14, 0.15, 0.0005, 2) != Outcome.Accepted ||
                !r2.HasLane || !r2.Dirty) return false;
            if (!(r2.LastClosurePercent > 1.0 && r2.LastClosurePercent < 10.0)) return false;
            if (r2.From != r.From || r2.To != r.To) return false;
            double cp = r2.LastClosurePercent;
            var wq = new float[FloatCount];
            if (!r2.TryWriteNormalized(frame, wq) || !EndsOnRibbon(points, r2, wq, 0.01)) return false;
            // the closed lane ends on the ribbon
            double lx, ly;
            Ribbon(points, r2.To, out lx, out ly);
            if (Dist(wq[78], wq[79], lx, ly) >= 0.001) return false;
            // every vertex stays within 0.01 of the lane recorded from exact positions
            for (int i = 0; i < PointCount; i++)
                if (Dist(wq[2 * i], wq[2 * i + 1], plain[2 * i], plain[2 * i + 1]) >= 0.01) return false;

            int v = r2.Version;
            r2.TakeSnapshotForSave();
            if (DriveEstimated(r2, frame, points, 0.955, 0.14, 0.15, 0.0005, 12) !=
                Outcome.ClosureTooLarge || !(r2.LastClosurePercent > 10.0) || r2.Version != v ||
                r2.Dirty || !r2.HasLane) return false;
            var wr = new float[FloatCount];
            r2.TryWriteNormalized(frame, wr);
            for (int i = 0; i < FloatCount; i++) if (wr[i] != wq[i]) return false; // accepted lane untouched
            if (DriveEstimated(new PitLaneRecorder(), frame, points, 0.955, 0.14, 0.15, 0.0005, 12) !=
                Outcome.ClosureTooLarge) return false; // refused without a prior lane as well

            var r3 = new PitLaneRecorder(); // a stop inside the span changes nothing
            if (DriveEstimated(r3, frame, points, 0.955, 0.14, 0.15, 0.0005, 2, 140, 300) != Outcome.Accepted) return false;
            var ws = new float[FloatCount];
            r3.TryWriteNormalized(frame, ws);
            for (int i = 0; i < FloatCount; i++) if (ws[i] != wq[i]) return false;
            return r3.From == r2.From && r3.To == r2.To && r3.LastClosurePercent == cp;
        }

        // entering the lane with a jump in track position opens no visit, so nothing is finished later
        private static bool SelfTestNoOpenOnJump()
        {
            var clock = new TestClock();
            var frame = OvalFrame(new float[TrackMapPacket.PointFloatCount]);
            var r = new PitLaneRecorder();
            r.Step(0.3f, false, false, Kmh, clock.Next(), frame, false, true, OvalCx, OvalCy);
            for (double p = 0.5; p < 0.56; p += 0.0005)
            {
                double lx, ly;
                Lane(0.5, 0.06, 0.1, p, out lx, out ly);
                r.Step((float)p, true, false, Kmh, clock.Next(), frame, false, true, lx, ly);
            }
            if (r.Step(0.561f, false, false, Kmh, clock.Next(), frame, false, true,
                OvalCx, OvalCy) != Outcome.None) return false;
            return !r.HasLane;
        }

        // a recorded lane fits in one packet together with a full track map
        private static bool SelfTestPacketFits()
        {
            var pkt = new TrackMapPacket();
            pkt.Clear();
            var frame = OvalFrame(pkt.Points);
            var r = new PitLaneRecorder();
            if (Drive(r, frame, 0.955, 0.14, 0.15, 0.0005) != Outcome.Accepted) return false;
            pkt.TrackId = "selftest-pit-lane-with-a-long-track-id-for-size";
            pkt.HasPoints = true;
            pkt.StartFinishIndex = 0;
            pkt.SectorBoundaries[0] = 0; pkt.SectorBoundaries[1] = 66; pkt.SectorBoundaries[2] = 133;
            pkt.HasSectorBoundaries = true;
            pkt.Ready = true;
            pkt.PitEntryPos = 0.955f; pkt.PitExitPos = 0.095f; pkt.PitBoxPos = 0.02f;
            pkt.HasPitLane = r.TryWriteNormalized(frame, pkt.PitLanePoints);
            pkt.PitLaneFrom = r.From; pkt.PitLaneTo = r.To;
            if (!pkt.HasPitLane) return false;
            var w = new Net.MsgPackWriter();
            pkt.Serialize(w, 0xFFFFFFFF);
            // The serialized packet plus an 8-byte header must fit in 4088 bytes.
            return 8 + w.Length <= 4088;
        }

        private sealed class TestClock
        {
            private double _t;
            public double Next() { _t += 1.0 / 60.0; return _t; }
        }
        // adapter stub: scripted position, counting position reads and recording resets
        private sealed class StubAdapter : IGameAdapter
        {
            public bool Estimates;
            public bool Mirror;

            public double X, Y;
            public int Calls, Resets;

            public void EnrichStatus(PluginManager pm, GameData data, StatusPacket status) { }
            public void EnrichTelemetry(PluginManager pm, GameData data, TelemetryPacket tel) { }
            public void EnrichLeaderboard(PluginManager pm, GameData data, LeaderboardBuilder builder) { }
            public bool CountsPitStops { get { return false; } }
            public void ResetTrackRecording() { Resets++; }
            public bool EstimatesPosition { get { return Estimates; } }
            public bool MirrorY { get { return Mirror; } }
            public bool TryGetXY(PluginManager pm, GameData data, out double x, out double y)
            {
                Calls++;
                x = X;
                y = Y;
                return true;
            }
        }
    }
}
