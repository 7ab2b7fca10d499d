/*
 * Learns how fast fuel flows in during a pit stop, in litres per second, for each game-and-car
 * key, and turns that rate into predicted stop durations. SetContext picks a per-game profile
 * (default rate, fixed overhead, tyre time) and the key; for any other game everything stays
 * inert. Update is fed each tick with the stop flag and fuel level and tracks the span of rising
 * samples, and when the stop ends Finish checks that span and stores the rate. Seed and
 * TakeSnapshotForSave move the rate table in and out for persistence.
 */
using System;
using System.Collections.Generic;

namespace DorriVio.Mapping
{
    internal sealed class RefuelRateTracker
    {
        internal const string GameIRacing = "IRacing";
        internal const string GameAms2 = "Automobilista2";

        public const float IRacingDefaultLps = 2.75f;
        public const float IRacingFixedS = 1.9f;
        public const float IRacingTyresS = 28.5f;
        public const float Ams2DefaultLps = 2.5f;
        public const float Ams2FixedS = 1.0f;
        public const float Ams2TyresS = 14.4f;

        /// <summary>
        /// Finish rejects a fill with fewer than three rising ticks, shorter than half a second,
        /// under one litre, or whose rate lies outside 0.5 to 20 L/s; Seed applies the same rate
        /// range to loaded values.
        /// </summary>
        public const float MinRiseL = 1.0f;
        public const double MinRiseS = 0.5;
        public const int MinRiseTicks = 3;
        public const double MaxRiseGapS = 1.0;
        public const float MinRateLps = 0.5f;
        public const float MaxRateLps = 20.0f;

        /// <summary>
        /// Fuel must exceed the previous sample by more than this to count as a rise, so tiny
        /// jitter does not extend the ramp.
        /// </summary>
        private const float RiseEpsL = 0.0001f;

        private string _game;
        private string _car;
        private string _key;
        private bool _hasProfile;
        private float _defaultLps;
        private float _fixedS;
        private float _tyresS;

        /// <summary>
        /// Rates by key for every car seen, measured or seeded, so switching back to a car restores
        /// its rate.
        /// </summary>
        private readonly Dictionary<string, float> _rates = new Dictionary<string, float>(StringComparer.Ordinal);
        /// <summary>
        /// Keys measured in this instance, which Seed consults; Finish adds to it and nothing
        /// removes from it.
        /// </summary>
        private readonly HashSet<string> _measuredHere = new HashSet<string>(StringComparer.Ordinal);

        /// <summary>
        /// Per-stop ramp state: the first and last rising samples bound the fill, and _riseClosed
        /// freezes them once fuel has not risen for longer than MaxRiseGapS.
        /// </summary>
        private bool _inStop;
        private float _prevFuel;
        private bool _riseClosed;
        private int _riseTicks;
        private double _firstRiseS;
        private float _firstRiseL;
        private double _lastRiseS;
        private float _lastRiseL;

        internal int RatesCount { get { return _rates.Count; } }
        internal int MeasuredHereCount { get { return _measuredHere.Count; } }

        /// <summary>
        /// Null only when no profile is active; otherwise the key's stored rate or the profile
        /// default.
        /// </summary>
        public float? RateLps { get; private set; }
        public float LastMeasuredLps { get; private set; }
        public string Key { get { return _key; } }

        public void SetContext(string gameName, string carModel)
        {
            // Calling again with the same game and car does nothing, so callers can pass the
            // context every tick without cutting short a stop in progress.
            if (string.Equals(gameName, _game, StringComparison.Ordinal)
                && string.Equals(carModel, _car, StringComparison.Ordinal))
                return;

            _game = gameName;
            _car = carModel;
            // A new context abandons any stop in progress; the next stopped tick starts a fresh
            // baseline.
            _inStop = false;

            if (gameName == GameIRacing) SetProfile(IRacingDefaultLps, IRacingFixedS, IRacingTyresS);
            else if (gameName == GameAms2) SetProfile(Ams2DefaultLps, Ams2FixedS, Ams2TyresS);
            else _hasProfile = false;

            // An empty or null car model becomes "?", so iRacing with no car gives the key
            // "IRacing|?".
            _key = _hasProfile ? gameName + "|" + (string.IsNullOrEmpty(carModel) ? "?" : carModel) : null;
            RefreshRate();
        }

