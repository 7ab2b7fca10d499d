using System;
using DorriVio.Net;
using DorriVio.Packets;

namespace DorriVio.Mapping
{
    internal sealed partial class LeaderboardBuilder
    {
        // Truncate counts UTF-16 chars but the wire counts UTF-8 bytes. Any char from U+0800 up
        // (not a surrogate) takes three bytes, so this is the widest char a name can be made of.
        private const char WidestChar = '\u6F22';

        /// <summary>
        /// The worst-case board of a full grid fits one datagram beside its frame header. It does
        /// because the board is serialized without finish status past FinishStatusMaxGrid cars:
        /// with key 33 on all 64 rows it would not fit. The rows keep their finish status.
        /// </summary>
        private static bool SelfTestSize()
        {
            var w = new MsgPackWriter();
            // uint.MaxValue takes the widest timestamp encoding (0xCE plus four bytes).
            WorstCaseBoard(MaxCars).Serialize(w, uint.MaxValue);
            if (PacketHeader.Size + w.Length > Protocol.MaxPacketSize)
            {
                LogFailure("size: the worst-case board of " + MaxCars + " cars is " + w.Length + " bytes, over "
                    + (Protocol.MaxPacketSize - PacketHeader.Size));
                return false;
            }

            foreach (int grid in new[] { FinishStatusMaxGrid, FinishStatusMaxGrid + 1 })
            {
                var cars = new CarInput[grid];
                for (int i = 0; i < grid; i++)
                {
                    cars[i] = MakeCar("C" + i, (i + 1).ToString(), "A", "#FF0000", i + 1, 5, null, 90000, null);
                    cars[i].RestFinishStatus = 3;
                }
                var pkt = new LeaderboardPacket();
                new LeaderboardBuilder().BuildLeaderboard(cars, grid, pkt, 0L);
                w.Reset();
                pkt.Serialize(w, 0);
                int withStatus = w.Length;
                for (int i = 0; i < pkt.EntryCount; i++)
                {
                    if (pkt.Entries[i].FinishStatus != 3)
                    {
                        LogFailure("size: finish status on a grid of " + grid + " cars is " + pkt.Entries[i].FinishStatus + ", expected 3");
                        return false;
                    }
                    pkt.Entries[i].FinishStatus = null;
                }
                w.Reset();
                pkt.Serialize(w, 0);
                if ((withStatus != w.Length) != (grid <= FinishStatusMaxGrid))
                {
                    LogFailure("size: key 33 on a grid of " + grid + " cars is " + (withStatus != w.Length ? "sent" : "left out"));
                    return false;
                }
            }
            return true;
        }

