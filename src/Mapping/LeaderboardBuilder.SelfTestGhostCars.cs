/*
 * Checks LeaderboardBuilder against hand-built car lists. SelfTestGhostCarsAndUniqueIdx makes
 * fresh builders, feeds them frames through BuildLeaderboard and BuildRoster, and reads the
 * results back with FindEntry. It stops at the first mismatch, logging it through LogFailure and
 * returning false. MakeCar gives every CarInput the same model and driver fields, so only id,
 * number, position, laps, gap, lap times and laps-to-leader differ between cars. One
 * LeaderboardPacket is shared by every builder, so each check reads it right after the build it
 * depends on. Near and the fixed float and state tables sit alongside as static helpers and data.
 */
using System;
using System.Collections.Generic;
using DorriVio.Packets;
using GameReaderCommon;

namespace DorriVio.Mapping
{
    internal sealed partial class LeaderboardBuilder
    {
        /// <summary>True when <paramref name="actual"/> has a value within ±1 of <paramref name="expected"/>.</summary>
        private static bool Near(int? actual, int expected)
        {
            // Written as !(diff > 1), which for ints means diff <= 1; a null actual gives false.
            // Example: expected 4 accepts 3, 4 and 5 but rejects 6, since |6 − 4| = 2.
            return actual.HasValue && !(Math.Abs(actual.Value - expected) > 1);
        }

