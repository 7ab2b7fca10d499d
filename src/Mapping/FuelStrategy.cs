using System;

namespace DorriVio.Mapping
{
    /// <summary>
    /// Pure strategy arithmetic - no SimHub dependency: laps remaining from the race laps or
    /// the session clock, the fuel to add with a one-lap reserve, the pit window from and to,
    /// the stops and the short minimum fill, and the laps to pit from the position lap. The
    /// caller supplies the fuel, the per-lap, the reference lap and the layout. The self test
    /// also covers <see cref="PlayerLapLog" />.
    /// </summary>
    internal static class FuelStrategy
    {
        /// <summary>
        /// The margin of fuel kept at the chequered flag, in laps.
        /// </summary>
        internal const float MarginLaps = 1.0f;

        /// <summary>
        /// Laps remaining. The laps covered are (lap - 1) + trackPos; the total comes from the
        /// race laps when they are known, else from the laps done at the line plus the
        /// remaining clock at the line over the reference lap, rounded up.
        /// </summary>
        /// <param name="lap">The driver's current lap, 1-based (Position.CurrentLap).</param>
        /// <param name="trackPos">The track position 0..1 (Position.TrackPosition).</param>
        /// <param name="lapsTotal">The scheduled race laps, or null when the race is timed.</param>
        /// <param name="lapsDoneAtLine">The capture of Position.LapsDoneAtLine at the start line.</param>
        /// <param name="timeLeftAtLineS">The capture of Session.TimeLeft at the start line.</param>
        /// <param name="refLapS">The reference lap.</param>
        /// <returns>The laps remaining, or null when it cannot be built.</returns>
        public static double? LapsRemaining(int? lap, double? trackPos, int? lapsTotal,
            int? lapsDoneAtLine, double? timeLeftAtLineS, double? refLapS)
        {
            // Without a lap or a track position there is no distance covered to subtract, so
            // nothing is returned even when the race length is known.
            if (lap == null || trackPos == null) return null;
            double total;
            // Known race laps take precedence over the clock, so a session that reports both is
            // treated as a lap race.
            if (lapsTotal != null)
            {
                // Example: 40 race laps at lap 10, position 0.5 gives 40 - 9.5 = 30.5 laps left.
                total = lapsTotal.Value;
            }
            else if (lapsDoneAtLine != null && timeLeftAtLineS != null && timeLeftAtLineS > 0
                && refLapS != null && refLapS > 0)
            {
                // The finished laps at the line plus the ceiling of the remaining clock over
                // the reference lap.
                total = lapsDoneAtLine.Value + Math.Ceiling(timeLeftAtLineS.Value / refLapS.Value);
            }
            else
            {
                // A timed race with no capture at the line, no clock left or no reference lap
                // above 0 cannot be converted into laps.
                return null;
            }
            // Lap is 1-based, so lap 10 at position 0.5 has covered 9.5 laps.
            double done = (lap.Value - 1) + trackPos.Value;
            // Example for a timed race: 9 laps done at the line and 1050 s left over a 100 s lap
            // gives 9 + ceil(10.5) = 20; at lap 10, position 0.5 that leaves 20 - 9.5 = 10.5.
            double remaining = total - done;
            // The negated test also turns a NaN into null, not only zero or negative values. A car
            // already past the computed total therefore gets null, never a negative number.
            if (!(remaining > 0)) return null;
            return remaining;
        }

        /// <summary>
        /// The fuel to add: what the car needs over its remaining laps, plus a one-lap
        /// reserve, less what is in the tank. Clamped at 0.
        /// </summary>
        /// <param name="lapsRemaining">See <see cref="LapsRemaining" />.</param>
        /// <param name="perLap">The consumption per lap.</param>
        /// <param name="fuelL">The fuel in the tank.</param>
        /// <returns>The fuel to add in litres, or null.</returns>
        public static float? FuelToAdd(double? lapsRemaining, float? perLap, float? fuelL)
        {
            // A per-lap value of 0 or less would make the need zero or negative, so it gives null
            // rather than a misleading 0.
            if (lapsRemaining == null || perLap == null || perLap <= 0 || fuelL == null) return null;
            double perLapL = perLap.Value;
            // MarginLaps is the one-lap reserve. Example: 30.5 laps at 2 per lap with 20 in
            // the tank needs 61 + 2 - 20 = 43.
            double needed = lapsRemaining.Value * perLapL + MarginLaps * perLapL - fuelL.Value;
            // A full enough tank gives 0 rather than a negative amount; StopsAndMinimum reads 0 as
            // no stop.
            return needed > 0 ? (float)needed : 0f;
        }

        /// <summary>
        /// The pit window. When the fuel covers the rest of the race plus the reserve there
        /// is no window (both null). to is the last lap the fuel in the tank, less the
        /// reserve, still reaches, at least the current lap; from is the first lap from which
        /// a full tank covers the rest of the race plus the reserve, clamped between the
        /// current lap and to. Without a known capacity from is null.
        /// </summary>
        /// <param name="lap">The driver's current lap, 1-based.</param>
        /// <param name="trackPos">The track position 0..1.</param>
        /// <param name="lapsRemaining">The laps remaining.</param>
        /// <param name="perLap">The consumption per lap.</param>
        /// <param name="fuelL">The fuel in the tank.</param>
        /// <param name="capacityL">The real tank capacity, or null.</param>
        /// <param name="fromLap">Out: the first lap of the one-stop window.</param>
        /// <param name="toLap">Out: the last lap at which the stop must happen.</param>
        public static void PitWindow(int lap, double trackPos, double lapsRemaining,
            float perLap, float fuelL, float? capacityL, out int? fromLap, out int? toLap)
        {
            // Both outs are cleared first, so every early return leaves them as "no window".
            fromLap = null;
            toLap = null;
            // Guards the divisions by p below.
            if (perLap <= 0) return;
            double p = perLap;
            double needed = lapsRemaining * p + MarginLaps * p;
            // The fuel already covers the rest of the race plus the reserve: there is no window,
            // and from and to both stay null.
            if (fuelL >= needed) return;
            // The same distance covered as in LapsRemaining: (lap - 1) + trackPos.
            double done = (lap - 1) + trackPos;
            // The laps the tank covers beyond the reserve, added to the distance covered and
            // floored to a whole lap. Example: 9.5 + (20 - 2) / 2 = 18.5 gives 18.
            int to = (int)Math.Floor(done + (fuelL - MarginLaps * p) / p);
            // With less fuel than the reserve the offset is negative and to would fall behind the
            // car, so it is held at the current lap. Example: 5.6 in the tank at 2 per lap on lap
            // 9 gives floor(8 + 1.8) = 9.
            if (to < lap) to = lap;
            toLap = to;
            // A missing or zero capacity leaves from null while to stays set.
            if (capacityL != null && capacityL.Value > 0)
            {
                // The earliest point from which one full tank, less the reserve, still reaches the
                // finish. Example: ceil(9.5 + 30.5 - (50 - 2) / 2) = 16. From the start of a
                // 60-lap race with 100 of capacity: ceil(60 - 49) = 11.
                int from = (int)Math.Ceiling(done + lapsRemaining - (capacityL.Value - MarginLaps * p) / p);
                // In a short race a full tank already covers the rest, so the window opens now.
                if (from < lap) from = lap;
                // When one tank cannot cover the rest, from would pass to; it is pinned to to, so
                // the window is a single lap.
                if (from > to) from = to;
                fromLap = from;
            }
        }

