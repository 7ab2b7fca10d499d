/*
 * Checks, as a self-test that returns false on the first mismatch, how LeaderboardBuilder holds a
 * car's pit state while the car stands still and when it lets that state go. Each scenario takes a
 * fresh builder from HoldBuilder and feeds car 0 a run of ticks through HoldSeg, HoldTick or the
 * recorded HoldReal windows. HoldExpect then compares the resulting string, one state character
 * per tick, with an expected trace. Some scenarios instead read PitCount from the packet, call
 * Reset mid-run, or count allocated bytes. The clock now is passed by ref and restarts at 0 with
 * every new builder.
 */
using System;
using System.Text;
using DorriVio.Packets;

namespace DorriVio.Mapping
{
    internal sealed partial class LeaderboardBuilder
    {
        /// <summary>
        /// Runs the scenarios in order and stops at the first failure, which HoldExpect or
        /// LogFailure reports, so true means every scenario matched.
        /// </summary>
        private static bool SelfTestPitStateHold()
        {
            CarInput[] cars;
            var builder = HoldBuilder(out LeaderboardPacket packet, out cars, isPlayer: true);
            long now = 0L;
            var measured = HoldReal(builder, cars, packet, 0, HoldRealAState, HoldRealAPos,
                ref now, default(LmuPitState?), int.MaxValue, default(LmuPitState?));
            if (!HoldExpect("real flicker of the player (window A)", measured,
                new string('N', 6) + new string('I', 33)))
            {
                return false;
            }

            builder = HoldBuilder(out packet, out cars, isPlayer: true);
            now = 0L;
            measured = HoldReal(builder, cars, packet, 0, HoldRealBState, HoldRealBPos,
                ref now, default(LmuPitState?), int.MaxValue, default(LmuPitState?));
            if (!HoldExpect("real departure of the player (window B)", measured,
                new string('I', 51) + new string('X', 13)))
            {
                return false;
            }

            // The immobile trace must come out the same whether or not the builder is set up with
            // the player's car.
            foreach (bool isPlayer in new[] { true, false })
            {
                builder = HoldBuilder(out packet, out cars, isPlayer: isPlayer);
                now = 0L;
                var immobile = new StringBuilder();
                // The arguments after now are the pit flag, the tick count, the starting track
                // position and the per-tick step, so each segment appends count characters.
                HoldSeg(immobile, builder, cars, packet, 0, ref now, 0, 3, 0.10f, 0f, null);
                HoldSeg(immobile, builder, cars, packet, 0, ref now, 1, 10, 0.195f, 0.0005f, null);
                HoldSeg(immobile, builder, cars, packet, 0, ref now, 2, 4, 0.200f, 0f, null);
                HoldSeg(immobile, builder, cars, packet, 0, ref now, 3, 23, 0.200f, 0f, null);
                HoldSeg(immobile, builder, cars, packet, 0, ref now, 2, 5, 0.200f, 0f, null);
                // Starting at 0.2005 already puts the car 0.0005 lap from where it stood, beyond
                // the hold's tolerance, so all 10 ticks read X.
                HoldSeg(immobile, builder, cars, packet, 0, ref now, 3, 10, 0.2005f, 0.0005f, null);
                HoldSeg(immobile, builder, cars, packet, 0, ref now, 0, 3, 0.30f, 0f, null);
                if (!HoldExpect(isPlayer ? "immobile player" : "immobile opponent", immobile.ToString(),
                    "OOO" + new string('N', 10) + new string('I', 32) + new string('X', 10) + "OOO"))
                {
                    return false;
                }
            }
            // The tolerance lies between 0.00019 and 0.00021 lap and applies in either direction.
            // It is measured the short way across the line, so 0.99995 to 0.00005 counts as 0.0001
            // lap and 0.99995 to 0.00030 as 0.00035.
            if (!HoldBoundary("0.00019 lap", 0.30f, 0.30019f, 'I')
                || !HoldBoundary("0.00021 lap", 0.30f, 0.30021f, 'X')
                || !HoldBoundary("backwards, 0.00021 lap", 0.30f, 0.29979f, 'X')
                || !HoldBoundary("across the line, 0.0001 lap", 0.99995f, 0.00005f, 'I')
                || !HoldBoundary("across the line, 0.00035 lap", 0.99995f, 0.00030f, 'X'))
            {
                return false;
            }

            var window2 = new StringBuilder();
            builder = HoldBuilder(out packet, out cars, isPlayer: false);
            now = 0L;
            HoldSeg(window2, builder, cars, packet, 0, ref now, 2, 2, 0.30f, 0f, null);
            // Movement is measured from where the hold began, not tick to tick. Positions 0.30007
            // and 0.30014 stay within the tolerance and read I. Positions 0.30021 and 0.30028
            // exceed it and read X, although each step is only 0.00007.
            HoldSeg(window2, builder, cars, packet, 0, ref now, 3, 4, 0.30007f, 0.00007f, null);
            if (!HoldExpect("steps of 0.00007 lap", window2.ToString(), "IIIIXX"))
            {
                return false;
            }

            builder = HoldBuilder(out packet, out cars, isPlayer: false);
            now = 0L;
            var driveThrough = new StringBuilder();
            HoldSeg(driveThrough, builder, cars, packet, 0, ref now, 0, 5, 0.10f, 0f, null);
            // A single flag-2 tick sits between two runs of moving flag-1 ticks. The flag-1 ticks
            // after it read X rather than N.
            HoldSeg(driveThrough, builder, cars, packet, 0, ref now, 1, 20, 0.200f, 0.002f, null);
            HoldSeg(driveThrough, builder, cars, packet, 0, ref now, 2, 1, 0.240f, 0f, null);
            HoldSeg(driveThrough, builder, cars, packet, 0, ref now, 1, 20, 0.242f, 0.002f, null);
            HoldSeg(driveThrough, builder, cars, packet, 0, ref now, 0, 30, 0.30f, 0f, null);
            if (!HoldExpect("drive-through", driveThrough.ToString(), new string('O', 5) + new string('N', 20) + "I" + new string('X', 20) + new string('O', 30)))
            {
                return false;
            }
            // PitCount is read after the whole trace, including the 30 closing flag-0 ticks, and
            // this pass must not have counted a stop.
            if (packet.Entries[0].PitCount != 0)
            {
                LogFailure("pit_count of a drive-through must stay 0, got " + packet.Entries[0].PitCount);
                return false;
            }

            builder = HoldBuilder(out packet, out cars, isPlayer: false);
            now = 0L;
            var window = new StringBuilder();
            // A null track position gives the hold nothing to compare against, so flag 3 reads X
            // from its first tick.
            HoldSeg(window, builder, cars, packet, 0, ref now, 2, 3, null, 0f, null);
            HoldSeg(window, builder, cars, packet, 0, ref now, 3, 5, null, 0f, null);
            if (!HoldExpect("track_pos absent at the in and after", window.ToString(), "IIIXXXXX"))
            {
                return false;
            }

            builder = HoldBuilder(out packet, out cars, isPlayer: false);
            now = 0L;
            window.Clear();
            HoldSeg(window, builder, cars, packet, 0, ref now, 2, 3, 0.40f, 0f, null);
            // One tick without a position ends the hold for good, and the two later ticks back at
            // 0.40 still read X.
            HoldSeg(window, builder, cars, packet, 0, ref now, 3, 1, null, 0f, null);
            HoldSeg(window, builder, cars, packet, 0, ref now, 3, 2, 0.40f, 0f, null);
            if (!HoldExpect("track_pos lost during the hold", window.ToString(), "IIIXXX"))
            {
                return false;
            }

            builder = HoldBuilder(out packet, out cars, isPlayer: true);
            now = 0L;
            var realWindow = new StringBuilder();
            HoldSeg(realWindow, builder, cars, packet, 0, ref now, 0, 5, 0.10f, 0f, null);
            // Characters 0 to 4 are O, the 39 from window A fill 5 to 43, and the 30 flag-2 ticks
            // fill 44 to 73. The first X must therefore come at 74, the first moving flag-3 tick.
            realWindow.Append(HoldReal(builder, cars, packet, 0, HoldRealAState, HoldRealAPos,
                ref now, null, int.MaxValue, null));
            HoldSeg(realWindow, builder, cars, packet, 0, ref now, 2, 30, 0.085180715f, 0f, null);
            HoldSeg(realWindow, builder, cars, packet, 0, ref now, 3, 10, 0.0856f, 0.0005f, null);
            HoldSeg(realWindow, builder, cars, packet, 0, ref now, 0, 30, 0.20f, 0f, null);
            if (packet.Entries[0].PitCount != 1 || realWindow.ToString().IndexOf('X') != 74)
            {
                LogFailure("pit_count on the real window A must be 1 with the exiting "
                    + "only at the departure, got " + packet.Entries[0].PitCount + " "
                    + realWindow);
                return false;
            }

            builder = HoldBuilder(out packet, out cars, isPlayer: false);
            now = 0L;
            realWindow.Clear();
            HoldSeg(realWindow, builder, cars, packet, 0, ref now, 0, 5, 0.10f, 0f, null);
            // Mirrors the immobile trace for an opponent car. The stop still counts once, even
            // though flag 2 lasted only 4 ticks.
            HoldSeg(realWindow, builder, cars, packet, 0, ref now, 1, 10, 0.195f, 0.0005f, null);
            HoldSeg(realWindow, builder, cars, packet, 0, ref now, 2, 4, 0.20f, 0f, null);
            HoldSeg(realWindow, builder, cars, packet, 0, ref now, 3, 23, 0.20f, 0f, null);
            HoldSeg(realWindow, builder, cars, packet, 0, ref now, 3, 10, 0.2005f, 0.0005f, null);
            HoldSeg(realWindow, builder, cars, packet, 0, ref now, 0, 30, 0.30f, 0f, null);
            // At 0.1 s per tick, the 4 flag-2 ticks are 0.4 s, and those 4 plus the 23 stationary
            // flag-3 ticks are the 2.7 s named in the message.
            if (packet.Entries[0].PitCount != 1)
            {
                LogFailure("pit_count of a stop whose raw `in` lasted 0.4 s but whose "
                    + "car stayed 2.7 s must be 1, got " + packet.Entries[0].PitCount + " " + realWindow);
                return false;
            }

            // Reset forgets the hold as it forgets everything else.
            builder = HoldBuilder(out packet, out cars, isPlayer: false);
            now = 0L;
            var resetWindow = new StringBuilder();
            HoldSeg(resetWindow, builder, cars, packet, 0, ref now, 2, 3, 0.40f, 0f, null);
            HoldSeg(resetWindow, builder, cars, packet, 0, ref now, 3, 1, 0.40f, 0f, null);
            builder.Reset();
            HoldSeg(resetWindow, builder, cars, packet, 0, ref now, 3, 1, 0.40f, 0f, null);
            // Before Reset the stationary flag-3 tick reads I. After Reset the same tick reads N,
            // because no hold is remembered.
            if (!HoldExpect("Reset forgets the hold", resetWindow.ToString(), "IIIIN"))
            {
                return false;
            }

            // The hold must not allocate, however long the stop lasts.
            builder = HoldBuilder(out packet, out cars, isPlayer: false);
            now = 0L;
            // One flag-2 tick at 0.40 puts car 0 into the hold before anything is measured.
            HoldTick(builder, cars, packet, 0, 2, 0.40f, null, ref now);
            CarInput stationary = cars[0];
            SetPitFlags(ref stationary, 3);
            stationary.TrackPos = 0.40f;
            // This first flag-3 call comes before the GC reading, so its work falls outside the
            // measured span.
            builder.ResolvePitState(0, stationary);
            long before = GC.GetAllocatedBytesForCurrentThread();
            for (int tick = 0; tick < 100000; tick++)
            {
                builder.ResolvePitState(0, stationary);
            }
            long allocated = GC.GetAllocatedBytesForCurrentThread() - before;
            // The 100000 calls together may allocate at most 512 bytes on this thread, far less
            // than even one byte per call.
            if (allocated > 512)
            {
                LogFailure("pit_state hold allocates " + allocated + " bytes over 100000 calls");
                return false;
            }
            return true;
        }

        /// <summary>
        /// Builds a fresh builder and gives one flag-2 tick at from, then one flag-3 tick at to. Only
        /// the second tick's state character is checked.
        /// </summary>
        private static bool HoldBoundary(string name, float from, float to, char expected)
        {
            // Each boundary case gets its own opponent builder, so it starts with no hold and at
            // time 0.
            var builder = HoldBuilder(out LeaderboardPacket packet, out CarInput[] cars, isPlayer: false);
            long now = 0L;
            // The flag-2 tick at from sets the reference position, and the flag-3 tick at to is
            // judged by its distance from it.
            HoldTick(builder, cars, packet, 0, 2, from, null, ref now);
            char measured = HoldTick(builder, cars, packet, 0, 3, to, null, ref now);
            if (measured != expected)
            {
                LogFailure("pit_state hold, boundary " + name + ": got " + measured + ", expected " + expected);
                return false;
            }
            return true;
        }
    }
}
