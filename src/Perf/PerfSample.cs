using System;

namespace DorriVio.Perf
{
    /// <summary>One diagnostic window of plugin measurements, written to the perf log.
    /// Counters are positional so call sites write by array index
    /// (<c>PerfCounters[PerfSample.CtrIdxByOpponent]++</c>) with no dictionary in the
    /// loop; <see cref="CounterNames"/> gives the names in index order.</summary>
    internal sealed class PerfSample
    {
        public System.DateTime UtcNow;
        public double UptimeS;
        public double WindowS;
        public string? Game;
        public bool Active;
        public int Cars;
        public int DuTicks;
        public long DuP50Us, DuP99Us, DuMaxUs;
        /// <summary>
        /// This total only counts allocations on the thread that calls EndTick.
        /// </summary>
        public long DuAllocBytes;       // sum of GetAllocatedBytesForCurrentThread deltas
        public long GcHeapBytes;
        public int Gc0, Gc1, Gc2;

        // Positional counter indices into Counters and CounterNames.
        public const int CtrIdxByOpponent = 0;
        public const int CtrClassIdByKey = 1;
        public const int CtrClassSof = 2;
        public const int CtrRefuelRates = 3;
        public const int CtrRefuelMeasured = 4;
        public const int CtrRestCars = 5;
        public const int CtrOpponents = 6;
        public const int CtrAdaptersCreated = 7;

        /// <summary>Counter names. Order = index above.</summary>
        public static readonly string[] CounterNames = new[]
        {
            "idx_by_opponent",
            "class_id_by_key",
            "class_sof",
            "refuel_rates",
            "refuel_measured",
            "rest_cars",
            "opponents",
            "adapters_created",
        };

        /// <summary>Shaped by <see cref="CounterNames"/>.</summary>
        public readonly long[] Counters = new long[CounterNames.Length];
    }
}