        /// <summary>
        /// The stops and the short minimum fill: stops is the fuel to add divided, rounded
        /// up, by the usable fill per stop (capacity less margin); addMin is the top-up of
        /// the last stop when the other stops fill the usable amount.
        /// </summary>
        /// <param name="toAdd">The fuel to add.</param>
        /// <param name="capacity">The real tank capacity, or null.</param>
        /// <param name="margin">The reserve kept per stop.</param>
        /// <param name="stops">Out: the stops; null when there is no capacity or the stop does not fit.</param>
        /// <param name="addMin">Out: the top-up of the last stop; null when not derivable.</param>
        public static void StopsAndMinimum(float? toAdd, float? capacity, float? margin,
            out int? stops, out float? addMin)
        {
            // Both outs start null, so every early return reads as "not derivable".
            stops = null;
            addMin = null;
            // Returns before the zero check, so a null toAdd does not count as zero stops.
            if (toAdd == null) return;
            // toAdd can come in as 0: the fuel does not run out.
            if (toAdd.Value <= 0)
            {
                // Zero stops and a zero fill are reported even without a known capacity.
                stops = 0;
                addMin = 0f;
                return;
            }
            // A missing margin is not treated as 0.
            if (capacity == null || capacity.Value <= 0 || margin == null) return;
            double usable = capacity.Value - margin.Value;
            // A margin at or above the capacity leaves no usable fill per stop and would divide by
            // zero or a negative number.
            if (usable <= 0) return;
            // Example: 83 to add with 50 capacity and a margin of 2 gives 83 / 48, which rounds up
            // to 2 stops.
            double raw = toAdd.Value / usable;
            // NaN or a quotient beyond int range returns before the cast to int, which would not
            // give a meaningful stop count.
            if (double.IsNaN(raw) || raw > int.MaxValue) return;
            int n = (int)Math.Ceiling(raw);
            stops = n;
            // Every stop but the last fills the usable amount. Examples: 83 - 1 * 48 = 35; 250
            // with 100 capacity and a margin of 2.1 gives 3 stops and 250 - 2 * 97.9 = 54.2. With
            // one stop the whole amount is the fill.
            addMin = n <= 1 ? toAdd.Value : (float)(toAdd.Value - (n - 1) * usable);
        }

        /// <summary>
        /// Laps to pit from the position lap: toLap minus the position lap. The same lap
        /// gives 0; no toLap gives null.
        /// </summary>
        /// <param name="toLap">The PitWindow toLap, or null.</param>
        /// <param name="positionLap">The position lap (1-based).</param>
        /// <returns>The laps to pit, or null.</returns>
        public static int? LapsToPit(int? toLap, int positionLap)
        {
            // A null to, meaning no window, passes through as null.
            if (toLap == null) return null;
            // Not clamped. This is negative once the position lap is past toLap, and 0 on the lap
            // itself.
            return toLap.Value - positionLap;
        }

        /// <summary>SelfTest covering the lap log, the stint, the race log, the position lap,
        /// the session clock, the strategy arithmetic, the laps to pit and the pit stop
        /// elapsed.</summary>
        public static bool SelfTest()
        {
            // The checks short-circuit, so the first failing group ends the run and later groups
            // do not execute.
            return SelfTestLapLog() && SelfTestStint() && SelfTestRaceLog() && SelfTestPosition()
                && SelfTestTimeLeft() && SelfTestStrategy() && SelfTestLapsToPit()
                && SelfTestPitStopElapsed();
        }

        // One 60 Hz tick.
        private const double Tick = 1.0 / 60.0;
        /// <summary>
        /// The speeds fed to the log by the tests: one value while driving and 0 while parked.
        /// </summary>
        private const float Moving = 150f;
        private const float Stopped = 0f;

        /// <summary>
        /// A null value always fails, so a test that expects a number also catches a missing one.
        /// </summary>
        private static bool Near(double? value, double expected, double tolerance)
        {
            return value != null && Math.Abs(value.Value - expected) <= tolerance;
        }

        /// <summary>A log that has been reset twice before the first car state.</summary>
        private static PlayerLapLog SeenStartLog()
        {
            // Two resets before the first reading are the "seen start" that the stint tests
            // contrast with a single reset.
            var log = new PlayerLapLog();
            log.Reset();
            log.Reset();
            return log;
        }

        /// <summary>Drives the log in 60 Hz ticks for the given seconds, ramping the fuel and
        /// the track position linearly, and returns the next instant.</summary>
        private static double Drive(PlayerLapLog log, double t, double seconds, int completed,
            float fuelFrom, float fuelTo, bool inPit, float speed, double lastLapS, bool isRace,
            bool paused, int lap, float? posFrom, float? posTo)
        {
            // The seconds are rounded to whole ticks. Example: 0.8 s is 48 ticks.
            int ticks = (int)Math.Round(seconds / Tick);
            for (int i = 0; i < ticks; i++)
            {
                // k runs from 0 on the first tick to exactly 1 on the last, so the log ends at
                // fuelTo and posTo. A single tick jumps straight to the end values.
                double k = ticks > 1 ? (double)i / (ticks - 1) : 1.0;
                // The session clock is always passed as null here, so any drive clears it; the
                // clock tests call Update directly.
                log.Update(
                    t,
                    completed,
                    (float)(fuelFrom + (fuelTo - fuelFrom) * k),
                    inPit,
                    speed,
                    lastLapS,
                    isRace: isRace,
                    paused: paused,
                    lap: lap,
                    trackPos: posFrom == null || posTo == null ? (float?)null : (float)(posFrom.Value + (posTo.Value - posFrom.Value) * k),
                    timeLeftS: null);
                // Returns one tick past the last reading, so a chained call continues without a
                // repeated instant.
                t += Tick;
            }
            return t;
        }

