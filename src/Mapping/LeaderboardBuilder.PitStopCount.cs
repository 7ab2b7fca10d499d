using DorriVio.Packets;

namespace DorriVio.Mapping
{
    internal sealed partial class LeaderboardBuilder
    {
        // Whether pit_count is counted from the pit flags; when off, the game's
        // own PitCount is passed through.
        internal bool CountPitStops { get; set; }

        // Self-checks of the pit stop count. True when all pass.
        private static bool SelfTestPitStopCount()
        {
            // The scripts go to RunPitScript and ExpectPitCount, and each test case below names
            // the situation it models.
            var fullStop = new[] { 0, 5, 1, 20, 2, 50, 3, 20, 0, 30 };
            var garageStart = new[] { 2, 50, 3, 20, 0, 30 };
            // This script and the next differ only in how long the lane flag stays dropped
            // mid-stop, 1 versus 5. Both must still count exactly one stop.
            var oneTickFlagDropped = new[] { 0, 5, 1, 20, 2, 30, 0, 1, 2, 30, 3, 20, 0, 30 };
            var halfSecondFlagDropped = new[] { 0, 5, 1, 20, 2, 30, 0, 5, 2, 30, 3, 20, 0, 30 };
            // This drive-through must count 0 stops.
            var driveThrough = new[] { 0, 5, 1, 20, 2, 1, 1, 20, 0, 30 };

            // (name, script, from session start, expected count)
            if (!ExpectPitCount("full stop", fullStop, true, 1)
                || !ExpectPitCount("garage start", garageStart, true, 0)
                || !ExpectPitCount("lane flag dropped for one tick mid-stop", oneTickFlagDropped, true, 1)
                || !ExpectPitCount("lane flag dropped for 500 ms mid-stop", halfSecondFlagDropped, true, 1)
                || !ExpectPitCount("drive-through with one tick in", driveThrough, true, 0)
                || !ExpectPitCount("full stop, session not seen from its start", fullStop, false, null))
            {
                return false;
            }

            // The pit count follows the plugin setting, and every gap resets it:
            // the counted 1 goes nil at the gap, and the game's own counter is
            // passed through when the setting switches off.
            var b = new LeaderboardBuilder();
            b.CountPitStops = true;
            // True matches the ExpectPitCount cases run from session start, so the full stop is
            // expected to count 1.
            b.RestartPitStopCount(true);
            var packet = new LeaderboardPacket();

            var cars = new CarInput[1];
            cars[0] = MakeCar("T", "1", "A", "#FF0000", 1, 5, null, 90000, null);
            // The game's 7 differs from the counted 1, so the final check can tell the
            // passed-through value from a counted one.
            cars[0].PitCount = 7;

            // The script's end time is reused so that later builds happen at the same moment.
            long nowMs = RunPitScript(b, cars, packet, fullStop, 0);
            if (packet.Entries[0].PitCount != 1)
            {
                LogFailure("pit stop counter before the gap: got " + packet.Entries[0].PitCount + ", expected 1");
                return false;
            }

            b.MarkPitCountGap();
            b.BuildLeaderboard(cars, cars.Length, packet, nowMs);
            // After a gap the expected count is nil rather than 0, as in the case not seen from
            // session start.
            if (packet.Entries[0].PitCount != null)
            {
                LogFailure("pit_count must be nil after MarkPitCountGap, got " + packet.Entries[0].PitCount);
                return false;
            }

            // Only the setting changes here; the car data and time stay the same.
            b.CountPitStops = false;
            b.BuildLeaderboard(cars, cars.Length, packet, nowMs);
            if (packet.Entries[0].PitCount != 7)
            {
                LogFailure("pit_count must pass the game's PitCount through when CountPitStops is off, got " + packet.Entries[0].PitCount);
                return false;
            }

            return true;
        }
    }
}
