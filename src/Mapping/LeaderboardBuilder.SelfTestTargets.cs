/*
 * Runs three static self-checks on LeaderboardBuilder. Each builds fixed grids of CarInput with
 * MakeCar, passes them to BuildLeaderboard with a LeaderboardPacket, and compares the resulting
 * entries, found by car number through FindEntry, against expected values. The checks cover
 * AheadIdx/BehindIdx target selection, the blanking of timing fields for disconnected cars, and
 * pos_gain_class, penalties and CarKeyFor. Each check stops at its first mismatch after calling
 * LogFailure, so later assertions run only once earlier ones pass. Several checks reuse one
 * builder and packet across builds, which tests both the state the builder keeps between calls and
 * the fields each build must overwrite.
 */
using DorriVio.Packets;

namespace DorriVio.Mapping
{
    internal sealed partial class LeaderboardBuilder
    {
        // Spot-checks ahead_idx/behind_idx: disconnected neighbours are skipped, the targets never
        // cross a class boundary, unclassified cars are never picked, and a grid with no classified
        // player gives neither key. Logs the first failing assertion and returns false.
        private static bool SelfTestTargets()
        {
            // Single-class grid with the player U3 in third place. Both its direct neighbours, U2
            // and U4, are disconnected, so a correct target has to reach one car further on each
            // side.
            CarInput[] cars = new CarInput[5];
            cars[0] = MakeCar("U1", "1", "TA", "#FF0000", 1, 10, null, 90_000, null);
            cars[1] = MakeCar("U2", "2", "TA", "#FF0000", 2, 10, 5.0, 91_000, 0);
            cars[1].IsConnected = false;
            cars[2] = MakeCar("U3", "3", "TA", "#FF0000", 3, 10, 8.0, 92_000, 0);
            cars[2].IsPlayer = true;
            cars[3] = MakeCar("U4", "4", "TA", "#FF0000", 4, 10, 12.0, 93_000, 0);
            cars[3].IsConnected = false;
            cars[4] = MakeCar("U5", "5", "TA", "#FF0000", 5, 10, 15.0, 94_000, 0);

            // A fresh builder and packet keep this grid free of state left by any other check.
            var builder = new LeaderboardBuilder();
            var result = new LeaderboardPacket();
            builder.BuildLeaderboard(cars, cars.Length, result, 0);

            // The expected targets are taken from the built packet's own Idx values rather than
            // hard-coded, so the assertions do not depend on how the builder numbers entries.
            byte leaderIdx = FindEntry(result, "1").Idx;
            byte lastIdx = FindEntry(result, "5").Idx;
            // AheadIdx is nullable, and the lifted != comparison is true when it is null, so a
            // missing target also fails here and not just a wrong one.
            if (result.AheadIdx != leaderIdx)
            {
                LogFailure("targets: ahead_idx should skip the disconnected U2 (the player's immediate neighbour) and land on U1 (idx "
                    + leaderIdx + "), got " + result.AheadIdx);
                return false;
            }
            if (result.BehindIdx != lastIdx)
            {
                LogFailure("targets: behind_idx should skip the disconnected U4 (the player's immediate neighbour) and land on U5 (idx "
                    + lastIdx + "), got " + result.BehindIdx);
                return false;
            }

            // Two-car class X followed by a single-car class Y.
            CarInput[] classCars = new CarInput[3];
            // Y1 is in a different class and sorts after X2, so it sits right where an unguarded
            // BehindIdx from X2 would land.
            classCars[0] = MakeCar("X1", "1", "X", "#FF0000", 1, 10, null, 90_000, null);
            classCars[1] = MakeCar("X2", "2", "X", "#FF0000", 2, 10, 5.0, 91_000, 0);
            classCars[2] = MakeCar("Y1", "3", "Y", "#0000FF", 1, 10, null, 120_000, null);
            var classBuilder = new LeaderboardBuilder();
            var classResult = new LeaderboardPacket();

            // The player is the class leader, so nothing in its class is ahead of it.
            classCars[0].IsPlayer = true;
            classBuilder.BuildLeaderboard(classCars, classCars.Length, classResult, 0);
            if (classResult.AheadIdx.HasValue)
            {
                LogFailure("targets: the class leader must have no ahead_idx, got " + classResult.AheadIdx);
                return false;
            }
            if (classResult.BehindIdx != FindEntry(classResult, "2").Idx)
            {
                LogFailure("targets: class leader's behind_idx should be X2, got " + classResult.BehindIdx);
                return false;
            }

            // The same builder and packet are rebuilt with the player moved to X2. The
            // AheadIdx/BehindIdx written by the previous build must be replaced, and BehindIdx
            // must be cleared rather than left over.
            classCars[0].IsPlayer = false;
            classCars[1].IsPlayer = true;
            classBuilder.BuildLeaderboard(classCars, classCars.Length, classResult, 0);
            if (classResult.AheadIdx != FindEntry(classResult, "1").Idx)
            {
                LogFailure("targets: last-in-class's ahead_idx should be X1, got " + classResult.AheadIdx);
                return false;
            }
            if (classResult.BehindIdx.HasValue)
            {
                LogFailure("targets: last-in-class must have no behind_idx, must never reach class Y's Y1, got " + classResult.BehindIdx);
                return false;
            }

            // Two unclassified cars (position 0) at the tail of the player's class.
            CarInput[] tailCars = new CarInput[4];
            // Z1 and Z2 are classified. ZU1 and ZU2 have position 0, which this check treats as
            // unclassified, and they share the player's class.
            tailCars[0] = MakeCar("Z1", "1", "Z", "#FF0000", 1, 10, null, 90_000, null);
            tailCars[1] = MakeCar("Z2", "2", "Z", "#FF0000", 2, 10, 5.0, 91_000, 0);
            tailCars[1].IsPlayer = true;
            // ZU1 is connected and ZU2 is not, so BehindIdx being absent shows that unclassified
            // cars are skipped whether or not they are connected.
            tailCars[2] = MakeCar("ZU1", "9", "Z", "#FF0000", 0, 10, null, 999_999, null);
            tailCars[2].TrackPos = 0.9f;
            tailCars[3] = MakeCar("ZU2", "8", "Z", "#FF0000", 0, 10, null, 999_999, null);
            tailCars[3].IsConnected = false;
            tailCars[3].TrackPos = 0.4f;
            var tailBuilder = new LeaderboardBuilder();
            var tailResult = new LeaderboardPacket();
            tailBuilder.BuildLeaderboard(tailCars, tailCars.Length, tailResult, 0);
            if (tailResult.AheadIdx != FindEntry(tailResult, "1").Idx)
            {
                LogFailure("targets: ahead_idx should be Z1, got " + tailResult.AheadIdx);
                return false;
            }
            if (tailResult.BehindIdx.HasValue)
            {
                LogFailure("targets: behind_idx must skip both unclassified tail cars and stay absent, got " + tailResult.BehindIdx);
                return false;
            }

            // The player is the sole car of its class, sorted right after a faster class.
            CarInput[] soloCars = new CarInput[2];
            // Q1 belongs to another class and sorts directly before the player's single-car class
            // P, so an index step of one back from the player would reach it.
            soloCars[0] = MakeCar("Q1", "1", "Q", "#00FF00", 1, 10, null, 80_000, null);
            soloCars[1] = MakeCar("P1", "2", "P", "#FF0000", 1, 10, null, 120_000, null);
            soloCars[1].IsPlayer = true;
            var soloBuilder = new LeaderboardBuilder();
            var soloResult = new LeaderboardPacket();
            soloBuilder.BuildLeaderboard(soloCars, soloCars.Length, soloResult, 0);
            if (soloResult.AheadIdx.HasValue)
            {
                LogFailure("targets: ahead_idx must never cross into a faster class (Q1) that sorts immediately before the player's own single-car class, got "
                    + soloResult.AheadIdx);
                return false;
            }
            if (soloResult.BehindIdx.HasValue)
            {
                LogFailure("targets: behind_idx for the sole car of a class must be absent, got " + soloResult.BehindIdx);
                return false;
            }

            // After this line neither X1 nor X2 is the player, because X1 was cleared earlier, so
            // the grid has no player at all. This build also tests that keys set by earlier builds
            // on this packet are cleared.
            classCars[1].IsPlayer = false;
            classBuilder.BuildLeaderboard(classCars, classCars.Length, classResult, 0);
            if (classResult.AheadIdx.HasValue || classResult.BehindIdx.HasValue)
            {
                LogFailure("targets: no player on the grid must give neither key, got ahead=" + classResult.AheadIdx
                    + " behind=" + classResult.BehindIdx);
                return false;
            }

            // The player itself is unclassified.
            CarInput[] unclassifiedCars = new CarInput[2];
            // The player W1 has position 0 and is therefore unclassified. The classified W2 in the
            // same class must still not become a target.
            unclassifiedCars[0] = MakeCar("W1", "1", "W", "#FF0000", 0, 10, null, 90_000, null);
            unclassifiedCars[0].IsPlayer = true;
            unclassifiedCars[1] = MakeCar("W2", "2", "W", "#FF0000", 1, 10, null, 91_000, null);
            var unclassifiedBuilder = new LeaderboardBuilder();
            var unclassifiedResult = new LeaderboardPacket();
            unclassifiedBuilder.BuildLeaderboard(unclassifiedCars, unclassifiedCars.Length, unclassifiedResult, 0);
            if (unclassifiedResult.AheadIdx.HasValue || unclassifiedResult.BehindIdx.HasValue)
            {
                LogFailure("targets: an unclassified player must give neither key, got ahead=" + unclassifiedResult.AheadIdx
                    + " behind=" + unclassifiedResult.BehindIdx);
                return false;
            }

            return true;
        }

