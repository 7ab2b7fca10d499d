using System.Linq;
using DorriVio.Packets;
using SimHub.Plugins;

namespace DorriVio.Mapping
{
    internal sealed partial class LeaderboardBuilder
    {
        // Self-test for the REST based pit_count and penalties: drive-throughs never
        // count, and a game without REST falls back to the plugin's counter.
        private static bool SelfTestRestPitCount()
        {
            int[] fullStop = {0, 5, 1, 20, 2, 50, 3, 20, 0, 30};
            int[] garageStart = {2, 50, 3, 20, 0, 30};
            int[] driveThrough = {0, 5, 1, 20, 2, 1, 1, 20, 0, 30};

            var commitWins = new LeaderboardBuilder { CountPitStops = true };
            // false makes the session untrusted. With no REST value the plugin's fallback count is
            // then nil and not 0.
            commitWins.RestartPitStopCount(false);
            var packet = new LeaderboardPacket();
            CarInput[] cars = { MakeCar("T", "1", "A", "#FF0000", 1, 14, null, 90000, null) };
            commitWins.BuildLeaderboard(cars, cars.Length, packet, 0);
            if (packet.Entries[0].PitCount != null)
            {
                LogFailure("REST: pit_count without REST on an untrusted session must stay nil, got " + packet.Entries[0].PitCount);
                return false;
            }

            // The game reports 2 stops with no stop seen by the plugin. The count shows at once,
            // but no lap can be attributed.
            cars[0].RestPitStops = 2;
            commitWins.BuildLeaderboard(cars, cars.Length, packet, 100);
            if (packet.Entries[0].PitCount != 2 ||
                packet.Entries[0].LastPitLap != null)
            {
                LogFailure("REST: late connection must show the game's 2 at once and no last_pit_lap, got " + packet.Entries[0].PitCount + "/" + packet.Entries[0].LastPitLap);
                return false;
            }

            // The game's counter is gone again: the count falls back to the plugin's tally.
            cars[0].RestPitStops = null;
            commitWins.BuildLeaderboard(cars, cars.Length, packet, 200);
            if (packet.Entries[0].PitCount != null)
            {
                LogFailure("REST: fallback must go back to nil on an untrusted session, got " + packet.Entries[0].PitCount);
                return false;
            }

            // The game's 5 beats the plugin's own count. With no rise no stop is attributed, so
            // last_pit_lap stays nil.
            if (!ExpectRestStop("game count wins over the plugin's", fullStop, -1, 5, 5, 5, null)) return false;
            // laps is 14, so a stop that commits lands on lap 15, the lap that was open.
            if (!ExpectRestStop("rise at the exit of the lane", fullStop, 4, 2, 3, 3, 15)) return false;
            if (!ExpectRestStop("rise in the box", fullStop, 2, 2, 3, 3, 15)) return false;
            // In the drive-through script state 2 lasts a single tick before going back to state 1.
            // The game's count is unchanged (2 to 2), so neither pit_count nor last_pit_lap may
            // move.
            if (!ExpectRestStop("drive-through not counted", driveThrough, -1, 2, 2, 2, null)) return false;
            // The script starts in state 2, as a car sitting in the box at the start would. A rise
            // there still yields a count of 3 but no last_pit_lap.
            if (!ExpectRestStop("garage start", garageStart, 2, 2, 3, 3, null)) return false;
            if (!SelfTestRestWindow()) return false;

            // With REST absent the plugin's counter still commits lap 15 from the same script on a
            // trusted session.
            if (!ExpectLastPitLap("REST absent: the plugin's counter still commits", fullStop, true, true, 14, 15)) return false;

            // Penalties: REST values win where present, the adapter's values fill the rest.
            var penaltyBuilder = new LeaderboardBuilder();
            var penaltyPacket = new LeaderboardPacket();
            CarInput[] penaltyCars =
            {
                MakeCar("A1", "1", "A", "#FF0000", 1, 10, null, 88000, null),
                MakeCar("A2", "2", "A", "#FF0000", 2, 10, 20d, 90000, 0),
                MakeCar("A3", "3", "A", "#FF0000", 3, 10, 30d, 91000, 0)
            };
            // A REST value of 0 must win over the adapter just like a non-zero one. Car 3 has no
            // REST value, so the adapter's 4 must fill in.
            penaltyCars[0].RestPenalties = 0;
            penaltyCars[1].RestPenalties = 2;
            penaltyBuilder.BuildLeaderboard(penaltyCars, penaltyCars.Length, penaltyPacket, 0);
            // The adapter's values are set after the first build. The second build at 100 ms shows
            // whether they are picked up, with REST still taking precedence for car 2.
            penaltyBuilder.SetCarPenalties("A2", 7);
            penaltyBuilder.SetCarPenalties("A3", 4);
            penaltyBuilder.BuildLeaderboard(penaltyCars, penaltyCars.Length, penaltyPacket, 100);
            if (FindEntry(penaltyPacket, "1").Penalties != 0 || FindEntry(penaltyPacket, "2").Penalties != 2 ||
                FindEntry(penaltyPacket, "3").Penalties != 4)
            {
                LogFailure("REST penalties: got " + FindEntry(penaltyPacket, "1").Penalties + "/" + FindEntry(penaltyPacket, "2").Penalties + "/" + FindEntry(penaltyPacket, "3").Penalties + ", expected 0/2/4");
                return false;
            }

            // Without REST the car shows the adapter's own value.
            penaltyCars[1].RestPenalties = null;
            penaltyBuilder.BuildLeaderboard(penaltyCars, penaltyCars.Length, penaltyPacket, 200);
            if (FindEntry(penaltyPacket, "2").Penalties != 7)
            {
                LogFailure("REST penalties: without REST the adapter's value must show, got " + FindEntry(penaltyPacket, "2").Penalties);
                return false;
            }
            return true;
        }

