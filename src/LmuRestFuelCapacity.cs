using System;

namespace DorriVio
{
    /// <summary>
    /// The tank size the amounts run against, for every class — fuel and
    /// virtual energy alike.
    /// <para />
    /// When the pit menu carries a VIRTUAL ENERGY row and a FUEL RATIO, the
    /// capacity is that ratio over a base of 100; otherwise the given tank
    /// size is used unchanged.
    /// </summary>
    internal static class LmuRestFuelCapacity
    {
        /// <summary>The percentage base the fuel ratio is applied to.</summary>
        public const double RatioBaseL = 100d;

        /// <summary>
        /// Fresh menu first, <paramref name="tankL"/> otherwise. The result never
        /// exceeds <paramref name="tankL"/>.
        /// </summary>
        public static float? Resolve(LmuPitMenu menu, long nowMs, float? tankL)
        {
            // A stale menu, a car without virtual energy, a missing ratio, or a missing or
            // non-positive tank all pass the tank through unchanged, null included.
            if (menu == null || !LmuRestStore.IsFresh(menu.AtMs, nowMs)
                || !menu.HasVirtualEnergy || !menu.FuelRatio.HasValue || !tankL.HasValue || tankL.Value <= 0f)
            {
                return tankL;
            }
            // Round before the min, so a ratio-derived capacity equal to the tank
            // compares equal to it.
            return (float)Math.Min(
                Math.Round(menu.FuelRatio.Value * RatioBaseL, 2),
                tankL.Value);
        }

        /// <summary>
        /// The tank size a bridge may put on the wire next to a real amount: only
        /// when the capacity differs from it, null otherwise.
        /// </summary>
        public static float? TankIfDiffers(float? capacityL, float? tankL)
        {
            if (!capacityL.HasValue || !tankL.HasValue || tankL.Value <= 0f)
            {
                return null;
            }
            // The 0.005 tolerance matches the two-decimal rounding in Resolve. For example, a
            // capacity of 90.00 against a tank of 90.004 counts as equal and gives null.
            return Math.Abs(capacityL.Value - tankL.Value) > 0.005f ? tankL : null;
        }
    }
}