        // Spot-checks that a disconnected car keeps pos/pos_class but loses gap_leader_ms,
        // gap_class_ms, interval_ms, gap_to_player_ms and laps_to_leader; the next connected car
        // becomes the class reference; a disconnected player blanks gap_to_player_ms everywhere.
        // Logs the first failing assertion and returns false.
        private static bool SelfTestDisconnectedCars()
        {
            // Three classes. In class A the middle car A2 is disconnected. In class B the nominal
            // leader B1 is disconnected. In class C the player C2 is disconnected. TrackPos is set
            // on classes A and B but is not asserted anywhere in this check.
            CarInput[] cars = new CarInput[8];
            cars[0] = MakeCar("A1", "11", "A", "#FF0000", 1, 0, null, 90_000, null);
            cars[0].TrackPos = 0.5f;
            cars[1] = MakeCar("A2", "12", "A", "#FF0000", 2, 0, 5.0, 91_000, 0);
            cars[1].TrackPos = 0.1f;
            cars[1].IsConnected = false;
            cars[2] = MakeCar("A3", "13", "A", "#FF0000", 3, 0, 8.0, 92_000, 0);
            cars[2].TrackPos = 0.4f;
            // B1 passes a gap of 0.0 and a lap count of 10, so it looks like a normal class leader
            // except that it is disconnected.
            cars[3] = MakeCar("B1", "21", "B", "#00FF00", 1, 10, 0.0, 100_000, 0);
            cars[3].TrackPos = 0.1f;
            cars[3].IsConnected = false;
            cars[4] = MakeCar("B2", "22", "B", "#00FF00", 2, 10, 5.0, 101_000, 0);
            cars[4].TrackPos = 0.5f;
            cars[5] = MakeCar("B3", "23", "B", "#00FF00", 3, 10, 9.0, 102_000, 0);
            cars[5].TrackPos = 0.45f;
            // C1 carries a real GapToPlayerS of 3.0. A connected player would produce 3000 ms
            // here, so the absence expected below can only come from the player being
            // disconnected.
            cars[6] = MakeCar("C1", "31", "C", "#0000FF", 1, 8, 2.0, 110_000, 0);
            cars[6].GapToPlayerS = 3.0;
            cars[7] = MakeCar("C2", "32", "C", "#0000FF", 2, 8, 6.0, 111_000, 0);
            cars[7].IsPlayer = true;
            cars[7].IsConnected = false;

            var builder = new LeaderboardBuilder();
            var result = new LeaderboardPacket();
            builder.BuildLeaderboard(cars, cars.Length, result, 0);

            var a2 = FindEntry(result, "12");
            if (a2.GapClassMs.HasValue || a2.IntervalMs.HasValue || a2.GapToPlayerMs.HasValue || a2.LapsToLeader.HasValue || a2.GapLeaderMs.HasValue)
            {
                LogFailure("P-11: disconnected A2 must have all five keys absent");
                return false;
            }
            // The lifted != comparisons fail when Pos or PosClass is missing, so this checks both
            // that the positions are present and that they equal 2. It also requires the entry's
            // IsConnected to be false.
            if (a2.Pos != 2 || a2.PosClass != 2 || a2.IsConnected)
            {
                LogFailure("P-11: disconnected A2 must still carry pos/pos_class");
                return false;
            }

            // Worked numbers: A3 passes a gap of 8.0 s. The leader A1 is the class reference, and
            // the disconnected A2 must not count as A3's car ahead. So the gap to leader, gap to
            // class and interval are all 8.0 − 0 = 8000 ms.
            var a3 = FindEntry(result, "13");
            if (a3.GapLeaderMs != 8000 || a3.GapClassMs != 8000 || a3.IntervalMs != 8000)
            {
                LogFailure("P-11: connected A3 at lap 0 must keep its gaps (leader " + a3.GapLeaderMs
                    + " class " + a3.GapClassMs + " interval " + a3.IntervalMs + ", expected 8000/8000/8000)");
                return false;
            }

            // Unlike A2, gap_to_player_ms is not asserted on B1 here. Its absence is asserted for
            // every car only through the disconnected player, via C1 and C2.
            var b1 = FindEntry(result, "21");
            if (b1.GapClassMs.HasValue || b1.IntervalMs.HasValue || b1.LapsToLeader.HasValue || b1.GapLeaderMs.HasValue)
            {
                LogFailure("P-11: disconnected nominal leader B1 must have its keys absent too");
                return false;
            }

            // With B1 disconnected, B2 takes on the class-reference role. A reference has no class
            // gap or interval of its own.
            var b2 = FindEntry(result, "22");
            if (b2.GapClassMs.HasValue || b2.IntervalMs.HasValue)
            {
                LogFailure("P-11: B2, now the class reference, must have no gap_class_ms/interval_ms of its own");
                return false;
            }
            // 5.0 s becomes 5000 ms, unchanged by B2 becoming the class reference.
            if (b2.GapLeaderMs != 5000)
            {
                LogFailure("P-11: B2's own gap_leader_ms is unrelated to its new reference role, expected 5000 got " + b2.GapLeaderMs);
                return false;
            }

            var b3 = FindEntry(result, "23");
            // Worked numbers: B3 at 9.0 s minus the new reference B2 at 5.0 s gives 4000 ms for
            // both the class gap and the interval. Measuring from B1's 0.0 would instead give
            // 9000.
            if (b3.GapClassMs != 4000 || b3.IntervalMs != 4000)
            {
                LogFailure("P-11: B3 must compute its gap against B2 (the new reference), not the disconnected B1 - got gap_class_ms "
                    + b3.GapClassMs + " interval_ms " + b3.IntervalMs + ", expected 4000/4000");
                return false;
            }

            var c1 = FindEntry(result, "31");
            if (c1.GapToPlayerMs.HasValue)
            {
                LogFailure("P-11: a disconnected player must blank gap_to_player_ms on every car, including the connected C1 (got "
                    + c1.GapToPlayerMs + ")");
                return false;
            }

            var c2 = FindEntry(result, "32");
            if (c2.GapToPlayerMs.HasValue || c2.GapClassMs.HasValue || c2.IntervalMs.HasValue || c2.LapsToLeader.HasValue || c2.GapLeaderMs.HasValue)
            {
                LogFailure("P-11: the disconnected player's own row must also have its five keys absent");
                return false;
            }

            // Second grid: the player stays connected while a different, disconnected car still
            // carries a real GapToPlayerS.
            CarInput[] cars2 = new CarInput[3];
            // Second grid: D2 is the connected player. D1 carries a GapToPlayerS of 4.0, so 4000
            // ms is expected on D1.
            cars2[0] = MakeCar("D1", "41", "D", "#FFFF00", 1, 8, 1.0, 130_000, 0);
            cars2[0].GapToPlayerS = 4.0;
            cars2[1] = MakeCar("D2", "42", "D", "#FFFF00", 2, 8, 3.0, 131_000, 0);
            cars2[1].IsPlayer = true;
            cars2[2] = MakeCar("E1", "51", "E", "#00FFFF", 1, 0, null, 999_999, null);
            cars2[2].IsConnected = false;
            // E1 is disconnected but carries a large real GapToPlayerS. Its gap_to_player_ms can
            // only be blank because E1 itself is disconnected, not because the player is.
            cars2[2].GapToPlayerS = 1667.0;

            var builder2 = new LeaderboardBuilder();
            var result2 = new LeaderboardPacket();
            builder2.BuildLeaderboard(cars2, cars2.Length, result2, 0);

            var d1 = FindEntry(result2, "41");
            if (d1.GapToPlayerMs != 4000)
            {
                LogFailure("P-11: a connected player must leave gap_to_player_ms present on other connected cars, expected 4000 for D1, got "
                    + d1.GapToPlayerMs);
                return false;
            }
            var e1 = FindEntry(result2, "51");
            if (e1.GapToPlayerMs.HasValue)
            {
                LogFailure("P-11: a disconnected car's gap_to_player_ms must be absent even with a real GapToPlayerS and a connected player, got "
                    + e1.GapToPlayerMs);
                return false;
            }

            return true;
        }

