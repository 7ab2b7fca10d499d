/*
 * Turns a cached pit-menu snapshot and a refuel snapshot into the pit-menu section of the outgoing
 * telemetry packet. Fill clears the target and stops there if the menu is missing or not fresh.
 * Otherwise it copies the energy target and fuel ratio, derives the litres to add through
 * LitresToAdd, and reduces the four per-wheel tyre choices to a single compound and used flag only
 * when every changed wheel agrees. CompoundCode separately checks a compound name and upper-cases
 * it.
 */
using DorriVio.Packets;
using System;

namespace DorriVio
{
    internal static class LmuRestPitMenu
    {
        /// <summary>
        /// Returns null for null, blank or over-24-character input, or for any character other than
        /// an ASCII letter, digit, space or hyphen; otherwise returns the trimmed text in upper
        /// case, e.g. " soft-1 " becomes "SOFT-1".
        /// </summary>
        public static string CompoundCode(string type)
        {
            if (type == null)
                return null;
            string t = type.Trim();
            if (t.Length == 0 || t.Length > 24)
                return null;
            for (int i = 0; i < t.Length; i++)
            {
                char c = t[i];
                bool ok = (c >= 'A' && c <= 'Z') || (c >= 'a' && c <= 'z') || (c >= '0' && c <= '9')
                    || c == ' ' || c == '-';
                if (!ok)
                    return null;
            }
            return t.ToUpperInvariant();
        }

        public static void Fill(LmuPitMenu menu, LmuRepairAndRefuel fuel, long nowMs, float? tankL,
            TelemetryPacket.PitMenuInfo into)
        {
            // Cleared first so that a missing or stale menu leaves no values from an earlier call
            // in the packet.
            into.Clear();
            if (menu == null || !LmuRestStore.IsFresh(menu.AtMs, nowMs))
                return;
            into.EnergyPct = menu.EnergyTargetPct;
            into.FuelRatio = menu.FuelRatio;
            float? want = LitresToAdd(menu, fuel, nowMs, tankL);
            into.FuelL = want;
            // Null when the litres are unknown, false when nothing needs adding, true only for a
            // positive amount.
            into.FuelFill = want.HasValue ? (bool?)(want.Value > 0f) : null;
            string code = null;
            bool? used = null;
            bool any = false;
            bool sameCode = true;
            bool sameUsed = true;
            // TyreChange is copied for all four wheels, including nulls, but only wheels marked
            // for change (null counts as false) take part in the agreement check.
            for (int i = 0; i < 4; i++)
            {
                into.TyreChange[i] = menu.TyreChange[i];
                if (!menu.TyreChange[i].GetValueOrDefault())
                    continue;
                // The first changed wheel sets the reference values, and each later changed wheel
                // is compared with it; the compound comparison is case-sensitive.
                if (!any)
                {
                    any = true;
                    code = menu.TyreCompound[i];
                    used = menu.TyreUsed[i];
                }
                else
                {
                    if (!string.Equals(code, menu.TyreCompound[i], StringComparison.Ordinal))
                        sameCode = false;
                    if (used != menu.TyreUsed[i])
                        sameUsed = false;
                }
            }
            // Null when no wheel changes or the changed wheels disagree, e.g. soft fronts with
            // medium rears give null, while TyreChange still shows which wheels change.
            into.Compound = any && sameCode ? code : null;
            into.TyresUsed = any && sameUsed ? used : null;
            into.UpdatePresent();
        }

        internal static float? LitresToAdd(LmuPitMenu menu, LmuRepairAndRefuel fuel, long nowMs,
            float? tankL)
        {
            // Every input must be present and the refuel snapshot fresh; otherwise the result is
            // null, meaning unknown, which is distinct from 0 litres to add.
            if (menu == null || !menu.HasVirtualEnergy || !menu.EnergyTargetPct.HasValue
                || !menu.FuelRatio.HasValue || fuel == null || !LmuRestStore.IsFresh(fuel.AtMs, nowMs)
                || !fuel.CurrentFuelL.HasValue)
                return null;
            // Target litres are percent / 100 × ratio × RatioBaseL, e.g. 80 % with ratio 1.0 gives
            // 0.8 × RatioBaseL.
            double target = menu.EnergyTargetPct.Value / 100.0 * menu.FuelRatio.Value * LmuRestFuelCapacity.RatioBaseL;
            // The reported MaxFuelL is used when positive, then a positive tankL; without either
            // the target is not capped.
            double? tank = fuel.MaxFuelL.HasValue && fuel.MaxFuelL.Value > 0 ? fuel.MaxFuelL
                : (tankL.HasValue && tankL.Value > 0f ? (double?)tankL.Value : null);
            if (tank.HasValue && target > tank.Value)
                target = tank.Value;
            // A target below the current fuel gives 0, e.g. target 60 L with 70 L aboard gives 0
            // rather than −10.
            double add = target - fuel.CurrentFuelL.Value;
            return add > 0 ? (float)add : 0f;
        }
    }
}