        /// <summary>
        /// Spot-checks the core of BuildLeaderboard: class order by fastest best lap, entry order by
        /// class then position with unranked cars last, the class records (name cut to 16 chars,
        /// normalized colour, car count), the car number cut to 6 chars, and the 8-class and 64-car
        /// limits. Logs the first failing assertion and returns false.
        /// </summary>
        private static bool SelfTestBuilderLogic()
        {
            var cars = new CarInput[5];
            // GT3 is seen first and so gets class id 0; HYP has the faster best lap and must still
            // come first in class_defs and in the entries.
            cars[0] = MakeCar("G2", "1234567", "GT3", "0x80ff0000", 5, 10, 12.0, 101_000, 0);
            // The first car of a class names it, so this 23-char name is the one cut to 16.
            cars[0].CarClassRaw = "GT3 Pro-Am Championship";
            cars[1] = MakeCar("G1", "31", "GT3", "0x80ff0000", 3, 10, 8.0, 100_000, 0);
            // Position 0 is unranked: it sorts last in its class and gets neither pos nor pos_class.
            cars[2] = MakeCar("G0", "39", "GT3", "0x80ff0000", 0, 0, null, null, null);
            cars[3] = MakeCar("H2", "8", "HYP", "#00ff00", 2, 10, 1.5, 91_000, 0);
            cars[4] = MakeCar("H1", "7", "HYP", "#00ff00", 1, 10, null, 90_000, null);

            var builder = new LeaderboardBuilder();
            var pkt = new LeaderboardPacket();
            builder.BuildLeaderboard(cars, cars.Length, pkt, 0L);

            if (pkt.ClassCount != 2)
            {
                LogFailure("builder logic: 2 classes expected, got " + pkt.ClassCount);
                return false;
            }
            LeaderboardPacket.ClassInfo hyp = pkt.Classes[0];
            LeaderboardPacket.ClassInfo gt3 = pkt.Classes[1];
            if (hyp.Id != 1 || hyp.Name != "HYP" || hyp.ColorHint != "#00FF00" || hyp.CarCount != 2)
            {
                LogFailure("builder logic: first class must be HYP (id 1, #00FF00, 2 cars), got id " + hyp.Id
                    + " " + hyp.Name + " " + hyp.ColorHint + " " + hyp.CarCount);
                return false;
            }
            // The alpha digits of 0x80ff0000 are dropped, and the name keeps its first 16 chars.
            if (gt3.Id != 0 || gt3.Name != "GT3 Pro-Am Champ" || gt3.ColorHint != "#FF0000" || gt3.CarCount != 3)
            {
                LogFailure("builder logic: second class must be GT3 (id 0, \"GT3 Pro-Am Champ\", #FF0000, 3 cars), got id "
                    + gt3.Id + " \"" + gt3.Name + "\" " + gt3.ColorHint + " " + gt3.CarCount);
                return false;
            }

            // "1234567" is cut to six chars; the class rank restarts at 1 in GT3.
            string[] numbers = { "7", "8", "31", "123456", "39" };
            int?[] posClass = { 1, 2, 1, 2, null };
            int?[] pos = { 1, 2, 3, 5, null };
            if (pkt.EntryCount != numbers.Length)
            {
                LogFailure("builder logic: " + numbers.Length + " entries expected, got " + pkt.EntryCount);
                return false;
            }
            for (int i = 0; i < numbers.Length; i++)
            {
                LeaderboardPacket.Entry e = pkt.Entries[i];
                if (e.CarNumber != numbers[i] || e.PosClass != posClass[i] || e.Pos != pos[i])
                {
                    LogFailure("builder logic: entry " + i + " is #" + e.CarNumber + " pos " + e.Pos + " pos_class " + e.PosClass
                        + ", expected #" + numbers[i] + " pos " + pos[i] + " pos_class " + posClass[i]);
                    return false;
                }
            }
            // The plugin's gap in seconds comes out in ms.
            if (FindEntry(pkt, "8").GapLeaderMs != 1500)
            {
                LogFailure("builder logic: H2's 1.5 s gap must give gap_leader_ms 1500, got " + FindEntry(pkt, "8").GapLeaderMs);
                return false;
            }

            // Nine classes: the ninth has no class id left, so its car is dropped from both packets.
            var nine = new CarInput[9];
            for (int i = 0; i < nine.Length; i++)
                nine[i] = MakeCar("K" + i, (i + 1).ToString(), "C" + i, "#0000FF", 1, 10, null, 90_000 + i, null);
            var nineBuilder = new LeaderboardBuilder();
            var roster = new RosterPacket();
            nineBuilder.BuildLeaderboard(nine, nine.Length, pkt, 0L);
            nineBuilder.BuildRoster(nine, nine.Length, roster);
            if (pkt.ClassCount != MaxClasses || pkt.EntryCount != MaxClasses || FindEntry(pkt, "9") != null
                || roster.EntryCount != MaxClasses)
            {
                LogFailure("builder logic: a ninth class must be dropped, got " + pkt.ClassCount + " classes, "
                    + pkt.EntryCount + " entries, " + roster.EntryCount + " roster entries");
                return false;
            }

            // More cars than slots: only the first 64 are read.
            var crowd = new CarInput[MaxCars + 1];
            for (int i = 0; i < crowd.Length; i++)
                crowd[i] = MakeCar("P" + i, (i + 1).ToString(), "A", "#FF0000", i + 1, 10, null, 90_000 + i, null);
            new LeaderboardBuilder().BuildLeaderboard(crowd, crowd.Length, pkt, 0L);
            if (pkt.EntryCount != MaxCars || FindEntry(pkt, (MaxCars + 1).ToString()) != null)
            {
                LogFailure("builder logic: " + crowd.Length + " cars must give " + MaxCars + " entries, got " + pkt.EntryCount);
                return false;
            }

            // Key and colour rules the build relies on: "None" is no class, and a colour is
            // trimmed and upper-cased, or dropped when it is not six hex digits.
            if (ClassKeyFor("", "None") != "*" || ClassKeyFor(null, "GT3") != "GT3" || ClassKeyFor("7", "GT3") != "7"
                || NormalizeColor(" #abcdef ") != "#ABCDEF" || NormalizeColor("red") != null || NormalizeColor("#12345") != null)
            {
                LogFailure("builder logic: unexpected ClassKeyFor / NormalizeColor result");
                return false;
            }
            return true;
        }