        private static bool SelfTestRestWindow()
        {
            // A rise up to 9.5 s after the exit still lands on the lap that was open
            // at the exit.
            if (!ExpectRestRise("rise at the first tick out", 0, -1, 200, 15)) return false;
            if (!ExpectRestRise("rise at 1 s", 10, -1, 200, 15)) return false;
            if (!ExpectRestRise("rise on the confirmation tick (2 s)", 20, -1, 200, 15)) return false;
            if (!ExpectRestRise("rise at 2.5 s, after the visit closed", 25, -1, 200, 15)) return false;
            if (!ExpectRestRise("rise at 5 s", 50, -1, 200, 15)) return false;
            if (!ExpectRestRise("rise at 9.5 s", 95, -1, 200, 15)) return false;
            // A rise at 12 s is abandoned.
            if (!ExpectRestRise("rise at 12 s: abandoned", 120, -1, 200, null)) return false;
            // No rise happens and the snapshot is lost 4 s after the exit. The stop still lands on
            // lap 15, because losing REST inside the window hands the stop back to the plugin's
            // counter.
            if (!ExpectRestRise("not joined any more during the window", -1, 40, 200, 15)) return false;

            // A drive-through, with the snapshot lost afterwards, commits nothing.
            var held = new LeaderboardBuilder { CountPitStops = true };
            held.RestartPitStopCount(true);
            var heldPacket = new LeaderboardPacket();
            CarInput[] heldCars = { MakeCar("T", "1", "A", "#FF0000", 1, 14, null, 90000, null) };
            heldCars[0].RestPitStops = 2;
            long hnowMs = 0;
            // The same short single-tick state 2 as the drive-through script. The final phase is 10 s
            // long, so the whole window elapses.
            int[] hscript = { 0, 5, 1, 20, 2, 1, 1, 20, 0, 100 };
            for (int i = 0; i + 1 < hscript.Length; i += 2)
            {
                SetPitFlags(ref heldCars[0], hscript[i]);
                for (int n = 0; n < hscript[i + 1]; n++)
                {
                    // Only in the final out phase (i > 0, state 0), 4 s after the exit, is the
                    // snapshot dropped. That is inside the 9.5 s window, yet without a rise from
                    // the drive-through nothing may commit.
                    if (hscript[i] == 0 && i > 0 && n == 40) heldCars[0].RestPitStops = null;
                    held.BuildLeaderboard(heldCars, heldCars.Length, heldPacket, hnowMs);
                    hnowMs += 100;
                }
            }
            if (heldPacket.Entries[0].LastPitLap != null)
            {
                LogFailure("REST window: a drive-through must commit nothing, got " + heldPacket.Entries[0].LastPitLap);
                return false;
            }

            // Hold of the last REST values after the snapshot loses them.
            var hold = new LeaderboardBuilder { CountPitStops = true };
            hold.RestartPitStopCount(false);
            var holdPacket = new LeaderboardPacket();
            CarInput[] holdCars = { MakeCar("T", "1", "A", "#FF0000", 1, 14, null, 90000, null) };
            // The hold only applies while the snapshot is marked fresh. A later step clears it to
            // check the immediate fallback.
            hold.RestSnapshotFresh = true;
            holdCars[0].RestPitStops = 2;
            holdCars[0].RestPenalties = 1;
            hold.BuildLeaderboard(holdCars, holdCars.Length, holdPacket, 0);
            holdCars[0].RestPitStops = null;
            holdCars[0].RestPenalties = null;
            hold.BuildLeaderboard(holdCars, holdCars.Length, holdPacket, 1000);
            if (holdPacket.Entries[0].PitCount != 2 || holdPacket.Entries[0].Penalties != 1)
            {
                LogFailure("REST hold: 1 s after the last join expected 2 / 1, got " + holdPacket.Entries[0].PitCount + " / " + holdPacket.Entries[0].Penalties);
                return false;
            }
            // Up to 3 s after the last join the values hold; past that the fallback
            // takes over, which here is nil.
            hold.BuildLeaderboard(holdCars, holdCars.Length, holdPacket, RestHoldMs);
            if (holdPacket.Entries[0].PitCount != 2)
            {
                LogFailure("REST hold: 3 s after the last join must still hold, got " + holdPacket.Entries[0].PitCount);
                return false;
            }
            hold.BuildLeaderboard(holdCars, holdCars.Length, holdPacket, RestHoldMs + 1);
            if (holdPacket.Entries[0].PitCount != null || holdPacket.Entries[0].Penalties != null)
            {
                LogFailure("REST hold: past 3 s the fallback must show (nil, untrusted), got " + holdPacket.Entries[0].PitCount);
                return false;
            }
            // A stale snapshot falls back at once.
            holdCars[0].RestPitStops = 2;
            // This rejoins the REST values at a fresh time, so the stale test below starts from a
            // live join and not from an expired hold.
            hold.BuildLeaderboard(holdCars, holdCars.Length, holdPacket, RestHoldMs + 1000);
            holdCars[0].RestPitStops = null;
            hold.RestSnapshotFresh = false;
            // Only 100 ms after the join, well inside RestHoldMs, but a stale snapshot must not be
            // held.
            hold.BuildLeaderboard(holdCars, holdCars.Length, holdPacket, RestHoldMs + 1100);
            if (holdPacket.Entries[0].PitCount != null)
            {
                LogFailure("REST hold: a stale snapshot must fall back at once, got " + holdPacket.Entries[0].PitCount);
                return false;
            }
            return true;
        }

