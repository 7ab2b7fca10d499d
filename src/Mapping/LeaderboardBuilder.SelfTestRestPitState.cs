/*
 * Runs self-checks for the leaderboard builder: a series of pit-state scenarios, followed by
 * checks of the bytes that the packet and entry serializers write. Each pit scenario gets a fresh
 * builder, packet and car array from HoldBuilder. It then drives car 0 through runs of ticks with
 * HoldSeg, HoldTick or HoldReal, which add characters to a shared StringBuilder, and compares the
 * result with an expected string through HoldExpect. The time t is passed by reference, so each
 * run of ticks continues from where the previous one stopped. The wire checks serialize into a
 * MsgPackWriter and compare its Buffer with expected bytes, reporting the first mismatch through
 * LogFailure.
 */
using DorriVio.Packets;

namespace DorriVio.Mapping
{
	internal sealed partial class LeaderboardBuilder
	{
		/// <summary>
		/// Returns false at the first scenario whose sequence or pit count does not match, and true
		/// only after every scenario has passed.
		/// </summary>
		private static bool SelfTestRestPitState()
		{
			LeaderboardPacket pkt;
			CarInput[] cars;
			long t;
			// Every scenario starts from its own builder and time zero, so no pit state carries
			// over from one case to the next.
			LeaderboardBuilder b = HoldBuilder(out pkt, out cars, false);
			t = 0;

			// One character is appended per tick. Here the tick counts 2+3+5+5+3 = 18 match the 18
			// characters expected below.
			var seq = new System.Text.StringBuilder();
			// After ref t come an integer state, a tick count, a start position, a per-tick step
			// and a nullable pit state. The step is added to the position on each tick, as the
			// start position used in the streak loop further down shows.
			HoldSeg(seq, b, cars, pkt, 0, ref t, 0, 2, 0.100f, 0.000f, null);
			HoldSeg(seq, b, cars, pkt, 0, ref t, 1, 3, 0.195f, 0.0005f, null);
			HoldSeg(seq, b, cars, pkt, 0, ref t, 1, 5, 0.200f, 0.000f, LmuPitState.Stopped);
			HoldSeg(seq, b, cars, pkt, 0, ref t, 1, 5, 0.200f, 0.000f, null);
			HoldSeg(seq, b, cars, pkt, 0, ref t, 1, 3, 0.200f, 0.000f, LmuPitState.None);
			if (!HoldExpect("STOPPED, then stale, then NONE at rest", seq.ToString(),
				"OO" + Repeat('N', 3) + Repeat('I', 13)))
				return false;

			b = HoldBuilder(out pkt, out cars, false);
			t = 0;
			seq.Clear();
			HoldSeg(seq, b, cars, pkt, 0, ref t, 2, 3, 0.200f, 0.000f, LmuPitState.Stopped);
			HoldSeg(seq, b, cars, pkt, 0, ref t, 3, 1, 0.2003f, 0.000f, LmuPitState.Stopped);
			HoldSeg(seq, b, cars, pkt, 0, ref t, 3, 3, 0.2003f, 0.000f, LmuPitState.Stopped);
			HoldSeg(seq, b, cars, pkt, 0, ref t, 3, 2, 0.2003f, 0.000f, LmuPitState.Exiting);
			HoldSeg(seq, b, cars, pkt, 0, ref t, 3, 2, 0.2003f, 0.000f, LmuPitState.Stopped);
			// A raw state of 3 does not re-arm the visit. Neither a later STOPPED nor a STOPPED
			// after Exiting brings the car back from X to I.
			if (!HoldExpect("raw in, then STOPPED and movement, no re-arming in the visit",
				seq.ToString(), "IIIXXXXXXXX"))
				return false;

			b = HoldBuilder(out pkt, out cars, false);
			t = 0;
			seq.Clear();
			HoldSeg(seq, b, cars, pkt, 0, ref t, 1, 3, 0.200f, 0.000f, LmuPitState.Stopped);
			HoldSeg(seq, b, cars, pkt, 0, ref t, 2, 3, 0.200f, 0.000f, LmuPitState.Stopped);
			HoldSeg(seq, b, cars, pkt, 0, ref t, 3, 2, 0.200f, 0.000f, LmuPitState.Stopped);
			HoldSeg(seq, b, cars, pkt, 0, ref t, 3, 4, 0.2005f, 0.0005f, LmuPitState.Stopped);
			if (!HoldExpect("REST arms, SimHub confirms, departure with REST still STOPPED",
				seq.ToString(), "IIIIIIIIXXXX"))
				return false;

			// A null start position marks ticks without a position. The raw state 2 alone is
			// enough to begin the visit here.
			b = HoldBuilder(out pkt, out cars, false);
			t = 0;
			seq.Clear();
			HoldSeg(seq, b, cars, pkt, 0, ref t, 2, 3, null, 0.000f, LmuPitState.Stopped);
			HoldSeg(seq, b, cars, pkt, 0, ref t, 3, 3, 0.200f, 0.000f, LmuPitState.Stopped);
			HoldSeg(seq, b, cars, pkt, 0, ref t, 3, 4, 0.2005f, 0.0005f, LmuPitState.Stopped);
			if (!HoldExpect("raw in without a position, then REST still STOPPED",
				seq.ToString(), "IIIXXXXXXX"))
				return false;

			// A single tick without a position in the middle of the stop must not break the visit.
			// The expected string has 5 I, one for each tick up to and including that gap.
			b = HoldBuilder(out pkt, out cars, false);
			t = 0;
			seq.Clear();
			HoldSeg(seq, b, cars, pkt, 0, ref t, 2, 3, 0.200f, 0.000f, LmuPitState.Stopped);
			HoldSeg(seq, b, cars, pkt, 0, ref t, 3, 2, 0.200f, 0.000f, LmuPitState.Stopped);
			HoldSeg(seq, b, cars, pkt, 0, ref t, 3, 1, null, 0.000f, LmuPitState.Stopped);
			HoldSeg(seq, b, cars, pkt, 0, ref t, 3, 6, 0.2005f, 0.0005f, LmuPitState.Stopped);
			if (!HoldExpect("raw in, one tick without a position, departure with REST still STOPPED",
				seq.ToString(), "IIIIIXXXXXXX"))
				return false;

			// Same gap as the previous case, but only STOPPED with state 1 drives the visit, with
			// no raw state 2.
			b = HoldBuilder(out pkt, out cars, false);
			t = 0;
			seq.Clear();
			HoldSeg(seq, b, cars, pkt, 0, ref t, 1, 3, 0.200f, 0.000f, LmuPitState.Stopped);
			HoldSeg(seq, b, cars, pkt, 0, ref t, 1, 1, null, 0.000f, LmuPitState.Stopped);
			HoldSeg(seq, b, cars, pkt, 0, ref t, 1, 4, 0.2005f, 0.0005f, LmuPitState.Stopped);
			if (!HoldExpect("REST alone, one tick without a position",
				seq.ToString(), "IIIXXXXX"))
				return false;

			b = HoldBuilder(out pkt, out cars, false);
			t = 0;
			seq.Clear();
			HoldSeg(seq, b, cars, pkt, 0, ref t, 2, 2, 0.200f, 0.000f, LmuPitState.Stopped);
			HoldSeg(seq, b, cars, pkt, 0, ref t, 3, 1, 0.2005f, 0.000f, LmuPitState.Stopped);
			HoldSeg(seq, b, cars, pkt, 0, ref t, 0, 1, 0.300f, 0.000f, LmuPitState.Stopped);
			HoldSeg(seq, b, cars, pkt, 0, ref t, 1, 3, 0.400f, 0.000f, LmuPitState.Stopped);
			if (!HoldExpect("a new visit after out is advanced by REST again",
				seq.ToString(), "IIXOIII"))
				return false;

			// The first run has no pit state. After Reset the builder must treat the STOPPED run
			// that follows as a new visit.
			b = HoldBuilder(out pkt, out cars, false);
			t = 0;
			seq.Clear();
			HoldSeg(seq, b, cars, pkt, 0, ref t, 2, 2, 0.200f, 0.000f, null);
			b.Reset();
			HoldSeg(seq, b, cars, pkt, 0, ref t, 1, 3, 0.200f, 0.000f, LmuPitState.Stopped);
			if (!HoldExpect("Reset forgets the confirmation of the visit",
				seq.ToString(), "IIIII"))
				return false;

			b = HoldBuilder(out pkt, out cars, false);
			t = 0;
			seq.Clear();
			HoldSeg(seq, b, cars, pkt, 0, ref t, 1, 3, 0.200f, 0.000f, LmuPitState.Stopped);
			HoldSeg(seq, b, cars, pkt, 0, ref t, 1, 2, 0.201f, 0.0005f, LmuPitState.None);
			HoldSeg(seq, b, cars, pkt, 0, ref t, 1, 3, 0.203f, 0.000f, LmuPitState.Stopped);
			if (!HoldExpect("REST shows NONE, then a new STOPPED in the same visit",
				seq.ToString(), "IIIXXIII"))
				return false;

			b = HoldBuilder(out pkt, out cars, false);
			t = 0;
			seq.Clear();
			HoldSeg(seq, b, cars, pkt, 0, ref t, 1, 6, 0.200f, 0.0005f, LmuPitState.Stopped);
			HoldSeg(seq, b, cars, pkt, 0, ref t, 1, 4, 0.20259f, 0.00009f, LmuPitState.Exiting);
			if (!HoldExpect("STOPPED follows a rolling car, REST leaving STOPPED freezes it",
				seq.ToString(), "IIIIIIIIXX"))
				return false;

			b = HoldBuilder(out pkt, out cars, false);
			t = 0;
			seq.Clear();
			HoldSeg(seq, b, cars, pkt, 0, ref t, 1, 3, 0.200f, 0.000f, LmuPitState.Stopped);
			HoldSeg(seq, b, cars, pkt, 0, ref t, 1, 2, 0.2003f, 0.0003f, null);
			HoldSeg(seq, b, cars, pkt, 0, ref t, 1, 3, 0.2009f, 0.0003f, LmuPitState.Stopped);
			HoldSeg(seq, b, cars, pkt, 0, ref t, 1, 2, 0.2015f, 0.0003f, LmuPitState.None);
			if (!HoldExpect("stale then STOPPED again after the car drove off",
				seq.ToString(), "IIIXXXXXXX"))
				return false;

			// A drive-through: the car rolls at 0.0020 per tick and reports STOPPED for only three
			// ticks. That must show III but leave PitCount at 0.
			b = HoldBuilder(out pkt, out cars, false);
			t = 0;
			seq.Clear();
			HoldSeg(seq, b, cars, pkt, 0, ref t, 0, 5, 0.100f, 0.000f, null);
			HoldSeg(seq, b, cars, pkt, 0, ref t, 1, 20, 0.200f, 0.0020f, null);
			HoldSeg(seq, b, cars, pkt, 0, ref t, 1, 3, 0.240f, 0.0020f, LmuPitState.Stopped);
			HoldSeg(seq, b, cars, pkt, 0, ref t, 1, 20, 0.246f, 0.0020f, LmuPitState.Exiting);
			HoldSeg(seq, b, cars, pkt, 0, ref t, 0, 30, 0.300f, 0.000f, null);
			if (!HoldExpect("drive-through with a fugitive STOPPED", seq.ToString(),
				Repeat('O', 5) + Repeat('N', 20) + "III" + Repeat('X', 20) + Repeat('O', 30))
				|| pkt.Entries[0].PitCount != 0)
				return false;
			// Runs the same drive-through on both sides of a threshold. 20 ticks of STOPPED must
			// leave PitCount at 0, while 21 ticks must count one pit.
			for (int streak = 20; streak <= 21; streak++)
			{
				b = HoldBuilder(out pkt, out cars, false);
				t = 0;
				seq.Clear();
				HoldSeg(seq, b, cars, pkt, 0, ref t, 0, 5, 0.100f, 0.000f, null);
				HoldSeg(seq, b, cars, pkt, 0, ref t, 1, 20, 0.200f, 0.0020f, null);
				HoldSeg(seq, b, cars, pkt, 0, ref t, 1, streak, 0.240f, 0.0020f, LmuPitState.Stopped);
				// Continues from where the STOPPED run ended. For example, 20 ticks at 0.0020 from
				// 0.240 end at 0.280, so the position does not jump.
				HoldSeg(seq, b, cars, pkt, 0, ref t, 1, 20, 0.240f + 0.0020f * streak, 0.0020f, LmuPitState.Exiting);
				HoldSeg(seq, b, cars, pkt, 0, ref t, 0, 30, 0.300f, 0.000f, null);
				if (!HoldExpect("rolling car, STOPPED for " + streak + " ticks", seq.ToString(),
					Repeat('O', 5) + Repeat('N', 20) + Repeat('I', streak) + Repeat('X', 20) + Repeat('O', 30))
					|| pkt.Entries[0].PitCount != (streak == 20 ? 0 : 1))
				{
					// Either the sequence or the pit count failed. Only the pit count is logged
					// here; a sequence mismatch is left to HoldExpect.
					LogFailure("pit_count after " + streak + " ticks of STOPPED on a rolling car: got "
						+ pkt.Entries[0].PitCount + ", expected " + (streak == 20 ? 0 : 1));
					return false;
				}
			}

			// The stop is never confirmed by state 2, yet 25 ticks of STOPPED at rest must still
			// count one pit. GetValueOrDefault makes a null PitCount fail the check as 0.
			b = HoldBuilder(out pkt, out cars, false);
			t = 0;
			seq.Clear();
			HoldSeg(seq, b, cars, pkt, 0, ref t, 0, 5, 0.100f, 0.000f, null);
			HoldSeg(seq, b, cars, pkt, 0, ref t, 1, 10, 0.195f, 0.0005f, null);
			HoldSeg(seq, b, cars, pkt, 0, ref t, 1, 25, 0.200f, 0.000f, LmuPitState.Stopped);
			HoldSeg(seq, b, cars, pkt, 0, ref t, 1, 5, 0.20009f, 0.00009f, LmuPitState.Exiting);
			HoldSeg(seq, b, cars, pkt, 0, ref t, 1, 10, 0.201f, 0.0020f, LmuPitState.None);
			HoldSeg(seq, b, cars, pkt, 0, ref t, 0, 30, 0.300f, 0.000f, null);
			if (!HoldExpect("short stop never confirmed by SimHub", seq.ToString(),
				Repeat('O', 5) + Repeat('N', 10) + Repeat('I', 25) + "IIXXX" + Repeat('X', 10) + Repeat('O', 30))
				|| pkt.Entries[0].PitCount.GetValueOrDefault() != 1)
				return false;

			// Every recorded position in HoldRealCPos is paired with state 1.
			var states = new int[HoldRealCPos.Length];
			for (int k = 0; k < states.Length; k++)
				states[k] = 1;
			// Each pass starts STOPPED at a later tick, to show that the outcome does not depend
			// on when the pit state first arrives.
			var stoppedFrom = new int[] { 0, 5, 10, 16 };
			for (int r = 0; r < stoppedFrom.Length; r++)
			{
				b = HoldBuilder(out pkt, out cars, true);
				t = 0;
				seq.Clear();
				for (int i = 0; i < states.Length; i++)
					seq.Append(HoldTick(b, cars, pkt, 0, states[i], HoldRealCPos[i],
						i < stoppedFrom[r] ? (LmuPitState?)null : LmuPitState.Stopped, ref t));
				// int.MaxValue and null go to the first recorded run, while 36 and Exiting go to
				// the second. Their meaning lies inside HoldReal.
				seq.Append(HoldReal(b, cars, pkt, 0, HoldRealAState, HoldRealAPos, ref t, LmuPitState.Stopped, int.MaxValue, null));
				HoldSeg(seq, b, cars, pkt, 0, ref t, 2, 124, 0.085180715f, 0f, LmuPitState.Stopped);
				seq.Append(HoldReal(b, cars, pkt, 0, HoldRealBState, HoldRealBPos, ref t, LmuPitState.Stopped, 36, LmuPitState.Exiting));
				if (!HoldExpect("real stop of the player, STOPPED from tick " + stoppedFrom[r], seq.ToString(),
					Repeat('N', stoppedFrom[r]) + Repeat('I', states.Length - stoppedFrom[r] + 39 + 124 + 51)
					+ Repeat('X', 13)))
					return false;
			}

			b = HoldBuilder(out pkt, out cars, false);
			t = 0;
			seq.Clear();
			HoldSeg(seq, b, cars, pkt, 0, ref t, 2, 2, 0.400f, 0.000f, LmuPitState.None);
			// seq is not cleared before the next builder, so the check below covers both
			// builders. "IIX" comes from this one, then "NNNNN" from the next.
			HoldSeg(seq, b, cars, pkt, 0, ref t, 3, 1, 0.500f, 0.000f, LmuPitState.Unknown);

			b = HoldBuilder(out pkt, out cars, false);
			t = 0;
			HoldSeg(seq, b, cars, pkt, 0, ref t, 1, 3, 0.400f, 0.000f, LmuPitState.None);
			HoldSeg(seq, b, cars, pkt, 0, ref t, 1, 2, 0.400f, 0.000f, LmuPitState.Unknown);
			// The expected string holds both runs: IIX from the first builder, NNNNN from the second
			// builder.
			if (!HoldExpect("NONE with the raw in, unknown name", seq.ToString(),
				"IIXNNNNN"))
				return false;

			// Raw states alone, with no pit state: state 1 gives N, state 2 starts the visit, and
			// state 3 after it gives X.
			b = HoldBuilder(out pkt, out cars, false);
			t = 0;
			seq.Clear();
			HoldSeg(seq, b, cars, pkt, 0, ref t, 1, 3, 0.400f, 0.000f, null);
			HoldSeg(seq, b, cars, pkt, 0, ref t, 2, 2, 0.400f, 0.000f, null);
			HoldSeg(seq, b, cars, pkt, 0, ref t, 3, 2, 0.500f, 0.000f, null);
			if (!HoldExpect("not joined", seq.ToString(),
				"NNNIIXX"))
				return false;

			// STOPPED while the state is 0, or on a tick with no position, must never produce I.
			b = HoldBuilder(out pkt, out cars, false);
			t = 0;
			seq.Clear();
			HoldSeg(seq, b, cars, pkt, 0, ref t, 0, 2, 0.400f, 0.000f, LmuPitState.Stopped);
			HoldSeg(seq, b, cars, pkt, 0, ref t, 1, 2, null, 0.000f, LmuPitState.Stopped);
			if (!HoldExpect("STOPPED out of the lane / without a position", seq.ToString(),
				"OONN"))
				return false;

			b = HoldBuilder(out pkt, out cars, false);
			// With a fresh snapshot, a STOPPED seen on a tick with no position is held. The next
			// tick that has a position can then use it, giving "NI". The stale case below gives
			// "NN".
			b.RestSnapshotFresh = true;
			t = 0;
			seq.Clear();
			HoldSeg(seq, b, cars, pkt, 0, ref t, 1, 1, null, 0.000f, LmuPitState.Stopped);
			HoldSeg(seq, b, cars, pkt, 0, ref t, 1, 1, 0.400f, 0.000f, null);
			if (!HoldExpect("held STOPPED (fresh snapshot, join failed)", seq.ToString(),
				"NI"))
				return false;
			// The same two ticks as the fresh case above. With a stale snapshot the STOPPED is
			// dropped, so the tick with a position stays N.
			b = HoldBuilder(out pkt, out cars, false);
			b.RestSnapshotFresh = false;
			t = 0;
			seq.Clear();
			HoldSeg(seq, b, cars, pkt, 0, ref t, 1, 1, null, 0.000f, LmuPitState.Stopped);
			HoldSeg(seq, b, cars, pkt, 0, ref t, 1, 1, 0.400f, 0.000f, null);
			if (!HoldExpect("STOPPED not held on a stale snapshot", seq.ToString(),
				"NN"))
				return false;
			// Fresh snapshot again, but time moves on between the two ticks.
			b = HoldBuilder(out pkt, out cars, false);
			b.RestSnapshotFresh = true;
			t = 0;
			seq.Clear();
			HoldSeg(seq, b, cars, pkt, 0, ref t, 1, 1, null, 0.000f, LmuPitState.Stopped);
			// Advancing the clock by a full RestHoldMs makes the held STOPPED expire before the
			// tick with a position, so the result matches the stale case.
			t += RestHoldMs;
			HoldSeg(seq, b, cars, pkt, 0, ref t, 1, 1, 0.400f, 0.000f, null);
			if (!HoldExpect("STOPPED held for 3 s only", seq.ToString(),
				"NN"))
				return false;

			return true;
		}