        // The lap log outside a race: stint lap and time, the consumption per lap, the
        // reference lap, the pause, the pit stop, the lap counter going back, and the reset.
        private static bool SelfTestLapLog()
        {
            // Outside a race (isRace false) throughout this test.
            var log = SeenStartLog();
            double t = 0;

            // Parked in the pit: no stint yet.
            t = Drive(log, t, 10, 0, 50f, 30f, inPit: true, speed: Stopped,
                lastLapS: 0, isRace: false, paused: false, lap: 1,
                posFrom: null, posTo: null);
            // Parked in the pit, no stint exists yet.
            if (log.StintLap != null || log.StintTimeS != null) return false;
            // Leaving the pit and driving starts stint lap 1 and a clock of about 50 s.
            t = Drive(log, t, 50, 0, 30f, 29f, inPit: false, speed: Moving,
                lastLapS: 0, isRace: false, paused: false, lap: 1,
                posFrom: 0.5f, posTo: 0.999f);
            if (log.StintLap != 1 || !Near(log.StintTimeS, 50, 1)) return false;

            // After a lap crossing the stint is on lap 2, but one lap in the log is not enough for
            // a consumption.
            t = Drive(log, t, 100, completed: 1, fuelFrom: 29f, fuelTo: 27f, inPit: false, speed: Moving,
                lastLapS: 0, isRace: false, paused: false, lap: 2,
                posFrom: 0f, posTo: 0.999f);
            // The first completed lap gives no consumption yet.
            if (log.Last != null || log.StintLap != 2) return false;
            // A single reading at the next line is enough to give a consumption of 29 - 27 = 2 and
            // a reference lap of 100.
            log.Update(
                t,
                completed: 2,
                fuel: 27f,
                inPit: false,
                speed: Moving,
                lastLapS: 100,
                isRace: false,
                paused: false,
                lap: 3,
                trackPos: 0f,
                timeLeftS: null);
            // Each direct Update is followed by a manual tick step, so the next drive does not
            // repeat the instant.
            t = t + Tick;
            if (!Near(log.Last, 2, 0.01) || !Near(log.ReferencePerLap, 2, 0.01)
                || !Near(log.ReferenceLapS, 100, 0.001) || log.StintLap != 3) return false;

            // A lap with a refuel in the middle keeps the last consumption.
            t = Drive(log, t, 50, completed: 2, fuelFrom: 27f, fuelTo: 26f, inPit: false, speed: Moving,
                lastLapS: 100, isRace: false, paused: false, lap: 3,
                posFrom: 0f, posTo: 0.5f);
            // The fuel jumps from 26 to 31 mid-lap. The lap is not used, so Last stays 2 and the
            // 90 s lap is not added to the reference.
            t = Drive(log, t, 50, completed: 2, fuelFrom: 31f, fuelTo: 30f, inPit: false, speed: Moving,
                lastLapS: 100, isRace: false, paused: false, lap: 3,
                posFrom: 0.5f, posTo: 0.999f);
            log.Update(
                t,
                completed: 3,
                fuel: 30f,
                inPit: false,
                speed: Moving,
                lastLapS: 90,
                isRace: false,
                paused: false,
                lap: 4,
                trackPos: 0f,
                timeLeftS: null);
            t = t + Tick;
            if (!Near(log.Last, 2, 0.01) || !Near(log.ReferenceLapS, 100, 0.001)) return false;

            // A pause does not advance the stint clock.
            double stintBefore = log.StintTimeS ?? -1;
            // A speed of 0 with paused set; the stint clock must move by less than 1 s over 20 s.
            t = Drive(log, t, 20, completed: 3, fuelFrom: 30f, fuelTo: 30f, inPit: false, speed: 0f,
                lastLapS: 90, isRace: false, paused: true, lap: 4,
                posFrom: 0f, posTo: 0f);
            if (!Near(log.StintTimeS, stintBefore, 1)) return false;

            t = Drive(log, t, 102, completed: 3, fuelFrom: 30f, fuelTo: 27.8f, inPit: false,
                speed: Moving, lastLapS: 90, isRace: false, paused: false, lap: 4,
                posFrom: 0f, posTo: 0.999f);
            // 30 - 27.8 = 2.2 per lap; Avg2 is the mean of 2 and 2.2 = 2.1, and the reference lap
            // becomes the mean of 100 and 102 = 101.
            log.Update(
                t,
                completed: 4,
                fuel: 27.8f,
                inPit: false,
                speed: Moving,
                lastLapS: 102,
                isRace: false,
                paused: false,
                lap: 5,
                trackPos: 0f,
                timeLeftS: null);
            t = t + Tick;
            if (!Near(log.Last, 2.2, 0.01) || !Near(log.Avg2, 2.1, 0.01)
                || !Near(log.ReferenceLapS, 101, 0.001) || log.StintLap != 5) return false;

            // A drive through the pit lane without a refuel keeps the stint running.
            stintBefore = log.StintTimeS ?? -1;
            // 40 + 10 + 1 + 9 + 60 = 120 s in total, including the short halt in the pit lane with
            // no refuel.
            t = Drive(log, t, 40, completed: 4, fuelFrom: 27.8f, fuelTo: 27f, inPit: false,
                speed: Moving, lastLapS: 102, isRace: false, paused: false, lap: 5,
                posFrom: 0f, posTo: 0.4f);
            t = Drive(log, t, 10, completed: 4, fuelFrom: 27f, fuelTo: 26.9f, inPit: true,
                speed: 60f, lastLapS: 102, isRace: false, paused: false, lap: 5,
                posFrom: 0.4f, posTo: 0.5f);
            t = Drive(log, t, 1, completed: 4, fuelFrom: 26.9f, fuelTo: 26.9f, inPit: true,
                speed: 0f, lastLapS: 102, isRace: false, paused: false, lap: 5,
                posFrom: 0.5f, posTo: 0.5f);
            t = Drive(log, t, 9, completed: 4, fuelFrom: 26.9f, fuelTo: 26.8f, inPit: true,
                speed: 60f, lastLapS: 102, isRace: false, paused: false, lap: 5,
                posFrom: 0.5f, posTo: 0.6f);
            t = Drive(log, t, 60, completed: 4, fuelFrom: 26.8f, fuelTo: 25.6f, inPit: false,
                speed: Moving, lastLapS: 102, isRace: false, paused: false, lap: 5,
                posFrom: 0.6f, posTo: 0.999f);
            if (log.StintLap != 5 || !Near(log.StintTimeS, stintBefore + 120, 1)) return false;
            // The lap through the pit lane (120 s) changes neither the consumption nor the
            // reference lap.
            log.Update(
                t,
                completed: 5,
                fuel: 25.6f,
                inPit: false,
                speed: Moving,
                lastLapS: 120,
                isRace: false,
                paused: false,
                lap: 6,
                trackPos: 0f,
                timeLeftS: null);
            t = t + Tick;
            if (!Near(log.Last, 2.2, 0.01) || !Near(log.ReferenceLapS, 101, 0.001)
                || log.StintLap != 6) return false;

            t = Drive(log, t, 104, completed: 5, fuelFrom: 25.6f, fuelTo: 23.6f, inPit: false,
                speed: Moving, lastLapS: 120, isRace: false, paused: false, lap: 6,
                posFrom: 0f, posTo: 0.999f);
            // Crossing the line inside a drive with lastLapS still at the old 120 leaves the
            // values as they were until the new lap time arrives.
            t = Drive(log, t, 1, completed: 6, fuelFrom: 23.6f, fuelTo: 23.59f, inPit: false,
                speed: Moving, lastLapS: 120, isRace: false, paused: false, lap: 7,
                posFrom: 0f, posTo: 0.01f);
            if (!Near(log.Last, 2, 0.01) || !Near(log.ReferenceLapS, 101, 0.001)) return false;
            // With lastLapS 104 the reference becomes 102, the mean of 100, 102 and 104.
            log.Update(
                t,
                completed: 6,
                fuel: 23.59f,
                inPit: false,
                speed: Moving,
                lastLapS: 104,
                isRace: false,
                paused: false,
                lap: 7,
                trackPos: 0.011f,
                timeLeftS: null);
            t = t + Tick;
            if (!Near(log.ReferenceLapS, 102, 0.001)) return false;

            t = Drive(log, t, 103, completed: 6, fuelFrom: 23.59f, fuelTo: 21.6f, inPit: false,
                speed: Moving, lastLapS: 104, isRace: false, paused: false, lap: 7,
                posFrom: 0.011f, posTo: 0.999f);
            t = Drive(log, t, 5, completed: 7, fuelFrom: 21.6f, fuelTo: 21.5f, inPit: false,
                speed: Moving, lastLapS: 104, isRace: false, paused: false, lap: 8,
                posFrom: 0f, posTo: 0.05f);
            if (!Near(log.Last, 2, 0.01) || !Near(log.ReferenceLapS, 102, 0.001)) return false;
            // A fuel reading of 0 at the line changes neither the consumption nor the
            // reference lap.
            t = Drive(log, t, 95, completed: 7, fuelFrom: 21.5f, fuelTo: 19.5f, inPit: false,
                speed: Moving, lastLapS: 104, isRace: false, paused: false, lap: 8,
                posFrom: 0.05f, posTo: 0.999f);
            // The fuel read as 0 at the line is rejected, so the lap does not give a consumption
            // of 19.5.
            log.Update(
                t,
                completed: 8,
                fuel: 0f,
                inPit: false,
                speed: Moving,
                lastLapS: 101,
                isRace: false,
                paused: false,
                lap: 9,
                trackPos: 0f,
                timeLeftS: null);
            t = t + Tick;
            if (!Near(log.Last, 2, 0.01) || !Near(log.ReferenceLapS, 102, 0.001)) return false;

            // A gap of 5 s between two readings does not count towards the stint time.
            double stintTimeBefore = log.StintTimeS ?? -1;
            // The reading 5 s later must add less than 0.1 s to the stint clock.
            t = t + 5;
            log.Update(
                t,
                completed: 8,
                fuel: 19.5f,
                inPit: false,
                speed: Moving,
                lastLapS: 101,
                isRace: false,
                paused: false,
                lap: 9,
                trackPos: 0.02f,
                timeLeftS: null);
            if (!Near(log.StintTimeS, stintTimeBefore, 0.1)) return false;
            t = t + Tick;

            // A lap counter that jumps back and returns keeps the stint lap and the
            // consumption.
            int lapBefore = log.StintLap ?? -1;
            t = Drive(log, t, 90, completed: 10, fuelFrom: 19.5f, fuelTo: 17.5f, inPit: false,
                speed: Moving, lastLapS: 101, isRace: false, paused: false, lap: 11,
                posFrom: 0f, posTo: 0.999f);
            // A single reading at lap 1, completed 0, followed by the return to lap 11, must
            // neither restart the stint nor clear the consumption.
            log.Update(
                t,
                completed: 0,
                fuel: 17.5f,
                inPit: false,
                speed: Moving,
                lastLapS: 101,
                isRace: false,
                paused: false,
                lap: 1,
                trackPos: 0f,
                timeLeftS: null);
            t = t + Tick;
            log.Update(
                t,
                completed: 10,
                fuel: 17.5f,
                inPit: false,
                speed: Moving,
                lastLapS: 101,
                isRace: false,
                paused: false,
                lap: 11,
                trackPos: 0.999f,
                timeLeftS: null);
            t = t + Tick;
            if (log.StintLap != lapBefore || !Near(log.Last, 2, 0.01)) return false;

            // A pit stop with a refuel starts a new stint.
            t = Drive(log, t, 10, completed: 10, fuelFrom: 17.5f, fuelTo: 17.4f, inPit: true,
                speed: 60f, lastLapS: 101, isRace: false, paused: false, lap: 11,
                posFrom: 0.9f, posTo: 0.95f);
            // The fuel rising while stopped in the pit is the refuel that starts a new stint at
            // lap 1.
            t = Drive(log, t, 5, completed: 10, fuelFrom: 17.4f, fuelTo: 40f, inPit: true, speed: 0f,
                lastLapS: 101, isRace: false, paused: false, lap: 11,
                posFrom: 0.95f, posTo: 0.95f);
            t = Drive(log, t, 10, completed: 10, fuelFrom: 40f, fuelTo: 39.9f, inPit: true,
                speed: 60f, lastLapS: 101, isRace: false, paused: false, lap: 11,
                posFrom: 0.95f, posTo: 0.99f);
            t = Drive(log, t, 3, completed: 10, fuelFrom: 39.9f, fuelTo: 39.8f, inPit: false,
                speed: Moving, lastLapS: 101, isRace: false, paused: false, lap: 11,
                posFrom: 0.99f, posTo: 0.999f);
            // Only the 3 s after the pit exit count towards the new stint.
            if (log.StintLap != 1 || !Near(log.StintTimeS, 3, 1)) return false;

            log.Reset();
            // Reset must clear every output, including the position, the clock and the pit stop.
            if (log.Last != null || log.ReferenceLapS != null || log.StintTimeS != null
                || log.StintLap != null || log.PositionLap != null || log.SessionTimeLeftS != null
                || log.PitStopElapsedS != null) return false;
            return true;
        }