        // A full stop with the game's count rising riseTick ticks after the exit and
        // the snapshot lost at unjoinTick. Returns true on pass.
        private static bool ExpectRestRise(string name, int riseTick, int unjoinTick, int outTicks, int? expectedLast)
        {
            var rb = new LeaderboardBuilder { CountPitStops = true };
            rb.RestartPitStopCount(true);
            var rpacket = new LeaderboardPacket();
            CarInput[] cars = { MakeCar("T", "1", "A", "#FF0000", 1, 14, null, 90000, null) };
            cars[0].RestPitStops = 2;
            long rnowMs = 0;
            // The pairs are (raw pit state, ticks at 100 ms): 0.5 s out, 2 s in state 1, 5 s in
            // state 2, 2 s in state 3, then outTicks out. With 200 out-ticks there are 20 s after
            // the exit, well past any hold.
            int[] rscript = { 0, 5, 1, 20, 2, 50, 3, 20, 0, outTicks };
            for (int i = 0; i + 1 < rscript.Length; i += 2)
            {
                SetPitFlags(ref cars[0], rscript[i]);
                for (int n = 0; n < rscript[i + 1]; n++)
                {
                    // A riseTick or unjoinTick of -1 never equals n, so passing -1 turns that
                    // event off. Both events only act in the final pit-out phase (i == 8), so tick
                    // n is n × 100 ms after the exit.
                    if (i == 8 && n == riseTick) cars[0].RestPitStops = 3;
                    if (i == 8 && n == unjoinTick) cars[0].RestPitStops = null;
                    rb.BuildLeaderboard(cars, cars.Length, rpacket, rnowMs);
                    rnowMs += 100;
                }
            }
            if (rpacket.Entries[0].LastPitLap != expectedLast)
            {
                LogFailure("REST window, " + name + ": last_pit_lap " + rpacket.Entries[0].LastPitLap + ", expected " + expectedLast);
                return false;
            }
            return true;
        }