        private void SetProfile(float defaultLps, float fixedS, float tyresS)
        {
            _hasProfile = true;
            _defaultLps = defaultLps;
            _fixedS = fixedS;
            _tyresS = tyresS;
        }

        private void RefreshRate()
        {
            // Without a profile _key is null, and the dictionary lookup would throw on a null key,
            // so this check has to come first.
            if (!_hasProfile) { RateLps = null; return; }
            float measured;
            RateLps = _rates.TryGetValue(_key, out measured) ? measured : _defaultLps;
        }

        // True on the stop that yielded a new measurement.
        public bool Update(double nowS, float? fuelL, bool stopActive)
        {
            if (!_hasProfile) { _inStop = false; return false; }

            if (!stopActive)
            {
                if (!_inStop) return false;
                _inStop = false;
                return Finish();
            }

            // A missing fuel reading while stopped is skipped without leaving the stop, so one gap
            // does not split the fill.
            if (!fuelL.HasValue) return false;
            float f = fuelL.Value;

            if (!_inStop)
            {
                // The first stopped tick only records a baseline and clears the ramp; a rise is
                // measured against it from the next tick on.
                _inStop = true;
                _riseClosed = false;
                _riseTicks = 0;
                _prevFuel = f;
                return false;
            }

            // The fill ended and a long idle followed on the same stop flag.
            // Once the gap grows too long, stop accumulating duration.
            if (!_riseClosed && _riseTicks > 0 && nowS - _lastRiseS > MaxRiseGapS)
                _riseClosed = true;

            // Only the first rise's time and level and the latest rise's are kept, so a fill that
            // pauses for less than the gap limit still counts as one span.
            if (!_riseClosed && f > _prevFuel + RiseEpsL)
            {
                if (_riseTicks == 0) { _firstRiseS = nowS; _firstRiseL = f; }
                _lastRiseS = nowS;
                _lastRiseL = f;
                _riseTicks++;
            }
            _prevFuel = f;
            return false;
        }

        private bool Finish()
        {
            // The level at the first rising sample is the start, so that sample's own increment is
            // left out; a first rise at 10.0 s with 30.0 L and a last at 14.0 s with 41.0 L give
            // 11 / 4 = 2.75 L/s.
            double dur = _lastRiseS - _firstRiseS;
            float vol = _lastRiseL - _firstRiseL;
            if (_riseTicks < MinRiseTicks || dur < MinRiseS || vol < MinRiseL)
                return false;
            float rate = (float)(vol / dur);
            if (rate < MinRateLps || rate > MaxRateLps)
                return false;
            _rates[_key] = rate;
            _measuredHere.Add(_key);
            LastMeasuredLps = rate;
            RateLps = rate;
            return true;
        }

        public void Predict(float? litres, out float? fuelOnlyS, out float? withTyresS)
        {
            fuelOnlyS = null;
            withTyresS = null;
            // The negated comparison also rejects NaN litres, leaving both outputs null.
            if (!RateLps.HasValue || !litres.HasValue || !(litres.Value >= 0f)) return;
            float fuelOnly = litres.Value / RateLps.Value + _fixedS;
            fuelOnlyS = fuelOnly;
            // The tyre time acts as a floor: 40 L in Automobilista 2 takes 40 / 2.5 + 1.0 = 17.0
            // s, which exceeds 14.4, so both outputs are 17.0.
            withTyresS = Math.Max(fuelOnly, _tyresS);
        }

        // One-way: a live measurement is never overwritten.
        public void Seed(IDictionary<string, float> loaded)
        {
            if (loaded == null) return;
            foreach (KeyValuePair<string, float> kv in loaded)
            {
                // Null keys and keys measured in this instance are skipped; a key seeded earlier
                // can be replaced by a later Seed, and the negated range test below also drops NaN
                // values.
                if (kv.Key == null || _measuredHere.Contains(kv.Key)) continue;
                if (!(kv.Value >= MinRateLps && kv.Value <= MaxRateLps)) continue;
                _rates[kv.Key] = kv.Value;
            }
            // RefreshRate makes a seed for the current key take effect at once.
            if (_hasProfile) RefreshRate();
        }

        public Dictionary<string, float> TakeSnapshotForSave()
        {
            // A copy, so the caller can hold or serialize it while later stops keep changing the
            // live table.
            return new Dictionary<string, float>(_rates, StringComparer.Ordinal);
        }