        // The stint: when it starts and restarts in a race and in practice.
        private static bool SelfTestStint()
        {
            // A fresh log driving in a race without a seen start has no stint.
            var unseen = new PlayerLapLog();
            // A single reset, with no seen start; in a race no stint begins.
            unseen.Reset();
            Drive(unseen, 0, 5, 0, 60f, 59.9f, false, Moving, 0, true, false, 1,
                0.2f, 0.25f);
            if (unseen.StintLap != null) return false;

            // A drive through the pit lane without stopping starts no stint; a stop does.
            var r1 = new PlayerLapLog();
            r1.Reset();
            double t = 0;
            // r1 also has a single reset: driving alone in a race starts no stint.
            t = Drive(r1, t, 30, 5, 50f, 49f, false, Moving, 90, true, false, 6,
                0.3f, 0.6f);
            if (r1.StintLap != null || r1.StintTimeS != null) return false;
            t = Drive(r1, t, 20, 5, 49f, 48.8f, true, 60f, 90, true, false, 6,
                0.6f, 0.8f);
            t = Drive(r1, t, 10, 5, 48.8f, 48.5f, false, Moving, 90, true, false, 6,
                0.8f, 0.9f);
            if (r1.StintLap != null) return false;
            // Stopping in the pit is what starts the stint here, timed from the exit.
            t = Drive(r1, t, 5, 5, 48.5f, 48.5f, true, Stopped, 90, true, false, 6,
                0.9f, 0.9f);
            t = Drive(r1, t, 2, 5, 48.5f, 48.4f, false, Moving, 90, true, false, 6,
                0.9f, 0.92f);
            if (r1.StintLap != 1 || !Near(r1.StintTimeS, 2, 1)) return false;

            // A start from the grid: the stint counts from the first reading, and a stop in
            // the pit restarts it.
            var r2 = SeenStartLog();
            t = 0;
            // 120 s parked on the grid plus 80 s driving: the stint counts both, about 200 s.
            t = Drive(r2, t, 120, 0, 102f, 101f, false, Stopped, 0, true, false, 1,
                null, null);
            t = Drive(r2, t, 80, 0, 101f, 99f, false, Moving, 0, true, false, 1,
                0.1f, 0.999f);
            if (r2.StintLap != 1 || !Near(r2.StintTimeS, 200, 1)) return false;
            r2.Update(
                t,
                completed: 1,
                fuel: 99f,
                inPit: false,
                speed: Moving,
                lastLapS: 110,
                isRace: true,
                paused: false,
                lap: 2,
                trackPos: 0f,
                timeLeftS: null);
            t = t + Tick;
            if (r2.StintLap != 2) return false;
            // Stopped in the pit, stint lap 2 holds until the car leaves; leaving resets it to 1.
            t = Drive(r2, t, 5, 1, 99f, 98.9f, true, Stopped, 110, true, false, 2,
                0.1f, 0.1f);
            if (r2.StintLap != 2) return false;
            t = Drive(r2, t, 1, 1, 98.9f, 98.8f, false, Moving, 110, true, false, 2,
                0.1f, 0.11f);
            if (r2.StintLap != 1) return false;

            // Practice: parked on track starts the stint, parked in the pit clears it and
            // leaving the pit starts a new one.
            var r3 = SeenStartLog();
            t = 0;
            // In practice, parked on track already starts the stint.
            t = Drive(r3, t, 7, 0, 50f, 50f, false, Stopped, 0, false, false, 1,
                0f, 0f);
            if (r3.StintLap != 1) return false;
            t = Drive(r3, t, 8, 0, 50f, 49.95f, true, Stopped, 0, false, false, 1,
                0.08f, 0.08f);
            if (r3.StintLap != null) return false;
            t = Drive(r3, t, 2, 0, 49.95f, 49.9f, false, Moving, 0, false, false, 1,
                0.09f, 0.1f);
            if (r3.StintLap != 1 || !Near(r3.StintTimeS, 2, 1)) return false;

            // Practice: a short stop in the pit, parked on track, then a drive through the
            // pit lane keep one stint.
            var r4 = SeenStartLog();
            t = 0;
            // 0.8 s in the pit does not start a stint, but it also does not stop the later 46 s
            // (0.8 + 28 + 8 + 10) from counting as one stint.
            t = Drive(r4, t, 0.8, 0, 25f, 25f, true, Stopped, 0, false, false, 1,
                0.98f, 0.98f);
            if (r4.StintLap != null) return false;
            t = Drive(r4, t, 28, 0, 25f, 25f, false, Stopped, 0, false, false, 1,
                0.98f, 0.98f);
            t = Drive(r4, t, 8, 0, 25f, 24.9f, true, 58f, 0, false, false, 1,
                0.04f, 0.06f);
            t = Drive(r4, t, 10, 0, 24.9f, 24.7f, false, Moving, 0, false, false, 1,
                0.06f, 0.1f);
            if (r4.StintLap != 1 || !Near(r4.StintTimeS, 46, 1)) return false;

            // A race start from the pit: the stint begins at the pit exit.
            var r5 = SeenStartLog();
            t = 0;
            // In a race started from the pit the 30 s parked there do not count; only the 5 s
            // after exit do.
            t = Drive(r5, t, 30, 0, 102f, 102f, true, Stopped, 0, true, false, 1,
                0.95f, 0.95f);
            if (r5.StintLap != null) return false;
            t = Drive(r5, t, 5, 0, 102f, 101.9f, false, Moving, 0, true, false, 1,
                0.95f, 0.97f);
            if (r5.StintLap != 1 || !Near(r5.StintTimeS, 5, 1)) return false;
            return true;
        }