		/// <summary>
		/// Drives car 0 through a script of (state, tick count) pairs, calling BuildLeaderboard
		/// once per tick at 100 ms steps. It returns the time after the last tick. For example, {2,
		/// 3} starting at 0 builds at 0, 100 and 200 and returns 300.
		/// </summary>
		private static long RunPitScript(LeaderboardBuilder builder, CarInput[] cars,
			LeaderboardPacket pkt, int[] script, long startMs)
		{
			long t = startMs;
			// Steps over the script two elements at a time. A trailing odd element has no count
			// and is ignored.
			for (int s = 0; s + 1 < script.Length; s += 2)
			{
				SetPitFlags(ref cars[0], script[s]);
				for (int i = 0; i < script[s + 1]; i++)
				{
					builder.BuildLeaderboard(cars, cars.Length, pkt, t);
					t += 100;
				}
			}
			return t;
		}

		/// <summary>
		/// Maps a small state code to flags: 0 means out of the pit lane, 1 means in the lane, and
		/// 2 means in the pit and standing still. Any other nonzero value, such as 3, sets only
		/// InPitLane.
		/// </summary>
		private static void SetPitFlags(ref CarInput car, int state)
		{
			car.InPitLane = state != 0;
			car.InPit = state == 2;
			car.StandingStill = state == 2;
		}