        /// <summary>
        /// Self-test: ghost cars must not take the real cars' grid slots, the idx must be
        /// unique per frame, equal in Leaderboard and Roster and stable while the list order changes.
        /// </summary>
        private static bool SelfTestGhostCarsAndUniqueIdx()
        {
            // First scenario: three real cars on grid slots 2, 4 and 6, plus two ghosts on slots 1
            // and 3.
            var builder = new LeaderboardBuilder();
            var pkt = new LeaderboardPacket();
            builder.IsRaceSession = true;
            builder.Reset();

            // Three real cars plus two ghosts 13 laps ahead
            var cars = new CarInput[5];
            // The real cars get no best lap and null laps-to-leader. The ghosts get 13 laps, a
            // best lap and laps-to-leader 0. Positions 1 to 5 follow array order.
            cars[0] = MakeCar("F1", "11", "GT3", "#00FF00", 1, 0, 0d, null, null);
            cars[0].StartPosition = 2;
            cars[1] = MakeCar("F2", "12", "GT3", "#00FF00", 2, 0, 1d, null, null);
            cars[1].StartPosition = 4;
            cars[2] = MakeCar("F3", "13", "GT3", "#00FF00", 3, 0, 2d, null, null);
            cars[2].StartPosition = 6;
            cars[3] = MakeCar("G1", "71", "GT3", "#00FF00", 4, 13, 3d, 90000, 0);
            cars[3].StartPosition = 1;
            cars[4] = MakeCar("G2", "72", "GT3", "#00FF00", 5, 13, 4d, 90500, 0);
            cars[4].StartPosition = 3;
            builder.BuildLeaderboard(cars, cars.Length, pkt, 0L);

            var realCars = new CarInput[3];
            // Copying the first three slots keeps F1, F2 and F3 in order and leaves both ghosts
            // out of the frame at 100.
            Array.Copy(cars, realCars, 3);
            builder.BuildLeaderboard(realCars, realCars.Length, pkt, 100L);

            // An expected gain of 0 fits grid slot minus position only if the slots are ranked
            // among the real cars: grid 2, 4, 6 become 1, 2, 3, which match positions 1, 2, 3.
            foreach (string number in new[] { "11", "12", "13" })
            {
                var entry = FindEntry(pkt, number);
                // A null gain compares unequal to 0, so it fails the same way a wrong number does.
                if (entry == null || entry.PosGainClass != 0)
                {
                    LogFailure("ghost cars: #" + number + " pos_gain_class " + (entry?.PosGainClass).ToString() + ", expected 0");
                    return false;
                }
            }

            // The frame at 200 has every real car on lap 5, so the retirement check that follows
            // runs well past the start.
            for (int i = 0; i < realCars.Length; i++)
            {
                realCars[i].Laps = 5;
            }
            builder.BuildLeaderboard(realCars, realCars.Length, pkt, 200L);

            // F1 is gone and F3 leads. F3's slot 3 minus position 1 gives the expected 2, and F2's
            // slot 2 minus position 2 gives 0, so the slots still count F1.
            var retired = new CarInput[2];
            retired[0] = realCars[2];
            retired[0].Position = 1;
            retired[1] = realCars[1];
            retired[1].Position = 2;
            builder.BuildLeaderboard(retired, retired.Length, pkt, 300L);

            var f3 = FindEntry(pkt, "13");
            var f2 = FindEntry(pkt, "12");
            // GetValueOrDefault turns a null F3 gain into 0, which fails against 2. For F2, a null
            // compares unequal to 0 and fails as well.
            if (f3 == null || f3.PosGainClass.GetValueOrDefault() != 2 || f2 == null || f2.PosGainClass != 0)
            {
                LogFailure("ghost cars: a car retiring after the start must keep its grid slot, got F3 "
                    + (f3?.PosGainClass).ToString() + " / F2 " + (f2?.PosGainClass).ToString() + ", expected 2 / 0");
                return false;
            }

            // Unique and stable idx, the same in Leaderboard and Roster
            var idxBuilder = new LeaderboardBuilder();
            var roster = new RosterPacket();
            string key23 = CarKeyFor("me", "23");
            string key61 = CarKeyFor("me", "61");
            var mixed = new CarInput[3];
            mixed[0] = MakeCar(key23, "23", "GT3", "#00FF00", 1, 0, 0d, null, null);
            mixed[1] = MakeCar("A", "24", "GT3", "#00FF00", 2, 0, 1d, null, null);
            mixed[2] = MakeCar(key61, "61", "GT3", "#00FF00", 3, 12, 2d, 90000, 0);

            // −1 marks an idx not yet captured. Both are filled from the first frame and compared
            // in every later one.
            int idx23 = -1;
            int idx61 = -1;
            // Pass 0 uses the original order and pass 1 swaps the first and last cars. Pass 2
            // keeps the swapped order, since the swap is never undone.
            for (int pass = 0; pass < 3; pass++)
            {
                if (pass == 1)
                {
                    var tmp = mixed[0];
                    mixed[0] = mixed[2];
                    mixed[2] = tmp;
                }

                // Each order is built twice, so an unchanged list on a following frame is checked
                // too.
                for (int repeat = 0; repeat < 2; repeat++)
                {
                    idxBuilder.BuildLeaderboard(mixed, mixed.Length, pkt, 0L);
                    idxBuilder.BuildRoster(mixed, mixed.Length, roster);

                    // Every pair among the first EntryCount entries is compared, and any repeated
                    // idx fails.
                    for (int a = 0; a < pkt.EntryCount; a++)
                    {
                        for (int b = a + 1; b < pkt.EntryCount; b++)
                        {
                            if (pkt.Entries[a].Idx == pkt.Entries[b].Idx)
                            {
                                LogFailure("idx " + pkt.Entries[a].Idx + " given twice in one Leaderboard frame (#"
                                    + pkt.Entries[a].CarNumber + " and #" + pkt.Entries[b].CarNumber + ")");
                                return false;
                            }
                        }
                    }

                    // Roster entries are matched to Leaderboard entries by car number, so a car
                    // must get the same idx in both packets.
                    for (int r = 0; r < roster.EntryCount; r++)
                    {
                        var entry = FindEntry(pkt, roster.Entries[r].CarNumber);
                        if (entry == null || entry.Idx != roster.Entries[r].Idx)
                        {
                            LogFailure("Roster idx of #" + roster.Entries[r].CarNumber + " differs from the Leaderboard's");
                            return false;
                        }
                    }

                    if (idx23 < 0)
                    {
                        idx23 = FindEntry(pkt, "23").Idx;
                        idx61 = FindEntry(pkt, "61").Idx;
                    }
                    if (FindEntry(pkt, "23").Idx != idx23 || FindEntry(pkt, "61").Idx != idx61)
                    {
                        LogFailure("idx of #23/#61 changed with the order of the list (pass " + pass + ")");
                        return false;
                    }
                }

                // On the last pass the ghost #61 is dropped and #23 is rebuilt as a new CarInput
                // with the same key at position 1. Its idx must still equal the captured value.
                if (pass == 2)
                {
                    var withoutGhost = new CarInput[2];
                    withoutGhost[0] = mixed[1];
                    withoutGhost[1] = MakeCar(key23, "23", "GT3", "#00FF00", 1, 0, 0d, null, null);
                    idxBuilder.BuildLeaderboard(withoutGhost, withoutGhost.Length, pkt, 0L);
                    if (FindEntry(pkt, "23").Idx != idx23)
                    {
                        LogFailure("idx of #23 changed once the ghost #61 left");
                        return false;
                    }
                }
            }

            // Two inputs with the same key and the same number must still get different idx
            // values. FindEntry would return only the first of them, so the check reads Entries[0]
            // and Entries[1] directly.
            var duplicates = new CarInput[2];
            duplicates[0] = MakeCar(key23, "23", "GT3", "#00FF00", 1, 0, 0d, null, null);
            duplicates[1] = MakeCar(key23, "23", "GT3", "#00FF00", 2, 0, 1d, null, null);
            idxBuilder.BuildLeaderboard(duplicates, duplicates.Length, pkt, 0L);
            if (pkt.EntryCount != 2 || pkt.Entries[0].Idx == pkt.Entries[1].Idx)
            {
                LogFailure("a true duplicate (same Id and number) shares an idx");
                return false;
            }

            // A ghost listed first must not shift the real cars
            var ghostFirstBuilder = new LeaderboardBuilder();
            ghostFirstBuilder.IsRaceSession = true;
            var ghostFirst = new CarInput[4];
            ghostFirst[0] = MakeCar(key61, "61", "GT3", "#00FF00", 4, 13, 3d, 90000, 0);
            ghostFirst[0].StartPosition = 1;
            ghostFirst[1] = MakeCar(key23, "23", "GT3", "#00FF00", 1, 0, 0d, null, null);
            ghostFirst[1].StartPosition = 2;
            ghostFirst[2] = MakeCar("B", "24", "GT3", "#00FF00", 2, 0, 1d, null, null);
            ghostFirst[2].StartPosition = 3;
            ghostFirst[3] = MakeCar("C", "25", "GT3", "#00FF00", 3, 0, 2d, null, null);
            ghostFirst[3].StartPosition = 4;
            ghostFirstBuilder.BuildLeaderboard(ghostFirst, ghostFirst.Length, pkt, 0L);

            // The same three real CarInput values without the ghost, in their original relative
            // order.
            var ghostGone = new CarInput[] { ghostFirst[1], ghostFirst[2], ghostFirst[3] };
            ghostFirstBuilder.BuildLeaderboard(ghostGone, ghostGone.Length, pkt, 100L);

            foreach (string number in new[] { "23", "24", "25" })
            {
                var entry = FindEntry(pkt, number);
                if (entry == null || entry.PosGainClass != 0)
                {
                    LogFailure("ghost listed first: #" + number + " pos_gain_class " + (entry?.PosGainClass).ToString() + ", expected 0");
                    return false;
                }
            }

            // The memorised rank survives the second lap
            var rankBuilder = new LeaderboardBuilder { IsRaceSession = true };
            var ranked = new CarInput[3];
            ranked[0] = MakeCar("K1", "51", "GT3", "#00FF00", 1, 0, 0d, null, null);
            ranked[0].StartPosition = 2;
            ranked[1] = MakeCar("K2", "52", "GT3", "#00FF00", 2, 0, 1d, null, null);
            ranked[1].StartPosition = 1;
            ranked[2] = MakeCar("K3", "53", "GT3", "#00FF00", 3, 0, 2d, null, null);
            ranked[2].StartPosition = 3;
            rankBuilder.BuildLeaderboard(ranked, ranked.Length, pkt, 0L);
            ranked[0].Laps = 2;
            rankBuilder.BuildLeaderboard(ranked, ranked.Length, pkt, 100L);

            var rankEntry = FindEntry(pkt, "51");
            if (rankEntry == null || rankEntry.PosGainClass.GetValueOrDefault() != 1)
            {
                LogFailure("memorized rank lost at 2 laps: pos_gain_class " + (rankEntry?.PosGainClass).ToString() + ", expected 1");
                return false;
            }

            // FindPlayer must not take a ghost for the player
            var ghostPlayer = new Opponent();
            ghostPlayer.IsPlayer = true;
            ghostPlayer.Position = 53;
            ghostPlayer.CarNumber = "61";
            var realPlayer = new Opponent();
            realPlayer.IsPlayer = true;
            realPlayer.Position = 33;
            realPlayer.CarNumber = "23";
            var opponents = new List<Opponent> { ghostPlayer, realPlayer };

            // A second flagged car at the ghost's position 53, with no car number, so the tie is
            // decided by list order alone.
            var samePosition = new Opponent();
            samePosition.IsPlayer = true;
            samePosition.Position = 53;
            var samePositionList = new List<Opponent> { ghostPlayer, samePosition };
            if (!ReferenceEquals(GameDataMapper.FindPlayer(samePositionList, 53), ghostPlayer))
            {
                LogFailure("FindPlayer: two flagged cars at the same position must give the first listed");
                return false;
            }
            // Position 33 is expected to pick realPlayer. Positions 0 and 99 match neither flagged
            // car and are expected to return the first flagged one, ghostPlayer.
            if (!ReferenceEquals(GameDataMapper.FindPlayer(opponents, 33), realPlayer)
                || !ReferenceEquals(GameDataMapper.FindPlayer(opponents, 0), ghostPlayer)
                || !ReferenceEquals(GameDataMapper.FindPlayer(opponents, 99), ghostPlayer))
            {
                LogFailure("FindPlayer: the ghost #61 was taken for the player");
                return false;
            }

            // Late connection: the grid is only known for the car that has no lap data yet
            var lateBuilder = new LeaderboardBuilder();
            lateBuilder.IsRaceSession = true;
            var late = new CarInput[3];
            late[0] = MakeCar("L1", "31", "GT3", "#00FF00", 1, 20, 0d, 90000, null);
            late[0].StartPosition = 3;
            late[1] = MakeCar("L2", "32", "GT3", "#00FF00", 2, 20, 5d, 90500, 0);
            late[1].StartPosition = 1;
            late[2] = MakeCar("L3", "33", "GT3", "#00FF00", 3, 20, 9d, 91000, 0);
            late[2].StartPosition = 2;
            lateBuilder.BuildLeaderboard(late, late.Length, pkt, 0L);

            int?[] expectedLate = new int?[] { 2, -1, -1 };
            for (int i = 0; i < late.Length; i++)
            {
                // Car numbers 31, 32 and 33 are built from the loop index. A null PosGainClass
                // never equals an expected value, so it fails.
                var entry = FindEntry(pkt, "3" + (i + 1).ToString());
                if (entry != null && entry.PosGainClass == expectedLate[i])
                {
                    continue;
                }
                LogFailure("late connection: #3" + (i + 1).ToString() + " pos_gain_class "
                    + (entry?.PosGainClass).ToString() + ", expected " + expectedLate[i].ToString());
                return false;
            }

            // Leader on the first lap
            var lapOneBuilder = new LeaderboardBuilder { IsRaceSession = true };
            var lapOne = new CarInput[3];
            lapOne[0] = MakeCar("M1", "41", "GT3", "#00FF00", 1, 0, 0d, null, null);
            lapOne[0].StartPosition = 2;
            lapOne[1] = MakeCar("M2", "42", "GT3", "#00FF00", 2, 0, 1d, null, null);
            lapOne[1].StartPosition = 1;
            lapOne[2] = MakeCar("M3", "43", "GT3", "#00FF00", 3, 0, 2d, null, null);
            lapOne[2].StartPosition = 3;
            lapOneBuilder.BuildLeaderboard(lapOne, lapOne.Length, pkt, 0L);
            lapOne[0].Laps = 1;
            lapOneBuilder.BuildLeaderboard(lapOne, lapOne.Length, pkt, 100L);

            var leaderEntry = FindEntry(pkt, "41");
            if (leaderEntry == null || leaderEntry.PosGainClass.GetValueOrDefault() != 1)
            {
                LogFailure("leader on lap 1: pos_gain_class " + (leaderEntry?.PosGainClass).ToString() + ", expected 1");
                return false;
            }

            // Reached only when every check above has passed.
            return true;
        }

