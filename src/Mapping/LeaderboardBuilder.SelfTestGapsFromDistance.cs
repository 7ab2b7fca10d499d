/*
 * Self-checks the leaderboard gap rules by building small, hand-made fields of cars, running
 * BuildLeaderboard on them and comparing the resulting entries against worked values. A distance
 * is laps plus TrackPos, and a distance difference times the reference lap gives milliseconds; a
 * SimHub gap given in seconds is expected back times 1000. One LeaderboardPacket is reused and
 * each entry is found by its car number through FindEntry. Most cases use a fresh builder, but the
 * jump-guard and missing-position cases reuse one builder across frames with rising timestamps.
 * The first mismatch is logged through LogFailure and ends the run with false.
 */
using System;
using DorriVio.Packets;

namespace DorriVio.Mapping
{
    internal sealed partial class LeaderboardBuilder
    {
        /// <summary>Runs the gap rules (1)-(9) of BuildLeaderboard against hand-built fields and
        /// logs the first mismatch. Returns false as soon as a check fails.</summary>
        private static bool SelfTestGapsFromDistance()
        {
            // Shared output packet, refilled by every BuildLeaderboard call below, so an entry
            // must be looked up again after each build.
            var lb = new LeaderboardPacket();

            // (1) one class, cars lapped by distance
            var single = new CarInput[3];
            // The later assignments to Laps, GapToLeaderS, BestMs and LapsToLeader match MakeCar's
            // sixth, seventh, eighth and last arguments. Leader L sits at distance 10.5, X at 9.4
            // and Y at 9.3, so they are 1.1 and 1.2 laps down.
            single[0] = MakeCar("L", "1", "A", "#FF0000", 1, 10, null, 100000, null);
            single[0].TrackPos = 0.5f;
            single[1] = MakeCar("X", "2", "A", "#FF0000", 2, 9, 111.0, 101000, 1);
            single[1].TrackPos = 0.4f;
            single[2] = MakeCar("Y", "3", "A", "#FF0000", 3, 9, null, 102000, 1);
            single[2].TrackPos = 0.3f;
            // The last argument is a time in milliseconds, used by the jump guard below; zero is
            // enough for a single frame.
            new LeaderboardBuilder().BuildLeaderboard(single, single.Length, lb, 0L);
            var x = FindEntry(lb, "2");
            var y = FindEntry(lb, "3");
            // X carries a SimHub gap of 111.0 s, so the expected gap_leader is that value
            // (111000), not one worked out from distance. Being a lap or more down, it has no
            // class gap or interval.
            if (x.LapsToLeader.GetValueOrDefault() != 1 || x.GapClassMs.HasValue || x.GapLeaderMs.GetValueOrDefault() != 111000 || x.IntervalMs.HasValue)
            {
                LogFailure("P-09 (1): X 1.1 laps down must have laps_to_leader 1, no gap_class_ms/interval_ms, SimHub's gap_leader_ms 111000 - got "
                    + x.LapsToLeader + "/" + x.GapClassMs + "/" + x.IntervalMs + "/" + x.GapLeaderMs);
                return false;
            }
            // Y has no SimHub gap, so distance is used: 1.2 laps times the 100000 ms reference lap
            // gives about 120000. The 0.1 lap behind X gives about 10000.
            if (y.LapsToLeader.GetValueOrDefault() != 1 || y.GapClassMs.HasValue || !Near(y.GapLeaderMs, 120000) || !Near(y.IntervalMs, 10000))
            {
                LogFailure("P-09 (1): Y 1.2 laps down must have laps_to_leader 1, gap_leader_ms ~120000 and interval_ms ~10000 by distance - got "
                    + y.LapsToLeader + "/" + y.GapLeaderMs + "/" + y.IntervalMs);
                return false;
            }

            // Both cars drop a lap, to 8.4 and 8.3, or 2.1 and 2.2 laps down. X gets a new SimHub
            // gap of 215 s, and Y's expected gap_leader becomes 2.2 × 100000 = 220000.
            single[1].Laps = 8;
            single[1].GapToLeaderS = 215.0;
            single[1].LapsToLeader = 2;
            single[2].Laps = 8;
            single[2].LapsToLeader = 2;
            new LeaderboardBuilder().BuildLeaderboard(single, single.Length, lb, 0L);
            x = FindEntry(lb, "2");
            y = FindEntry(lb, "3");
            if (x.LapsToLeader.GetValueOrDefault() != 2 || x.GapClassMs.HasValue || x.GapLeaderMs.GetValueOrDefault() != 215000
                || y.LapsToLeader.GetValueOrDefault() != 2 || y.GapClassMs.HasValue || !Near(y.GapLeaderMs, 220000))
            {
                LogFailure("P-09 (1): two laps down - X laps " + x.LapsToLeader + " gap_leader " + x.GapLeaderMs
                    + ", Y laps " + y.LapsToLeader + " gap_leader " + y.GapLeaderMs + " (expected 2/215000, 2/~220000)");
                return false;
            }

            // With the leader's best at 0 and the others' bests null, no usable reference lap is
            // left. The test expects X to keep its SimHub 215000 while Y loses both distance-based
            // values.
            single[0].BestMs = 0;
            single[1].BestMs = null;
            single[2].BestMs = null;
            new LeaderboardBuilder().BuildLeaderboard(single, single.Length, lb, 0L);
            x = FindEntry(lb, "2");
            y = FindEntry(lb, "3");
            if (x.LapsToLeader.GetValueOrDefault() != 2 || x.GapLeaderMs.GetValueOrDefault() != 215000
                || y.LapsToLeader.GetValueOrDefault() != 2 || y.GapLeaderMs.HasValue || y.IntervalMs.HasValue)
            {
                LogFailure("P-09 (1b): unknown reference lap - X laps " + x.LapsToLeader + " gap_leader " + x.GapLeaderMs
                    + ", Y laps " + y.LapsToLeader + " gap_leader " + y.GapLeaderMs + " interval " + y.IntervalMs
                    + " (expected 2/215000, 2/absent/absent)");
                return false;
            }

            // (2) multi-class field with the player in the second class
            var multi = new CarInput[4];
            // H1 leads overall at 20.5 in another class. GT3 cars sit at 19.6, 19.3 and 19.1, and
            // G3 is the player. H1's GapToPlayerS of -150 s should come through unchanged.
            multi[0] = MakeCar("H1", "7", "HY", "#FF0000", 1, 20, null, 100000, null);
            multi[0].TrackPos = 0.5f;
            multi[0].GapToPlayerS = -150.0;
            // G1 heads the GT3 class, so it is the class reference: its gap_class, interval and
            // laps_to_leader stay empty, and its gap_leader is SimHub's 90.5 s.
            multi[1] = MakeCar("G1", "91", "GT3", "#00FF00", 2, 19, 90.5, 105000, 0);
            multi[1].TrackPos = 0.6f;
            multi[2] = MakeCar("G2", "92", "GT3", "#00FF00", 3, 19, null, 106000, 1);
            multi[2].TrackPos = 0.3f;
            multi[3] = MakeCar("G3", "93", "GT3", "#00FF00", 4, 19, null, 107000, 1);
            multi[3].TrackPos = 0.1f;
            multi[3].IsPlayer = true;
            // The smallest best lap here is H1's 100000, so every distance difference converts at
            // 100000 ms per lap.
            new LeaderboardBuilder().BuildLeaderboard(multi, multi.Length, lb, 0L);
            var overallLeader = FindEntry(lb, "7");
            var g1 = FindEntry(lb, "91");
            var g2 = FindEntry(lb, "92");
            var g3 = FindEntry(lb, "93");
            // The overall leader is expected to have no gap_leader and its SimHub gap_to_player of
            // -150000.
            if (overallLeader.GapLeaderMs.HasValue || overallLeader.GapToPlayerMs.GetValueOrDefault() != -150000)
            {
                LogFailure("P-09 (2): overall leader H1 keeps SimHub's values (gap_leader absent, gap_to_player -150000) - got "
                    + overallLeader.GapLeaderMs + "/" + overallLeader.GapToPlayerMs);
                return false;
            }
            // G1 is 19.6 − 19.1 = 0.5 lap ahead of the player, giving about -50000. A negative
            // value means the car is ahead.
            if (g1.GapClassMs.HasValue || g1.IntervalMs.HasValue || g1.LapsToLeader.HasValue || g1.GapLeaderMs.GetValueOrDefault() != 90500 || !Near(g1.GapToPlayerMs, -50000))
            {
                LogFailure("P-09 (2): GT3 reference G1 - gap_leader " + g1.GapLeaderMs + " (SimHub 90500 expected), gap_to_player "
                    + g1.GapToPlayerMs + " (~-50000 by distance, negative = ahead of the player expected)");
                return false;
            }
            // G2 is 0.3 lap behind G1, giving class gap and interval of about 30000. It is 0.2 lap
            // ahead of the player (-20000) and 1.2 behind H1 (120000), yet still has no
            // laps_to_leader.
            if (!Near(g2.GapClassMs, 30000) || g2.LapsToLeader.HasValue || !Near(g2.IntervalMs, 30000) || !Near(g2.GapToPlayerMs, -20000) || !Near(g2.GapLeaderMs, 120000))
            {
                LogFailure("P-09 (2): G2 (0.3 lap behind G1, 1.2 behind H1, no SimHub gap) - gap_class " + g2.GapClassMs
                    + " laps " + g2.LapsToLeader + " interval " + g2.IntervalMs + " gap_to_player " + g2.GapToPlayerMs
                    + " gap_leader " + g2.GapLeaderMs + " (expected ~30000/absent/~30000/~-20000/~120000)");
                return false;
            }
            // The player entry gets no gap_to_player. G3 is 0.5 behind G1 (50000), 0.2 behind G2
            // (20000) and 1.4 behind H1 (140000).
            if (g3.GapToPlayerMs.HasValue || !Near(g3.GapClassMs, 50000) || !Near(g3.IntervalMs, 20000) || !Near(g3.GapLeaderMs, 140000))
            {
                LogFailure("P-09 (2): player G3 - gap_to_player " + g3.GapToPlayerMs + " gap_class " + g3.GapClassMs
                    + " interval " + g3.IntervalMs + " gap_leader " + g3.GapLeaderMs + " (expected absent/~50000/~20000/~140000)");
                return false;
            }

            // The class reference loses its SimHub gap while G2 gains one. G2's class gap must
            // still come from distance (30000), not from treating the missing gap as zero. Its
            // gap_leader takes SimHub's 130 s.
            multi[1].GapToLeaderS = null;
            multi[2].GapToLeaderS = 130.0;
            new LeaderboardBuilder().BuildLeaderboard(multi, multi.Length, lb, 0L);
            g2 = FindEntry(lb, "92");
            if (!Near(g2.GapClassMs, 30000) || g2.GapLeaderMs.GetValueOrDefault() != 130000)
            {
                LogFailure("P-09 (2b): a lapped class reference's null SimHub gap is not 0 - G2 gap_class " + g2.GapClassMs
                    + " (expected ~30000 by distance), gap_leader " + g2.GapLeaderMs + " (SimHub 130000 expected)");
                return false;
            }

            // G1's and G2's SimHub gaps are put back as in the first multi-class run. A
            // disconnected GT3 car with a 50000 ms best is then added on lap 0.
            multi[1].GapToLeaderS = 90.5;
            multi[2].GapToLeaderS = null;
            var withFastest = new CarInput[5];
            Array.Copy(multi, withFastest, multi.Length);
            // Although this car is disconnected and far back, its 50000 best becomes the reference
            // lap. G2's 0.3 lap therefore becomes 15000, and its 1.2 laps become 60000.
            withFastest[4] = MakeCar("G9", "99", "GT3", "#00FF00", 5, 0, null, 50000, null);
            withFastest[4].TrackPos = 0.05f;
            withFastest[4].IsConnected = false;
            new LeaderboardBuilder().BuildLeaderboard(withFastest, withFastest.Length, lb, 0L);
            g2 = FindEntry(lb, "92");
            if (!Near(g2.GapClassMs, 15000) || !Near(g2.GapLeaderMs, 60000))
            {
                LogFailure("P-09 (2c): reference lap = smallest best_ms of every entry (50000) - G2 gap_class " + g2.GapClassMs
                    + " gap_leader " + g2.GapLeaderMs + " (expected ~15000/~60000)");
                return false;
            }

            // (3) class gaps across the start/finish line
            var acrossLine = new CarInput[4];
            // B1 has just crossed the line at 10.02, B2 is at 9.97 and B3 at 9.95. Class gaps
            // cross a lap boundary yet stay under one lap.
            acrossLine[0] = MakeCar("A1", "1", "A", "#FF0000", 1, 10, null, 100000, null);
            acrossLine[0].TrackPos = 0.99f;
            acrossLine[1] = MakeCar("B1", "51", "B", "#0000FF", 2, 10, 97.0, 110000, 0);
            acrossLine[1].TrackPos = 0.02f;
            acrossLine[2] = MakeCar("B2", "52", "B", "#0000FF", 3, 9, 108.0, 111000, 1);
            acrossLine[2].TrackPos = 0.97f;
            acrossLine[3] = MakeCar("B3", "53", "B", "#0000FF", 4, 9, null, 112000, 1);
            acrossLine[3].TrackPos = 0.95f;
            new LeaderboardBuilder().BuildLeaderboard(acrossLine, acrossLine.Length, lb, 0L);
            var b2 = FindEntry(lb, "52");
            var b3 = FindEntry(lb, "53");
            // B2 is 0.05 lap behind B1. Both have SimHub gaps, so the expected class gap and
            // interval are their difference, 108000 − 97000 = 11000.
            if (b2.LapsToLeader.HasValue || b2.GapClassMs.GetValueOrDefault() != 11000 || b2.IntervalMs.GetValueOrDefault() != 11000)
            {
                LogFailure("P-09 (3): B2 0.05 lap behind B1 across an integer - laps " + b2.LapsToLeader + " gap_class " + b2.GapClassMs
                    + " interval " + b2.IntervalMs + " (expected absent/11000/11000: SimHub's 108000 - 97000 kept)");
                return false;
            }
            // B3 has no SimHub gap. It is 0.07 lap behind B1 (about 7000) and 0.02 behind B2
            // (about 2000), with no laps_to_leader.
            if (b3.LapsToLeader.HasValue || !Near(b3.GapClassMs, 7000) || !Near(b3.IntervalMs, 2000))
            {
                LogFailure("P-09 (3): B3 0.07 lap behind B1, no SimHub gap - laps " + b3.LapsToLeader + " gap_class " + b3.GapClassMs
                    + " interval " + b3.IntervalMs + " (expected absent/~7000/~2000 by distance)");
                return false;
            }

            // (4) distance jump guard
            var jump = new CarInput[2];
            // R is at 11.5 and X at 10.99, 0.51 lap behind, which gives about 51000.
            jump[0] = MakeCar("R", "1", "A", "#FF0000", 1, 11, null, 100000, null);
            jump[0].TrackPos = 0.5f;
            jump[1] = MakeCar("X", "2", "A", "#FF0000", 2, 10, null, 101000, 0);
            jump[1].TrackPos = 0.99f;
            // One builder is kept for this case because the guard compares each car's distance
            // with the one it saw in an earlier frame.
            var guarded = new LeaderboardBuilder();
            guarded.BuildLeaderboard(jump, jump.Length, lb, 0L);
            if (!Near(FindEntry(lb, "2").GapClassMs, 51000))
            {
                LogFailure("P-09 (4): X at 10.99 laps, 0.51 behind R - gap_class " + FindEntry(lb, "2").GapClassMs + " (expected ~51000)");
                return false;
            }

            // X now reads 11.995, about a whole lap further on than 10.99 one frame earlier. The
            // previous class gap of 51000 must be held.
            jump[1].Laps = 11;
            jump[1].TrackPos = 0.995f;
            guarded.BuildLeaderboard(jump, jump.Length, lb, 100L);
            if (!Near(FindEntry(lb, "2").GapClassMs, 51000))
            {
                LogFailure("P-09 (4): a +1 lap jump must hold the previous d - gap_class " + FindEntry(lb, "2").GapClassMs + " (expected ~51000 held)");
                return false;
            }

            // At 11.002 the reading fits the earlier distance again and is taken at once: 11.5 −
            // 11.002 = 0.498 lap, or about 49800.
            jump[1].TrackPos = 0.002f;
            guarded.BuildLeaderboard(jump, jump.Length, lb, 200L);
            if (!Near(FindEntry(lb, "2").GapClassMs, 49800))
            {
                LogFailure("P-09 (4): d back in line must be accepted at once - gap_class " + FindEntry(lb, "2").GapClassMs + " (expected ~49800)");
                return false;
            }

            // X falls back to 10.5, a jump from 11.002, first seen at time 1000. At 1000 and again
            // at 1299 the held 49800 must still be returned.
            jump[1].Laps = 10;
            jump[1].TrackPos = 0.5f;
            guarded.BuildLeaderboard(jump, jump.Length, lb, 1000L);
            int? heldGapClass = FindEntry(lb, "2").GapClassMs;
            guarded.BuildLeaderboard(jump, jump.Length, lb, 1299L);
            var stillHeld = FindEntry(lb, "2");
            if (!Near(heldGapClass, 49800) || !Near(stillHeld.GapClassMs, 49800) || stillHeld.LapsToLeader.HasValue)
            {
                LogFailure("P-09 (4): a jump younger than DistanceJumpHoldMs must stay held - gap_class " + heldGapClass
                    + " then " + stillHeld.GapClassMs + " (expected ~49800 twice)");
                return false;
            }

            // At 1300, 300 ms after the jump appeared, the new reading is accepted. X is then
            // exactly 1.0 lap behind R, so it gets laps_to_leader 1 and no class gap.
            guarded.BuildLeaderboard(jump, jump.Length, lb, 1300L);
            var accepted = FindEntry(lb, "2");
            if (accepted.LapsToLeader.GetValueOrDefault() != 1 || accepted.GapClassMs.HasValue)
            {
                LogFailure("P-09 (4): a jump held DistanceJumpHoldMs must be accepted - laps " + accepted.LapsToLeader
                    + " gap_class " + accepted.GapClassMs + " (expected 1/absent: 1.0 lap behind R)");
                return false;
            }

            // After Reset, a reading of 11.3, which would otherwise be a jump from 10.5, is taken
            // straight away: 0.2 lap, or about 20000.
            guarded.Reset();
            jump[1].Laps = 11;
            jump[1].TrackPos = 0.3f;
            guarded.BuildLeaderboard(jump, jump.Length, lb, 1400L);
            if (!Near(FindEntry(lb, "2").GapClassMs, 20000))
            {
                LogFailure("P-09 (4): Reset must forget the guard - gap_class " + FindEntry(lb, "2").GapClassMs + " (expected ~20000)");
                return false;
            }

            // (5) disconnected overall leader
            var disconnected = new CarInput[3];
            // The overall leader C1 is disconnected, so C2 at 10.5 must act as the class reference
            // for C3 at 10.2.
            disconnected[0] = MakeCar("C1", "31", "C", "#FFFF00", 1, 11, null, 100000, null);
            disconnected[0].TrackPos = 0.1f;
            disconnected[0].IsConnected = false;
            disconnected[1] = MakeCar("C2", "32", "C", "#FFFF00", 2, 10, null, 101000, 0);
            disconnected[1].TrackPos = 0.5f;
            disconnected[2] = MakeCar("C3", "33", "C", "#FFFF00", 3, 10, null, 102000, 0);
            disconnected[2].TrackPos = 0.2f;
            new LeaderboardBuilder().BuildLeaderboard(disconnected, disconnected.Length, lb, 0L);
            var c2 = FindEntry(lb, "32");
            var c3 = FindEntry(lb, "33");
            // C3's class gap and interval are 0.3 lap behind C2, about 30000. C2, as reference,
            // gets no class gap.
            if (c2.GapClassMs.HasValue || !Near(c3.GapClassMs, 30000) || !Near(c3.IntervalMs, 30000) || c3.LapsToLeader.HasValue)
            {
                LogFailure("P-09 (5): C3 must measure against C2 (first connected car) - gap_class " + c3.GapClassMs
                    + " interval " + c3.IntervalMs + " laps " + c3.LapsToLeader + " (expected ~30000/~30000/absent)");
                return false;
            }
            // Neither car may fall back to a distance-based gap_leader measured against the
            // disconnected leader.
            if (c2.GapLeaderMs.HasValue || c3.GapLeaderMs.HasValue)
            {
                LogFailure("P-09 (5): no gap_leader_ms fallback against a disconnected overall leader - got "
                    + c2.GapLeaderMs + "/" + c3.GapLeaderMs);
                return false;
            }

            // (6) cars ahead of their reference by distance, and a car without track_pos
            var ahead = new CarInput[4];
            // P is the reference at 10.5. Z at 10.6 and V at 10.55 are ahead of it by distance,
            // and W has no TrackPos.
            ahead[0] = MakeCar("P", "1", "A", "#FF0000", 1, 10, null, 100000, null);
            ahead[0].TrackPos = 0.5f;
            ahead[1] = MakeCar("Z", "2", "A", "#FF0000", 2, 10, null, 101000, 0);
            ahead[1].TrackPos = 0.6f;
            // V's SimHub gap is negative (-4.2 s) and is expected back as gap_class -4200. Its
            // interval against Z, 10.6 − 10.55, is 0.05 lap, about 5000.
            ahead[2] = MakeCar("V", "4", "A", "#FF0000", 3, 10, -4.2, 103000, 0);
            ahead[2].TrackPos = 0.55f;
            // W gets no TrackPos, so only its SimHub 5.0 s can fill an entry, as gap_leader 5000.
            ahead[3] = MakeCar("W", "3", "A", "#FF0000", 4, 10, 5.0, 102000, 0);
            new LeaderboardBuilder().BuildLeaderboard(ahead, ahead.Length, lb, 0L);
            var z = FindEntry(lb, "2");
            var v = FindEntry(lb, "4");
            var w = FindEntry(lb, "3");
            // Z is ahead of its reference and has no SimHub gap, so every gap field must stay
            // empty. A negative distance never produces a value.
            if (z.GapClassMs.HasValue || z.LapsToLeader.HasValue || z.IntervalMs.HasValue || z.GapLeaderMs.HasValue)
            {
                LogFailure("P-09 (6): Z ahead of its reference by distance, no SimHub gap - gap_class " + z.GapClassMs
                    + " laps " + z.LapsToLeader + " interval " + z.IntervalMs + " gap_leader " + z.GapLeaderMs
                    + " (expected all absent: no distance fallback when behind < 0)");
                return false;
            }
            // V's class gap keeps SimHub's -4200. Its interval comes from distance because it is
            // behind its predecessor.
            if (v.GapClassMs.GetValueOrDefault() != -4200 || v.LapsToLeader.HasValue || !Near(v.IntervalMs, 5000))
            {
                LogFailure("P-09 (6): V ahead of its reference by distance, SimHub gap -4.2 s - gap_class " + v.GapClassMs
                    + " laps " + v.LapsToLeader + " interval " + v.IntervalMs + " (expected -4200/absent/~5000)");
                return false;
            }
            // Without TrackPos, W must get no distance-based field at all.
            if (w.GapClassMs.HasValue || w.LapsToLeader.HasValue || w.IntervalMs.HasValue || w.GapLeaderMs.GetValueOrDefault() != 5000)
            {
                LogFailure("P-09 (6): W without track_pos - gap_class " + w.GapClassMs + " laps " + w.LapsToLeader
                    + " interval " + w.IntervalMs + " gap_leader " + w.GapLeaderMs + " (expected absent x3, SimHub 5000)");
                return false;
            }

            // (7) track_pos missing for a frame
            var missingPos = new CarInput[2];
            // Same start as the jump case: X at 10.99, 0.51 behind R, on a builder kept across
            // frames.
            missingPos[0] = MakeCar("R", "1", "A", "#FF0000", 1, 11, null, 100000, null);
            missingPos[0].TrackPos = 0.5f;
            missingPos[1] = MakeCar("X", "2", "A", "#FF0000", 2, 10, null, 101000, 0);
            missingPos[1].TrackPos = 0.99f;
            var missingPosBuilder = new LeaderboardBuilder();
            missingPosBuilder.BuildLeaderboard(missingPos, missingPos.Length, lb, 0L);
            // For one frame X has no TrackPos, and the test expects its class gap and
            // laps_to_leader to be empty rather than carried over.
            missingPos[1].TrackPos = null;
            missingPosBuilder.BuildLeaderboard(missingPos, missingPos.Length, lb, 100L);
            var noPos = FindEntry(lb, "2");
            if (noPos.GapClassMs.HasValue || noPos.LapsToLeader.HasValue)
            {
                LogFailure("P-09 (7): X without track_pos must have no gap_class_ms/laps_to_leader - got "
                    + noPos.GapClassMs + "/" + noPos.LapsToLeader);
                return false;
            }

            // X reappears at 10.3, 1.2 laps behind R. After a frame without position this must be
            // taken at once rather than held as a jump from 10.99, so it gives laps_to_leader 1
            // and no class gap.
            missingPos[1].TrackPos = 0.3f;
            missingPosBuilder.BuildLeaderboard(missingPos, missingPos.Length, lb, 200L);
            noPos = FindEntry(lb, "2");
            if (noPos.LapsToLeader.GetValueOrDefault() != 1 || noPos.GapClassMs.HasValue)
            {
                LogFailure("P-09 (7): after a missing track_pos the next d must be accepted at once - laps " + noPos.LapsToLeader
                    + " gap_class " + noPos.GapClassMs + " (expected 1/absent, not the held 10.99)");
                return false;
            }

            // (8) car ahead of its predecessor by distance
            var overtaking = new CarInput[3];
            // A at 10.2 and B at 10.25 are both behind R at 10.5, but B, placed after A, is ahead
            // of it by distance.
            overtaking[0] = MakeCar("R", "1", "A", "#FF0000", 1, 10, null, 100000, null);
            overtaking[0].TrackPos = 0.5f;
            overtaking[1] = MakeCar("A", "2", "A", "#FF0000", 2, 10, 30.0, 101000, 0);
            overtaking[1].TrackPos = 0.2f;
            overtaking[2] = MakeCar("B", "3", "A", "#FF0000", 3, 10, 35.0, 102000, 0);
            overtaking[2].TrackPos = 0.25f;
            new LeaderboardBuilder().BuildLeaderboard(overtaking, overtaking.Length, lb, 0L);
            var carB = FindEntry(lb, "3");
            // B's interval must stay empty since the distance to A is negative. Its class gap is
            // still SimHub's 35 s, or 35000.
            if (carB.IntervalMs.HasValue || carB.GapClassMs.GetValueOrDefault() != 35000)
            {
                LogFailure("P-09 (8): B ahead of A by distance - interval " + carB.IntervalMs + " gap_class " + carB.GapClassMs
                    + " (expected absent/35000)");
                return false;
            }

            // (9) car ahead of a lapped class reference
            var lappedReference = new CarInput[3];
            // G1 heads GT3 but is lapped, 1.2 laps behind H1, with laps_to_leader 1. G2 at 19.4 is
            // ahead of G1 by distance.
            lappedReference[0] = MakeCar("H1", "7", "HY", "#FF0000", 1, 20, null, 100000, null);
            lappedReference[0].TrackPos = 0.5f;
            lappedReference[1] = MakeCar("G1", "91", "GT3", "#00FF00", 2, 19, null, 105000, 1);
            lappedReference[1].TrackPos = 0.3f;
            lappedReference[2] = MakeCar("G2", "92", "GT3", "#00FF00", 3, 19, 130.0, 106000, 1);
            lappedReference[2].TrackPos = 0.4f;
            new LeaderboardBuilder().BuildLeaderboard(lappedReference, lappedReference.Length, lb, 0L);
            var aheadOfLapped = FindEntry(lb, "92");
            // G2 is ahead of its lapped reference, so it gets no class gap and no laps_to_leader.
            // Its gap_leader is SimHub's 130 s, or 130000.
            if (aheadOfLapped.GapClassMs.HasValue || aheadOfLapped.LapsToLeader.HasValue || aheadOfLapped.GapLeaderMs.GetValueOrDefault() != 130000)
            {
                LogFailure("P-09 (9): G2 ahead of a lapped reference without SimHub gap - gap_class " + aheadOfLapped.GapClassMs
                    + " laps " + aheadOfLapped.LapsToLeader + " gap_leader " + aheadOfLapped.GapLeaderMs + " (expected absent/absent/130000)");
                return false;
            }

            // Reached only when every check above has passed.
            return true;
        }
    }
}