        // The race log: in a race the lap after the start gives no consumption and no
        // reference lap, in practice it does; the next lap gives both.
        private static bool SelfTestRaceLog()
        {
            // Trial 0 is a race and trial 1 is practice, with identical inputs.
            for (int trial = 0; trial < 2; trial++)
            {
                bool race = trial == 0;
                var log = SeenStartLog();
                double t = 0;

                // The lap counter drops from 6 to 1 and the fuel rises to 102, which looks like a
                // race start.
                t = Drive(log, t, 10, 5, 60f, 59.8f, false, Moving, 90, race, false, 6,
                    0.3f, 0.4f);
                t = Drive(log, t, 100, 0, 102f, 98.2f, false, Moving, 90, race, false, 1,
                    0.9f, 0.999f);
                // In practice the lap after the start gives 102 - 98.2 = 3.8 and the 103.7 s lap
                // is taken; in a race neither is taken.
                t = Drive(log, t, 85, 1, 98.2f, 96.2f, false, Moving, 103.7, race, false, 2,
                    0f, 0.999f);
                if (race)
                {
                    if (log.Last != null || log.ReferenceLapS != null) return false;
                }
                else if (!Near(log.Last, 3.8, 0.01)) return false;

                // Practice reference is the mean of 103.7 and 85.4 = 94.55; in a race only 85.4
                // counts.
                double expected = race ? 85.4 : 94.55;
                log.Update(
                    t,
                    completed: 2,
                    fuel: 96.2f,
                    inPit: false,
                    speed: Moving,
                    lastLapS: 85.4,
                    isRace: race,
                    paused: false,
                    lap: 3,
                    trackPos: 0f,
                    timeLeftS: null);
                if (!Near(log.Last, 2, 0.01) || !Near(log.ReferenceLapS, expected, 0.001))
                    return false;
            }
            return true;
        }

        // The position lap: it follows the crossings of the line, ignores a lap counter
        // that runs ahead, and clears when the track position stays missing.
        private static bool SelfTestPosition()
        {
            var log = SeenStartLog();
            double t = 0;
            const double lastLapS = 90;
            const bool race = true;
            const bool paused = false;

            // Lap 5 at position 0.998, just before the line.
            log.Update(
                t,
                completed: 4,
                fuel: 50f,
                inPit: false,
                speed: Moving,
                lastLapS: lastLapS,
                isRace: race,
                paused: paused,
                lap: 5,
                trackPos: 0.998f,
                timeLeftS: null);
            t = t + Tick;

            // The track position wrapping before the lap counter moves keeps the lap.
            log.Update(
                t,
                completed: 4,
                fuel: 50f,
                inPit: false,
                speed: Moving,
                lastLapS: lastLapS,
                isRace: race,
                paused: paused,
                lap: 5,
                trackPos: 0.001f,
                timeLeftS: null);
            t = t + Tick;
            if (log.PositionLap != 5 || !Near(log.PositionTrackPos, 0.998, 0.000001)) return false;

            // The lap counter follows: the position lap moves on.
            log.Update(
                t,
                completed: 5,
                fuel: 50f,
                inPit: false,
                speed: Moving,
                lastLapS: lastLapS,
                isRace: race,
                paused: paused,
                lap: 6,
                trackPos: 0.002f,
                timeLeftS: null);
            t = t + Tick;
            if (log.PositionLap != 6 || !Near(log.PositionTrackPos, 0.002, 0.000001)) return false;

            // A lap counter ahead with a track position far back is not taken.
            log.Update(
                t,
                completed: 5,
                fuel: 50f,
                inPit: false,
                speed: Moving,
                lastLapS: lastLapS,
                isRace: race,
                paused: paused,
                lap: 7,
                trackPos: 0.999f,
                timeLeftS: null);
            t = t + Tick;
            if (log.PositionLap != 6) return false;

            // Missing track position: kept for a short while, then cleared.
            t = Drive(log, t, 0.2, 5, 50f, 50f, false, Moving, lastLapS, race, paused, 6,
                null, null);
            if (log.PositionLap != 6) return false;
            t = Drive(log, t, 2, 5, 50f, 50f, false, Moving, lastLapS, race, paused, 6,
                null, null);
            if (log.PositionLap != null || log.PositionTrackPos != null) return false;
            return true;
        }

