using System;

namespace DorriVio.Mapping
{
    /// <summary>
    /// Pure logic, no SimHub dependencies (checked by SelfTest). Tracks, per tyre set:
    ///
    /// 1. Laps on the current set, counted from completed-lap ticks once an in-race
    ///    reading has been seen. A new set is a stopped tick with all four wheels, or
    ///    a whole axle, at or above NewWearPct; it resets the count. Four wheels at
    ///    ProvisionalWearPct are provisional readings and are skipped.
    /// 2. A wear history per set (capped at MaxHistory points), one point per
    ///    completed lap. It is cleared on a four-wheel new set, on a restart back to
    ///    pre-green after green, and when a wheel's wear rises by more than
    ///    WearRisePct over the last point.
    /// 3. A wear forecast from that history: least-squares slope per wheel, needing
    ///    at least MinFitPoints points. Rising wear is no wear, so positive slopes
    ///    give no forecast. The forecast is the projection, clamped to [0,100].
    /// </summary>
    internal sealed class TyreSetTracker
    {
        public const float NewWearPct = 99.9f;
        public const float ProvisionalWearPct = 0f;
        public const int MaxHistory = 128;
        public const int MinFitPoints = 3;
        public const float WearRisePct = 0.5f;
        internal const string GameIRacing = "IRacing";

        /// <summary>
        /// NaN means no fit yet. Slope() and WearAtFlag rely on this before the first Record.
        /// </summary>
        private readonly float[] _slope = { float.NaN, float.NaN, float.NaN, float.NaN };
        private readonly int[] _histLap = new int[MaxHistory];
        /// <summary>
        /// There are four floats per history slot, addressed as slot * 4 + wheel.
        /// </summary>
        private readonly float[] _histWear = new float[MaxHistory * 4];
        private bool _supported = true;
        private string _game;
        private bool _known;
        private bool _preGreen;
        private bool _greenSeen;
        private int _laps;
        private bool _started;
        private int _prevCompleted;
        private bool _inSignature;
        private int _histX;
        private int _histStart;
        private int _histCount;

        /// <summary>True before the race goes green; set back to true after green, it marks a restart.</summary>
        public bool PreGreen { set { _preGreen = value; } }

        /// <summary>Laps on the current set, null when unknown or the game is unsupported.</summary>
        public int? LapsOnSet
        {
            // _known is set only by in-race ticks, so every non-race tick makes this null even
            // while history is kept.
            get { return _supported && _known ? _laps : (int?)null; }
        }

        public int HistoryCount { get { return _histCount; } }
        public int HistoryLap(int i) { return _histLap[(_histStart + i) % MaxHistory]; }
        /// <summary>
        /// Entry i is stored at slot (_histStart + i) % MaxHistory, and each slot holds four floats
        /// in FL FR RL RR order. For example, with _histStart 127 and i 2, the slot is 1 and the
        /// index is 4 + wheel. The callers keep i below HistoryCount; nothing here checks it.
        /// </summary>
        public float HistoryWear(int i, int wheel) { return _histWear[(_histStart + i) % MaxHistory * 4 + wheel]; }
        /// <summary>Wear change per lap for one wheel (negative as the tyre wears), NaN when not fittable.</summary>
        public float Slope(int wheel) { return _slope[wheel]; }

        /// <summary>
        /// Projected wear, from one wheel's slope (percent per lap), its current
        /// wear, and the laps still to come. Clamped to [0,100]. Null when not
        /// forecastable: unsupported game, no fit, or unknown or negative wear/horizon.
        /// </summary>
        public float? WearAtFlag(int wheel, float? wearNow, float? lapsToFlag)
        {
            float slope = _slope[wheel];
            // Zero lapsToFlag is allowed and returns wearNow clamped. The wheel index is not
            // range-checked.
            if (!_supported || float.IsNaN(slope)
                || wearNow == null || lapsToFlag == null
                || float.IsNaN(wearNow.Value) || float.IsNaN(lapsToFlag.Value)
                || lapsToFlag.Value < 0f)
            {
                return null;
            }
            // For example, with a slope of -0.3, wear 96.9 and 10 laps: 96.9 − 3 = 93.9. With a
            // slope of -1, wear 5 and 200 laps, the result clamps to 0.
            float wear = wearNow.Value + slope * lapsToFlag.Value;
            if (wear < 0f) return 0f;
            if (wear > 100f) return 100f;
            return wear;
        }