		/// <summary>
		/// Checks the exit-traffic keys at the end of a serialized packet: their bytes, the raising
		/// of a low total, and leaving the keys out when the count is zero.
		/// </summary>
		private static bool SelfTestExitTrafficWire()
		{
			var pkt = new LeaderboardPacket();
			pkt.Clear();
			pkt.ExitTrafficIdx[0] = 7;
			pkt.ExitTrafficIdx[1] = 3;
			pkt.ExitTrafficCount = 2;
			pkt.ExitTrafficTotal = 6;

			var w = new Net.MsgPackWriter();
			pkt.Serialize(w, 5u);
			// keys 7 and 8: a two element array with indices 7 and 3, then integer 6
			byte[] want = new byte[] { 0x07, 0x92, 0x07, 0x03, 0x08, 0x06 };
			// The expected bytes are compared against the end of the buffer, so the buffer must be
			// at least that long and start with the expected header.
			if (w.Buffer[0] != 0x85 || w.Length < want.Length)
			{
				LogFailure("exit_traffic_count: header 0x" + w.Buffer[0].ToString("x2") +
					", " + w.Length + " bytes");
				return false;
			}
			for (int j = 0; j < want.Length; j++)
				if (w.Buffer[w.Length - want.Length + j] != want[j])
				{
					LogFailure("exit_traffic_count: tail byte " + j + " is 0x" +
						w.Buffer[w.Length - want.Length + j].ToString("x2"));
					return false;
				}

			// a total below the shown count is raised to it
			pkt.ExitTrafficTotal = 0;
			// With count 2 and total 0, the last written byte must be 2, not 0.
			w.Reset();
			pkt.Serialize(w, 5u);
			if (w.Buffer[w.Length - 1] != 0x02)
			{
				LogFailure("exit_traffic_count: a total below the shown count must be raised to it");
				return false;
			}

			// no count, keys 7 and 8 omitted
			pkt.Clear();
			pkt.ExitTrafficTotal = 9;
			w.Reset();
			pkt.Serialize(w, 5u);
			// With count 0 and total 9, the map header must be 0x83: neither key 7 nor key 8 is
			// written.
			if (w.Buffer[0] != 0x83)
			{
				LogFailure("exit_traffic_count: keys 7 and 8 must be left out with no count, header 0x" +
					w.Buffer[0].ToString("x2"));
				return false;
			}
			return true;
		}

