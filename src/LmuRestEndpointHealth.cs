namespace DorriVio
{
    /// <summary>
    /// Adaptive poll cadence for one route of LMU's rF2RestPlugin.<para />
    /// A route that keeps failing is polled only once per <see cref="SlowIntervalMs"/>
    /// after <see cref="FailuresBeforeSlow"/> consecutive failures;
    /// a first success returns it to the normal cadence.
    /// </summary>
    internal sealed class LmuRestEndpointHealth
    {
        public const int FastIntervalMs = 1000;
        public const int SlowIntervalMs = 5000;
        public const int FailuresBeforeSlow = 10;

        private int _consecutiveFailures;

        public int IntervalMs
        {
            // A route falls back to 5000 ms only at 10 failures in a row; 9 failures still poll
            // every 1000 ms.
            get { return _consecutiveFailures >= FailuresBeforeSlow ? SlowIntervalMs : FastIntervalMs; }
        }

        /// <summary>True the first time a route answers after it had been judged missing.</summary>
        public bool OnSuccess()
        {
            // Checked before the reset, so only a route that had reached the slow cadence reports
            // a recovery.
            bool recovered = _consecutiveFailures >= FailuresBeforeSlow;
            _consecutiveFailures = 0;
            return recovered;
        }

        /// <summary>True on the failure that demotes the route to the slow cadence, so the caller can log it once.</summary>
        public bool OnFailure()
        {
            // The count stops at int.MaxValue instead of wrapping to a negative number, which
            // would bring the route back to the fast cadence.
            if (_consecutiveFailures < int.MaxValue) _consecutiveFailures++;
            // The equality is true on the tenth failure only, so later failures do not log again.
            return _consecutiveFailures == FailuresBeforeSlow;
        }
    }
}
