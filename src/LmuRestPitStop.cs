/*
 * Estimates the effective refuel rate and the stop duration from repair-and-refuel timing data and
 * the pit menu. Ready requires both snapshots to be fresh, and FuelOk and EnergyOk require every
 * timing value they use. Predict times the fuel job, then an energy job for virtual-energy cars,
 * then a four-tyre change. Add merges jobs: overlapping ones count only as the longest, sequential
 * ones are summed, and the total is sum plus longest.
 */
using DorriVio.Packets;

namespace DorriVio
{
    internal static class LmuRestPitStop
    {
        /// <summary>
        /// Uses the fuel fill rate, lowered to the litres-per-second equivalent of the energy fill
        /// rate when the car uses virtual energy and that rate is slower. The result is null when
        /// data is missing or a virtual-energy car has no energy rate.
        /// </summary>
        public static float? EffectiveRateLps(LmuRepairAndRefuel r, LmuPitMenu menu, long nowMs)
        {
            // Called before the Ready check; EnergyLitresPerS performs its own Ready check and
            // returns null, so a null menu is never dereferenced here.
            double? energy = EnergyLitresPerS(r, menu, nowMs);
            if (!Ready(r, menu, nowMs) || !FuelOk(r) || (menu.HasVirtualEnergy && !energy.HasValue))
                return null;
            double rate = r.FuelFillRateLps.Value;
            if (menu.HasVirtualEnergy && energy.Value < rate)
                rate = energy.Value;
            return (float)rate;
        }

        public static void Predict(LmuRepairAndRefuel r, LmuPitMenu menu, long nowMs, float? litres,
            out float? withoutTyresS, out float? withTyresS)
        {
            withoutTyresS = null;
            withTyresS = null;
            // The !(litres >= 0) form also rejects NaN.
            if (!litres.HasValue || !(litres.Value >= 0f) || !Ready(r, menu, nowMs) || !FuelOk(r))
                return;
            double l = litres.Value;
            double fuelS = FuelJobS(r, l);
            double sumS = 0.0;
            double maxS = 0.0;
            Add(fuelS, r.FuelConcurrent.Value, ref sumS, ref maxS);
            if (menu.HasVirtualEnergy)
            {
                double frac = 0.0;
                // For a virtual-energy car without energy timing data or a positive ratio, both
                // outputs stay null rather than a fuel-only estimate being given.
                if (!EnergyOk(r) || !menu.FuelRatio.HasValue || !(menu.FuelRatio.Value > 0f))
                    return;
                // The share of the energy bar that the litres represent, e.g. 45 L with ratio ×
                // RatioBaseL = 90 gives 0.5.
                frac = l /
                       (menu.FuelRatio.Value * LmuRestFuelCapacity.RatioBaseL);
                Add(EnergyJobS(r, frac), r.EnergyConcurrent.Value, ref sumS, ref maxS);
            }
            // E.g. a sequential 30 s fuel job plus an overlapping 20 s energy job gives sum 30 +
            // max 20 = 50 s.
            withoutTyresS = (float)(sumS + maxS);
            if (r.FourTyreChangeS.HasValue && r.TyreConcurrent.HasValue)
            {
                // FuelJobS still charges insert and remove time at zero litres, so the
                // accumulators are reset and a tyre-only stop counts only the tyre time.
                if (l == 0.0)
                {
                    sumS = 0.0;
                    maxS = 0.0;
                }
                Add(r.FourTyreChangeS.Value, r.TyreConcurrent.Value, ref sumS, ref maxS);
                withTyresS = (float)(sumS + maxS);
            }
        }

        internal static double FuelJobS(LmuRepairAndRefuel r, double litres)
        {
            // Time is litres / rate plus insert and remove time; the .Value reads throw unless the
            // caller checked FuelOk first.
            return litres / r.FuelFillRateLps.Value + r.FuelInsertS.Value + r.FuelRemoveS.Value;
        }

        internal static double EnergyJobS(LmuRepairAndRefuel r, double fraction)
        {
            // A zero, negative or NaN fraction costs nothing; the fuel job does not get this
            // exemption.
            if (!(fraction > 0.0))
                return 0.0;
            return fraction / r.EnergyFillRate.Value + r.EnergyInsertS.Value + r.EnergyRemoveS.Value;
        }

        /// <summary>
        /// Overlapping jobs keep only the longest in maxS, and sequential jobs accumulate in sumS.
        /// </summary>
        private static void Add(double seconds, bool concurrent, ref double sumS, ref double maxS)
        {
            if (concurrent)
            {
                if (seconds > maxS)
                    maxS = seconds;
            }
            else
            {
                sumS += seconds;
            }
        }

        private static double? EnergyLitresPerS(LmuRepairAndRefuel r, LmuPitMenu menu, long nowMs)
        {
            if (!Ready(r, menu, nowMs) || !menu.HasVirtualEnergy || !EnergyOk(r) || !menu.FuelRatio.HasValue
                || !(menu.FuelRatio.Value > 0f))
                return null;
            // Converts the energy-fraction-per-second rate into litres per second through the fuel
            // ratio and RatioBaseL.
            return menu.FuelRatio.Value * LmuRestFuelCapacity.RatioBaseL * r.EnergyFillRate.Value;
        }

        private static bool Ready(LmuRepairAndRefuel r, LmuPitMenu menu, long nowMs)
        {
            return r != null && menu != null && LmuRestStore.IsFresh(r.AtMs, nowMs)
                && LmuRestStore.IsFresh(menu.AtMs, nowMs);
        }

        private static bool FuelOk(LmuRepairAndRefuel r)
        {
            return r.FuelFillRateLps.HasValue
                && r.FuelFillRateLps.Value > 0.0
                && r.FuelInsertS.HasValue && r.FuelRemoveS.HasValue && r.FuelConcurrent.HasValue;
        }

        private static bool EnergyOk(LmuRepairAndRefuel r)
        {
            return r.EnergyFillRate.HasValue
                && r.EnergyFillRate.Value > 0.0
                && r.EnergyInsertS.HasValue && r.EnergyRemoveS.HasValue && r.EnergyConcurrent.HasValue;
        }
    }
}
