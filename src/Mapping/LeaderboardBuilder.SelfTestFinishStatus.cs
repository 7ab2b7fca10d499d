/*
 * Checks, step by step, how a car's finish status is serialized and which source the leaderboard
 * shows. First it serializes a single entry and compares the bytes against a fixed baseline. Then
 * it drives a builder through BuildLeaderboard calls with rising timestamps, interleaved with
 * SetCarFinishStatus, ClearAllFinishStatus, Reset and changes to each car's RestFinishStatus. The
 * builder keeps the race control writes and the held /rest values between builds, so the order of
 * calls here is part of each expectation. The first failed check logs a message and returns false;
 * true means every check passed.
 */
using System;
using DorriVio.Net;
using DorriVio.Packets;
using SimHub.Plugins;

namespace DorriVio.Mapping
{
    internal sealed partial class LeaderboardBuilder
    {
        private static bool SelfTestFinishStatus()
        {
            // --- Wire format: key 33 sits between irating (32) and the optional
            // fields, so it must not disturb the other keys, must out entirely
            // while the value is unknown, and after the field means 8 entries.
            var e = new LeaderboardPacket.Entry();
            e.Clear();
            e.Idx = 1;
            e.CarNumber = "7";
            e.Laps = 3;
            e.IsConnected = true;
            // The bytes expected after the map header for this entry when key 33 is absent; every
            // later check compares against it.
            var baseline = new byte[] { 1, 1, 2, 161, 55, 3, 0, 8, 3, 20, 194, 24, 195 };
            // Both null and 0 count as unknown here, so neither may add bytes.
            byte?[] fsCases = { null, (byte)0 };
            for (int c = 0; c < fsCases.Length; c++)
            {
                e.FinishStatus = fsCases[c];
                var w = new MsgPackWriter();
                e.Serialize(w);
                // Absent key means one header byte plus the baseline, and the header stays 0x86.
                if (w.Length != baseline.Length + 1 || w.Buffer[0] != 0x86)
                {
                    // fsCases[1] is 0, which HasValue reports as set, so that case is labelled
                    // "none" and the null case "null".
                    LogFailure("finish_status " + (fsCases[c].HasValue ? "none" : "null")
                               + " must leave key 33 out, " + w.Length + " bytes, header 0x" + w.Buffer[0].ToString("x2"));
                    return false;
                }
            }
            var fs = new byte[] { 1, 2, 3 };
            for (int c = 0; c < fs.Length; c++)
            {
                e.FinishStatus = fs[c];
                var w = new MsgPackWriter();
                e.Serialize(w);
                // Values 1 to 3 are one byte each, so key 33 adds exactly two bytes (0x21 is 33)
                // and the header rises by one to 0x87.
                if (w.Length != baseline.Length + 3 || w.Buffer[0] != 0x87 || w.Buffer[w.Length - 2] != 0x21 || w.Buffer[w.Length - 1] != fs[c])
                {
                    LogFailure("finish_status " + fs[c] + " must end the entry with 0x21 0x0" + fs[c] + ", header 0x" + w.Buffer[0].ToString("x2"));
                    return false;
                }
                // Offset 1 skips the header, which shows that key 33 lands after every baseline
                // byte and leaves them unchanged.
                for (int i = 0; i < baseline.Length; i++)
                {
                    if (w.Buffer[1 + i] != baseline[i])
                    {
                        LogFailure("finish_status: key 33 must not disturb the other keys, byte " + i);
                        return false;
                    }
                }
            }
            e.Clear();
            if (e.FinishStatus.HasValue)
            {
                LogFailure("finish_status must be cleared by Entry.Clear");
                return false;
            }

            // --- SetCarFinishStatus: writes and clears on the cache.
            var b = new LeaderboardBuilder();
            var pkt = new LeaderboardPacket();
            var cars = new[]
            {
                MakeCar("A1", "1", "A", "#FF0000", 1, 10, null, 88000, null),
                MakeCar("A2", "2", "A", "#FF0000", 2, 10, 20.0, 90000, 0),
                MakeCar("A3", "3", "A", "#FF0000", 3, 10, 30.0, 91000, 0),
                MakeCar("A4", "4", "A", "#FF0000", 4, 10, 40.0, 92000, 0),
            };
            // /rest values for the cars the writes below do not touch.
            cars[0].RestFinishStatus = 3;
            cars[1].RestFinishStatus = 0;
            // The writes below follow a first build with the same cars.
            b.BuildLeaderboard(cars, cars.Length, pkt, 0);
            b.SetCarFinishStatus("A2", 3);
            b.SetCarFinishStatus("A3", 2);
            // An id that matches no car must be ignored without touching the others.
            b.SetCarFinishStatus("not-on-the-grid", 3);
            b.SetCarFinishStatus("A4", 4);
            // Writing -1 after 4 clears A4's value, so the entry ends up null rather than 4.
            b.SetCarFinishStatus("A4", -1);
            b.BuildLeaderboard(cars, cars.Length, pkt, 100);
            // What /rest has read wins over the race control writes (0 against 3),
            // a car without a /rest value takes the write, and A4's writes
            // (4, then -1) leave it bare.
            if (FindEntry(pkt, "1").FinishStatus != 3 || FindEntry(pkt, "2").FinishStatus != 0
                || FindEntry(pkt, "3").FinishStatus != 2 || FindEntry(pkt, "4").FinishStatus != null)
            {
                // Worked case: A1 has /rest 3 and no write, so 3. A2 has /rest 0 against a write
                // of 3, so 0. A3 has no /rest and a write of 2, so 2. A4 was cleared, so null.
                LogFailure("finish_status sources: got " + FindEntry(pkt, "1").FinishStatus + "/" + FindEntry(pkt, "2").FinishStatus
                           + "/" + FindEntry(pkt, "3").FinishStatus + "/" + FindEntry(pkt, "4").FinishStatus + ", expected 3/0/2/null");
                return false;
            }

            // --- Without /rest values the race control writes show.
            cars[0].RestFinishStatus = null;
            cars[1].RestFinishStatus = null;
            // A2 keeps its earlier write of 3, which now shows once its /rest 0 is gone.
            // RestSnapshotFresh is never set on this builder, so nothing is held.
            b.SetCarFinishStatus("A1", 3);
            b.BuildLeaderboard(cars, cars.Length, pkt, 200);
            if (FindEntry(pkt, "1").FinishStatus != 3 || FindEntry(pkt, "2").FinishStatus != 3)
            {
                LogFailure("finish_status without REST: the adapter's value must show, got " + FindEntry(pkt, "1").FinishStatus + "/" + FindEntry(pkt, "2").FinishStatus);
                return false;
            }

            // --- ClearAllFinishStatus drops the lot, and the grid is what it was.
            b.ClearAllFinishStatus();
            b.BuildLeaderboard(cars, cars.Length, pkt, 300);
            // The clear drops every write, so cars without /rest values go bare.
            if (FindEntry(pkt, "1").FinishStatus != null || FindEntry(pkt, "3").FinishStatus != null)
            {
                LogFailure("finish_status must be absent after ClearAllFinishStatus");
                return false;
            }
            cars[0].RestFinishStatus = 3;
            b.BuildLeaderboard(cars, cars.Length, pkt, 400);
            // A1 now carries a finish status again but must keep first place overall and in class,
            // with car 2 still second.
            if (pkt.Entries[0].CarNumber != "1" || pkt.Entries[0].Pos != 1 || pkt.Entries[0].PosClass != 1 || pkt.Entries[1].CarNumber != "2")
            {
                LogFailure("finish_status must not move the car in the sort, got first #" + pkt.Entries[0].CarNumber);
                return false;
            }

            // --- A /rest value that vanishes is held for RestHoldMs, then the
            // race control value shows.
            b = new LeaderboardBuilder();
            pkt = new LeaderboardPacket();
            var holdCars = new[] { MakeCar("T", "1", "A", "#FF0000", 1, 14, null, 90000, null) };
            // The hold below only applies while the snapshot is marked fresh.
            b.RestSnapshotFresh = true;
            holdCars[0].RestFinishStatus = 3;
            b.BuildLeaderboard(holdCars, holdCars.Length, pkt, 0);
            b.SetCarFinishStatus("T", 2);
            holdCars[0].RestFinishStatus = null;
            // 1000 ms after the last /rest reading the held 3 still beats the write of 2.
            b.BuildLeaderboard(holdCars, holdCars.Length, pkt, 1000);
            if (pkt.Entries[0].FinishStatus != 3)
            {
                LogFailure("finish_status hold: 1 s after the last join expected dq, got " + pkt.Entries[0].FinishStatus);
                return false;
            }
            // At exactly RestHoldMs elapsed the value is still held, so the bound is inclusive.
            b.BuildLeaderboard(holdCars, holdCars.Length, pkt, LeaderboardBuilder.RestHoldMs);
            if (pkt.Entries[0].FinishStatus != 3)
            {
                LogFailure("finish_status hold: 3 s after the last join must still hold, got " + pkt.Entries[0].FinishStatus);
                return false;
            }
            // One millisecond past the bound, the write of 2 takes over.
            b.BuildLeaderboard(holdCars, holdCars.Length, pkt, LeaderboardBuilder.RestHoldMs + 1);
            if (pkt.Entries[0].FinishStatus != 2)
            {
                LogFailure("finish_status hold: past 3 s the adapter's value must show, got " + pkt.Entries[0].FinishStatus);
                return false;
            }
            // A join that carries other /rest data but no finishStatus falls
            // back to the adapter's own reading at once.
            holdCars[0].RestFinishStatus = 3;
            b.BuildLeaderboard(holdCars, holdCars.Length, pkt, 4000);
            holdCars[0].RestFinishStatus = null;
            // Pit stop data makes this a /rest join without a finish status, which must not extend
            // the hold.
            holdCars[0].RestPitStops = 1;
            b.BuildLeaderboard(holdCars, holdCars.Length, pkt, 4100);
            if (pkt.Entries[0].FinishStatus != 2)
            {
                LogFailure("finish_status: a join without finishStatus must not keep an older dq, got " + pkt.Entries[0].FinishStatus);
                return false;
            }
            holdCars[0].RestPitStops = null;
            holdCars[0].RestFinishStatus = 3;
            b.BuildLeaderboard(holdCars, holdCars.Length, pkt, 5000);
            holdCars[0].RestFinishStatus = null;
            b.RestSnapshotFresh = false;
            // Marking the snapshot stale drops the value held from 5000 at once, 100 ms later.
            b.BuildLeaderboard(holdCars, holdCars.Length, pkt, 5100);
            if (pkt.Entries[0].FinishStatus != 2)
            {
                LogFailure("finish_status hold: a stale snapshot must fall back at once, got " + pkt.Entries[0].FinishStatus);
                return false;
            }
            // A fresh snapshot resumes the hold, and Reset forgets it.
            b.RestSnapshotFresh = true;
            holdCars[0].RestFinishStatus = 3;
            b.BuildLeaderboard(holdCars, holdCars.Length, pkt, 6000);
            // Reset must forget the held /rest value and also the write of 2, because the expected
            // result is null, not 2.
            b.Reset();
            b.RestSnapshotFresh = true;
            holdCars[0].RestFinishStatus = null;
            b.BuildLeaderboard(holdCars, holdCars.Length, pkt, 6100);
            if (pkt.Entries[0].FinishStatus != null)
            {
                LogFailure("finish_status must be forgotten by Reset, got " + pkt.Entries[0].FinishStatus);
                return false;
            }
            // Reached only when every check above has passed.
            return true;
        }
    }
}