        // The session clock: a repeated value counts down with the elapsed time, a new value
        // refreshes it, a missing value clears it; the capture at the line and its clearing.
        private static bool SelfTestTimeLeft()
        {
            var log = SeenStartLog();
            log.Update(
                0,
                completed: 0,
                fuel: 50f,
                inPit: false,
                speed: Moving,
                lastLapS: 0,
                isRace: true,
                paused: false,
                lap: 1,
                trackPos: 0.1f,
                timeLeftS: 1000);
            // The first value is taken as it is.
            if (!Near(log.SessionTimeLeftS, 1000, 0.000000001)) return false;

            // The repeat 0.5 s later decrements.
            log.Update(
                0.5,
                completed: 0,
                fuel: 50f,
                inPit: false,
                speed: Moving,
                lastLapS: 0,
                isRace: true,
                paused: false,
                lap: 1,
                trackPos: 0.1f,
                timeLeftS: 1000);
            if (!Near(log.SessionTimeLeftS, 999.5, 0.000000001)) return false;

            log.Update(
                1.02,
                completed: 0,
                fuel: 50f,
                inPit: false,
                speed: Moving,
                lastLapS: 0,
                isRace: true,
                paused: false,
                lap: 1,
                trackPos: 0.1f,
                timeLeftS: 1000);
            double refreshStored = log.SessionTimeLeftS ?? -1;

            // A new value refreshes the clock.
            log.Update(
                1.03,
                completed: 0,
                fuel: 50f,
                inPit: false,
                speed: Moving,
                lastLapS: 0,
                isRace: true,
                paused: false,
                lap: 1,
                trackPos: 0.1f,
                timeLeftS: 999);
            // Both the stored value after the 1.02 reading and the value after the new reading of
            // 999 must be 999.
            if (!Near(refreshStored, 999, 0.000000001) || !Near(log.SessionTimeLeftS, 999, 0.000000001))
                return false;

            log.Update(
                5,
                completed: 0,
                fuel: 50f,
                inPit: false,
                speed: Moving,
                lastLapS: 0,
                isRace: true,
                paused: false,
                lap: 1,
                trackPos: 0.1f,
                timeLeftS: 999);
            if (!Near(log.SessionTimeLeftS, 998, 0.000000001)) return false;

            // No value clears the clock.
            log.Update(
                5.1,
                completed: 0,
                fuel: 50f,
                inPit: false,
                speed: Moving,
                lastLapS: 0,
                isRace: true,
                paused: false,
                lap: 1,
                trackPos: 0.1f,
                timeLeftS: null);
            if (log.SessionTimeLeftS != null) return false;

            // The crossing of the line captures the laps done and the clock.
            log.Update(
                6,
                completed: 4,
                fuel: 50f,
                inPit: false,
                speed: Moving,
                lastLapS: 0,
                isRace: true,
                paused: false,
                lap: 5,
                trackPos: 0.99f,
                timeLeftS: 500);
            // The clock still reads 500 from 0.5 s before, so the capture at the line is the
            // counted-down 499.5, with 5 laps done.
            log.Update(
                6.5,
                completed: 5,
                fuel: 49.9f,
                inPit: false,
                speed: Moving,
                lastLapS: 0,
                isRace: true,
                paused: false,
                lap: 6,
                trackPos: 0f,
                timeLeftS: 500);
            if (!Near(log.TimeLeftAtLineS, 499.5, 0.000000001) || log.LapsDoneAtLine != 5)
                return false;

            // A lap counter that jumps back and returns keeps the capture.
            log.Update(
                7,
                completed: 0,
                fuel: 49.9f,
                inPit: false,
                speed: Moving,
                lastLapS: 0,
                isRace: true,
                paused: false,
                lap: 1,
                trackPos: 0f,
                timeLeftS: 499);
            log.Update(
                7.1,
                completed: 5,
                fuel: 49.9f,
                inPit: false,
                speed: Moving,
                lastLapS: 0,
                isRace: true,
                paused: false,
                lap: 6,
                trackPos: 0.01f,
                timeLeftS: 499);
            if (!Near(log.TimeLeftAtLineS, 499.5, 0.000000001) || log.LapsDoneAtLine != 5)
                return false;

            // A crossing without a clock clears the capture, and the next one with a
            // clock does not restore it.
            log.Update(
                8,
                completed: 5,
                fuel: 49.8f,
                inPit: false,
                speed: Moving,
                lastLapS: 0,
                isRace: true,
                paused: false,
                lap: 6,
                trackPos: 0.99f,
                timeLeftS: null);
            log.Update(
                8.1,
                completed: 6,
                fuel: 49.8f,
                inPit: false,
                speed: Moving,
                lastLapS: 0,
                isRace: true,
                paused: false,
                lap: 7,
                trackPos: 0f,
                timeLeftS: null);
            log.Update(
                9,
                completed: 6,
                fuel: 49.7f,
                inPit: false,
                speed: Moving,
                lastLapS: 0,
                isRace: true,
                paused: false,
                lap: 7,
                trackPos: 0.99f,
                timeLeftS: 644);
            log.Update(
                9.1,
                completed: 7,
                fuel: 49.7f,
                inPit: false,
                speed: Moving,
                lastLapS: 0,
                isRace: true,
                paused: false,
                lap: 8,
                trackPos: 0f,
                timeLeftS: 644);
            if (log.TimeLeftAtLineS != null || log.LapsDoneAtLine != null) return false;
            return true;
        }