        /// <summary>Switches (and resets on change) for the simulator now running.</summary>
        public void SetGame(string gameName)
        {
            // The comparison is ordinal and exact. Setting the same name again keeps all state,
            // while any other name resets it.
            if (string.Equals(gameName, _game, StringComparison.Ordinal)) return;
            _game = gameName;
            // Only the exact GameIRacing string is unsupported. Null or any other name is tracked.
            _supported = gameName != GameIRacing;
            Reset();
        }

        public void Reset()
        {
            _known = false;
            // PreGreen is cleared as well, so callers must set it again after a Reset, before the
            // next Update. _game and _supported are kept.
            _preGreen = false;
            _greenSeen = false;
            _laps = 0;
            // Clearing _started makes the next tick a fresh lap baseline, so a lap number lower
            // than before after a restart is not a rewind.
            _started = false;
            _inSignature = false;
            ClearHistory();
        }

        /// <summary>
        /// Once per plugin tick. Wear readings may be null. Wheel order: FL FR RL RR.
        /// Returns true on the first stopped tick showing a new tyre set (four wheels
        /// or a whole axle at or above NewWearPct). PreGreen must be set before this
        /// call. Outside a race (race false) the lap count is unknown, while completed
        /// laps are still recorded in the wear history.
        /// </summary>
        public bool Update(int completedLaps, bool stopped, bool race,
                           float? wearFl, float? wearFr, float? wearRl, float? wearRr)
        {
            if (!_supported) return false;
            // Provisional means all four readings are present and exactly ProvisionalWearPct. A
            // single null or any other value makes the whole tick real, so three zeros and a 90
            // are recorded.
            bool provisional = wearFl != null && wearFr != null && wearRl != null && wearRr != null
                             && wearFl.Value == ProvisionalWearPct
                             && wearFr.Value == ProvisionalWearPct
                             && wearRl.Value == ProvisionalWearPct
                             && wearRr.Value == ProvisionalWearPct;
            if (race)
            {
                // First in-race reading: the count starts at zero.
                if (!_known)
                {
                    _known = true;
                    _laps = 0;
                }
            }
            else
            {
                // Outside a race the count is unknown.
                _known = false;
                _laps = 0;
                _greenSeen = false;
            }
            // _greenSeen is set only on an earlier race tick without pre-green. The restart branch
            // therefore needs a green tick before pre-green returns, and the first pre-green ticks
            // of a race clear nothing.
            if (race && _preGreen)
            {
                if (_greenSeen)
                {
                    // Back to pre-green after green: a restart, so the count and the
                    // history start over.
                    _greenSeen = false;
                    ClearHistory();
                    _laps = 0;
                }
            }
            else if (race)
            {
                _greenSeen = true;
            }
            // On the first tick after construction or Reset, completedLaps becomes the baseline
            // and no lap is counted, whatever its value.
            if (!_started)
            {
                _started = true;
                _prevCompleted = completedLaps;
            }
            else
            {
                // _prevCompleted follows every change, including rewinds and jumps. The next lap
                // is counted from the new value. For example, 6 → 1 → 6 → 8 → 9 counts only 8 → 9.
                int delta = completedLaps - _prevCompleted;
                if (delta != 0)
                {
                    _prevCompleted = completedLaps;
                    // delta < 0: session restart or rewind.
                    // delta > 1: skipped laps, counted as none.
                    if (delta == 1)
                    {
                        // The lap counts even on a provisional tick. Only the history point
                        // depends on the readings.
                        if (_known) _laps++;
                        // The wear read at the lap boundary is that lap's point,
                        // unless the readings are provisional.
                        if (!provisional) Record(wearFl, wearFr, wearRl, wearRr);
                    }
                }
            }
            // A provisional tick returns before the new-set check and leaves _inSignature as it
            // is. A provisional blip while a new set is fitted does not re-report it.
            if (provisional) return false;
            // Null wheels are never new, so a new axle needs both of its readings present.
            bool newFl = wearFl != null && wearFl.Value >= NewWearPct;
            bool newFr = wearFr != null && wearFr.Value >= NewWearPct;
            bool newRl = wearRl != null && wearRl.Value >= NewWearPct;
            bool newRr = wearRr != null && wearRr.Value >= NewWearPct;
            // New set = all four wheels fresh, or a whole axle fresh.
            bool fourWheel = newFl && newFr && newRl && newRr;
            // Only FL+FR or RL+RR count as an axle. A single new wheel or a diagonal pair is not a
            // new set.
            bool signature = fourWheel || (newFl && newFr) || (newRl && newRr);
            // A new set is only taken while stopped. Fresh readings while moving change nothing
            // here, although they can still trip the rise check at the next lap tick.
            if (stopped && signature)
            {
                // This runs outside a race too, but LapsOnSet stays null there because _known is
                // false.
                _laps = 0;
                if (fourWheel)
                {
                    // Only a full set starts a new wear history; an axle change keeps it.
                    ClearHistory();
                }
                // Report the new set once, not on every tick it stays fitted.
                if (!_inSignature)
                {
                    _inSignature = true;
                    return true;
                }
                return false;
            }
            // Any tick that is not both stopped and new re-arms the report, so the next stopped
            // new set is reported again.
            _inSignature = false;
            return false;
        }