        // Called when a disconnect/reconnect gap may have erased part of the
        // refuel ramp. Keeps the current rate and any finished measurements.
        public void ResetStopInProgress()
        {
            // The next stopped tick sets a new baseline, and a stop end before that returns false
            // without calling Finish.
            _inStop = false;
            _riseClosed = false;
            _riseTicks = 0;
        }

        internal static bool SelfTest()
        {
            // Runs each check in turn and stops at the first that returns false.
            return SelfTestProfiles()
                && SelfTestRamp()
                && SelfTestPredictions()
                && SelfTestRejections()
                && SelfTestSeed()
                && SelfTestResetStopInProgress();
        }

        private static bool Near(float? v, double expected, double tol)
        {
            return v.HasValue && Math.Abs(v.Value - expected) <= tol;
        }

        // Fill linearly at `rate` while stopped at 60Hz, then hold still for
        // two seconds before the stop ends.
        private static bool Stop(RefuelRateTracker t, ref double now, float startL, float litres, float rate)
        {
            float f = startL;
            for (int i = 0; i < 60; i++) { now += 1.0 / 60.0; t.Update(now, f, true); }
            double dur = litres / rate;
            for (double e = 0; e < dur; e += 1.0 / 60.0)
            {
                now += 1.0 / 60.0;
                // The last step is capped at the target so the total added is exactly litres.
                f = startL + (float)(Math.Min(e + 1.0 / 60.0, dur) * rate);
                t.Update(now, f, true);
            }
            // Two seconds is longer than MaxRiseGapS, so the ramp closes before the stop ends and
            // the idle does not stretch the duration.
            for (int i = 0; i < 120; i++) { now += 1.0 / 60.0; t.Update(now, f, true); }
            now += 1.0 / 60.0;
            // The stop ends here, so this returns whether Finish stored a rate.
            return t.Update(now, f, false);
        }

        private static bool SelfTestProfiles()
        {
            var t = new RefuelRateTracker();
            t.SetContext(GameIRacing, "Ferrari 296 GT3");
            if (!Near(t.RateLps, IRacingDefaultLps, 1e-6)) return false;
            t.SetContext(GameAms2, "Oreca 07");            // game change reseeds
            if (!Near(t.RateLps, Ams2DefaultLps, 1e-6)) return false;
            t.SetContext("LMU", "Ferrari 499P");           // unknown game: inert
            float? a, b;
            t.Predict(30f, out a, out b);
            if (t.RateLps.HasValue || a.HasValue || b.HasValue) return false;
            double now = 0;
            if (Stop(t, ref now, 10f, 40f, 4f)) return false;   // ...and never learns
            return t.RateLps == null;
        }

        private static bool SelfTestRamp()
        {
            var t = new RefuelRateTracker();
            t.SetContext(GameIRacing, "Car A");
            double now = 0;
            if (!Stop(t, ref now, 28f, 16f, IRacingDefaultLps))
                return false;
            if (!Near(t.RateLps, 2.75, 0.02)) return false;
            if (t.Key != "IRacing|Car A") return false;

            var snap = t.TakeSnapshotForSave();
            if (snap.Count != 1 || !Near(snap["IRacing|Car A"], 2.75, 0.02)) return false;

            t.SetContext(GameIRacing, "Car B");            // measured rate doesn't leak across cars
            if (!Near(t.RateLps, 2.75, 1e-6)) return false;
            if (!Stop(t, ref now, 5f, 20f, 3.1f) || !Near(t.RateLps, 3.1, 0.02)) return false;
            t.SetContext(GameIRacing, "Car A");            // re-selecting the first car restores it
            if (!Near(t.RateLps, 2.75, 0.02)) return false;
            // A later stop on the same car replaces its stored rate.
            return Stop(t, ref now, 10f, 10f, 2.6f) && Near(t.RateLps, 2.6, 0.02);
        }