        /// <summary>
        /// Checks TruncateCarModel (short names untouched, long ones cut back to the last space
        /// inside 32 chars with no trailing space, a hard cut when there is no usable space) and
        /// that BuildRoster ships the cut name. Logs the first failing assertion and returns false.
        /// </summary>
        private static bool SelfTestCarModelTruncation()
        {
            // (input, expected) pairs. The cuts of the long names end inside a word ("P", "Ed"),
            // which is dropped with the space before it.
            string[,] cases =
            {
                { "Porsche 911 GT3 R (992)", "Porsche 911 GT3 R (992)" },
                { "Mercedes-AMG GT3 Evo Endurance Package", "Mercedes-AMG GT3 Evo Endurance" },
                { "Ferrari 499P Hypercar Le Mans Edition 2024", "Ferrari 499P Hypercar Le Mans" },
                // Two spaces before the cut: the one left at the end is trimmed too.
                { "Oreca 07 Gibson LMP2 Long Tail  Spec", "Oreca 07 Gibson LMP2 Long Tail" },
                // No space at all, and a space only at index 0: both keep the hard 32-char cut.
                { "ABCDEFGHIJKLMNOPQRSTUVWXYZ0123456789", "ABCDEFGHIJKLMNOPQRSTUVWXYZ012345" },
                { " ABCDEFGHIJKLMNOPQRSTUVWXYZ0123456789", " ABCDEFGHIJKLMNOPQRSTUVWXYZ01234" },
            };
            for (int i = 0; i < cases.GetLength(0); i++)
            {
                string got = TruncateCarModel(cases[i, 0], RosterPacket.Entry.MaxCarModelLength);
                if (got != cases[i, 1])
                {
                    LogFailure("car model truncation: \"" + cases[i, 0] + "\" gave \"" + got + "\", expected \"" + cases[i, 1] + "\"");
                    return false;
                }
            }
            if (TruncateCarModel(null, RosterPacket.Entry.MaxCarModelLength) != null)
            {
                LogFailure("car model truncation: null must stay null");
                return false;
            }

            // Through the roster: the cut name is what ships, and a new raw name is cut again.
            var builder = new LeaderboardBuilder();
            var roster = new RosterPacket();
            var cars = new[] { MakeCar("M", "1", "GT3", "#FF0000", 1, 10, null, 90_000, null) };
            cars[0].CarModel = "Mercedes-AMG GT3 Evo Endurance Package";
            builder.BuildRoster(cars, cars.Length, roster);
            if (roster.Entries[0].CarModel != "Mercedes-AMG GT3 Evo Endurance")
            {
                LogFailure("car model truncation: roster car_model \"" + roster.Entries[0].CarModel + "\"");
                return false;
            }
            cars[0].CarModel = "Ferrari 499P Hypercar Le Mans Edition 2024";
            if (!builder.BuildRoster(cars, cars.Length, roster) || roster.Entries[0].CarModel != "Ferrari 499P Hypercar Le Mans")
            {
                LogFailure("car model truncation: a changed car name must be cut again and mark the roster dirty, got \""
                    + roster.Entries[0].CarModel + "\"");
                return false;
            }
            return true;
        }