        /// <summary>True when a wheel's wear rose by more than WearRisePct over the last recorded point.</summary>
        private bool Rose(float? wear, int wheel)
        {
            // Called only when _histCount > 0, so index _histCount - 1 is the newest point. A NaN
            // there (a missing reading) or a null reading now never counts as a rise.
            float prev = HistoryWear(_histCount - 1, wheel);
            // The rise must exceed WearRisePct. For example, with a previous 94 and a reading of
            // 94.4, the point is kept, while 94.6 clears the history.
            return wear != null && !float.IsNaN(prev) && wear.Value > prev + WearRisePct;
        }

        private void Record(float? fl, float? fr, float? rl, float? rr)
        {
            // Checked before the new point is written, so after a rise the history starts again
            // with this point as its only entry.
            if (_histCount > 0)
            {
                // Worn tyres don't gain wear: a rise on any wheel means another set,
                // so the history starts over.
                if (Rose(fl, 0) || Rose(fr, 1) || Rose(rl, 2) || Rose(rr, 3))
                {
                    ClearHistory();
                }
            }
            _histX++;
            int pos;
            if (_histCount < MaxHistory)
            {
                pos = (_histStart + _histCount) % MaxHistory;
                _histCount++;
            }
            else
            {
                // The ring is full, so the oldest slot is reused and start moves on. _histCount
                // stays at MaxHistory.
                pos = _histStart; // overwrite the oldest; start advances
                _histStart = (_histStart + 1) % MaxHistory;
            }
            // The x value is the point's position since the last clear (1, 2, 3 …), not the game's
            // completed-lap number. It keeps rising past MaxHistory, so after a wrap the oldest
            // remaining point can have lap 3.
            _histLap[pos] = _histX;
            int w = pos * 4;
            // A null reading is stored as NaN. Fit and Rose both skip NaN, so one missing wheel
            // does not block the other three.
            _histWear[w] = fl ?? float.NaN;
            _histWear[w + 1] = fr ?? float.NaN;
            _histWear[w + 2] = rl ?? float.NaN;
            _histWear[w + 3] = rr ?? float.NaN;
            // Every wheel is refitted on each new point, over up to MaxHistory points. The slopes
            // always match the current history.
            for (int i = 0; i < 4; i++) _slope[i] = Fit(i);
        }

        private void ClearHistory()
        {
            _histStart = 0;
            _histCount = 0;
            // The x positions restart at 1 after a clear, so slopes on a new set do not depend on
            // earlier laps.
            _histX = 0;
            // The slopes go with the history. WearAtFlag returns null until MinFitPoints new
            // readings exist.
            for (int i = 0; i < 4; i++) _slope[i] = float.NaN;
        }

