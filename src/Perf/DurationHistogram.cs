using System;
using System.Diagnostics;

namespace DorriVio.Perf
{
    /// <summary>Fixed-bin duration histogram: 50 us bins over 0..20 ms with an overflow
    /// bin at the end. Percentiles report the upper edge of the bin holding the sample;
    /// the overflow bin reports the true maximum. ~1.6 KB per timer, no per-sample allocation.</summary>
    internal sealed class DurationHistogram
    {
        public const int BinUs = 50;
        public const int Bins = 400;        // 0..20 ms range
        /// <summary>
        /// Index Bins, one past the last regular bin, collects every sample of 20000 us or more.
        /// </summary>
        private readonly int[] _bins = new int[Bins + 1]; // +overflow
        private int _count;
        private long _maxUs;

        public int Count => _count;
        public long MaxUs => _maxUs;

        /// <summary>Record a Stopwatch tick delta (timestamp units).</summary>
        public void Record(long ticks)
        {
            // Multiplying before dividing keeps sub-microsecond precision. For a very large tick
            // delta the product could overflow long.
            long us = ticks * 1_000_000L / Stopwatch.Frequency;
            RecordUs(us);
        }

        public void RecordUs(long us)
        {
            if (us < 0)
                us = 0;
            // Example: 149 us gives index 2 (100..149 us), which reports as upper edge 150.
            long idx = us / BinUs;
            if (idx > Bins)
                idx = Bins;
            _bins[idx]++;
            _count++;
            if (us > _maxUs)
                _maxUs = us;
        }

        /// <summary>q in 0..1. Returns the upper edge of the bin holding the q-th sample,
        /// found by walking the cumulative counts (no sort — bins are already ordered).
        /// Overflow reports MaxUs.</summary>
        public long Percentile(double q)
        {
            if (_count == 0)
                return 0;
            // This is the 1-based rank of the wanted sample. q 0.99 with 100 samples gives rank
            // 99. q 0 is raised to rank 1, so it returns the bin of the smallest sample.
            long target = (long)Math.Ceiling(q * _count);
            if (target < 1)
                target = 1;
            long cum = 0;
            for (int i = 0; i <= Bins; i++)
            {
                cum += _bins[i];
                if (cum >= target)
                    return i == Bins ? _maxUs : (i + 1) * (long)BinUs;
            }
            return _maxUs;
        }

        public void Reset()
        {
            Array.Clear(_bins, 0, _bins.Length);
            _count = 0;
            _maxUs = 0;
        }

        /// <summary>Logic check: percentiles come out right on synthetic distributions.
        /// Returns false on failure.</summary>
        public static bool SelfTest()
        {
            var h = new DurationHistogram();
            if (h.Percentile(0.99) != 0 || h.Count != 0)
                return false;
            // 100..10000 us in 100 us steps; results are upper bin edges.
            for (int us = 1; us <= 100; us++)
                h.RecordUs(us * 100);
            if (h.Count != 100 || h.MaxUs != 10000)
                return false;
            // Rank 50 is 5000 us, which falls in bin 100 and reports 5050. Rank 99 is 9900 us,
            // which falls in bin 198 and reports 9950.
            if (h.Percentile(0.5) != 5050 || h.Percentile(0.99) != 9950)
                return false;
            if (h.Percentile(1.0) != 10050)
                return false;
            // Skewed: 98 cheap + 2 expensive.
            h.Reset();
            for (int i = 0; i < 98; i++)
                h.RecordUs(100);
            h.RecordUs(25000);
            h.RecordUs(40000);
            // Rank 50 is 100 us, which falls in bin 2 and reports 150. Rank 99 is 40000 us, which
            // lands in overflow and reports MaxUs.
            if (h.Percentile(0.5) != 150 || h.Percentile(0.99) != 40000
                || h.MaxUs != 40000)
                return false;
            h.Reset();
            return h.Count == 0 && h.MaxUs == 0 && h.Percentile(0.5) == 0;
        }
    }
}