        /// <summary>
        /// Checks is_class_best: set on every connected car whose positive best lap equals the
        /// fastest connected best lap of its own class, ties included; a disconnected car's faster
        /// lap does not count, and a missing or zero best never marks a car. Logs the first failing
        /// assertion and returns false.
        /// </summary>
        private static bool SelfTestClassBest()
        {
            var cars = new CarInput[7];
            cars[0] = MakeCar("A1", "1", "A", "#FF0000", 1, 10, null, 90_000, null);
            // A2 is the fastest of class A but disconnected, so A1's 90000 stays the reference.
            cars[1] = MakeCar("A2", "2", "A", "#FF0000", 2, 10, 1.0, 89_000, 0);
            cars[1].IsConnected = false;
            // A3 ties A1 and must be marked as well.
            cars[2] = MakeCar("A3", "3", "A", "#FF0000", 3, 10, 2.0, 90_000, 0);
            cars[3] = MakeCar("A4", "4", "A", "#FF0000", 4, 10, 3.0, null, 0);
            cars[4] = MakeCar("A5", "5", "A", "#FF0000", 5, 10, 4.0, 0, 0);
            // Class B has its own best, slower than class A's.
            cars[5] = MakeCar("B1", "6", "B", "#0000FF", 6, 10, 5.0, 100_000, 0);
            cars[6] = MakeCar("B2", "7", "B", "#0000FF", 7, 10, 6.0, 100_500, 0);

            var builder = new LeaderboardBuilder();
            var pkt = new LeaderboardPacket();
            builder.BuildLeaderboard(cars, cars.Length, pkt, 0L);
            if (!ExpectClassBest(pkt, "A2 disconnected", new[] { "1", "3", "6" }, new[] { "2", "4", "5", "7" }))
                return false;

            // Back online, A2's 89000 is the class A best and unmarks the two 90000 laps. With B1
            // gone, B2 is the only connected car of class B, so its slower lap is now that best.
            cars[1].IsConnected = true;
            cars[5].IsConnected = false;
            builder.BuildLeaderboard(cars, cars.Length, pkt, 100L);
            return ExpectClassBest(pkt, "A2 back, B1 disconnected", new[] { "2", "7" }, new[] { "1", "3", "4", "5", "6" });
        }

        private static bool ExpectClassBest(LeaderboardPacket pkt, string name, string[] marked, string[] unmarked)
        {
            foreach (string number in marked)
            {
                LeaderboardPacket.Entry e = FindEntry(pkt, number);
                if (e == null || !e.IsClassBest)
                {
                    LogFailure("class best, " + name + ": #" + number + " must be marked");
                    return false;
                }
            }
            foreach (string number in unmarked)
            {
                LeaderboardPacket.Entry e = FindEntry(pkt, number);
                if (e == null || e.IsClassBest)
                {
                    LogFailure("class best, " + name + ": #" + number + " must not be marked");
                    return false;
                }
            }
            return true;
        }

        /// <summary>
        /// Checks PlayerPosClass and PlayerClassCarCount: the player's rank inside its own class
        /// (not the overall position) and the size of that class counting disconnected cars; an
        /// unranked player keeps the class size but no rank, and both go null without a player and
        /// after Reset. Logs the first failing assertion and returns false.
        /// </summary>
        private static bool SelfTestPlayerClassSummary()
        {
            var cars = new CarInput[6];
            cars[0] = MakeCar("A1", "1", "A", "#FF0000", 1, 10, null, 90_000, null);
            cars[1] = MakeCar("A2", "2", "A", "#FF0000", 2, 10, 1.0, 90_500, 0);
            cars[2] = MakeCar("B1", "11", "B", "#0000FF", 3, 10, 5.0, 100_000, 0);
            // The player runs 4th overall but 2nd in class B.
            cars[3] = MakeCar("B2", "12", "B", "#0000FF", 4, 10, 6.0, 100_500, 0);
            cars[3].IsPlayer = true;
            // A disconnected car is still part of the class.
            cars[4] = MakeCar("B3", "13", "B", "#0000FF", 5, 10, 7.0, 101_000, 0);
            cars[4].IsConnected = false;
            cars[5] = MakeCar("B4", "14", "B", "#0000FF", 6, 10, 8.0, 101_500, 0);

            var builder = new LeaderboardBuilder();
            var pkt = new LeaderboardPacket();
            builder.BuildLeaderboard(cars, cars.Length, pkt, 0L);
            if (builder.PlayerPosClass != 2 || builder.PlayerClassCarCount != 4
                || FindEntry(pkt, "12").PosClass != builder.PlayerPosClass)
            {
                LogFailure("player class summary: expected 2 of 4, got " + builder.PlayerPosClass + " of " + builder.PlayerClassCarCount);
                return false;
            }

            cars[3].Position = 0;
            builder.BuildLeaderboard(cars, cars.Length, pkt, 100L);
            if (builder.PlayerPosClass.HasValue || builder.PlayerClassCarCount != 4)
            {
                LogFailure("player class summary: an unranked player must give no rank of 4 cars, got "
                    + builder.PlayerPosClass + " of " + builder.PlayerClassCarCount);
                return false;
            }

            // Every build starts from null, so a grid that lost its player clears the last values.
            cars[3].Position = 4;
            cars[3].IsPlayer = false;
            builder.BuildLeaderboard(cars, cars.Length, pkt, 200L);
            if (builder.PlayerPosClass.HasValue || builder.PlayerClassCarCount.HasValue)
            {
                LogFailure("player class summary: no player must give null / null, got "
                    + builder.PlayerPosClass + " / " + builder.PlayerClassCarCount);
                return false;
            }

            cars[3].IsPlayer = true;
            builder.BuildLeaderboard(cars, cars.Length, pkt, 300L);
            builder.Reset();
            if (builder.PlayerPosClass.HasValue || builder.PlayerClassCarCount.HasValue)
            {
                LogFailure("player class summary: Reset must clear both, got "
                    + builder.PlayerPosClass + " / " + builder.PlayerClassCarCount);
                return false;
            }
            return true;
        }