        /// <summary>Least-squares slope lap-by-lap, NaN readings skipped; NaN if not enough points or wear rises.</summary>
        private float Fit(int wheel)
        {
            int n = 0;
            double sx = 0, sy = 0, sxx = 0, sxy = 0;
            for (int i = 0; i < _histCount; i++)
            {
                float w = HistoryWear(i, wheel);
                if (float.IsNaN(w)) continue;
                double x = HistoryLap(i);
                n++; sx += x; sy += w; sxx += x * x; sxy += x * w;
            }
            // Points whose reading on this wheel was NaN are not counted. A wheel with fewer than
            // three real readings gets no slope even when HistoryCount is larger.
            if (n < MinFitPoints) return float.NaN;
            // This is n·Σx² − (Σx)², which is zero only when every kept x is equal. The guard
            // keeps the division finite.
            double den = n * sxx - sx * sx;
            if (den <= 0) return float.NaN;
            double slope = (n * sxy - sx * sy) / den;
            // A flat wheel (slope exactly 0) is kept and forecasts its current wear. Any rise
            // gives NaN, because worn tyres do not gain wear.
            return slope > 0 ? float.NaN : (float)slope;
        }

        internal static bool SelfTest()
        {
            // The tests run in order and stop at the first failure.
            return SelfTestNewAtFirstReading()
                && SelfTestRaceOnWornQualifyingSet()
                && SelfTestProvisionalCarThenNew()
                && SelfTestNotRaceIsNull()
                && SelfTestQualifyingToRaceWithoutReset()
                && SelfTestRaceRestart()
                && SelfTestProvisionalOnly()
                && SelfTestIRacing()
                && SelfTestLapGlitchesAndReset()
                && SelfTestAxleChange()
                && SelfTestHistory()
                && SelfTestWearAtFlag()
                && SelfTestWearAtFlagUnknownSetAndRise();
        }

        // Race tick with the same wear on all four wheels.
        private static bool Tick(TyreSetTracker t, int completed, bool stopped, float w)
        {
            return t.Update(completed, stopped, race: true, w, w, w, w);
        }

        private static bool Tick4(TyreSetTracker t, int completed, bool stopped,
                                  float fl, float fr, float rl, float rr)
        {
            return t.Update(completed, stopped, race: true, fl, fr, rl, rr);
        }

        private static bool TickNr(TyreSetTracker t, int completed, bool stopped, float w)
        {
            return t.Update(completed, stopped, race: false, w, w, w, w);
        }

        // First reading with new tyres => SetChanged + LapsOnSet = 0.
        private static bool SelfTestNewAtFirstReading()
        {
            var t = new TyreSetTracker();
            t.SetGame("Automobilista2");
            // All-null readings while stopped are neither provisional nor new, so nothing is
            // reported.
            bool detected = t.Update(0, stopped: true, race: true, null, null, null, null);
            if (detected || t.LapsOnSet != 0) return false;
            // 99.9998 is above NewWearPct but not stopped, so no new set is reported.
            Tick(t, 0, false, 99.9998f);
            if (t.LapsOnSet != 0) return false;
            Tick(t, 1, false, 98f);
            Tick(t, 2, false, 97f);
            Tick(t, 3, false, 96f);
            // Worn tyres while stopped are no new set.
            if (Tick(t, 3, stopped: true, 96f)) return false;
            if (t.LapsOnSet != 3) return false;
            Tick(t, 4, false, 95f);
            Tick(t, 4, true, 95f);
            // Stopped with all wheels new: new set, count back to zero.
            if (!Tick(t, 4, stopped: true, 100f)) return false;
            if (t.LapsOnSet != 0) return false;
            // Still stopped on the same set: reported only once.
            if (Tick(t, 4, stopped: true, 100f)) return false;
            Tick(t, 4, false, 100f);
            Tick(t, 5, false, 99.95f);
            return t.LapsOnSet == 1;
        }

