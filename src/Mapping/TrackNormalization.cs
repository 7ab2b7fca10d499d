/*
 * Fits layout coordinates into the unit square with one scale for both axes and centres the
 * shorter axis; the returned TrackFrame holds the offsets and scale, so Map repeats the transform
 * and Unmap inverts it.
 */
using System;

namespace DorriVio.Mapping
{
    internal struct TrackFrame
    {
        public double MinX;      // unscaled minimum, for Unmap
        public double MinY;
        public double Scale;
        public double PadX;
        public double PadY;

        public void Map(double x, double y, out double nx, out double ny)
        {
            // With MinX 0, Scale 0.005 and PadX 0, x = 100 maps to 0.5, and Unmap takes 0.5 back
            // to 100.
            nx = (x - MinX) * Scale + PadX;
            ny = (y - MinY) * Scale + PadY;
        }

        public void Unmap(double nx, double ny, out double x, out double y)
        {
            x = (nx - PadX) / Scale + MinX;
            y = (ny - PadY) / Scale + MinY;
        }

        // Scale<=0 turns every Map into a single point covering the whole
        // layout; Unmap then divides by zero. Not-finite fails comparisons.
        public bool IsUsable
        {
            get
            {
                return IsFinite(MinX) && IsFinite(MinY) && IsFinite(Scale)
                    && IsFinite(PadX) && IsFinite(PadY) && Scale > 0.0;
            }
        }

        private static bool IsFinite(double v) { return !double.IsNaN(v) && !double.IsInfinity(v); }
    }

    internal static class TrackNormalization
    {
        private const double MinSpan = 1e-6;

        // Uniform scale (preserve aspect) into the unit square, centered on
        // both axes. Returns the applied frame so later layouts can reuse it.
        public static TrackFrame NormalizeToScreen(double[] xs, double[] ys, int count, float[] outFlat)
        {
            // xs and ys need at least count entries and outFlat at least 2 * count, stored as x, y
            // pairs.
            double minX = double.MaxValue, maxX = double.MinValue, minY = double.MaxValue, maxY = double.MinValue;
            for (int i = 0; i < count; i++)
            {
                double x = xs[i], y = ys[i];
                if (x < minX) minX = x;
                if (x > maxX) maxX = x;
                if (y < minY) minY = y;
                if (y > maxY) maxY = y;
            }
            double spanX = maxX - minX, spanY = maxY - minY;
            double span = Math.Max(spanX, spanY);
            // When every point is the same, span becomes MinSpan and both pads are 0.5, so all
            // points map to the centre (0.5, 0.5).
            if (span < MinSpan) span = MinSpan;
            double scale = 1.0 / span;
            double w = spanX * scale, h = spanY * scale;
            // With x over 0..200 and y over 0..100, scale is 0.005, w 1, h 0.5, padX 0 and padY
            // 0.25, so (100, 50) maps to (0.5, 0.5).
            double padX = (1.0 - w) / 2.0, padY = (1.0 - h) / 2.0;

            var frame = new TrackFrame { MinX = minX, MinY = minY, Scale = scale, PadX = padX, PadY = padY };
            for (int i = 0; i < count; i++)
            {
                double nx, ny;
                frame.Map(xs[i], ys[i], out nx, out ny);
                // Clamping keeps rounding at the edges from leaving 0..1, which TrackMapStore's
                // loader would reject.
                outFlat[2 * i] = (float)Clamp01(nx);
                outFlat[2 * i + 1] = (float)Clamp01(ny);
            }
            // With count 0 nothing is written and the pads come out infinite, so the returned
            // frame fails IsUsable.
            return frame;
        }

        private static double Clamp01(double v) { return v < 0.0 ? 0.0 : (v > 1.0 ? 1.0 : v); }
    }
}