        // A full stop, the game's count moving to rise at risePhase.
        // Returns true on pass.
        private static bool ExpectRestStop(string name, int[] script, int risePhase, int start, int rise, int expectedCount, int? expectedLast)
        {
            var rb = new LeaderboardBuilder { CountPitStops = true };
            rb.RestartPitStopCount(true);
            var rpacket = new LeaderboardPacket();
            CarInput[] cars = { MakeCar("T", "1", "A", "#FF0000", 1, 14, null, 90000, null) };
            cars[0].RestPitStops = start;
            long rnowMs = 0;
            int i = 0, phase = 0;
            while (i + 1 < script.Length)
            {
                SetPitFlags(ref cars[0], script[i]);
                // The rise is applied when phase risePhase begins and stays for every later tick.
                // A risePhase of -1 never matches, so the game's count stays at start throughout.
                if (phase == risePhase) cars[0].RestPitStops = rise;
                for (int n = 0; n < script[i + 1]; n++)
                {
                    rb.BuildLeaderboard(cars, cars.Length, rpacket, rnowMs);
                    rnowMs += 100;
                }
                i += 2;
                phase++;
            }
            if (rpacket.Entries[0].PitCount != expectedCount || rpacket.Entries[0].LastPitLap != expectedLast)
            {
                LogFailure("REST, " + name + ": pit_count " + rpacket.Entries[0].PitCount + " last_pit_lap " + rpacket.Entries[0].LastPitLap + ", expected " + expectedCount + " / " + expectedLast);
                return false;
            }
            return true;
        }

        private static bool ExpectLastPitLap(string name, int[] script, bool countPitStops, bool trusted, int laps, int? expected)
        {
            var lb = new LeaderboardBuilder { CountPitStops = countPitStops };
            lb.RestartPitStopCount(trusted);
            var lpacket = new LeaderboardPacket();
            CarInput[] cars = { MakeCar("T", "1", "A", "#FF0000", 1, laps, null, 90000, null) };
            RunPitScript(lb, cars, lpacket, script, 0);
            if (lpacket.Entries[0].LastPitLap != expected)
            {
                LogFailure("last_pit_lap, " + name + ": got " + lpacket.Entries[0].LastPitLap + ", expected " + expected);
                return false;
            }
            return true;
        }