        // Race started on a worn set: laps and history count from the first reading,
        // until a stopped tick with four new wheels starts a new set.
        private static bool SelfTestRaceOnWornQualifyingSet()
        {
            var t = new TyreSetTracker();
            t.SetGame("LMU");
            t.Update(0, stopped: false, race: true, 97.84f, 97.80f, 97.10f, 96.41f);
            t.Update(0, stopped: false, race: true, 97.84f, 97.80f, 97.09f, 96.40f);
            if (t.LapsOnSet != 0) return false;
            t.Update(1, stopped: false, race: true, 97.50f, 97.50f, 96.80f, 96.10f);
            t.Update(2, stopped: false, race: true, 97.20f, 97.20f, 96.50f, 95.80f);
            t.Update(3, stopped: false, race: true, 96.90f, 96.90f, 96.20f, 95.50f);
            if (t.LapsOnSet != 3 || t.HistoryCount != 3) return false;
            // The history is 97.5, 97.2, 96.9 at x 1, 2, 3, giving a slope of -0.3. So 96.9 − 3 =
            // 93.9.
            if (!Near(t.WearAtFlag(0, 96.9f, 10f), 93.9f)) return false; // -0.3/lap
            // Not stopped: no new set, the count holds.
            Tick(t, 3, false, 100f);
            if (t.LapsOnSet != 3) return false;
            // Stopped, but neither all four wheels nor an axle new.
            t.Update(3, stopped: true, race: true, 100f, 99.8f, 100f, 99.8f);
            if (t.LapsOnSet != 3) return false;
            if (!Tick(t, 3, stopped: true, 100f)) return false;
            if (t.LapsOnSet != 0) return false;
            Tick(t, 4, false, 99f);
            if (t.LapsOnSet != 1) return false;
            return true;
        }

        // Axle changes: a whole new axle while stopped resets the count but keeps the
        // history; single or diagonal new wheels are no new set; four new wheels
        // clear the history too.
        private static bool SelfTestAxleChange()
        {
            var t = new TyreSetTracker();
            t.SetGame("LMU");
            Tick4(t, 0, false, 90f, 90f, 90f, 90f);
            Tick4(t, 1, false, 89f, 89f, 89f, 89f);
            Tick4(t, 2, false, 88f, 88f, 88f, 88f);
            if (t.LapsOnSet != 2 || t.HistoryCount != 2) return false;
            // New axle while moving: no new set.
            Tick4(t, 2, false, 100f, 100f, 88f, 88f);
            if (t.LapsOnSet != 2) return false;
            // Single or diagonal new wheels while stopped: no new set.
            if (Tick4(t, 2, stopped: true, 100f, 88f, 88f, 88f)
                || Tick4(t, 2, stopped: true, 88f, 88f, 88f, 100f)
                || Tick4(t, 2, stopped: true, 100f, 88f, 88f, 100f)
                || Tick4(t, 2, stopped: true, 88f, 100f, 100f, 88f))
            {
                return false;
            }
            if (t.LapsOnSet != 2) return false;
            // One front wheel just below NewWearPct: no new axle.
            Tick4(t, 2, stopped: true, 100f, 99.8f, 88f, 88f);
            if (t.LapsOnSet != 2) return false;
            // New front axle while stopped: reported once, history kept.
            if (!Tick4(t, 2, stopped: true, 100f, 100f, 88f, 88f)
                || t.LapsOnSet != 0 || t.HistoryCount != 2
                || Tick4(t, 2, stopped: true, 100f, 100f, 88f, 88f))
            {
                return false;
            }
            // The new fronts' lower readings don't rise: the rears rose? No, so one
            // point remains after the rise guard sees the fronts jump.
            Tick4(t, 3, false, 99f, 99f, 87f, 87f);
            if (t.LapsOnSet != 1 || t.HistoryCount != 1) return false;
            Tick4(t, 4, false, 98f, 98f, 86f, 86f);
            // New rear axle while stopped.
            if (!Tick4(t, 4, stopped: true, 98f, 98f, 100f, 100f)
                || t.LapsOnSet != 0)
            {
                return false;
            }
            Tick4(t, 5, false, 97f, 97f, 99f, 99f);
            Tick4(t, 6, false, 96f, 96f, 98f, 98f);
            if (t.LapsOnSet != 2) return false;
            // New front axle again, one rear still worn.
            if (!Tick4(t, 6, stopped: true, 100f, 100f, 100f, 97f)
                || t.LapsOnSet != 0)
            {
                return false;
            }
            Tick4(t, 7, false, 99f, 99f, 99f, 96f);
            if (t.LapsOnSet != 1) return false;
            // Four new wheels: count and history both start over.
            if (!Tick4(t, 7, stopped: true, 100f, 100f, 100f, 100f)
                || t.LapsOnSet != 0
                || t.HistoryCount != 0)
            {
                return false;
            }
            Tick4(t, 8, false, 100f, 100f, 100f, 100f);
            Tick4(t, 9, false, 100f, 100f, 99f, 99f);
            return t.LapsOnSet == 2;
        }