        /// <summary>
        /// A linear scan of the first EntryCount slots that returns the first entry with that
        /// number. Slots past EntryCount are ignored, and null means no match.
        /// </summary>
        private static LeaderboardPacket.Entry FindEntry(LeaderboardPacket pkt, string carNumber)
        {
            for (int i = 0; i < pkt.EntryCount; i++)
            {
                if (pkt.Entries[i].CarNumber == carNumber)
                {
                    return pkt.Entries[i];
                }
            }
            return null;
        }

        /// <summary>
        /// LapCurrent is always one more than laps, and LastMs copies bestMs. CarClassRaw repeats
        /// classKey, and every car is marked connected with the same model and driver names.
        /// </summary>
        private static CarInput MakeCar(string id, string carNumber, string classKey, string colorRaw, int position, int laps,
            double? gapToLeaderS, int? bestMs, int? lapsToLeader)
        {
            return new CarInput
            {
                Id = id,
                CarNumber = carNumber,
                ClassKey = classKey,
                ClassColorRaw = colorRaw,
                CarClassRaw = classKey,
                Position = position,
                Laps = laps,
                LapCurrent = laps + 1,
                GapToLeaderS = gapToLeaderS,
                LapsToLeader = lapsToLeader,
                BestMs = bestMs,
                LastMs = bestMs,
                IsConnected = true,
                CarModel = "Test Car",
                ShortName = "T. Est",
                DriverName = "T. Est"
            };
        }