        private static bool ExpectPitCount(string name, int[] script, bool trusted, int? expected)
        {
            var fb = new LeaderboardBuilder { CountPitStops = true };
            fb.RestartPitStopCount(trusted);
            var fpacket = new LeaderboardPacket();
            CarInput[] cars = { MakeCar("T", "1", "A", "#FF0000", 1, 5, null, 90000, null) };
            // The adapter's own pit count is preset to 7, so the expected value shows whether it
            // passes through or the plugin's counter replaces it.
            cars[0].PitCount = 7;
            RunPitScript(fb, cars, fpacket, script, 0);
            if (fpacket.Entries[0].PitCount != expected)
            {
                LogFailure("pit stop counter, " + name + ": got " + fpacket.Entries[0].PitCount + ", expected " + expected);
                return false;
            }
            return true;
        }

        // One tick for one car: sets the pit flags, track position and REST pit
        // state, builds the leaderboard and returns the car's pit_state as a letter.
        private static char HoldTick(LeaderboardBuilder b, CarInput[] cars, LeaderboardPacket pkt, int car, int raw, float? pos, LmuPitState? rest, ref long nowMs)
        {
            SetPitFlags(ref cars[car], raw);
            cars[car].TrackPos = pos;
            cars[car].RestPitState = rest;
            b.BuildLeaderboard(cars, cars.Length, pkt, nowMs);
            nowMs += 100;
            var pitState = FindEntry(pkt, cars[car].CarNumber).PitState;
            // Any pit_state outside 0 to 3 becomes '?', so an unexpected value fails a string
            // comparison visibly.
            return pitState == 1 ? 'I'
                : pitState == 2 ? 'N'
                : pitState == 3 ? 'X'
                : pitState == 0 ? 'O'
                : '?';
        }

        // Appends one letter per tick while the car holds one raw pit state, the
        // position advancing by step each tick.
        private static void HoldSeg(System.Text.StringBuilder r, LeaderboardBuilder b, CarInput[] cars, LeaderboardPacket pkt, int car, ref long nowMs, int raw, int n, float? pos, float step = 0f, LmuPitState? rest = null)
        {
            for (int i = 0; i < n; i++)
                r.Append(HoldTick(b, cars, pkt, car, raw, pos.HasValue ? pos.Value + step * i : (float?)null, rest, ref nowMs));
        }

        // One tick per entry of states, the REST pit state switching at restChange.
        private static string HoldReal(LeaderboardBuilder b, CarInput[] cars, LeaderboardPacket pkt, int car, int[] states, float?[] pos, ref long nowMs, LmuPitState? rest = null, int restChange = int.MaxValue, LmuPitState? restAfter = null)
        {
            var r = new System.Text.StringBuilder();
            for (int i = 0; i < states.Length; i++)
                r.Append(HoldTick(b, cars, pkt, car, states[i], pos[i], i < restChange ? rest : restAfter, ref nowMs));
            return r.ToString();
        }

        private static string Repeat(char c, int n)
        {
            return new string(c, n);
        }

        private static bool HoldExpect(string name, string got, string expected)
        {
            if (got != expected)
            {
                LogFailure("pit_state hold, " + name + ": got " + got + ", expected " + expected);
                return false;
            }
            return true;
        }

        private static LeaderboardBuilder HoldBuilder(out LeaderboardPacket pkt, out CarInput[] cars, bool isPlayer)
        {
            var b = new LeaderboardBuilder { CountPitStops = true };
            b.RestartPitStopCount(true);
            pkt = new LeaderboardPacket();
            // Five completed laps. isPlayer sets IsPlayer, so the same scripts can run against
            // both a player car and a non-player car.
            cars = new[] { MakeCar("T", "1", "A", "#FF0000", 1, 5, null, 90000, null) };
            cars[0].IsPlayer = isPlayer;
            return b;
        }
    }
}
