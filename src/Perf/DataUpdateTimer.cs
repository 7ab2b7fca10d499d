using System;
using System.Diagnostics;

namespace DorriVio.Perf
{
    /// <summary>On-<c>DataUpdate</c> duration timer. Records each tick's duration in a
    /// histogram and sums the tick's GC-allocation delta via
    /// System.GC.GetAllocatedBytesForCurrentThread(); both are reset per window.</summary>
    internal sealed class DataUpdateTimer
    {
        public const int WindowSeconds = 60;
        private readonly DurationHistogram _hist = new DurationHistogram();
        /// <summary>
        /// The first window starts when the instance is constructed, not at the first tick.
        /// </summary>
        private long _windowStartTicks = Stopwatch.GetTimestamp();
        private long _allocBytes;

        public DurationHistogram Histogram => _hist;
        public long AllocBytes => _allocBytes;

        /// <summary>Paired with the caller's Stopwatch.GetTimestamp() sample and a
        /// GC.GetAllocatedBytesForCurrentThread() reading: completes the measurement and
        /// adds both deltas.</summary>
        public void EndTick(long startTicks, long startAlloc)
        {
            long end = Stopwatch.GetTimestamp();
            _hist.Record(end - startTicks);
            long allocDelta = GC.GetAllocatedBytesForCurrentThread() - startAlloc;
            // A delta of zero or less is ignored, so the sum can never decrease.
            if (allocDelta > 0)
                _allocBytes += allocDelta;
        }

        /// <summary>Timer-cost check: measures the cost of one full measurement over a
        /// million iterations and logs it. Returns false when it exceeds 2000 ns.</summary>
        public static bool SelfTest()
        {
            var t = new DataUpdateTimer();
            var t0 = Stopwatch.GetTimestamp();
            for (int i = 0; i < 1_000_000; i++)
            {
                var startTicks = Stopwatch.GetTimestamp();
                var startAlloc = System.GC.GetAllocatedBytesForCurrentThread();
                t.EndTick(startTicks, startAlloc);
            }
            // The loop time in ns is divided by the one million iterations to give ns per
            // iteration. Example: 50 ms total gives 50 ns.
            var ns = (Stopwatch.GetTimestamp() - t0) * 1e9 / Stopwatch.Frequency / 1e6;
            SimHub.Logging.Current.Info(
                $"DorriVio: DataUpdateTimer cost {ns.ToString("0.0", System.Globalization.CultureInfo.InvariantCulture)} ns per DataUpdate");
            return t._hist.Count == 1_000_000 && ns < 2000;
        }

        /// <returns>true when the window has elapsed and the recorder should fire.</returns>
        public bool WindowElapsed()
        {
            // The window is elapsed at 60 s of Stopwatch ticks. Nothing resets it until Restart is
            // called.
            return Stopwatch.GetTimestamp() - _windowStartTicks >= WindowSeconds * Stopwatch.Frequency;
        }

        /// <summary>Reset for the next window; returns the elapsed seconds of the one that ended.</summary>
        public double Restart()
        {
            long now = Stopwatch.GetTimestamp();
            // The elapsed time is read before the histogram and allocation sum are cleared, so the
            // returned length matches the data the caller has just read.
            double elapsed = (double)(now - _windowStartTicks) / Stopwatch.Frequency;
            _windowStartTicks = now;
            _hist.Reset();
            _allocBytes = 0;
            return elapsed;
        }
    }
}