		/// <summary>
		/// Checks the exact bytes of one entry with a known set of fields, then checks that
		/// is_class_best = false and last_pit_lap = null each drop their key, and finally checks
		/// the top-level ahead and behind keys.
		/// </summary>
		private static bool SelfTestWireKeys()
		{
			var e = new LeaderboardPacket.Entry();
			e.Clear();
			e.Idx = 1;
			e.CarNumber = "7";
			e.ClassId = 0;
			e.Laps = 3;
			e.IsPlayer = false;
			e.IsConnected = true;
			e.GapLeaderMs = 1000;
			e.PosGainClass = -5;
			e.Penalties = 3;
			e.LastPitLap = 15;
			e.IsClassBest = true;

			var w = new Net.MsgPackWriter();
			// The entry is expected to serialize to exactly these 26 bytes, header included.
			e.Serialize(w);
			byte[] want = new byte[] { 0x8b, 0x01, 0x01, 0x02, 0xa1, 0x37, 0x03, 0x00, 0x08, 0x03, 0x14,
				0xc2, 0x18, 0xc3, 0x19, 0xcd, 0x03, 0xe8, 0x1a, 0xfb, 0x1b, 0x03, 0x1c, 0x0f, 0x1d, 0xc3 };
			if (w.Length != want.Length) { LogFailure("entries[] wire keys: " + w.Length + " bytes, expected " + want.Length); return false; }
			for (int i = 0; i < want.Length; i++)
				if (w.Buffer[i] != want[i]) { LogFailure("entries[] wire keys: byte " + i + " is 0x" + w.Buffer[i].ToString("x2") + ", expected 0x" + want[i].ToString("x2")); return false; }

			e.IsClassBest = false;
			w.Reset();
			e.Serialize(w);
			// Clearing IsClassBest drops one key/value pair, two bytes here. The log messages
			// expect the header to drop by one, from 0x8b to 0x8a.
			int shorter = want.Length - 2;
			if (w.Length != shorter) { LogFailure("entries[] wire keys: is_class_best = false, " + w.Length + " bytes, expected " + shorter); return false; }
			if (w.Buffer[0] != 0x8a) { LogFailure("entries[] wire keys: is_class_best = false must omit key 29, got header 0x" + w.Buffer[0].ToString("x2")); return false; }
			// Starts at index 1 to skip the header. The rest can match a prefix of want because
			// the omitted pair is the last one in it.
			for (int i = 1; i < shorter; i++)
				if (w.Buffer[i] != want[i]) { LogFailure("entries[] wire keys: is_class_best = false, byte " + i + " is 0x" + w.Buffer[i].ToString("x2") + ", expected 0x" + want[i].ToString("x2")); return false; }

			// last_pit_lap null omits key 28
			e.LastPitLap = null;
			w.Reset();
			e.Serialize(w);
			// With both flags cleared, the last two pairs are dropped (4 bytes), and the log
			// messages expect header 0x89.
			int notPitted = want.Length - 4;
			if (w.Length != notPitted) { LogFailure("entries[] wire keys: last_pit_lap = nil, " + w.Length + " bytes, expected " + notPitted); return false; }
			if (w.Buffer[0] != 0x89) { LogFailure("entries[] wire keys: last_pit_lap = nil must omit key 28, got header 0x" + w.Buffer[0].ToString("x2")); return false; }
			for (int i = 1; i < notPitted; i++)
				if (w.Buffer[i] != want[i]) { LogFailure("entries[] wire keys: last_pit_lap = nil, byte " + i + " is 0x" + w.Buffer[i].ToString("x2") + ", expected 0x" + want[i].ToString("x2")); return false; }

			// the ahead and behind indices are keys 3 and 4, a cleared packet writes neither
			var p = new LeaderboardPacket();
			p.AheadIdx = 5;
			p.BehindIdx = 9;
			var wp = new Net.MsgPackWriter();
			// The packet is not cleared before serializing, and the exact byte table below fixes
			// the order and values of all its keys.
			p.Serialize(wp, 0u);
			byte[] wantP = new byte[] { 0x85, 0x00, 0x00, 0x01, 0x90, 0x02, 0x90, 0x03, 0x05, 0x04, 0x09 };
			if (wp.Length != wantP.Length) { LogFailure("Leaderboard top-level wire keys: " + wp.Length + " bytes, expected " + wantP.Length); return false; }
			for (int i = 0; i < wantP.Length; i++)
				if (wp.Buffer[i] != wantP[i]) { LogFailure("Leaderboard top-level wire keys: byte " + i + " is 0x" + wp.Buffer[i].ToString("x2") + ", expected 0x" + wantP[i].ToString("x2")); return false; }

			// After Clear, neither target is set, and the log message expects a 3-key header.
			p.Clear();
			wp.Reset();
			p.Serialize(wp, 0u);
			if (wp.Buffer[0] != 0x83) { LogFailure("Leaderboard top-level wire keys: expected a 3-key fixmap (0x83) with no targets, got 0x" + wp.Buffer[0].ToString("x2")); return false; }
			return true;
		}
	}
}