        // Provisional readings (all wheels 0) are skipped: no history point, no
        // new set; laps still count.
        private static bool SelfTestProvisionalCarThenNew()
        {
            var t = new TyreSetTracker();
            t.SetGame("LMU");
            Tick(t, 0, false, 0f);
            Tick(t, 0, false, 0f);
            if (t.LapsOnSet != 0 || t.HistoryCount != 0) return false;
            Tick(t, 0, false, 100f);
            Tick(t, 0, false, 0f);
            Tick(t, 0, false, 98.08f);
            if (t.LapsOnSet != 0) return false;
            Tick(t, 1, false, 97.5f);
            Tick(t, 2, false, 97f);
            if (t.LapsOnSet != 2 || t.HistoryCount != 2) return false;
            Tick(t, 3, false, 0f); // provisional at the lap tick: lap counted, no point
            if (t.LapsOnSet != 3 || t.HistoryCount != 2 || t.HistoryWear(1, 0) != 97f) return false;
            return true;
        }

        // Outside a race the lap count is null, while the wear history and its
        // forecast still work; a stopped new set clears the history.
        private static bool SelfTestNotRaceIsNull()
        {
            var t = new TyreSetTracker();
            t.SetGame("LMU");
            TickNr(t, 0, false, 100f);
            if (t.LapsOnSet != null) return false;
            TickNr(t, 1, false, 99f);
            TickNr(t, 2, false, 98f);
            TickNr(t, 3, false, 97f);
            if (t.LapsOnSet != null || t.HistoryCount != 3
                || !Near(t.WearAtFlag(0, 97f, 4f), 93f)) return false; // -1/lap
            TickNr(t, 3, false, 100f);
            if (t.LapsOnSet != null) return false;
            if (!TickNr(t, 3, stopped: true, 100f)) return false;
            if (t.LapsOnSet != null || t.HistoryCount != 0) return false;
            TickNr(t, 4, false, 99f);
            return t.LapsOnSet == null && t.HistoryCount == 1;
        }

        // Qualifying to race: the count starts at the first race reading and is
        // unknown again once a non-race reading arrives.
        private static bool SelfTestQualifyingToRaceWithoutReset()
        {
            var t = new TyreSetTracker();
            t.SetGame("LMU");
            TickNr(t, 0, false, 100f);
            TickNr(t, 1, false, 99f);
            TickNr(t, 2, false, 98f);
            if (t.LapsOnSet != null) return false;
            Tick(t, 2, false, 98f);
            if (t.LapsOnSet != 0) return false;
            Tick(t, 3, false, 97f);
            Tick(t, 4, false, 96f);
            if (t.LapsOnSet != 2) return false;
            TickNr(t, 4, false, 96f);
            if (t.LapsOnSet != null) return false;
            return true;
        }

        // Race restart: going back to pre-green after green resets the count and
        // the history.
        private static bool SelfTestRaceRestart()
        {
            var t = new TyreSetTracker();
            t.SetGame("LMU");
            t.PreGreen = true;
            Tick(t, 0, false, 100f);
            Tick(t, 1, false, 99f);
            if (t.LapsOnSet != 1 || t.HistoryCount != 1) return false;
            // Green.
            t.PreGreen = false;
            Tick(t, 2, false, 98f);
            Tick(t, 3, false, 97f);
            Tick(t, 4, false, 96f);
            if (t.LapsOnSet != 4 || t.HistoryCount != 4) return false;
            // Restart: count and history reset.
            t.PreGreen = true;
            // The earlier green tick set _greenSeen, so this pre-green tick is a restart.
            Tick(t, 4, false, 100f);
            if (t.LapsOnSet != 0 || t.HistoryCount != 0
                || t.WearAtFlag(0, 100f, 10f) != null) return false;
            // The rewound lap count is no lap.
            Tick(t, 0, false, 100f);
            if (t.LapsOnSet != 0) return false;
            Tick(t, 1, false, 100f);
            if (t.LapsOnSet != 1) return false;
            t.PreGreen = false;
            Tick(t, 2, false, 99f);
            if (t.LapsOnSet != 2) return false;
            return true;
        }