        // Spot-checks pos_gain_class on a three-class grid (signs, absent without a start position,
        // absent outside a race, updates after a pass, after a car vanishes and after Reset), then
        // penalty overrides by car key, ClearAllPenalties and CarKeyFor's key resolution.
        // Logs the first failing assertion and returns false.
        private static bool SelfTestPosGainClassAndPenalties()
        {
            // Cars are deliberately listed out of class and position order, so the order asserted
            // below must come from the builder's own sorting. C8 has no StartPosition, and C0 has
            // position 0 but does have a StartPosition.
            CarInput[] cars = new CarInput[9];
            cars[0] = MakeCar("A6", "16", "A", "#FF0000", 6, 10, 30.0, 90_500, 0);
            cars[0].StartPosition = 2;
            cars[1] = MakeCar("C4", "34", "C", "#00FF00", 4, 10, 12.0, 150_000, 0);
            cars[1].StartPosition = 8;
            cars[2] = MakeCar("A1", "11", "A", "#FF0000", 1, 10, null, 88_000, null);
            cars[2].StartPosition = 4;
            cars[3] = MakeCar("B5", "25", "B", "#0000FF", 5, 10, 25.0, 121_000, 0);
            cars[3].StartPosition = 6;
            cars[4] = MakeCar("C8", "38", "C", "#00FF00", 8, 10, 40.0, 151_500, 0);
            cars[5] = MakeCar("A3", "13", "A", "#FF0000", 3, 10, 10.0, 89_000, 0);
            cars[5].StartPosition = 1;
            cars[6] = MakeCar("B2", "22", "B", "#0000FF", 2, 10, 5.0, 120_000, 0);
            cars[6].StartPosition = 3;
            cars[7] = MakeCar("C7", "37", "C", "#00FF00", 7, 10, 35.0, 151_000, 0);
            cars[7].StartPosition = 5;
            cars[8] = MakeCar("C0", "30", "C", "#00FF00", 0, 0, null, null, null);
            cars[8].StartPosition = 7;

            // Expected order: classes A, B, C, each by position, with the unclassified C0 last.
            string[] expectedNumbers = { "11", "13", "16", "22", "25", "34", "37", "38", "30" };
            // The expected values equal the car's start rank within its class minus its current
            // class position. For class A, the starts 1, 2, 4 rank A3=1, A6=2, A1=3, so A1 gets
            // 3−1=+2. For class C, counting C0's start 7 ranks C7=1, C0=2, C4=3, so C4 gets
            // 3−1=+2. C8 has no start and C0 is unclassified, so both are null.
            int?[] expectedByOwnEntry = { 2, -1, -1, 0, 0, 2, -1, null, null };

            // pos_gain_class is produced only when IsRaceSession is true, and the same builder is
            // reused for the rest of this check so that its stored state carries between builds.
            var builder = new LeaderboardBuilder { IsRaceSession = true };
            var result = new LeaderboardPacket();
            builder.BuildLeaderboard(cars, cars.Length, result, 0);

            if (result.EntryCount != cars.Length)
            {
                LogFailure("pos_gain_class grid: unexpected entry count " + result.EntryCount);
                return false;
            }
            for (int i = 0; i < expectedNumbers.Length; i++)
            {
                var entry = result.Entries[i];
                if (entry.CarNumber != expectedNumbers[i])
                {
                    LogFailure("pos_gain_class grid: unexpected order at " + i + ": #" + entry.CarNumber + ", expected #" + expectedNumbers[i]);
                    return false;
                }
                if (entry.PosGainClass != expectedByOwnEntry[i])
                {
                    LogFailure("pos_gain_class for #" + expectedNumbers[i] + ": got " + entry.PosGainClass + ", expected " + expectedByOwnEntry[i]);
                    return false;
                }
            }

            // Outside a race every entry must come out with pos_gain_class absent.
            builder.IsRaceSession = false;
            // The same cars are rebuilt into the same packet, so any PosGainClass left from the
            // race build must be cleared.
            builder.BuildLeaderboard(cars, cars.Length, result, 0);
            for (int i = 0; i < result.EntryCount; i++)
            {
                if (result.Entries[i].PosGainClass.HasValue)
                {
                    LogFailure("pos_gain_class must be absent outside a race, got " + result.Entries[i].PosGainClass + " for #" + result.Entries[i].CarNumber);
                    return false;
                }
            }
            builder.IsRaceSession = true;

            // B5 passes B2.
            cars[3].Position = 2;
            // After the swap, B5 is first in class B but still has start rank 2, giving 2−1=+1.
            cars[6].Position = 5;
            builder.BuildLeaderboard(cars, cars.Length, result, 0);
            var b5 = FindEntry(result, "25");
            if (b5 == null || b5.PosGainClass != 1)
            {
                LogFailure("pos_gain_class for B5 after passing B2: got " + b5?.PosGainClass + ", expected 1");
                return false;
            }

            // B2 leaves the grid.
            CarInput[] withoutB2 = new CarInput[cars.Length - 1];
            // This copies every car except index 6 (B2) into a grid one car shorter, keeping the
            // original order.
            int k = 0;
            for (int i = 0; i < cars.Length; i++)
            {
                if (i != 6)
                {
                    withoutB2[k++] = cars[i];
                }
            }
            builder.BuildLeaderboard(withoutB2, withoutB2.Length, result, 0);
            b5 = FindEntry(result, "25");
            // B5 is now alone in its class, yet +1 is still expected. The start rank of 2 recorded
            // by earlier builds persists, whereas ranking B5 alone would give 0.
            if (b5 == null || b5.PosClass != 1 || b5.PosGainClass != 1)
            {
                LogFailure("pos_gain_class for B5 once B2 vanished: got pos_class " + b5?.PosClass + " gain " + b5?.PosGainClass + ", expected 1 / +1");
                return false;
            }

            // Reset discards the stored start ranks, so B5 is ranked alone as 1−1=0.
            builder.Reset();
            // IsRaceSession is set again so that this build does not depend on whatever Reset
            // leaves it as.
            builder.IsRaceSession = true;
            builder.BuildLeaderboard(withoutB2, withoutB2.Length, result, 0);
            b5 = FindEntry(result, "25");
            if (b5 == null || b5.PosGainClass != 0)
            {
                LogFailure("pos_gain_class for B5 after Reset: got " + b5?.PosGainClass + ", expected 0");
                return false;
            }

            // Penalties, keyed by car key: unknown keys are a no-op, non-positive values are rejected.
            cars[3].Position = 5;
            cars[6].Position = 2;
            // The original B positions are restored and the grid is built once before the
            // penalties are set.
            builder.BuildLeaderboard(cars, cars.Length, result, 0);
            builder.SetCarPenalties("A3", 2);
            builder.SetCarPenalties("not-on-the-grid", 1);
            builder.SetCarPenalties("A1", -1);
            builder.BuildLeaderboard(cars, cars.Length, result, 0);
            for (int i = 0; i < result.EntryCount; i++)
            {
                var entry = result.Entries[i];
                // Only car #13, the one keyed "A3", should carry a penalty. The unknown key and
                // the negative value for "A1" must leave every other entry blank.
                int? expected = entry.CarNumber == "13" ? 2 : (int?)null;
                if (entry.Penalties != expected)
                {
                    LogFailure("penalties for #" + entry.CarNumber + ": got " + entry.Penalties + ", expected " + expected);
                    return false;
                }
            }

            builder.ClearAllPenalties();
            builder.BuildLeaderboard(cars, cars.Length, result, 0);
            // Entries[1] is #13 in the sorted order checked earlier, the one car that held a
            // penalty.
            if (result.Entries[1].Penalties.HasValue)
            {
                LogFailure("penalties must be absent after ClearAllPenalties, got " + result.Entries[1].Penalties);
                return false;
            }

            // Expected key resolution: with no name the key is the number alone; with both, the
            // name and number are joined by the U+001F unit separator; with no number the key is
            // the name alone; with both empty the result is null.
            if (CarKeyFor(null, "7") != "7" ||
                CarKeyFor("Driver", "7") != "Driver\u001F7" ||
                CarKeyFor("Driver", null) != "Driver" ||
                CarKeyFor("", "") != null)
            {
                LogFailure("CarKeyFor: unexpected key resolution");
                return false;
            }

            return true;
        }
    }
}
