/*
 * Checks how the leaderboard builder derives each car's last pit lap and pit count. Scripted pit
 * sequences and hand-driven tick loops cover stops counted by the builder itself (with the count
 * trusted or not) and stops counted by the game's own raw counter. It also covers disconnects,
 * unknown laps, count gaps, resets and restarts. Each scenario uses a fresh builder, packet and
 * one-car array, and threads the returned time into the next call so ticks keep moving forward.
 * The method logs and returns false at the first unmet expectation, and true only when every check
 * passes.
 */
using DorriVio.Packets;

namespace DorriVio.Mapping
{
    internal sealed partial class LeaderboardBuilder
    {
        /// <summary>
        /// Runs every scenario in order and stops at the first failure, so a false result names
        /// only that one case in the log. The expected values imply that OneCar(n) puts the car on
        /// lap n + 1 when a visit opens: 14 gives 15 and 13 gives 14.
        /// </summary>
        private static bool SelfTestLastPitLap()
        {
            // Full visit from the track: the values 0, 1, 2, 3 run in order and end back at 0. The
            // stay at 2 is the longest segment, 50, against 1 for the drive-through below.
            var fullStop = new[] { 0, 5, 1, 20, 2, 50, 3, 20, 0, 30 };
            // Same tail as fullStop but without the leading 0 and 1 segments, so the visit never
            // opens from the track.
            var garageStart = new[] { 2, 50, 3, 20, 0, 30 };
            // The stay at 2 lasts only 1 and is followed by 1 rather than 3, so the car never
            // holds the stopped state.
            var driveThrough = new[] { 0, 5, 1, 20, 2, 1, 1, 20, 0, 30 };

            // The || chain short-circuits, so a failing case skips the cases after it. Only the
            // full stop expects a committed lap (15 from a lap count of 14); the other two must
            // leave it null.
            if (!ExpectLastPitLap("full stop", fullStop, true, true, 14, 15)
                || !ExpectLastPitLap("garage start (visit not opened from track)", garageStart, true, true, 14, null)
                || !ExpectLastPitLap("drive-through (in never held)", driveThrough, true, true, 14, null))
            {
                return false;
            }

            // Builds a new array on each call, so no scenario sees laps, connection or pit flags
            // left behind by another.
            CarInput[] OneCar(int laps) => new[] { MakeCar("T", "1", "A", "#FF0000", 1, laps, null, 90000, null) };

            // Builder-counted mode with the count trusted; the untrusted case below passes false
            // to RestartPitStopCount instead.
            LeaderboardBuilder Counting()
            {
                var builder = new LeaderboardBuilder { CountPitStops = true };
                builder.RestartPitStopCount(true);
                return builder;
            }

            // Game-counted mode: the builder passes the car's own PitCount through, and a rise in
            // it is what commits a stop.
            LeaderboardBuilder GameCounted() => new LeaderboardBuilder { CountPitStops = false };

            // Stops counted by this builder, but the count itself is not trusted.
            var untrusted = new LeaderboardBuilder { CountPitStops = true };
            // With the count not trusted, the builder still detects the stop but must not publish
            // a number.
            untrusted.RestartPitStopCount(false);
            var untrustedPacket = new LeaderboardPacket();
            RunPitScript(untrusted, OneCar(14), untrustedPacket, fullStop, 0L);
            // PitCount must stay null, yet the check below still needs LastPitLap 15, so
            // committing the lap does not depend on trusting the count.
            if (untrustedPacket.Entries[0].PitCount.HasValue)
            {
                LogFailure("last_pit_lap self-test, LMU not trusted: pit_count must stay nil, got " + untrustedPacket.Entries[0].PitCount);
                return false;
            }
            if (untrustedPacket.Entries[0].LastPitLap.GetValueOrDefault() != 15)
            {
                LogFailure("last_pit_lap self-test, LMU not trusted: last_pit_lap must still commit, got " + untrustedPacket.Entries[0].LastPitLap);
                return false;
            }

            // Two stops in a row.
            var twoStops = Counting();
            var twoStopsPacket = new LeaderboardPacket();
            var twoStopsCars = OneCar(14);
            // RunPitScript returns the time after its last tick, and the second script resumes
            // from it rather than from 0.
            long twoStopsNow = RunPitScript(twoStops, twoStopsCars, twoStopsPacket, fullStop, 0L);
            if (twoStopsPacket.Entries[0].LastPitLap.GetValueOrDefault() != 15)
            {
                LogFailure("last_pit_lap self-test, two stops (first): got " + twoStopsPacket.Entries[0].LastPitLap + ", expected 15");
                return false;
            }
            // Moves the car to lap 22 between visits; expecting 22 afterwards shows that a later
            // stop overwrites the earlier lap.
            twoStopsCars[0].Laps = 21;
            twoStopsCars[0].LapCurrent = 22;
            RunPitScript(twoStops, twoStopsCars, twoStopsPacket, fullStop, twoStopsNow);
            if (twoStopsPacket.Entries[0].LastPitLap.GetValueOrDefault() != 22)
            {
                LogFailure("last_pit_lap self-test, two stops (second): got " + twoStopsPacket.Entries[0].LastPitLap + ", expected 22");
                return false;
            }

            // The lap counter ticks over while the car is stopped.
            var midStop = Counting();
            var midStopPacket = new LeaderboardPacket();
            var midStopCars = OneCar(13);
            // Opens the visit from the track and then holds flag 2 by hand for 25 ticks, 100
            // apart, so the lap can change in the middle of the stop.
            long midStopNow = RunPitScript(midStop, midStopCars, midStopPacket, new[] { 0, 5, 1, 20 }, 0L);
            SetPitFlags(ref midStopCars[0], 2);
            for (var tick = 0; tick < 25; tick++)
            {
                // Ten ticks (1000) into the stop, the lap jumps from 14 to 21.
                if (tick == 10)
                {
                    midStopCars[0].Laps = 20;
                    midStopCars[0].LapCurrent = 21;
                }
                midStop.BuildLeaderboard(midStopCars, midStopCars.Length, midStopPacket, midStopNow);
                midStopNow += 100L;
            }
            // Finishes the visit with the same closing segments as fullStop. The lap recorded must
            // be 14, the lap when the visit opened, not 21.
            RunPitScript(midStop, midStopCars, midStopPacket, new[] { 3, 20, 0, 30 }, midStopNow);
            if (midStopPacket.Entries[0].LastPitLap.GetValueOrDefault() != 14)
            {
                LogFailure("last_pit_lap self-test, lap ticked over mid-stop: got " + midStopPacket.Entries[0].LastPitLap + ", expected 14 (entry kept)");
                return false;
            }

            // Lap unknown when the visit opens.
            var unknownLap = Counting();
            var unknownLapPacket = new LeaderboardPacket();
            var unknownLapCars = OneCar(0);
            // With no current lap at entry, nothing can be captured; the stop itself must still
            // count as 1.
            unknownLapCars[0].LapCurrent = null;
            RunPitScript(unknownLap, unknownLapCars, unknownLapPacket, fullStop, 0L);
            if (unknownLapPacket.Entries[0].LastPitLap.HasValue)
            {
                LogFailure("last_pit_lap self-test, lap unknown at entry: got " + unknownLapPacket.Entries[0].LastPitLap + ", expected nil");
                return false;
            }
            if (unknownLapPacket.Entries[0].PitCount.GetValueOrDefault() != 1)
            {
                LogFailure("last_pit_lap self-test, lap unknown at entry: pit_count must still count the stop, got " + unknownLapPacket.Entries[0].PitCount);
                return false;
            }

            // Lap 0 when the visit opens (before the start line).
            var lapZero = Counting();
            var lapZeroPacket = new LeaderboardPacket();
            var lapZeroCars = OneCar(0);
            // Lap 0 is treated like an unknown lap: no capture, but the stop still counts.
            lapZeroCars[0].LapCurrent = 0;
            RunPitScript(lapZero, lapZeroCars, lapZeroPacket, fullStop, 0L);
            if (lapZeroPacket.Entries[0].LastPitLap.HasValue)
            {
                LogFailure("last_pit_lap self-test, lap 0 at entry (before the start line): got " + lapZeroPacket.Entries[0].LastPitLap + ", expected nil");
                return false;
            }
            if (lapZeroPacket.Entries[0].PitCount.GetValueOrDefault() != 1)
            {
                LogFailure("last_pit_lap self-test, lap 0 at entry: pit_count must still count the stop, got " + lapZeroPacket.Entries[0].PitCount);
                return false;
            }

            // Disconnected while entering the pit.
            var disconnected = Counting();
            var disconnectedPacket = new LeaderboardPacket();
            var disconnectedCars = OneCar(14);
            // Only the first segment runs while connected; the car then disconnects with flag 1
            // for 20 ticks (2000) and reconnects already at flag 2.
            long disconnectedNow = RunPitScript(disconnected, disconnectedCars, disconnectedPacket, new[] { 0, 5 }, 0L);
            disconnectedCars[0].IsConnected = false;
            SetPitFlags(ref disconnectedCars[0], 1);
            for (var tick = 0; tick < 20; tick++)
            {
                disconnected.BuildLeaderboard(disconnectedCars, disconnectedCars.Length, disconnectedPacket, disconnectedNow);
                disconnectedNow += 100L;
            }
            disconnectedCars[0].IsConnected = true;
            // Resumes at the stopped state, so the builder sees a full stop but never saw the
            // visit open while the car was connected.
            RunPitScript(disconnected, disconnectedCars, disconnectedPacket, new[] { 2, 50, 3, 20, 0, 30 }, disconnectedNow);
            // No lap was captured at entry, so LastPitLap must stay null; the check below still
            // requires PitCount 1.
            if (disconnectedPacket.Entries[0].LastPitLap.HasValue)
            {
                LogFailure("last_pit_lap self-test, disconnected at entry: got " + disconnectedPacket.Entries[0].LastPitLap + ", expected nil (no capture)");
                return false;
            }
            if (disconnectedPacket.Entries[0].PitCount.GetValueOrDefault() != 1)
            {
                LogFailure("last_pit_lap self-test, disconnected at entry: pit_count must still count the stop, got " + disconnectedPacket.Entries[0].PitCount);
                return false;
            }

            // Disconnected while entering the pit for a second visit, counted here.
            var secondVisit = Counting();
            var secondVisitPacket = new LeaderboardPacket();
            var secondVisitCars = OneCar(14);
            // The first, normal visit commits 15 before the disconnected second visit is staged on
            // lap 21.
            long secondVisitNow = RunPitScript(secondVisit, secondVisitCars, secondVisitPacket, fullStop, 0L);
            if (secondVisitPacket.Entries[0].LastPitLap.GetValueOrDefault() != 15)
            {
                LogFailure("last_pit_lap self-test, disconnected second visit (LMU) setup: got " + secondVisitPacket.Entries[0].LastPitLap + ", expected 15");
                return false;
            }
            secondVisitCars[0].Laps = 20;
            secondVisitCars[0].LapCurrent = 21;
            // Opens the second visit while connected, then repeats the disconnected-entry pattern
            // from the previous scenario.
            secondVisitNow = RunPitScript(secondVisit, secondVisitCars, secondVisitPacket, new[] { 0, 5 }, secondVisitNow);
            secondVisitCars[0].IsConnected = false;
            SetPitFlags(ref secondVisitCars[0], 1);
            for (var tick = 0; tick < 20; tick++)
            {
                secondVisit.BuildLeaderboard(secondVisitCars, secondVisitCars.Length, secondVisitPacket, secondVisitNow);
                secondVisitNow += 100L;
            }
            secondVisitCars[0].IsConnected = true;
            RunPitScript(secondVisit, secondVisitCars, secondVisitPacket, new[] { 2, 50, 3, 20, 0, 30 }, secondVisitNow);
            // The failed capture on the second visit must leave the earlier 15 in place rather
            // than clear it, while the count still rises to 2.
            if (secondVisitPacket.Entries[0].LastPitLap.GetValueOrDefault() != 15)
            {
                LogFailure("last_pit_lap self-test, disconnected second visit (LMU): got " + secondVisitPacket.Entries[0].LastPitLap + ", expected 15 (kept, not nil)");
                return false;
            }
            if (secondVisitPacket.Entries[0].PitCount.GetValueOrDefault() != 2)
            {
                LogFailure("last_pit_lap self-test, disconnected second visit (LMU): pit_count must still count the second stop, got " + secondVisitPacket.Entries[0].PitCount);
                return false;
            }

            // Disconnected while entering the pit for a second visit, counted by the game.
            var gameSecondVisit = GameCounted();
            var gameSecondVisitPacket = new LeaderboardPacket();
            var gameSecondVisitCars = OneCar(14);
            // The game counter starts at 3. The first visit reaches the stopped state, and the
            // counter rises to 4 afterwards on a single build.
            gameSecondVisitCars[0].PitCount = 3;
            long gameSecondVisitNow = RunPitScript(gameSecondVisit, gameSecondVisitCars, gameSecondVisitPacket, new[] { 0, 5, 1, 20, 2, 25 }, 0L);
            gameSecondVisitCars[0].PitCount = 4;
            gameSecondVisit.BuildLeaderboard(gameSecondVisitCars, gameSecondVisitCars.Length, gameSecondVisitPacket, gameSecondVisitNow);
            // BuildLeaderboard does not return a time, so the clock is advanced by hand to keep
            // the next tick later.
            gameSecondVisitNow += 100L;
            if (gameSecondVisitPacket.Entries[0].LastPitLap.GetValueOrDefault() != 15)
            {
                LogFailure("last_pit_lap self-test, disconnected second visit (game-counted) setup: got " + gameSecondVisitPacket.Entries[0].LastPitLap + ", expected 15");
                return false;
            }
            // Closes the first visit. The car then moves to lap 21 and opens a second visit that
            // is entered while disconnected.
            gameSecondVisitNow = RunPitScript(gameSecondVisit, gameSecondVisitCars, gameSecondVisitPacket, new[] { 3, 20, 0, 30 }, gameSecondVisitNow);
            gameSecondVisitCars[0].Laps = 20;
            gameSecondVisitCars[0].LapCurrent = 21;
            gameSecondVisitNow = RunPitScript(gameSecondVisit, gameSecondVisitCars, gameSecondVisitPacket, new[] { 0, 5 }, gameSecondVisitNow);
            gameSecondVisitCars[0].IsConnected = false;
            SetPitFlags(ref gameSecondVisitCars[0], 1);
            for (var tick = 0; tick < 20; tick++)
            {
                gameSecondVisit.BuildLeaderboard(gameSecondVisitCars, gameSecondVisitCars.Length, gameSecondVisitPacket, gameSecondVisitNow);
                gameSecondVisitNow += 100L;
            }
            gameSecondVisitCars[0].IsConnected = true;
            // Reconnects at flag 2 for a short stay, then the game counter rises to 5 on the final
            // build.
            gameSecondVisitNow = RunPitScript(gameSecondVisit, gameSecondVisitCars, gameSecondVisitPacket, new[] { 2, 5 }, gameSecondVisitNow);
            gameSecondVisitCars[0].PitCount = 5;
            gameSecondVisit.BuildLeaderboard(gameSecondVisitCars, gameSecondVisitCars.Length, gameSecondVisitPacket, gameSecondVisitNow);
            // The rise to 5 comes during a visit whose entry was not captured, so the lap must
            // stay at 15 while PitCount shows the raw 5.
            if (gameSecondVisitPacket.Entries[0].LastPitLap.GetValueOrDefault() != 15)
            {
                LogFailure("last_pit_lap self-test, disconnected second visit (game-counted): got " + gameSecondVisitPacket.Entries[0].LastPitLap + ", expected 15 (kept, not nil)");
                return false;
            }
            if (gameSecondVisitPacket.Entries[0].PitCount.GetValueOrDefault() != 5)
            {
                LogFailure("last_pit_lap self-test, disconnected second visit (game-counted): pit_count must still pass the raw counter through, got " + gameSecondVisitPacket.Entries[0].PitCount);
                return false;
            }

            // A gap in the count keeps the last pit lap; a reset clears it.
            var gap = Counting();
            var gapPacket = new LeaderboardPacket();
            var gapCars = OneCar(14);
            long gapNow = RunPitScript(gap, gapCars, gapPacket, fullStop, 0L);
            if (gapPacket.Entries[0].LastPitLap.GetValueOrDefault() != 15)
            {
                LogFailure("last_pit_lap self-test, gap setup: got " + gapPacket.Entries[0].LastPitLap + ", expected 15");
                return false;
            }
            // A gap makes the count unknown but must not discard the committed lap: LastPitLap
            // stays 15 while PitCount becomes null.
            gap.MarkPitCountGap();
            gap.BuildLeaderboard(gapCars, gapCars.Length, gapPacket, gapNow);
            if (gapPacket.Entries[0].LastPitLap.GetValueOrDefault() != 15)
            {
                LogFailure("last_pit_lap self-test, after MarkPitCountGap: got " + gapPacket.Entries[0].LastPitLap + ", expected 15 (kept)");
                return false;
            }
            if (gapPacket.Entries[0].PitCount.HasValue)
            {
                LogFailure("last_pit_lap self-test, after MarkPitCountGap: pit_count must be nil, got " + gapPacket.Entries[0].PitCount);
                return false;
            }
            // After Reset the test sets CountPitStops and restarts the count again instead of
            // relying on what Reset leaves, then expects the lap to be cleared.
            gap.Reset();
            gap.CountPitStops = true;
            gap.RestartPitStopCount(true);
            gap.BuildLeaderboard(gapCars, gapCars.Length, gapPacket, gapNow);
            if (gapPacket.Entries[0].LastPitLap.HasValue)
            {
                LogFailure("last_pit_lap self-test, after Reset: got " + gapPacket.Entries[0].LastPitLap + ", expected nil");
                return false;
            }

            // A race restart resets both the count and the last pit lap.
            var restart = Counting();
            var restartPacket = new LeaderboardPacket();
            var restartCars = OneCar(14);
            long restartNow = RunPitScript(restart, restartCars, restartPacket, fullStop, 0L);
            if (restartPacket.Entries[0].LastPitLap.GetValueOrDefault() != 15 || restartPacket.Entries[0].PitCount.GetValueOrDefault() != 1)
            {
                LogFailure("last_pit_lap self-test, race restart setup: last_pit_lap=" + restartPacket.Entries[0].LastPitLap + " pit_count=" + restartPacket.Entries[0].PitCount + ", expected 15 and 1");
                return false;
            }
            // Restarting the count on a builder that already holds a stop at lap 15 with count 1.
            restart.RestartPitStopCount(true);
            restart.BuildLeaderboard(restartCars, restartCars.Length, restartPacket, restartNow);
            // PitCount is nullable, so a null value also fails here; the restart must yield
            // exactly 0, not an unknown count.
            if (restartPacket.Entries[0].PitCount != 0)
            {
                LogFailure("last_pit_lap self-test, race restart: pit_count must reset to 0, got " + restartPacket.Entries[0].PitCount);
                return false;
            }
            // The lap must be cleared together with the count, so a restarted race shows no stop
            // from before the restart.
            if (restartPacket.Entries[0].LastPitLap.HasValue)
            {
                LogFailure("last_pit_lap self-test, race restart: last_pit_lap must reset to nil alongside it, got " + restartPacket.Entries[0].LastPitLap);
                return false;
            }

            // Disconnecting after the stop was committed keeps it.
            var afterCommit = Counting();
            var afterCommitPacket = new LeaderboardPacket();
            var afterCommitCars = OneCar(14);
            long afterCommitNow = RunPitScript(afterCommit, afterCommitCars, afterCommitPacket, fullStop, 0L);
            if (afterCommitPacket.Entries[0].LastPitLap.GetValueOrDefault() != 15)
            {
                LogFailure("last_pit_lap self-test, disconnect-after-commit setup: got " + afterCommitPacket.Entries[0].LastPitLap + ", expected 15");
                return false;
            }
            // Disconnecting on its own, with no pit activity, must not undo a stop already
            // committed.
            afterCommitCars[0].IsConnected = false;
            afterCommit.BuildLeaderboard(afterCommitCars, afterCommitCars.Length, afterCommitPacket, afterCommitNow);
            if (afterCommitPacket.Entries[0].LastPitLap.GetValueOrDefault() != 15)
            {
                LogFailure("last_pit_lap self-test, disconnected after commit: got " + afterCommitPacket.Entries[0].LastPitLap + ", expected 15 (kept)");
                return false;
            }

            // Game-counted: no prior visit, then a rise without a real stop.
            var baseline = GameCounted();
            var baselinePacket = new LeaderboardPacket();
            var baselineCars = OneCar(14);
            baselineCars[0].PitCount = 3;
            // The counter sits at 3 while the car is only on track, with no earlier visit. A
            // nonzero starting counter must not produce a lap.
            long baselineNow = RunPitScript(baseline, baselineCars, baselinePacket, new[] { 0, 5 }, 0L);
            if (baselinePacket.Entries[0].LastPitLap.HasValue)
            {
                LogFailure("last_pit_lap self-test, game-counted baseline: got " + baselinePacket.Entries[0].LastPitLap + ", expected nil (no prior visit seen)");
                return false;
            }
            // Opens a visit from the track; the counter rises to 4 before a stay at 2 that lasts
            // only 2.
            baselineNow = RunPitScript(baseline, baselineCars, baselinePacket, new[] { 1, 20 }, baselineNow);
            baselineCars[0].PitCount = 4;
            RunPitScript(baseline, baselineCars, baselinePacket, new[] { 2, 2 }, baselineNow);
            // The commit must happen at the rise even though the stop was short: in game-counted
            // mode there is no stop-duration filter.
            if (baselinePacket.Entries[0].LastPitLap.GetValueOrDefault() != 15)
            {
                LogFailure("last_pit_lap self-test, game-counted rise without a 2 s stop: got " + baselinePacket.Entries[0].LastPitLap + ", expected 15 (committed immediately, no stop-duration filter)");
                return false;
            }

            // Game-counted: the counter rises only after the stop.
            var lateBump = GameCounted();
            var lateBumpPacket = new LeaderboardPacket();
            var lateBumpCars = OneCar(14);
            lateBumpCars[0].PitCount = 3;
            // The counter stays at 3 for the whole stopped segment and rises only on the build
            // after it; the lap must still be 15.
            long lateBumpNow = RunPitScript(lateBump, lateBumpCars, lateBumpPacket, new[] { 0, 5, 1, 20, 2, 25 }, 0L);
            lateBumpCars[0].PitCount = 4;
            lateBump.BuildLeaderboard(lateBumpCars, lateBumpCars.Length, lateBumpPacket, lateBumpNow);
            if (lateBumpPacket.Entries[0].LastPitLap.GetValueOrDefault() != 15)
            {
                LogFailure("last_pit_lap self-test, game-counted late bump: got " + lateBumpPacket.Entries[0].LastPitLap + ", expected 15");
                return false;
            }

            // Game-counted: a rise outside a visit opened from the track.
            var outsideVisit = GameCounted();
            var outsideVisitPacket = new LeaderboardPacket();
            var outsideVisitCars = OneCar(14);
            outsideVisitCars[0].PitCount = 3;
            // The visit starts at flag 2 with no 0 or 1 before it, so it was not opened from the
            // track. A rise there, as at a garage or session start, must not set a lap.
            long outsideVisitNow = RunPitScript(outsideVisit, outsideVisitCars, outsideVisitPacket, new[] { 2, 5 }, 0L);
            outsideVisitCars[0].PitCount = 4;
            outsideVisit.BuildLeaderboard(outsideVisitCars, outsideVisitCars.Length, outsideVisitPacket, outsideVisitNow);
            if (outsideVisitPacket.Entries[0].LastPitLap.HasValue)
            {
                LogFailure("last_pit_lap self-test, game-counted rise outside a from-track visit: got " + outsideVisitPacket.Entries[0].LastPitLap + ", expected nil (garage/session start)");
                return false;
            }

            // Game-counted: a second rise within the same visit.
            var secondRise = GameCounted();
            var secondRisePacket = new LeaderboardPacket();
            var secondRiseCars = OneCar(14);
            secondRiseCars[0].PitCount = 3;
            // After the first rise commits 15, the counter drops back to 3 and rises to 4 again
            // within the same visit.
            long secondRiseNow = RunPitScript(secondRise, secondRiseCars, secondRisePacket, new[] { 0, 5, 1, 20, 2, 25 }, 0L);
            secondRiseCars[0].PitCount = 4;
            secondRise.BuildLeaderboard(secondRiseCars, secondRiseCars.Length, secondRisePacket, secondRiseNow);
            secondRiseNow += 100L;
            if (secondRisePacket.Entries[0].LastPitLap.GetValueOrDefault() != 15)
            {
                LogFailure("last_pit_lap self-test, second rise same visit setup: got " + secondRisePacket.Entries[0].LastPitLap + ", expected 15");
                return false;
            }
            secondRiseCars[0].PitCount = 3;
            secondRise.BuildLeaderboard(secondRiseCars, secondRiseCars.Length, secondRisePacket, secondRiseNow);
            secondRiseNow += 100L;
            secondRiseCars[0].PitCount = 4;
            secondRise.BuildLeaderboard(secondRiseCars, secondRiseCars.Length, secondRisePacket, secondRiseNow);
            // The repeated rise must neither clear nor move the lap, and PitCount must show the
            // raw 4, not a count of rises.
            if (secondRisePacket.Entries[0].LastPitLap.GetValueOrDefault() != 15)
            {
                LogFailure("last_pit_lap self-test, second rise same visit: got " + secondRisePacket.Entries[0].LastPitLap + ", expected 15 (kept, not nil)");
                return false;
            }
            if (secondRisePacket.Entries[0].PitCount.GetValueOrDefault() != 4)
            {
                LogFailure("last_pit_lap self-test, second rise same visit: pit_count must still pass the game's raw counter through, got " + secondRisePacket.Entries[0].PitCount);
                return false;
            }

            // Game-counted: a drive-through the game counts as a stop.
            var gameDriveThrough = GameCounted();
            var gameDriveThroughPacket = new LeaderboardPacket();
            var gameDriveThroughCars = OneCar(14);
            gameDriveThroughCars[0].PitCount = 3;
            // First a normal stop commits 15 and the visit is closed; the car then moves to lap 21
            // for a drive-through.
            long gameDriveThroughNow = RunPitScript(gameDriveThrough, gameDriveThroughCars, gameDriveThroughPacket, new[] { 0, 5, 1, 20, 2, 25 }, 0L);
            gameDriveThroughCars[0].PitCount = 4;
            gameDriveThrough.BuildLeaderboard(gameDriveThroughCars, gameDriveThroughCars.Length, gameDriveThroughPacket, gameDriveThroughNow);
            gameDriveThroughNow += 100L;
            gameDriveThroughNow = RunPitScript(gameDriveThrough, gameDriveThroughCars, gameDriveThroughPacket, new[] { 3, 20, 0, 30 }, gameDriveThroughNow);
            if (gameDriveThroughPacket.Entries[0].LastPitLap.GetValueOrDefault() != 15)
            {
                LogFailure("last_pit_lap self-test, drive-through setup: got " + gameDriveThroughPacket.Entries[0].LastPitLap + ", expected 15 (real stop committed first)");
                return false;
            }
            gameDriveThroughCars[0].Laps = 20;
            gameDriveThroughCars[0].LapCurrent = 21;
            // Opens the drive-through from flag 1. The counter rises to 5 before a stay at 2 of
            // only 1, and the car then leaves through 1 and 0.
            gameDriveThroughNow = RunPitScript(gameDriveThrough, gameDriveThroughCars, gameDriveThroughPacket, new[] { 1, 20 }, gameDriveThroughNow);
            gameDriveThroughCars[0].PitCount = 5;
            RunPitScript(gameDriveThrough, gameDriveThroughCars, gameDriveThroughPacket, new[] { 2, 1, 1, 20, 0, 30 }, gameDriveThroughNow);
            if (gameDriveThroughPacket.Entries[0].PitCount.GetValueOrDefault() != 5)
            {
                LogFailure("last_pit_lap self-test, drive-through counted by the game: pit_count must still pass the raw counter through, got " + gameDriveThroughPacket.Entries[0].PitCount);
                return false;
            }
            // The game counted the drive-through, so the lap commits to 21 despite the very short
            // stop, and PitCount passes 5 through.
            if (gameDriveThroughPacket.Entries[0].LastPitLap.GetValueOrDefault() != 21)
            {
                LogFailure("last_pit_lap self-test, drive-through counted by the game: last_pit_lap must commit to it, got " + gameDriveThroughPacket.Entries[0].LastPitLap + ", expected 21 (no stop-duration filter)");
                return false;
            }

            // Game-counted: a gap in the count keeps the last pit lap.
            var gameGap = GameCounted();
            var gameGapPacket = new LeaderboardPacket();
            var gameGapCars = OneCar(14);
            gameGapCars[0].PitCount = 3;
            long gameGapNow = RunPitScript(gameGap, gameGapCars, gameGapPacket, new[] { 0, 5, 1, 20, 2, 25 }, 0L);
            gameGapCars[0].PitCount = 4;
            gameGap.BuildLeaderboard(gameGapCars, gameGapCars.Length, gameGapPacket, gameGapNow);
            gameGapNow += 100L;
            if (gameGapPacket.Entries[0].LastPitLap.GetValueOrDefault() != 15)
            {
                LogFailure("last_pit_lap self-test, game-counted gap setup: got " + gameGapPacket.Entries[0].LastPitLap + ", expected 15");
                return false;
            }
            // In game-counted mode a gap also keeps the committed 15.
            gameGap.MarkPitCountGap();
            gameGap.BuildLeaderboard(gameGapCars, gameGapCars.Length, gameGapPacket, gameGapNow);
            if (gameGapPacket.Entries[0].LastPitLap.GetValueOrDefault() != 15)
            {
                LogFailure("last_pit_lap self-test, game-counted after MarkPitCountGap: got " + gameGapPacket.Entries[0].LastPitLap + ", expected 15 (kept)");
                return false;
            }

            // Reached only when every scenario above has passed.
            return true;
        }
    }
}