        /// <summary>
        /// Reports through SimHub's logger at error level, with a fixed prefix naming the
        /// self-test.
        /// </summary>
        private static void LogFailure(string message)
        {
            SimHub.Logging.Current.Error("DorriVio: LeaderboardBuilder self-test FAILED - " + message);
        }

        /// <summary>
        /// Has 39 entries, the same count as HoldRealAPos.
        /// </summary>
        private static readonly int[] HoldRealAState = new int[]
        {
            1, 1, 1, 1, 1, 1, 2, 2, 2, 2, 3, 3, 3, 3, 3, 3, 3, 3, 3, 3, 3, 3, 3, 3, 3, 3, 3, 3, 3, 3, 3, 2, 2, 2, 2, 2, 2, 2, 2
        };

        private static readonly float?[] HoldRealAPos = new float?[]
        {
            0.08522695f, 0.08522695f, 0.08520239f, 0.08520239f, 0.08518884f, 0.08518884f, 0.08518249f, 0.08518249f,
            0.085180305f, 0.085180305f, 0.08518008f, 0.08518008f, 0.08518076f, 0.08518076f, 0.085180685f, 0.085180685f,
            0.08518068f, 0.08518068f, 0.085180685f, 0.085180685f, 0.085180715f, 0.085180715f, 0.085180715f, 0.085180715f,
            0.08518071f, 0.08518071f, 0.085180715f, 0.085180715f, 0.085180715f, 0.085180715f, 0.085180715f, 0.085180715f,
            0.08518071f, 0.08518071f, 0.085180715f, 0.085180715f, 0.085180715f, 0.085180715f, 0.085180715f
        };