        // The strategy arithmetic: laps remaining, the fuel to add and its clamp, the pit
        // window, the stops and the minimum fill, and the null cases.
        private static bool SelfTestStrategy()
        {
            // Lap 10 at 0.5 of 40 laps, 2 per lap, 20 in the tank, 50 capacity: 30.5 laps
            // remain, 43 to add, window 16 to 18, one stop of 43.
            int? lap = 10;
            // Worked case: 30.5 laps remain, 30.5 * 2 + 2 - 20 = 43 to add, the window runs 16 to
            // 18, and 43 / 48 gives one stop of 43.
            double? pos = 0.5;
            int? lapsTotal = 40;
            int? line = null;
            double? timeAtLine = null;
            double? laps = LapsRemaining(lap, pos, lapsTotal, line, timeAtLine, null);
            if (!Near(laps, 30.5, 0.000000001)) return false;
            int? from;
            int? to;
            float? add = FuelToAdd(laps, 2f, 20f);
            if (!Near(add, 43, 0.0001)) return false;
            // Exactly the laps in the tank: only the reserve is added.
            if (!Near(FuelToAdd(laps, 2f, (float)(laps.Value * 2)), 2, 0.000001)) return false;
            PitWindow(10, 0.5, laps.Value, 2f, 20f, 50f, out from, out to);
            if (from != 16 || to != 18) return false;
            int? stops;
            float? addMin;
            StopsAndMinimum(FuelToAdd(laps, 2f, 20f), 50f, 2f, out stops, out addMin);
            if (stops != 1 || !Near(addMin, 43, 0.001)) return false;

            // No capacity, or a capacity of 0: no from.
            PitWindow(10, 0.5, laps.Value, 2f, 20f, null, out from, out to);
            if (from != null || to != 18) return false;
            PitWindow(10, 0.5, laps.Value, 2f, 20f, 0f, out from, out to);
            if (from != null || to != 18) return false;

            // One short of enough: window from the current lap to 39.
            PitWindow(10, 0.5, laps.Value, 2f, 62f, 100f, out from, out to);
            // 62 litres is 1 short of 63; to = floor(9.5 + 60 / 2) = 39, and from is clamped to
            // lap 10.
            if (!Near(FuelToAdd(laps, 2f, 62f), 1, 0.0001) || from != 10 || to != 39) return false;

            // Enough fuel: no window and nothing to add.
            PitWindow(10, 0.5, laps.Value, 2f, 63f, 100f, out from, out to);
            // 63 is exactly enough, 70 more than enough: no window and nothing to add.
            if (from != null || to != null || !Near(FuelToAdd(laps, 2f, 63f), 0, 0.000001)
                || !Near(FuelToAdd(laps, 2f, 70f), 0, 0.000001)) return false;

            // From the start of a 60-lap race on a full tank of 100.
            double? fromStart = LapsRemaining(1, 0.0, 60, null, null, null);
            PitWindow(1, 0.0, fromStart.Value, 2f, 100f, 100f, out from, out to);
            // 60 laps from lap 1: 120 + 2 - 100 = 22 to add, from ceil(60 - 49) = 11, to floor(98
            // / 2) = 49.
            if (!Near(FuelToAdd(fromStart, 2f, 100f), 22, 0.0001) || from != 11 || to != 49) return false;

            // A shorter race: from is clamped to the current lap.
            double? shorter = LapsRemaining(10, 0.5, 30, null, null, null);
            PitWindow(10, 0.5, shorter.Value, 2f, 20f, 50f, out from, out to);
            // 20.5 laps left: ceil(9.5 + 20.5 - 24) = 6, clamped up to lap 10.
            if (from != 10 || to != 18) return false;

            // A longer race: from is clamped to to, two stops with a last fill of 35.
            double? longer = LapsRemaining(10, 0.5, 60, null, null, null);
            PitWindow(10, 0.5, longer.Value, 2f, 20f, 50f, out from, out to);
            // 50.5 laps left: ceil(60 - 24) = 36, clamped down to 18; 101 + 2 - 20 = 83 to add.
            if (from != 18 || to != 18 || !Near(FuelToAdd(longer, 2f, 20f), 83, 0.0001)) return false;
            StopsAndMinimum(FuelToAdd(longer, 2f, 20f), 50f, 2f, out stops, out addMin);
            if (stops != 2 || !Near(addMin, 35, 0.001)) return false;

            StopsAndMinimum(250f, 100f, 2.1f, out stops, out addMin);
            if (stops != 3 || !Near(addMin, 54.2, 0.01)) return false;

            // Nothing to add: no stops.
            StopsAndMinimum(0f, 50f, 2f, out stops, out addMin);
            if (stops != 0 || !Near(addMin, 0, 0.000000001)) return false;

            // No capacity: nothing derivable.
            StopsAndMinimum(43f, null, 2f, out stops, out addMin);
            if (stops != null || addMin != null) return false;

            // Less fuel than the reserve: window at the current lap.
            float? lowAdd = FuelToAdd(25.3, 2f, 5.6f);
            // 25.3 * 2 + 2 - 5.6 = 47; the tank is below the reserve, so the window is lap 9 only.
            PitWindow(9, 0.0, 25.3, 2f, 5.6f, 50f, out from, out to);
            StopsAndMinimum(lowAdd, 50f, 2f, out stops, out addMin);
            if (!Near(lowAdd, 47, 0.001) || from != 9 || to != 9 || stops != 1
                || !Near(addMin, 47, 0.001)) return false;

            // 1 litre with 2 per lap pins both ends of the window to lap 10.
            PitWindow(10, 0.5, laps.Value, 2f, 1f, 50f, out from, out to);
            if (from != 10 || to != 10) return false;

            // Timed race: the laps done at the line plus the remaining clock over the
            // reference lap, rounded up.
            if (!Near(LapsRemaining(10, 0.5, null, 9, 1050, 100), 10.5, 0.000000001)
                || !Near(LapsRemaining(10, 0.5, null, 9, 1000, 100), 9.5, 0.000000001)
                || !Near(LapsRemaining(10, 0.5, null, 9, 30, 100), 0.5, 0.000000001)
                || !Near(LapsRemaining(9, 0.999, null, 9, 1050, 100), 11.001, 0.000001))
                return false;

            // Nulls: missing or non-positive inputs, or nothing remaining.
            if (LapsRemaining(10, 0.5, null, 9, null, 100) != null) return false;
            // A clock of 0 gives null even when the remaining laps at the line would otherwise be
            // positive.
            if (LapsRemaining(10, 0.5, null, 9, 0, 100) != null) return false;
            if (LapsRemaining(9, 0.999, null, 9, 0, 100) != null) return false;
            if (LapsRemaining(10, 0.5, null, null, 1050, 100) != null) return false;
            if (LapsRemaining(10, 0.5, null, 9, 1050, null) != null) return false;
            // Total 20 against 20.1 covered: nothing remains.
            if (LapsRemaining(21, 0.1, null, 9, 1050, 100) != null) return false;
            // Lap 41 at 0.2 of a 40-lap race is past the finish: null, not a negative number.
            if (LapsRemaining(41, 0.2, 40, null, null, null) != null) return false;
            if (LapsRemaining(10, null, 40, null, null, null) != null) return false;
            if (FuelToAdd(laps, null, 20f) != null) return false;
            if (FuelToAdd(null, 2f, 20f) != null) return false;
            return true;
        }

        // The laps to pit: toLap minus the position lap; null gives null.
        private static bool SelfTestLapsToPit()
        {
            int? toLap;
            // The same 30.5 laps as the strategy case, whose window ends at lap 18.
            if (!Near(LapsRemaining(10, 0.5, 40, null, null, null), 30.5, 0.000000001)) return false;
            toLap = LapsToPit(18, 10);
            if (toLap != 8) return false;
            toLap = LapsToPit(10, 10);
            if (toLap != 0) return false;
            toLap = null;
            toLap = LapsToPit(toLap, 10);
            if (toLap != null) return false;
            return true;
        }

