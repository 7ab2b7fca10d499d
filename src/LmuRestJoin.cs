using System;
using DorriVio.Mapping;

namespace DorriVio
{
    /// <summary>
    /// Fans <see cref="LmuStandings"/> rows out onto <see cref="CarInput"/>, for
    /// <b>every</b> class: pit stops, penalties, pit state and finish status.
    /// <para />
    /// Rows are matched by car number and class; a car the key cannot place is
    /// matched by driver name when that name is unique on both sides.
    /// <para />
    /// Self-gating: every field is cleared first, so a stale or missing
    /// snapshot leaves nothing filled.
    /// </summary>
    internal static class LmuRestJoin
    {
        /// <summary>
        /// Either way the rows are not applied: every car's fields are left at
        /// "unknown".
        /// </summary>
        public const int NoSnapshot = -1;

        /// <summary>
        /// The player row that the snapshot names is missing, or it does not match the sim's own
        /// player car by number and class.
        /// </summary>
        public const int PlayerMismatch = -2;

        /// <param name="standings">null, or a snapshot that may be stale.</param>
        /// <param name="nowMs">Caller's clock, compared against the snapshot's age.</param>
        /// <returns>How many cars were filled from a row, or a negative code. Zero is a valid success.</returns>
        public static int Apply(LmuStandings standings, long nowMs, CarInput[] cars, int count)
        {
            // The fields are cleared before any early return, so fields from an earlier tick never
            // survive a failed join.
            for (int i = 0; i < count; i++)
            {
                cars[i].RestPitStops = null;
                cars[i].RestPenalties = null;
                cars[i].RestPitState = null;
                cars[i].RestFinishStatus = null;
            }
            if (standings == null || standings.Cars == null || !LmuRestStore.IsFresh(standings.AtMs, nowMs))
            {
                return NoSnapshot;
            }
            var rows = standings.Cars;
            if (standings.PlayerIndex < 0 || standings.PlayerIndex >= rows.Length)
            {
                return PlayerMismatch;
            }
            int simPlayer = -1;
            for (int i = 0; i < count; i++)
            {
                if (cars[i].IsPlayer)
                {
                    simPlayer = i;
                    break;
                }
            }
            var me = rows[standings.PlayerIndex];
            // If the player car cannot be matched, the numbers and classes on the two sides are
            // not trusted to agree, so no row is applied to any car.
            if (simPlayer < 0 || String.IsNullOrEmpty(cars[simPlayer].CarNumber)
                || !SameKey(cars[simPlayer].CarNumber, cars[simPlayer].CarClassRaw, me))
            {
                return PlayerMismatch;
            }
            int filled = 0;
            for (int i = 0; i < count; i++)
            {
                var number = cars[i].CarNumber;
                int hit = -1;
                if (!String.IsNullOrEmpty(number))
                {
                    // Key match, valid only when the keys identify exactly one
                    // row AND exactly one sim car — SimHits rejects a duplicated
                    // sim slot.
                    int rowHits = 0;
                    for (int k = 0; k < rows.Length; k++)
                    {
                        if (SameKey(number, cars[i].CarClassRaw, rows[k]))
                        {
                            rowHits++;
                            hit = k;
                        }
                    }
                    if (rowHits > 0)
                    {
                        // An ambiguous key leaves the car unknown and skips the name fallback,
                        // since that name might belong to another row.
                        if (rowHits > 1 || SimHits(cars, count, number, cars[i].CarClassRaw) > 1)
                        {
                            continue;
                        }
                        Give(ref cars[i], rows[hit]);
                        filled++;
                        continue;
                    }
                }
                // No key, or a key the rows do not know: fall back to the driver
                // name, only when both sides name exactly one car.
                hit = NameRow(cars, count, i, rows);
                if (hit >= 0)
                {
                    Give(ref cars[i], rows[hit]);
                    filled++;
                }
            }
            return filled;
        }

        private static void Give(ref CarInput car, LmuRestCar row)
        {
            car.RestPitStops = row.PitStops;
            car.RestPenalties = row.Penalties;
            car.RestPitState = row.PitState;
            car.RestFinishStatus = row.FinishStatus;
        }

        /// <summary>
        /// Several cars can share one car number across classes, so both the
        /// number and the class must agree.
        /// </summary>
        private static bool SameKey(string number, string carClass, LmuRestCar row)
        {
            // A null class equals an empty one, so a car with no class still matches a row with no
            // class.
            return String.Equals(number, row.CarNumber, StringComparison.OrdinalIgnoreCase)
                && String.Equals(carClass ?? String.Empty, row.CarClass ?? String.Empty, StringComparison.OrdinalIgnoreCase);
        }

        /// <summary>Sim cars answering to one number + class — a second one is a duplicated slot.</summary>
        private static int SimHits(CarInput[] cars, int count, string number, string carClass)
        {
            int hits = 0;
            for (int k = 0; k < count; k++)
            {
                if (String.Equals(cars[k].CarNumber, number, StringComparison.OrdinalIgnoreCase)
                    && String.Equals(cars[k].CarClassRaw ?? String.Empty, carClass ?? String.Empty, StringComparison.OrdinalIgnoreCase))
                {
                    hits++;
                }
            }
            return hits;
        }

        /// <summary>
        /// The row index of a car the key match could not place, by its driver name —
        /// or -1. Unique on both sides only, and never a row another sim car's key
        /// already matches.
        /// </summary>
        private static int NameRow(CarInput[] cars, int count, int i, LmuRestCar[] rows)
        {
            string name = cars[i].DriverName;
            if (String.IsNullOrEmpty(name))
            {
                return -1;
            }
            // A second row with the same name makes the name useless, so the search stops at once.
            int hit = -1;
            for (int k = 0; k < rows.Length; k++)
            {
                if (String.Equals(name, rows[k].DriverName, StringComparison.OrdinalIgnoreCase))
                {
                    if (hit >= 0)
                    {
                        return -1;
                    }
                    hit = k;
                }
            }
            if (hit < 0)
            {
                return -1;
            }
            // The name is rejected if another sim car has the same name, or if another sim car
            // already matches this row by key.
            for (int k = 0; k < count; k++)
            {
                if (k == i)
                {
                    continue;
                }
                if (String.Equals(name, cars[k].DriverName, StringComparison.OrdinalIgnoreCase))
                {
                    return -1;
                }
                if (!String.IsNullOrEmpty(cars[k].CarNumber) && SameKey(cars[k].CarNumber, cars[k].CarClassRaw, rows[hit]))
                {
                    return -1;
                }
            }
            return hit;
        }
    }
}