        /// <summary>
        /// The largest board the builder and the exit predictor emit for carCount cars in a long
        /// race: every key on every row at its widest wire encoding. Car numbers are digits, lap
        /// counts run past 255 in an endurance race (16 bit) while pit stops and penalties stay
        /// under 256, lap, sector and gap times pass 65.5 s (32 bit), the exit gaps sit at the
        /// predictor's bounds, and finish status is only sent up to FinishStatusMaxGrid cars.
        /// The eight class records carry the widest name the builder keeps and no colour hint or
        /// strength of field. PitExitPredictor.SelfTestSize60 pins the result: 7798 bytes at 60
        /// cars and 8158 at 64, under the 8184 bytes a body may take beside the frame header.
        /// </summary>
        internal static LeaderboardPacket WorstCaseBoard(int carCount)
        {
            var pkt = new LeaderboardPacket();
            pkt.Clear();
            int classCount = Math.Min(carCount, MaxClasses);
            // BuildLeaderboard cuts a class name to 16 chars: 48 bytes, past fixstr into str8.
            string className = new string(WidestChar, LeaderboardPacket.ClassInfo.MaxNameLength);
            for (int c = 0; c < classCount; c++)
            {
                LeaderboardPacket.ClassInfo ci = pkt.Classes[c];
                ci.Clear();
                ci.Id = (byte)c;
                ci.Name = className;
                ci.CarCount = carCount / classCount + (c < carCount % classCount ? 1 : 0);
                pkt.ClassCount++;
            }

            for (int i = 0; i < carCount; i++)
            {
                LeaderboardPacket.Entry e = pkt.Entries[i];
                e.Clear();
                e.Idx = (byte)i;
                // BuildLeaderboard cuts a car number to 6 chars.
                e.CarNumber = "999999";
                e.ClassId = (byte)(i % classCount);
                e.Laps = ushort.MaxValue;
                e.LastPitLap = ushort.MaxValue;
                e.LapsToLeader = ushort.MaxValue;
                e.PitCount = byte.MaxValue;
                e.Penalties = byte.MaxValue;
                e.BestMs = int.MaxValue;
                e.LastMs = int.MaxValue;
                e.S1 = int.MaxValue;
                e.S2 = int.MaxValue;
                e.S3 = int.MaxValue;
                e.GapLeaderMs = int.MaxValue;
                e.GapClassMs = int.MaxValue;
                e.IntervalMs = int.MaxValue;
                e.GapToPlayerMs = int.MinValue;
                e.TrackPos = 0.5f;
                e.PitState = 3;
                e.FinishStatus = 3;
                // Positions stay fixints; start rank 64 against class rank 1 is the widest gain.
                e.Pos = i + 1;
                e.PosClass = i / classCount + 1;
                e.PosGainClass = 1 - MaxCars;
                // -60000 needs an int32 where +60000 fits a uint16; strip gaps are int16 either sign.
                e.GapAtExitMs = -PitExitPredictor.GapEmitMaxMs;
                e.TrackGapAtExitMs = -PitExitPredictor.StripWindowMs;
                // Keys 31 and 34 share one slot.
                e.PassesWhileStopped = true;
                e.IsClassBest = true;
                e.IsConnected = true;
                e.IsPlayer = i == 0;
                pkt.EntryCount++;
            }

            pkt.AheadIdx = 1;
            pkt.BehindIdx = (byte)(carCount - 1);
            pkt.ExitAheadIdx = 1;
            pkt.ExitBehindIdx = (byte)(carCount - 1);
            pkt.ExitTrafficCount = LeaderboardPacket.MaxExitTraffic;
            for (int k = 0; k < pkt.ExitTrafficCount; k++) pkt.ExitTrafficIdx[k] = (byte)(k + 1);
            // The packet writes the total clamped to 255, its widest value.
            pkt.ExitTrafficTotal = byte.MaxValue;
            return pkt;
        }
    }
}