        // Provisional readings outside a race: no new set, no count, no history.
        private static bool SelfTestProvisionalOnly()
        {
            var t = new TyreSetTracker();
            t.SetGame("LMU");
            for (int i = 0; i < 5; i++)
            {
                // Both calls must report no set, because provisional ticks never reach the new-set
                // check.
                if (!TickNr(t, i, stopped: true, 0f) && !TickNr(t, i, stopped: false, 0f))
                {
                    if (t.LapsOnSet != null) return false;
                    continue;
                }
                return false;
            }
            if (t.HistoryCount != 0 || t.WearAtFlag(0, 0f, 10f) != null) return false;
            // One wheel not provisional: the lap is recorded, the count stays unknown.
            t.Update(5, false, false, 0f, 90f, 90f, 90f);
            if (t.HistoryCount != 1) return false;
            return t.LapsOnSet == null;
        }

        // iRacing is unsupported: nothing is tracked until another game is set.
        private static bool SelfTestIRacing()
        {
            var t = new TyreSetTracker();
            t.SetGame(GameIRacing);
            if (Tick(t, 0, false, 100f) || t.LapsOnSet != null) return false;
            // Unsupported: Update returns false before any state is touched.
            if (Tick(t, 3, true, 100f) || t.LapsOnSet != null) return false;
            if (Tick(t, 4, false, 0f) || t.LapsOnSet != null || t.HistoryCount != 0) return false;
            t.SetGame("LMU");
            // The switch to LMU reset _started, so lap 3 is only a baseline.
            Tick(t, 3, false, 100f);
            return t.LapsOnSet == 0;
        }

        // Lap count glitches: rewinds and jumps count as no lap; Reset starts over.
        private static bool SelfTestLapGlitchesAndReset()
        {
            var t = new TyreSetTracker();
            t.SetGame("LMU");
            Tick(t, 5, false, 100f);
            Tick(t, 6, false, 99f);
            Tick(t, 1, false, 99f); // rewind
            Tick(t, 6, false, 99f); // jump
            Tick(t, 8, false, 99f); // jump
            if (t.LapsOnSet != 1) return false;
            Tick(t, 9, false, 98f);
            if (t.LapsOnSet != 2) return false;
            // Session restart.
            t.Reset();
            Tick(t, 0, false, 95f);
            if (t.LapsOnSet != 0) return false;
            Tick(t, 1, false, 94f);
            return t.LapsOnSet == 1;
        }

        // History points per lap, null wheels stored as NaN, ring wrap at
        // MaxHistory, cleared on a new set.
        private static bool SelfTestHistory()
        {
            var t = new TyreSetTracker();
            t.SetGame("Automobilista2");
            Tick(t, 0, false, 100f);
            t.Update(1, false, true, 99f, 98.5f, 99.5f, null); // lap tick
            Tick(t, 2, false, 98f);
            if (t.HistoryCount != 2 || t.HistoryLap(0) != 1 || t.HistoryLap(1) != 2
                || t.HistoryWear(0, 1) != 98.5f || !float.IsNaN(t.HistoryWear(0, 3))
                || t.HistoryWear(1, 0) != 98f) return false;
            // Ring wrap: the oldest points are overwritten.
            for (int i = 3; i <= MaxHistory + 2; i++) Tick(t, i, false, 97f);
            // 130 points were written, so the two oldest (x 1, 2) were overwritten. Slot 0 now
            // holds x 3, and the newest holds x MaxHistory + 2.
            if (t.HistoryCount != MaxHistory || t.HistoryLap(0) != 3
                || t.HistoryLap(MaxHistory - 1) != MaxHistory + 2) return false;
            // New set: the history goes.
            Tick(t, 200, true, 100f);
            return t.HistoryCount == 0 && t.LapsOnSet == 0;
        }