        /// <summary>
        /// Has 32 entries, with no state table of matching length beside it.
        /// </summary>
        private static readonly float?[] HoldRealCPos = new float?[]
        {
            0.08573815f, 0.08573815f, 0.08573815f, 0.08573815f, 0.08573815f, 0.08573815f, 0.08573815f, 0.08573815f,
            0.08585718f, 0.08585718f, 0.08587536f, 0.08587536f, 0.085875235f, 0.085875235f, 0.08587501f, 0.08587501f,
            0.08587499f, 0.08587499f, 0.0858616f, 0.0858616f, 0.085805394f, 0.085805394f, 0.08571482f, 0.08571482f,
            0.08553727f, 0.08553727f, 0.085417114f, 0.085417114f, 0.08532848f, 0.08532848f, 0.08526718f, 0.08526718f
        };

        /// <summary>
        /// Has 64 entries, the same count as HoldRealBPos.
        /// </summary>
        private static readonly int[] HoldRealBState = new int[]
        {
            2, 2, 3, 3, 3, 3, 3, 3, 3, 3, 3, 3, 3, 3, 3, 3, 3, 3, 3, 3, 3, 3, 3, 3, 3, 3, 3, 3, 3, 3, 2, 2, 2, 2, 3, 3, 3, 3, 3, 3,
            3, 3, 3, 3, 3, 3, 3, 3, 3, 3, 3, 3, 3, 3, 3, 3, 3, 3, 3, 3, 3, 3, 3, 3
        };

        private static readonly float?[] HoldRealBPos = new float?[]
        {
            0.08518069f, 0.08518069f, 0.08518069f, 0.0851804f, 0.0851804f, 0.08518044f, 0.08518044f, 0.08518045f,
            0.08518045f, 0.08518045f, 0.08518045f, 0.08518045f, 0.08517844f, 0.08517364f, 0.08517364f, 0.08516779f,
            0.08516779f, 0.085163265f, 0.085163265f, 0.08516312f, 0.08516312f, 0.08517078f, 0.08517078f, 0.08519019f,
            0.08519019f, 0.08521288f, 0.08521288f, 0.08523454f, 0.08523454f, 0.08525267f, 0.08525267f, 0.08526555f,
            0.08526555f, 0.08527203f, 0.08527203f, 0.08527262f, 0.08527262f, 0.085272685f, 0.085272685f, 0.08527242f,
            0.08527242f, 0.085276596f, 0.085276596f, 0.085297644f, 0.085297644f, 0.08532523f, 0.08532523f, 0.08537376f,
            0.08537376f, 0.08546568f, 0.08546568f, 0.085661516f, 0.085661516f, 0.08584126f, 0.08584126f, 0.08607033f,
            0.08607033f, 0.08635276f, 0.08635276f, 0.08669554f, 0.08669554f, 0.087169446f, 0.087169446f, 0.08764236f
        };

        /// <summary>
        /// A bare holder with two settable string properties and no behaviour of its own.
        /// </summary>
        private sealed class FakeDriver
        {
            public string UserName { get; set; }

            public string LicString { get; set; }
        }
    }
}