        // The pit stop elapsed: counted while stopped in the pit, kept through slow
        // creeping, cleared when driving off, held while paused or across a gap, and the
        // end of a stop reported once.
        private static bool SelfTestPitStopElapsed()
        {
            var log = new PlayerLapLog();
            log.Reset();
            double t = 0;
            // Stopped in the pit the elapsed counts up; 0.6 s at 60 clears it.
            t = Drive(log, t, 5, 0, 50f, 50f, true, Stopped, 0, false, false, 1,
                0.9f, 0.9f);
            if (!Near(log.PitStopElapsedS, 5, 0.1)) return false;
            t = Drive(log, t, 0.6, 0, 50f, 50f, true, 60f, 0, false, false, 1,
                0.9f, 0.91f);
            if (log.PitStopElapsedS != null) return false;

            // Creeping at low speed keeps counting.
            var cleared = new PlayerLapLog();
            cleared.Reset();
            t = 0;
            // Alternating 4.2 and 1 while creeping keeps counting: 1 + 5 * 2 = 11 s.
            t = Drive(cleared, t, 1, 0, 50f, 50f, true, Stopped, 0, false, false, 1, 0.9f, 0.9f);
            for (int cycle = 0; cycle < 5; cycle++)
            {
                t = Drive(cleared, t, 1, 0, 50f, 50f, true, 4.2f, 0, false, false, 1,
                    0.9f, 0.9f);
                if (cleared.PitStopElapsedS == null) return false;
                t = Drive(cleared, t, 1, 0, 50f, 50f, true, 1f, 0, false, false, 1,
                    0.9f, 0.9f);
                if (cleared.PitStopElapsedS == null) return false;
            }
            if (!Near(cleared.PitStopElapsedS, 11, 0.2)) return false;

            // A short spell at a higher speed keeps counting.
            var again = new PlayerLapLog();
            again.Reset();
            t = 0;
            t = Drive(again, t, 3, 0, 50f, 50f, true, Stopped, 0, false, false, 1,
                0.9f, 0.9f);
            double first = again.PitStopElapsedS ?? -1;
            // 0.3 s at 8 is still counted: about first + 0.3.
            t = Drive(again, t, 0.3, 0, 50f, 50f, true, 8f, 0, false, false, 1,
                0.9f, 0.9f);
            if (!Near(again.PitStopElapsedS, first + 0.3, 0.05)) return false;
            t = Drive(again, t, 2, 0, 50f, 50f, true, Stopped, 0, false, false, 1,
                0.9f, 0.9f);
            if (!Near(again.PitStopElapsedS, first + 0.3 + 2, 0.2)) return false;

            // Rolling slowly before stopping does not count; the stop does.
            var so = new PlayerLapLog();
            so.Reset();
            t = 0;
            // Rolling at 5.4 and 3 before the first stop counts nothing; only the 1 s stopped
            // does.
            t = Drive(so, t, 3, 0, 50f, 50f, true, 5.4f, 0, false, false, 1,
                0.8f, 0.85f);
            if (so.PitStopElapsedS != null) return false;
            t = Drive(so, t, 2, 0, 50f, 50f, true, 3f, 0, false, false, 1,
                0.85f, 0.9f);
            if (so.PitStopElapsedS != null) return false;
            t = Drive(so, t, 1, 0, 50f, 50f, true, Stopped, 0, false, false, 1,
                0.9f, 0.9f);
            if (!Near(so.PitStopElapsedS, 1, 0.1)) return false;

            // Driving through the pit lane shows nothing.
            var speeding = new PlayerLapLog();
            speeding.Reset();
            t = 0;
            Drive(speeding, t, 10, 0, 50f, 49.9f, true, 60f, 0, false, false, 1,
                0.1f, 0.3f);
            if (speeding.PitStopElapsedS != null) return false;

            // A pause holds the elapsed.
            var early = new PlayerLapLog();
            early.Reset();
            t = 0;
            t = Drive(early, t, 4, 0, 50f, 50f, true, Stopped, 0, false, false, 1,
                0.9f, 0.9f);
            double settled = early.PitStopElapsedS ?? -1;
            // 20 s paused must add less than 0.05 s; the next unpaused second adds about 1.
            t = Drive(early, t, 20, 0, 50f, 50f, true, Stopped, 0, false, true, 1,
                0.9f, 0.9f);
            if (!Near(early.PitStopElapsedS, settled, 0.05)) return false;
            t = Drive(early, t, 1, 0, 50f, 50f, true, Stopped, 0, false, false, 1,
                0.9f, 0.9f);
            if (!Near(early.PitStopElapsedS, settled + 1, 0.1)) return false;

            // Leaving the pit clears the elapsed.
            var left = new PlayerLapLog();
            left.Reset();
            t = 0;
            t = Drive(left, t, 4, 0, 50f, 50f, true, Stopped, 0, false, false, 1,
                0.9f, 0.9f);
            if (left.PitStopElapsedS == null) return false;
            // A single reading outside the pit clears the elapsed.
            left.Update(t, 0, 50f, false, Moving, 0, false, false, 1, 0.9f, null);
            if (left.PitStopElapsedS != null) return false;

            // A gap of 5 s between readings is not counted.
            var gap = new PlayerLapLog();
            gap.Reset();
            t = 0;
            t = Drive(gap, t, 3, 0, 50f, 50f, true, Stopped, 0, false, false, 1,
                0.9f, 0.9f);
            double held = gap.PitStopElapsedS ?? -1;
            t += 5;
            // A 5 s jump between readings adds less than 0.05 s.
            gap.Update(t, 0, 50f, true, 0f, 0, false, false, 1, 0.9f, null);
            if (!Near(gap.PitStopElapsedS, held, 0.05)) return false;

            // A reading without a speed holds the elapsed; the next one counts on.
            var noSpeed = new PlayerLapLog();
            noSpeed.Reset();
            t = 0;
            t = Drive(noSpeed, t, 3, 0, 50f, 50f, true, Stopped, 0, false, false, 1,
                0.9f, 0.9f);
            double before = noSpeed.PitStopElapsedS ?? -1;
            t += Tick;
            // A null speed adds nothing; the next reading at 0 adds one tick.
            noSpeed.Update(t, 0, 50f, true, null, 0, false, false, 1, 0.9f, null);
            if (!Near(noSpeed.PitStopElapsedS, before, 0.02)) return false;
            t += Tick;
            noSpeed.Update(t, 0, 50f, true, 0f, 0, false, false, 1, 0.9f, null);
            if (!Near(noSpeed.PitStopElapsedS, before + Tick, 0.02)) return false;

            // The end of a stop is reported once, with its length.
            var ended = new PlayerLapLog();
            ended.Reset();
            t = 0;
            t = Drive(ended, t, 3, 0, 50f, 50f, true, Stopped, 0, false, false, 1,
                0.9f, 0.9f);
            ended.Update(t, 0, 50f, false, Moving, 0, false, false, 1, 0.91f, null);
            // The ended stop reports about 3 s once; the second call must return false.
            if (!ended.TryConsumePitStopEnded(out float dA) || !Near(dA, 3, 0.1)) return false;
            if (ended.TryConsumePitStopEnded(out _)) return false;

            // Driving through the pit lane reports no stop.
            var off = new PlayerLapLog();
            off.Reset();
            t = 0;
            t = Drive(off, t, 10, 0, 50f, 49.9f, true, 60f, 0, false, false, 1,
                0.1f, 0.3f);
            // Leaving the pit after driving through it at 60 reports no ended stop.
            off.Update(t, 0, 49.9f, false, Moving, 0, false, false, 1, 0.31f, null);
            if (off.TryConsumePitStopEnded(out _)) return false;
            return true;
        }
    }
}