        private static bool SelfTestPredictions()
        {
            var t = new RefuelRateTracker();
            t.SetContext(GameIRacing, "Car");
            float? f, tyres;
            t.Predict(10f, out f, out tyres);              // 10/2.75 + 1.9 = 5.536
            if (!Near(f, 5.536, 0.01) || !Near(tyres, IRacingTyresS, 1e-4)) return false;
            t.Predict(80f, out f, out tyres);              // 80/2.75 + 1.9 = 30.99
            if (!Near(f, 30.99, 0.01) || !Near(tyres, 30.99, 0.01)) return false;

            t.SetContext(GameAms2, "Car");
            t.Predict(29.9f, out f, out tyres);            // 29.9/2.5 + 1.0 = 12.96 < 14.4
            if (!Near(f, 12.96, 0.01) || !Near(tyres, Ams2TyresS, 1e-4)) return false;

            t.Predict(null, out f, out tyres);
            if (f.HasValue || tyres.HasValue) return false;

            t.Predict(0f, out f, out tyres);               // a full car still gets a time
            return Near(f, 1.0, 1e-4) && Near(tyres, Ams2TyresS, 1e-4);
        }

        private static bool SelfTestRejections()
        {
            var t = new RefuelRateTracker();
            t.SetContext(GameIRacing, "Car");
            double now = 0;

            // Half a litre is under MinRiseL, so this stop is rejected and the default stays.
            if (Stop(t, ref now, 10f, 0.5f, 2f) || !Near(t.RateLps, IRacingDefaultLps, 1e-6))
                return false;
            if (Stop(t, ref now, 10f, 0f, 2f)) return false;          // no fuel added, no learn

            float f = 10f;                                           // a fill, a long idle, then a rise that must not count
            t.Update(now += 1.0 / 60.0, f, true);
            for (int i = 0; i < 150; i++) { f += 2f / 60f; t.Update(now += 1.0 / 60.0, f, true); }
            for (int i = 0; i < 180; i++) { t.Update(now += 1.0 / 60.0, f, true); }
            for (int i = 0; i < 150; i++) { f += 2f / 60f; t.Update(now += 1.0 / 60.0, f, true); }
            // Only the first ramp counts: its first rise is one tick in, so 149 ticks of 2/60 L
            // over 149/60 s give 2.0 L/s, and the idle closes the ramp before the second rise.
            return t.Update(now += 1.0 / 60.0, f, false) && Near(t.RateLps, 2.0, 0.03);
        }

        private static bool SelfTestResetStopInProgress()
        {
            var t = new RefuelRateTracker();
            t.SetContext(GameIRacing, "Car");
            double now = 0;
            float f = 20f;

            // Part of a stop has ramped, then the stop in progress is dropped.
            for (int i = 0; i < 30; i++) { now += 1.0 / 60.0; t.Update(now, f, true); }
            for (int i = 0; i < 90; i++) { now += 1.0 / 60.0; f += IRacingDefaultLps / 60f; t.Update(now, f, true); }
            t.ResetStopInProgress();
            if (!Near(t.RateLps, IRacingDefaultLps, 1e-6)) return false;   // prior learning kept
            if (t.Update(now += 1.0 / 60.0, f, false)) return false;       // nothing to finish
            if (!Near(t.RateLps, IRacingDefaultLps, 1e-6)) return false;

            // A fresh stop after the reset still learns.
            return Stop(t, ref now, f, 12f, 3f) && Near(t.RateLps, 3.0, 0.02);
        }

        private static bool SelfTestSeed()
        {
            var t = new RefuelRateTracker();
            t.SetContext(GameAms2, "Oreca 07");
            double now = 0;
            if (!Stop(t, ref now, 20f, 30f, 2.4f))
                return false;

            var loaded = new Dictionary<string, float>();
            loaded.Add("Automobilista2|Oreca 07", Ams2DefaultLps); // would clobber live truth
            loaded.Add("Automobilista2|GT3 Car", 2.2f);            // seeds another car
            loaded.Add("IRacing|Bad", 99f);                        // implausible
            t.Seed(loaded);

            if (!Near(t.RateLps, 2.4, 0.02)) return false;         // live wins
            t.SetContext(GameAms2, "GT3 Car");
            if (!Near(t.RateLps, 2.2, 1e-6)) return false;         // seed adopted
            t.SetContext(GameIRacing, "Bad");
            // The implausible 99 was never stored, so the Bad car falls back to the default and
            // the table holds only the measured and the seeded key.
            return Near(t.RateLps, IRacingDefaultLps, 1e-6) && t.TakeSnapshotForSave().Count == 2;
        }
    }
}