        private static bool Near(float? v, float expected)
        {
            // This tolerance absorbs float rounding in the fitted slope.
            return v != null && Math.Abs(v.Value - expected) < 0.01f;
        }

        // Forecast per wheel from the fitted slope, clamped, null without enough
        // points, unknown inputs, after a new set, or on an unsupported game.
        private static bool SelfTestWearAtFlag()
        {
            var t = new TyreSetTracker();
            t.SetGame("LMU");
            Tick(t, 0, false, 100f); // fresh set
            t.Update(1, false, true, 99f, 99.5f, 100f, null); // store FL:99 FR:99.5 RL:100
            t.Update(2, false, true, 98f, 99f, 100f, null); // store FL:98 FR:99 RL:100
            // Too few points: no slope, no forecast.
            if (t.WearAtFlag(0, 98f, 10f) != null) return false;
            t.Update(3, false, true, 97f, 98.5f, 100f, null); // store FL:97 FR:98.5 RL:100
            // FL is 99, 98, 97, giving a slope of -1. So 97 − 10 = 87. FR is 99.5, 99, 98.5,
            // giving -0.5.
            if (!Near(t.WearAtFlag(0, 97f, 10f), 87f)) return false; // -1/lap
            if (!Near(t.WearAtFlag(1, 98.5f, 10f), 93.5f)) return false; // -0.5/lap
            if (!Near(t.WearAtFlag(2, 100f, 10f), 100f)) return false; // slope 0
            if (t.WearAtFlag(3, 100f, 10f) != null) return false; // no readings, no fit
            // Null inputs.
            if (t.WearAtFlag(0, null, 10f) != null) return false;
            if (t.WearAtFlag(0, 97f, null) != null) return false;
            if (!Near(t.WearAtFlag(0, 5f, 200f), 0f)) return false; // clamp at 0
            // 96.5 − 2.5 = 94. The lap horizon may be fractional.
            if (!Near(t.WearAtFlag(0, 96.5f, 2.5f), 94f)) return false;
            // New set: history and slopes gone.
            Tick(t, 3, true, 100f);
            if (t.WearAtFlag(0, 100f, 10f) != null) return false;
            // Three points on the new set fit again.
            Tick(t, 4, false, 99f);
            Tick(t, 5, false, 98f);
            Tick(t, 6, false, 97f);
            if (!Near(t.WearAtFlag(0, 97f, 3f), 94f)) return false; // slope -1
            // Unsupported game: no forecast.
            t.SetGame(GameIRacing);
            // SetGame reset everything and Update returns early, so no history builds.
            Tick(t, 0, false, 100f);
            Tick(t, 1, false, 99f);
            Tick(t, 2, false, 98f);
            Tick(t, 3, false, 97f);
            return t.WearAtFlag(0, 97f, 10f) == null;
        }

        // Unknown set (outside a race): forecasts still fit from the laps recorded.
        // A wheel rising above WearRisePct clears the history; a wheel whose wear
        // keeps rising gets no forecast, while a flat wheel forecasts its wear.
        private static bool SelfTestWearAtFlagUnknownSetAndRise()
        {
            var t = new TyreSetTracker();
            t.SetGame("LMU");
            TickNr(t, 0, false, 91.6f);
            // The jump from 91.6 to 97 is a rise, so the history restarts at lap 1. Then 97, 96,
            // 95 give a slope of -1.
            TickNr(t, 1, false, 97f);
            TickNr(t, 2, false, 96f);
            TickNr(t, 3, false, 95f);
            if (t.LapsOnSet != null || !Near(t.WearAtFlag(0, 95f, 4f), 91f)) return false;
            // Front left rises: the history starts over with this point.
            t.Update(4, false, false, 100f, 94f, 94f, 94f);
            if (t.HistoryCount != 1 || t.WearAtFlag(1, 94f, 4f) != null) return false;
            // Rises within WearRisePct are kept, but a rising slope gives no forecast.
            t.Update(5, false, false, 100.2f, 94f, 94f, 94f);
            t.Update(6, false, false, 100.4f, 94f, 94f, 94f);
            if (t.HistoryCount != 3 || t.WearAtFlag(0, 100.4f, 4f) != null) return false;
            return Near(t.WearAtFlag(1, 94f, 4f), 94f);
        }
    }
}
