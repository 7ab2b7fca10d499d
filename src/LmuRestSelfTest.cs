/*
 * Runs in-process checks on the REST parsing and derivation code, using hand-built JSON bodies and
 * explicit millisecond timestamps instead of a clock, so every freshness boundary can be hit
 * exactly. SelfTest runs the check groups in a fixed order and stops at the first one that returns
 * false. Each group logs one error through Fail and returns false at its first broken expectation.
 * Builder methods produce bodies that the LmuRestParser entry points turn into snapshots. Those
 * snapshots then flow into the stop estimator, fuel capacity, pit stop, join, pit box and pit menu
 * code, and into MsgPackWriter for the wire checks. Stateful objects such as the stop estimator
 * are reused across steps within a group, so the order of calls inside a group matters.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Globalization;
using System.Text;
using DorriVio.Mapping;
using DorriVio.Net;
using DorriVio.Packets;
using Newtonsoft.Json.Linq;
using SimHub;
#pragma warning disable 1591
namespace DorriVio
{
    /// <summary>
    /// Self-test of the LMU REST client: parse, freeze rules, drive-through state machine,
    /// endpoint down, fuel-capacity estimation. No HTTP and no network — the same methods
    /// the plugin thread calls.
    /// </summary>
    internal static class LmuRestSelfTest
    {
        /// <summary>
        /// Three estimate bodies follow one stop: 31.50798 s before the lane entry, 16.7 s while
        /// stopped, and all zeros afterwards. The freeze checks expect 31.50798 to persist through
        /// the lane even as the later bodies arrive.
        /// </summary>
        private const string EstimateBeforeEntry = "{\"brakeDucts\":0.0,\"brakes\":0.0,\"damage\":0.0,\"driverSwap\":0.0,\"fuel\":13.710712432861328,\"penalties\":0.0,\"tires\":12.0,\"total\":31.50798225402832,\"ve\":19.50798225402832}";
        private const string EstimateDuringStop = "{\"brakeDucts\":0.0,\"brakes\":0.0,\"damage\":0.0,\"driverSwap\":0.0,\"fuel\":2.000001907348633,\"penalties\":0.0,\"tires\":12.0,\"total\":16.73541259765625,\"ve\":4.73541259765625}";
        private const string EstimateAfterStop = "{\"brakeDucts\":0.0,\"brakes\":0.0,\"damage\":0.0,\"driverSwap\":0.0,\"fuel\":0.0,\"penalties\":0.0,\"tires\":0.0,\"total\":0.0,\"ve\":0.0}";
        /// <summary>
        /// This body has every field except total, so the parser must still return no estimate for
        /// it.
        /// </summary>
        private const string EstimateNoTotal = "{\"brakeDucts\":0.0,\"brakes\":0.0,\"damage\":0.0,\"driverSwap\":0.0,\"fuel\":13.7,\"penalties\":0.0,\"tires\":12.0,\"ve\":19.5}";
        /// <summary>
        /// Session info whose lapDistance of 4083.45 m is the divisor in the pit-box fraction
        /// check. maximumLaps sits at the 32-bit unsigned maximum, and the parser must accept the
        /// body with that large integer present.
        /// </summary>
        private const string SessionInfoAtlanta = "{\"lapDistance\":4083.454345703125,\"maximumLaps\":4294967295,\"trackName\":\"Test Circuit\",\"trackTemp\":33.7}";
        private const string WetNew = "{\"isUsed\":false,\"text\":\"Neuf Mouill\\u00e9 \",\"type\":\"Wet\"}";
        private const string MediumUsed85 = "{\"isUsed\":true,\"text\":\"Us\\u00e9 Medium  85%\",\"type\":\"Medium\"}";

        /// <summary>
        /// Builds a game-state body around one PitState value and keeps every other field fixed, so
        /// only the pit state varies between steps. A null pitState writes a JSON null, which the
        /// parser must treat as no snapshot at all.
        /// </summary>
        private static string GameState(string pitState) =>
            "{\"MultiStintState\":\"DRIVING\",\"PitEntryDist\":203.286376953125,\"PitState\":" +
            (pitState == null ? "null" : "\"" + pitState + "\"") +
            ",\"exitGarageState\":\"None\",\"gamePhase\":\"GPHASE_GREEN\",\"inControlOfVehicle\":true," +
            "\"teamVehicleState\":\"IN CONTROL\"}";

        /// <summary>
        /// Builds a small pit menu whose FUEL RATIO row has three settings: 0.01, ratioText and
        /// 9.99. currentSetting picks among them: 1 selects ratioText and 7 lies past the end. The
        /// optional VIRTUAL ENERGY row shifts the ratio row's position, so the row must be found by
        /// name.
        /// </summary>
        private static string Menu(bool virtualEnergy, string ratioText, int currentSetting) =>
            "[{\"PMC Value\":0,\"currentSetting\":2,\"default\":0,\"name\":\"DAMAGE:\",\"settings\":[{\"text\":\"Ne pas répar" +
            "er\"}]}," +
            (virtualEnergy ? "{\"PMC Value\":0,\"currentSetting\":100,\"default\":100,\"name\":\"VIRTUAL ENERGY:\",\"setting" +
             "s\":[{\"text\":\"100% 20 laps\"}]}," : "") +
            "{\"PMC Value\":0,\"currentSetting\":" + currentSetting + ",\"default\":0,\"name\":\"FUEL RATIO:\",\"settings\":" +
            "[{\"text\":\"0.01\"},{\"text\":\"" + ratioText + "\"},{\"text\":\"9.99\"}]},{\"PMC Value\":0,\"currentSetting" +
            "\":0,\"default\":0,\"name\":\"TIRES:\",\"settings\":[{\"text\":\"Aucun changement\"}]}]";

        internal static bool SelfTest()
        {
            // The && chain short-circuits: the first failing group ends the run, later groups are
            // not executed, and exactly one failure reaches the log.
            return ParserTolerance() && Fallback() && FreezeSequence() && DriveThrough() && Health() &&
                   FuelCapacity() && PitStopKeys() && PitBox() && Join() && PitMenu();
        }

        private static void Fail(string message)
        {
            // Logging.Current is SimHub's logger. Every failing check passes through here with a
            // short message naming the check, and the caller then returns false itself.
            Logging.Current.Error("DorriVio: LMU REST self-test FAILED - " + message);
        }

        /// <summary>
        /// The at argument becomes the snapshot's stamp. Every freshness check later compares this
        /// stamp with the now value passed to the consumer.
        /// </summary>
        private static LmuGameState Gs(string state, long at)
        {
            return LmuRestParser.ParseGameState(GameState(state), at);
        }

        private static LmuPitstopEstimate Est(string body, long at)
        {
            return LmuRestParser.ParseEstimate(body, at);
        }

        /// <summary>
        /// Compares a float with a fixed 1e-4 tolerance. A null value never counts as near, so
        /// every Near call also checks presence. The tolerance absorbs the double-to-float rounding
        /// of values such as 31.50798225402832.
        /// </summary>
        private static bool Near(float? v, float expected)
        {
            return v.HasValue && Math.Abs(v.Value - expected) < 1e-4f;
        }

        // ---------------- the JSON tolerances ----------------

        private static bool ParserTolerance()
        {
            // The at value of 7 must come back unchanged in AtMs, which shows the stamp is taken
            // from the caller and not from the body.
            LmuPitstopEstimate e = Est(EstimateBeforeEntry, 7);
            if (e == null || e.AtMs != 7 || Math.Abs(e.TotalS - 31.50798f) > 1e-4f) { Fail("parse: estimate before the entry"); return false; }
            // 0 is a real value, not absent.
            LmuPitstopEstimate zero = Est(EstimateAfterStop, 0);
            // EstimateAfterStop has every field at 0. A total of 0 must still produce an estimate
            // with TotalS 0, whereas every entry of the list below must produce null.
            if (zero == null || zero.TotalS != 0f) { Fail("parse: estimate at 0 is a value (0), not absent"); return false; }
            // Each entry must give null: a missing total, or a total that is a string, null, a
            // boolean, negative or an object. The same holds for a non-object root (an array or
            // bare number), empty, null or malformed text, HTML, and the literal null. The index i
            // in the failure message is the entry's position in this array.
            string[] absentEstimates = new string[] {
                EstimateNoTotal, "{\"total\":\"31.5\"}", "{\"total\":null}", "{\"total\":true}",
                "{\"total\":-1.0}", "{\"total\":{\"x\":1}}", "[1,2]", "31.5", "", null, "{not json", "<html>", "null" };
            for (int i = 0; i < absentEstimates.Length; i++)
            {
                if (Est(absentEstimates[i], 0) != null) { Fail("parse: estimate must be absent for #" + i); return false; }
            }

            // Integers ({"total":12}) as well as floats ({"total":12.0}).
            LmuPitstopEstimate integer = Est("{\"total\":12}", 0);
            // A JSON integer token must be accepted as well as a float: {"total":12} gives 12.
            if (integer == null || integer.TotalS != 12f) { Fail("parse: integer total"); return false; }

            // names and states are parallel arrays: the wire name at position i must map to the
            // enum value at position i.
            string[] names = new string[] { "NONE", "REQUEST", "ENTERING", "SETUP", "STOPPED", "EXITING" };
            LmuPitState[] states = new LmuPitState[] {
                LmuPitState.None, LmuPitState.Request, LmuPitState.Entering,
                LmuPitState.Setup, LmuPitState.Stopped, LmuPitState.Exiting };
            for (int i = 0; i < names.Length; i++)
            {
                LmuGameState g = Gs(names[i], 3);
                // AtMs must echo the 3 passed in for every state, not only for the first one.
                if (g == null || g.PitState != states[i] || g.AtMs != 3) { Fail("parse: game state " + names[i]); return false; }
            }
            // A name the enum does not know still yields a snapshot, with PitState set to Unknown,
            // rather than null. The last step of the freeze sequence relies on this.
            LmuGameState unknown = Gs("SOMETHING_NEW", 0);
            if (unknown == null || unknown.PitState != LmuPitState.Unknown) { Fail("parse: unknown state name"); return false; }

            // Each of these means no snapshot at all: a JSON null PitState, a missing PitState, a
            // numeric PitState, unparseable text and a null body. Contrast the unknown-name case
            // above, which does produce a snapshot.
            if (Gs(null, 0) != null || LmuRestParser.ParseGameState("{\"gamePhase\":\"X\"}", 0) != null ||
                LmuRestParser.ParseGameState("{\"PitState\":3}", 0) != null ||
                LmuRestParser.ParseGameState("garbage", 0) != null || LmuRestParser.ParseGameState(null, 0) != null)
            {
                Fail("parse: game state must be absent (null / missing / wrong type / garbage)"); return false;
            }
            return true;
        }

        // ---------------- fallback: fresh estimate, or absent — never a frozen value ----------------

        private static bool Fallback()
        {
            // The estimator keeps state between calls, so a single instance is used and the calls
            // below are ordered. gs and e are both stamped at 1000.
            LmuRestStopEstimate est = new LmuRestStopEstimate();
            LmuGameState gs = Gs("NONE", 1000);
            LmuPitstopEstimate e = Est(EstimateBeforeEntry, 1000);

            // This is the inclusive 3000 ms boundary. At now 4000 the stamp of 1000 is 3000 ms old
            // and must still read 31.50798. At 4001 the game state is 3001 ms old and the result
            // must be absent.
            if (!Near(est.Update(gs, e, 4000, null, false), 31.50798f)) { Fail("fallback: a 3.0 s old snapshot is still read"); return false; }
            if (est.Update(gs, e, 4001, null, false).HasValue) { Fail("fallback: game state older than 3 s must be absent"); return false; }

            // The game state is fresh at 5000, but the estimate stamped 1000 is 4000 ms old. Each
            // snapshot's age is judged on its own, so this stale estimate alone makes the result
            // absent.
            LmuGameState gsNow = Gs("NONE", 5000);
            if (est.Update(gsNow, e, 5000, null, false).HasValue) { Fail("fallback: estimate older than 3 s must be absent"); return false; }
            // A null game state or a null estimate gives no value, even when the other snapshot is
            // fresh.
            if (est.Update(null, e, 5000, null, false).HasValue || est.Update(gsNow, null, 5000, null, false).HasValue)
            {
                Fail("fallback: no snapshot at all"); return false;
            }

            // The store: both snapshots read back whole and unchanged, and it feeds the state machine.
            LmuRestStore store = new LmuRestStore();
            // A new store holds no snapshot until Publish is called.
            if (store.Estimate != null || store.GameState != null) { Fail("store: starts empty"); return false; }
            // Publish is overloaded by snapshot type, and each snapshot goes into its own slot.
            // The check below expects the same instances back by reference, not copies.
            store.Publish(e);
            store.Publish(gs);
            // The second half feeds a fresh estimator through the store overload of Update at
            // 1500. That is 500 ms after the snapshots' stamp of 1000, so a value must come out.
            if (!Object.ReferenceEquals(store.Estimate, e) || !Object.ReferenceEquals(store.GameState, gs) ||
                !new LmuRestStopEstimate().Update(store, 1500, null, false).HasValue)
            {
                Fail("store: publish / read"); return false;
            }
            // Clear empties both slots. Later groups repeat this publish and clear pair for the
            // menu, repair and standings slots.
            store.Clear();
            if (store.Estimate != null || store.GameState != null) { Fail("store: clear"); return false; }
            return true;
        }

        // ---------------- the freeze sequence, step by step, including the estimate endpoint ceasing ----------------

        private static bool FreezeSequence()
        {
            LmuRestStopEstimate est = new LmuRestStopEstimate();
            // t advances by 1000 ms per step, so each pair of snapshots is fresh when read. Only
            // the deliberate outage further down breaks this.
            long t = 10000;

            // On track (NONE), the value follows the current estimate body.
            if (!Near(est.Update(Gs("NONE", t), Est(EstimateBeforeEntry, t), t, null, false), 31.50798f)) { Fail("freeze: NONE reads"); return false; }

            t += 1000;
            // REQUEST still reads live: 18 here, then 31.50798 on the next step, so a request
            // alone freezes nothing. The last value read before the entry, 31.50798, is the one
            // the lane must keep.
            if (!Near(est.Update(Gs("REQUEST", t), Est("{\"total\":18.0}", t), t, null, false), 18f)) { Fail("freeze: REQUEST reads"); return false; }

            t += 1000;
            if (!Near(est.Update(Gs("REQUEST", t), Est(EstimateBeforeEntry, t), t, null, false), 31.50798f)) { Fail("freeze: REQUEST reads again"); return false; }

            // duringStop and bodies are parallel arrays. Each lane state arrives with a body that
            // keeps changing, down to all zeros at EXITING, yet the expected value stays at the
            // 31.50798 read before ENTERING.
            string[] duringStop = new string[] { "ENTERING", "SETUP", "STOPPED", "EXITING" };
            string[] bodies = new string[] { EstimateBeforeEntry, EstimateBeforeEntry, EstimateDuringStop, EstimateAfterStop };
            for (int i = 0; i < duringStop.Length; i++)
            {
                t += 1000;
                if (!Near(est.Update(Gs(duringStop[i], t), Est(bodies[i], t), t, null, false), 31.50798f))
                {
                    Fail("freeze: " + duringStop[i] + " must keep the value read before"); return false;
                }
            }

            // EXITING with the estimate endpoint gone: the value stays.
            t += 1000;
            // On track a null estimate gives no value, as the fallback group shows. In the lane, a
            // null estimate neither clears nor replaces the frozen figure.
            if (!Near(est.Update(Gs("EXITING", t), null, t, null, false), 31.50798f)) { Fail("freeze: estimate endpoint absent in the lane"); return false; }

            // NONE again: the estimate endpoint says 0 s — that is a value, and it is read.
            t += 1000;
            if (!Near(est.Update(Gs("NONE", t), Est(EstimateAfterStop, t), t, null, false), 0f)) { Fail("freeze: NONE with a total of 0 is 0 s"); return false; }

            // Next visit, new value.
            t += 1000;
            // The following visit starts clean: 12 is read live, with nothing left over from the
            // previous freeze.
            if (!Near(est.Update(Gs("NONE", t), Est("{\"total\":12.0}", t), t, null, false), 12f)) { Fail("freeze: next visit reads again"); return false; }

            // REST drop-out during the lane: absent, never a fabricated value.
            t += 1000;
            // This call opens a lane visit without an estimate. Its return value is not checked;
            // only the state it leaves behind matters.
            est.Update(Gs("ENTERING", t), null, t, null, false);
            // The next call is made 5000 ms later while the game state is still stamped t. Because
            // 5000 > 3000, the game state is stale and the result must be absent, even though the
            // estimate body passed with it is fresh.
            long tGone = t + 5000;
            if (est.Update(Gs("ENTERING", t), Est(EstimateBeforeEntry, t), tGone, null, false).HasValue) { Fail("freeze: stale game state in the lane"); return false; }
            // Back up, still stopping: no value, not a revived one.
            if (est.Update(Gs("STOPPED", tGone + 1000), Est(EstimateDuringStop, tGone + 1000), tGone + 1000, null, false).HasValue)
            {
                // When fresh data returns mid-stop, the pre-entry 31.50798 held before the outage
                // must not come back, and a STOPPED state takes no new reading, so the result
                // stays absent.
                Fail("freeze: value revived after an outage"); return false;
            }

            // Unknown state name: no new reading, the value read before stays.
            est.Reset();
            // After Reset the estimator starts from scratch. t jumps past tGone, so nothing from
            // the outage is still fresh.
            t = tGone + 5000;
            est.Update(Gs("NONE", t), Est(EstimateBeforeEntry, t), t, null, false);
            t += 1000;
            // An unknown state takes no new reading: the 99 s body is ignored and the NONE reading
            // of 31.50798 is returned.
            if (!Near(est.Update(Gs("SOMETHING_NEW", t), Est("{\"total\":99.0}", t), t, null, false), 31.50798f)) { Fail("freeze: unknown state must not read"); return false; }
            return true;
        }

        // ---------------- drive-through detection ----------------

        private static bool DriveThrough()
        {
            // The fourth Update argument is the penalty count (null when unknown), and the fifth
            // is a flag. With true, a NONE sample keeps the visit open; with false, it ends the
            // visit, as the flicker and reset steps below show. IsDriveThrough is read after each
            // call.
            LmuRestStopEstimate est = new LmuRestStopEstimate();
            long t = 10000;

            // On track: nothing changes, no flag.
            float? r = est.Update(Gs("NONE", t), Est(EstimateBeforeEntry, t), t, 1, false);
            // A pending penalty on track raises no flag, and the estimate still reads live.
            if (est.IsDriveThrough || !Near(r, 31.50798f)) { Fail("dt: on track, nothing changes"); return false; }

            t += 1000;
            est.Update(Gs("NONE", t), Est(EstimateBeforeEntry, t), t, 1, false);
            // A second NONE sample with the penalty still pending changes nothing either; the
            // visit is only classified at the entry.
            if (est.IsDriveThrough) { Fail("dt: a pending penalty on track is not a drive-through yet"); return false; }

            // NONE -> ENTERING without REQUEST, with a penalty.
            for (int i = 0; i < 3; i++)
            {
                // There are three ENTERING samples with the all-zero body, and no REQUEST was
                // seen, so each must show the flag up and the value frozen at 31.50798. The third
                // sample passes a penalty count of 0.
                t += 1000;
                // The last sample carries a cleared penalty count — it must not cancel the flag.
                r = est.Update(Gs("ENTERING", t), Est(EstimateAfterStop, t), t, i == 2 ? 0 : 1, true);
                if (!est.IsDriveThrough || !Near(r, 31.50798f))
                {
                    Fail("dt: NONE -> ENTERING without REQUEST with a penalty, sample " + i); return false;
                }
            }

            // The end-of-lane NONE flicker: the flag and the frozen value survive.
            t += 1000;
            // The flag argument is true, so this NONE counts as the flicker at the lane's end. The
            // 12 s body is ignored, and both the classification and the frozen value remain.
            r = est.Update(Gs("NONE", t), Est("{\"total\":12.0}", t), t, 0, true);
            if (!est.IsDriveThrough || !Near(r, 31.50798f)) { Fail("dt: end-of-lane flicker must keep the visit"); return false; }

            // NONE again, out of the lane: reset.
            t += 1000;
            // With the flag argument false, the visit ends: the flag drops and the 12 s body is
            // read live.
            r = est.Update(Gs("NONE", t), Est("{\"total\":12.0}", t), t, 0, false);
            if (est.IsDriveThrough || !Near(r, 12f)) { Fail("dt: back to NONE (player out) resets"); return false; }

            // Second visit is classified separately.
            t += 1000;
            // A second visit arms the same way: NONE with a penalty of 1, then ENTERING without a
            // REQUEST, so the flag rises again.
            est.Update(Gs("NONE", t), Est(EstimateBeforeEntry, t), t, 1, false);
            t += 1000;
            est.Update(Gs("ENTERING", t), Est(EstimateBeforeEntry, t), t, 1, true);
            if (!est.IsDriveThrough) { Fail("dt: second visit classified"); return false; }

            // One honest pit stop cancels the suspicion: SETUP / STOPPED / EXITING — the estimate keeps
            // its freeze rule and the value stays at the entry's last sample.
            string[] duringStop = new string[] { "SETUP", "STOPPED", "EXITING" };
            // Each stop state must show the flag cleared from its first sample on. The value stays
            // at the 31.50798 sampled on ENTERING, not at the 16.7 s body sent during the stop.
            for (int i = 0; i < duringStop.Length; i++)
            {
                t += 1000;
                r = est.Update(Gs(duringStop[i], t), Est(EstimateDuringStop, t), t, 1, true);
                if (est.IsDriveThrough || !Near(r, 31.50798f)) { Fail("dt: " + duringStop[i] + " cancels, estimate frozen at the entry"); return false; }
            }
            t += 1000;
            // After a cancelled visit, a normal return to NONE reads live again.
            r = est.Update(Gs("NONE", t), Est("{\"total\":12.0}", t), t, 0, false);
            if (est.IsDriveThrough || !Near(r, 12f)) { Fail("dt: return to NONE after a cancelled visit"); return false; }

            // STOPPED alone cancels too.
            t += 1000;
            // These steps skip SETUP: going from ENTERING straight to STOPPED must still clear the
            // flag.
            est.Update(Gs("NONE", t), Est(EstimateBeforeEntry, t), t, 1, false);
            t += 1000;
            est.Update(Gs("ENTERING", t), Est(EstimateBeforeEntry, t), t, 1, true);
            t += 1000;
            est.Update(Gs("STOPPED", t), Est(EstimateDuringStop, t), t, 1, true);
            if (est.IsDriveThrough) { Fail("dt: STOPPED cancels"); return false; }

            // A penalty that appears only after the entry is not a drive-through.
            t += 1000;
            // NONE and ENTERING come with 0 penalties, and a penalty of 1 appears only inside the
            // lane. Since classification happens at the entry, the flag must stay down.
            est.Update(Gs("NONE", t), Est(EstimateBeforeEntry, t), t, 0, false);
            t += 1000;
            est.Update(Gs("ENTERING", t), Est(EstimateBeforeEntry, t), t, 0, true);
            t += 1000;
            est.Update(Gs("ENTERING", t), Est(EstimateBeforeEntry, t), t, 1, true);
            if (est.IsDriveThrough) { Fail("dt: penalty after the entry is not a drive-through"); return false; }

            // End-of-lane flicker after a normal entry holds the estimate.
            t += 1000;
            // This first call ends the previous visit. A plain visit without a penalty then enters
            // with the flag argument true. The NONE flicker must return the entry value of
            // 31.50798 rather than the 12 s body.
            r = est.Update(Gs("NONE", t), Est("{\"total\":12.0}", t), t, 0, false);
            t += 1000;
            est.Update(Gs("NONE", t), Est(EstimateBeforeEntry, t), t, 0, false);
            t += 1000;
            est.Update(Gs("ENTERING", t), Est(EstimateBeforeEntry, t), t, 0, true);
            t += 1000;
            r = est.Update(Gs("NONE", t), Est("{\"total\":12.0}", t), t, 0, true);
            if (!Near(r, 31.50798f)) { Fail("dt: flicker holds a normal stop's estimate"); return false; }

            // A REQUEST seen before the entry makes it a stop.
            t += 1000;
            // A REQUEST between NONE and ENTERING marks the visit as a requested stop, so a
            // penalty on the same visit does not make it a drive-through.
            est.Update(Gs("NONE", t), Est(EstimateBeforeEntry, t), t, 0, false);
            t += 1000;
            est.Update(Gs("REQUEST", t), Est(EstimateBeforeEntry, t), t, 1, false);
            t += 1000;
            est.Update(Gs("ENTERING", t), Est(EstimateBeforeEntry, t), t, 1, false);
            if (est.IsDriveThrough) { Fail("dt: a REQUEST seen makes it a stop"); return false; }

            // No penalty is not a drive-through either.
            t += 1000;
            // A penalty count of 0 and a null count both leave the flag down at the entry.
            est.Update(Gs("NONE", t), Est(EstimateBeforeEntry, t), t, 0, false);
            t += 1000;
            est.Update(Gs("ENTERING", t), Est(EstimateBeforeEntry, t), t, 0, false);
            if (est.IsDriveThrough) { Fail("dt: no penalty is not a drive-through"); return false; }
            t += 1000;
            est.Update(Gs("NONE", t), Est(EstimateBeforeEntry, t), t, null, false);
            t += 1000;
            est.Update(Gs("ENTERING", t), Est(EstimateBeforeEntry, t), t, null, false);
            if (est.IsDriveThrough) { Fail("dt: absent penalty count is not a drive-through"); return false; }

            // NONE never seen: no arming.
            est.Reset();
            // After Reset the first sample is already ENTERING. With no NONE seen beforehand, the
            // visit is never armed, even with a penalty.
            t += 1000;
            est.Update(Gs("ENTERING", t), Est(EstimateBeforeEntry, t), t, 1, false);
            if (est.IsDriveThrough) { Fail("dt: NONE never seen"); return false; }

            // Endpoint down during the visit: no flag.
            est.Reset();
            // The visit is armed: NONE and then ENTERING, both with a penalty. A later call is
            // made 5000 ms on while the game state is still stamped t, and that stale snapshot
            // must take the flag down.
            t += 1000;
            est.Update(Gs("NONE", t), Est(EstimateBeforeEntry, t), t, 1, false);
            t += 1000;
            est.Update(Gs("ENTERING", t), Est(EstimateBeforeEntry, t), t, 1, false);
            long tGone = t + 5000;
            est.Update(Gs("ENTERING", t), Est(EstimateBeforeEntry, t), tGone, 1, false);
            if (est.IsDriveThrough) { Fail("dt: REST outage drops the flag"); return false; }
            return true;
        }

        // ---------------- endpoint health ----------------

        private static bool Health()
        {
            // The endpoint is polled every 1000 ms at the start. OnFailure and OnSuccess return
            // true only when a change of state should be logged, and the counters below rely on
            // that.
            LmuRestEndpointHealth h = new LmuRestEndpointHealth();
            if (h.IntervalMs != 1000) { Fail("health: starts at 1 Hz"); return false; }

            int logged = 0;
            // Nine consecutive failures stay below the threshold: the interval is unchanged and
            // nothing is logged.
            for (int i = 0; i < 9; i++)
            {
                if (h.OnFailure()) { logged++; }
            }
            if (h.IntervalMs != 1000 || logged != 0) { Fail("health: 9 failures keep 1 Hz"); return false; }

            // The 10th failure: the interval slows down and the loss is logged once.
            if (!h.OnFailure() || h.IntervalMs != 5000) { Fail("health: 10th failure slows down and logs"); return false; }
            // Failures beyond the tenth keep the 5000 ms interval and must never ask for another
            // log line, so one outage produces one message.
            for (int i = 0; i < 20; i++)
            {
                if (h.OnFailure()) { Fail("health: loss logged more than once"); return false; }
            }
            // Recovery logs once and goes back to 1 Hz.
            if (!h.OnSuccess() || h.IntervalMs != 1000) { Fail("health: return to 1 Hz and log"); return false; }
            // A second success in a row is an ordinary answer and returns false.
            if (h.OnSuccess()) { Fail("health: a normal answer must not log a return"); return false; }

            // A success in between restarts the count: 1 + 9 failures never reach 10 in a row.
            h.OnFailure();
            // The sequence is one failure, one success, then nine failures. The success restarted
            // the count, so the longest run is nine and the interval must stay at 1000.
            h.OnSuccess();
            for (int i = 0; i < 9; i++)
            {
                h.OnFailure();
            }
            if (h.IntervalMs != 1000) { Fail("health: the count restarts at an answer"); return false; }
            return true;
        }

        // ---------------- fuel capacity from the pit menu ----------------

        private static bool FuelCapacity()
        {
            // Both menus select setting 1, so FuelRatio comes from ratioText. The second menu uses
            // a comma as its decimal separator and must still read 0.87.
            LmuPitMenu menu = LmuRestParser.ParsePitMenu(Menu(true, "0.96", 1), 1000);
            LmuPitMenu menuComma = LmuRestParser.ParsePitMenu(Menu(true, "0,87", 1), 1000);
            if (menu == null || !menu.HasVirtualEnergy || !Near(menu.FuelRatio, 0.96f) ||
                !Near(menuComma.FuelRatio, 0.87f))
            {
                Fail("fuel capacity: menu parse (ratio, virtual energy row)"); return false;
            }

            // Ratio 0.96 / 0.87 with a 110 L tank -> 96 / 87 L.
            if (!Near(LmuRestFuelCapacity.Resolve(menu, 1000, 110f), 96f) || !Near(LmuRestFuelCapacity.Resolve(menuComma, 1000, 110f), 87f))
            {
                // The expected litres match the ratio times 100, bounded by the tank: 0.96 gives
                // 96 and 0.87 gives 87, both under 110.
                Fail("fuel capacity: 0.96 -> 96 L, 0.87 -> 87 L"); return false;
            }
            // The estimate is bounded by the tank size.
            if (!Near(LmuRestFuelCapacity.Resolve(LmuRestParser.ParsePitMenu(Menu(true, "1.20", 1), 1000), 1000, 110f), 110f))
            {
                // By the same rule, a ratio of 1.20 would give 120, which is above the 110 L tank,
                // so 110 is expected.
                Fail("fuel capacity: bounded by the tank"); return false;
            }

            // No VIRTUAL ENERGY row -> the tank.
            LmuPitMenu noVe = LmuRestParser.ParsePitMenu(Menu(false, "0.96", 1), 1000);
            // Without a VIRTUAL ENERGY row, the ratio is parsed but not applied: the result is the
            // tank size of 110.
            if (noVe == null || noVe.HasVirtualEnergy || !Near(LmuRestFuelCapacity.Resolve(noVe, 1000, 110f), 110f))
            {
                Fail("fuel capacity: no VIRTUAL ENERGY row -> tank"); return false;
            }
            // A stale menu snapshot: the tank instead of a stale figure.
            if (!Near(LmuRestFuelCapacity.Resolve(menu, 4000, 110f), 96f) ||
                !Near(LmuRestFuelCapacity.Resolve(menu, 4001, 110f), 110f) ||
                !Near(LmuRestFuelCapacity.Resolve(null, 1000, 110f), 110f))
            {
                // The menu is stamped 1000. At 4000, 3000 ms old, it still gives 96. At 4001 the
                // result falls back to the tank, and so does a null menu.
                Fail("fuel capacity: stale / absent menu -> tank"); return false;
            }

            // Key 100: emitted only when it differs from key 48.
            if (!Near(LmuRestFuelCapacity.TankIfDiffers(96f, 120f), 120f) ||
                LmuRestFuelCapacity.TankIfDiffers(110f, 110f).HasValue ||
                LmuRestFuelCapacity.TankIfDiffers(null, 120f).HasValue ||
                LmuRestFuelCapacity.TankIfDiffers(96f, null).HasValue ||
                LmuRestFuelCapacity.TankIfDiffers(0f, 0f).HasValue)
            {
                // TankIfDiffers returns the tank only when both values are known and they differ:
                // 96 against 120 gives 120. Equal values, a null on either side, or 0 against 0
                // all give null.
                Fail("fuel tank key 100: emitted only when it differs from key 48"); return false;
            }
            // capacityGt3 is 96, from a ratio of 0.96 under a 120 L tank. The same packet object
            // is serialized twice, first without FuelTankL and then with it, so the difference in
            // length isolates what key 100 adds.
            float? capacityGt3 = LmuRestFuelCapacity.Resolve(LmuRestParser.ParsePitMenu(Menu(true, "0.96", 1), 1000), 1000, 120f);
            TelemetryPacket withCapacity = new TelemetryPacket { FuelCapacityL = capacityGt3 };
            MsgPackWriter sameTank = new MsgPackWriter();
            withCapacity.Serialize(sameTank, 0);
            withCapacity.FuelTankL = LmuRestFuelCapacity.TankIfDiffers(capacityGt3, 120f);
            MsgPackWriter differs = new MsgPackWriter();
            withCapacity.Serialize(differs, 0);
            // In MessagePack, key 100 is a one-byte positive fixint, and a float32 is the 0xCA
            // marker plus four bytes, so the extra field costs exactly 6 bytes. Finding those
            // bytes at the very end of the buffer also requires key 100 to be written last.
            if (differs.Length != sameTank.Length + 6 ||
                differs.Buffer[differs.Length - 6] != 100 || differs.Buffer[differs.Length - 5] != 0xCA)
            {
                Fail("fuel tank key 100: serialised only when it differs"); return false;
            }

            // Tank unknown -> unknown.
            if (LmuRestFuelCapacity.Resolve(menu, 1000, null).HasValue || !Near(LmuRestFuelCapacity.Resolve(menu, 1000, 0f), 0f))
            {
                // A null tank size makes the capacity unknown. A tank of 0 caps the 96 L figure
                // down to 0 instead of being treated as unknown.
                Fail("fuel capacity: unknown tank"); return false;
            }

            // Each of these ratio texts must leave FuelRatio null, so the capacity falls back to
            // the tank: letters, empty text, zero, a negative value and NaN.
            string[] badRatios = { "abc", "", "0", "-1", "NaN" };
            for (int i = 0; i < badRatios.Length; i++)
            {
                LmuPitMenu m = LmuRestParser.ParsePitMenu(Menu(true, badRatios[i], 1), 1000);
                if (m == null || m.FuelRatio.HasValue || !Near(LmuRestFuelCapacity.Resolve(m, 1000, 110f), 110f))
                {
                    Fail("fuel capacity: unusable ratio text #" + i); return false;
                }
            }
            // This menu has the energy row only: HasVirtualEnergy is true but there is no ratio,
            // so the tank is used.
            LmuPitMenu noRatio = LmuRestParser.ParsePitMenu("[{\"currentSetting\":100,\"name\":\"VIRTUAL ENERGY:\"," +
                "\"settings\":[{\"text\":\"100% 20 laps\"}]}]", 1000);
            if (noRatio == null || !noRatio.HasVirtualEnergy || noRatio.FuelRatio.HasValue ||
                !Near(LmuRestFuelCapacity.Resolve(noRatio, 1000, 110f), 110f))
            {
                Fail("fuel capacity: VIRTUAL ENERGY row without FUEL RATIO row -> tank"); return false;
            }
            // currentSetting 7 points past the three ratio settings, so FuelRatio must come back
            // null.
            LmuPitMenu badIndex = LmuRestParser.ParsePitMenu(Menu(true, "0.96", 7), 1000);
            if (badIndex == null || badIndex.FuelRatio.HasValue)
            {
                Fail("fuel capacity: currentSetting out of range"); return false;
            }
            // Non-array roots and unreadable text give no menu at all. An empty array, by
            // contrast, gives a menu object with nothing set.
            string[] absentMenus = { "{}", "null", "", null, "{not json", "\"x\"" };
            for (int i = 0; i < absentMenus.Length; i++)
            {
                if (LmuRestParser.ParsePitMenu(absentMenus[i], 0) != null) { Fail("fuel capacity: menu must be absent for #" + i); return false; }
            }
            LmuPitMenu empty = LmuRestParser.ParsePitMenu("[]", 0);
            if (empty == null || empty.HasVirtualEnergy || empty.FuelRatio.HasValue) { Fail("fuel capacity: empty menu"); return false; }

            // The store.
            LmuRestStore store = new LmuRestStore();
            // Pit menus have their own slot in the store, independent of the estimate and
            // game-state slots checked earlier.
            store.Publish(menu);
            if (!Object.ReferenceEquals(store.PitMenu, menu)) { Fail("fuel capacity: store publish"); return false; }
            store.Clear();
            if (store.PitMenu != null) { Fail("fuel capacity: store clear"); return false; }

            // The fuel strategy with the capacity known, and a capacity below the margin stays unknown.
            FuelStrategy.StopsAndMinimum(30f, 20f, 2.5f, out int? stops, out float? minimum);
            // With a capacity of 20 and a margin of 2.5, the strategy yields 2 stops and a minimum
            // of 12.5. A capacity of 1.1, below the 2.5 margin, must leave both out values null
            // rather than producing a huge stop count.
            if (stops != 2 || !Near(minimum, 12.5f)) { Fail("fuel capacity: stops with a small capacity"); return false; }
            FuelStrategy.StopsAndMinimum(30f, 1.1f, 2.5f, out stops, out minimum);
            if (stops.HasValue || minimum.HasValue) { Fail("fuel capacity: capacity below the margin stays unknown"); return false; }

            // Pit window with the capacity: fuel above the capacity, a stop needed, lap 21.
            FuelStrategy.PitWindow(3, 0.5, 30d, 2.5f, 50f, 20f, out int? first, out int? last);
            if (last != 21 || first != 21 || last < 3) { Fail("fuel capacity: pit window with fuel above the capacity and a stop needed"); return false; }
            return true;
        }

        // ---------------- pit stop time prediction ----------------

        // A RepairAndRefuel body with the given fuel, energy and concurrency flags.
        private static string Repair(double currentFuel, double currentEnergy, double maxEnergy,
                                     int fuelConc, int veConc, int tyreConc)
        {
            // Invariant culture and the "R" format write round-trippable doubles with a dot
            // separator on any locale, and the concurrency flags are written as whole floats such
            // as 1.0. The body fixes FuelFillRate at 4 L/s, virtualEnergyFillRate at 0.025 per
            // second and FourTireChange at 12 s, which the expected times below are built from.
            CultureInfo inv = CultureInfo.InvariantCulture;
            return "{\"pitMenu\":[{\"name\":\"VIRTUAL ENERGY:\",\"currentSetting\":95}],\"pitStopLength\":" +
                "{\"timeInSeconds\":5.5},\"pitStopTimes\":{\"times\":{" +
                "\"BrakeChange\":120.0,\"FourTireChange\":12.0,\"FuelFillRate\":4.0,\"FuelInsert\":1.0," +
                "\"FuelRandomDelay\":2.0,\"FuelRemove\":1.0,\"FuelTimeConcurrent\":" + fuelConc + ".0," +
                "\"RandomTireDelay\":1.0,\"TireTimeConcurrent\":" + tyreConc + ".0,\"TwoTireChange\":4.5," +
                "\"virtualEnergyFillRate\":0.02500000037252903,\"virtualEnergyInsert\":0.0," +
                "\"virtualEnergyRandomDelay\":0.0,\"virtualEnergyRemove\":0.0," +
                "\"virtualEnergyTimeConcurrent\":" + veConc + ".0}}," +
                "\"fuelInfo\":{\"currentBattery\":0.0,\"currentFuel\":" + currentFuel.ToString("R", inv) +
                ",\"currentVirtualEnergy\":" + currentEnergy.ToString("R", inv) +
                ",\"maxBattery\":0.0,\"maxFuel\":120.0,\"maxVirtualEnergy\":" + maxEnergy.ToString("R", inv) + "}}";
        }

        /// <summary>
        /// Same as the other Near, but with a tolerance chosen by the caller, for derived seconds
        /// and litres.
        /// </summary>
        private static bool Near(float? v, float expected, float tol)
        {
            return v.HasValue && Math.Abs(v.Value - expected) < tol;
        }

        private static bool PitStopKeys()
        {
            // Recorded stops: current fuel, current energy, fuel target, energy target, fuel job s, energy job s.
            double[][] recorded = new double[][] {
                new double[] { 81.87417602539062, 6.942256e+08, 96d, 1d, 5.529201507568359, 5.371370315551758 },
                new double[] { 95.360595703125, 7.97657024e+08, 96d, 1d, 2.158815383911133, 0.21504640579223633 },
                new double[] { 67.84268951416016, 5.81002176e+08, 91.2, 0.95, 7.840761184692383, 9.022333145141602 },
                new double[] { 44.264068603515625, 3.70764672e+08, 91.2, 0.95, 13.735685348510742, 19.50799560546875 } };
            // Each recorded row goes through the same two formulas a prediction uses. For row 0,
            // fuel to add is 96 − 81.874 = 14.126 L, or 3.53 s at 4 L/s, plus 2 s gives the
            // recorded 5.53. Energy to add is 1 − 6.942256e8 / 8.02e8 = 0.1344 of the maximum, and
            // 0.1344 / 0.025 = 5.38 s against 5.37 recorded, inside the 0.06 s tolerance.
            for (int i = 0; i < recorded.Length; i++)
            {
                double[] s = recorded[i];
                LmuRepairAndRefuel rr = LmuRestParser.ParseRepairAndRefuel(Repair(s[0], s[1], 8.02e+08, 1, 1, 0), 0);
                if (rr == null || !rr.CurrentFuelL.HasValue || !rr.CurrentEnergy.HasValue || !rr.MaxEnergy.HasValue)
                {
                    Fail("pit stop: RepairAndRefuel parse #" + i); return false;
                }
                // The energy target is a fraction of the maximum, so the current energy is divided
                // by MaxEnergy before subtracting. FuelJobS is called only for a positive top-up,
                // with 0 used otherwise. EnergyJobS is passed the raw difference, and the check
                // below shows it must turn zero and negative amounts into 0 s.
                double fuelToAdd = s[2] - rr.CurrentFuelL.Value;
                double energyToAdd = s[3] - rr.CurrentEnergy.Value / rr.MaxEnergy.Value;
                double fuelJob = fuelToAdd > 0d ? LmuRestPitStop.FuelJobS(rr, fuelToAdd) : 0d;
                double energyJob = LmuRestPitStop.EnergyJobS(rr, energyToAdd);
                if (Math.Abs(fuelJob - s[4]) > 0.06 || Math.Abs(energyJob - s[5]) > 0.06)
                {
                    Fail("pit stop: formula #" + i + " fuel " + fuelJob + " vs " + s[4] + ", energy " + energyJob + " vs " + s[5]); return false;
                }
            }

            // Nothing to add: no time.
            LmuRepairAndRefuel full = LmuRestParser.ParseRepairAndRefuel(Repair(96d, 8.02e+08, 8.02e+08, 1, 1, 0), 0);
            // A zero or negative energy amount must cost exactly 0 s, never a fixed overhead.
            if (LmuRestPitStop.EnergyJobS(full, 0d) != 0d || LmuRestPitStop.EnergyJobS(full, -0.5) != 0d)
            {
                Fail("pit stop: no energy to add = 0 s"); return false;
            }

            // Fuel and energy jobs run concurrently here and tyres do not, and both snapshots are
            // stamped 1000. For 30 L, the energy side fills at 0.025 × 0.96 × 100 = 2.4 L/s,
            // giving 12.5 s. The plain fuel side takes 30 / 4 + 2 = 9.5 s. The longer job wins at
            // 12.5 s, and the separate 12 s tyre change makes 24.5 s.
            LmuRepairAndRefuel times = LmuRestParser.ParseRepairAndRefuel(Repair(60d, 5e+08, 8.02e+08, 1, 1, 0), 1000);
            LmuPitMenu menu = LmuRestParser.ParsePitMenu(Menu(true, "0.96", 1), 1000);
            LmuRestPitStop.Predict(times, menu, 1000, 30f, out float? fuelS, out float? stopS);
            if (!Near(fuelS, 12.5f, 0.001f) || !Near(stopS, 24.5f, 0.001f))
            {
                Fail("pit stop: GT3 30 L -> " + fuelS + " / " + stopS); return false;
            }
            if (!Near(LmuRestPitStop.EffectiveRateLps(times, menu, 1000), 2.4f, 0.0001f))
            {
                Fail("pit stop: effective rate 2.4 L/s"); return false;
            }
            // For 2 L, the energy side needs 2 / 2.4 = 0.83 s and the fuel side 2 / 4 + 2 = 2.5 s,
            // so fuel dominates at 2.5 s and the stop is 2.5 + 12 = 14.5 s.
            LmuRestPitStop.Predict(times, menu, 1000, 2f, out fuelS, out stopS);
            if (!Near(fuelS, 2.5f, 0.001f) || !Near(stopS, 14.5f, 0.001f))
            {
                Fail("pit stop: 2 L -> " + fuelS + " / " + stopS); return false;
            }
            // For 0 L, fuelS still reports 2 s, but the stop is expected to take 12 s, the tyre
            // change alone.
            LmuRestPitStop.Predict(times, menu, 1000, 0f, out fuelS, out stopS);
            if (!Near(fuelS, 2f, 0.001f) || !Near(stopS, 12f, 0.001f))
            {
                Fail("pit stop: 0 L -> " + fuelS + " / " + stopS); return false;
            }
            // Null or negative litres give no prediction at all, not 0.
            LmuRestPitStop.Predict(times, menu, 1000, null, out fuelS, out stopS);
            if (fuelS.HasValue || stopS.HasValue) { Fail("pit stop: null litres must give null"); return false; }
            LmuRestPitStop.Predict(times, menu, 1000, -1f, out fuelS, out stopS);
            if (fuelS.HasValue || stopS.HasValue) { Fail("pit stop: negative litres must give null"); return false; }

            // Concurrency flags.
            LmuRestPitStop.Predict(LmuRestParser.ParseRepairAndRefuel(Repair(60d, 5e+08, 8.02e+08, 1, 1, 1), 1000), menu, 1000, 30f, out fuelS, out stopS);
            // With tyres concurrent too, the stop becomes the longest single job, 12.5 s, instead
            // of 12.5 + 12.
            if (!Near(fuelS, 12.5f, 0.001f) || !Near(stopS, 12.5f, 0.001f))
            {
                Fail("pit stop: tyres concurrent 12.5 / 12.5, got " + fuelS + " / " + stopS); return false;
            }
            LmuRestPitStop.Predict(LmuRestParser.ParseRepairAndRefuel(Repair(60d, 5e+08, 8.02e+08, 0, 0, 0), 1000), menu, 1000, 30f, out fuelS, out stopS);
            // With nothing concurrent the jobs add up, exactly as the failure message spells out.
            if (!Near(fuelS, 22f, 0.001f) || !Near(stopS, 34f, 0.001f))
            {
                Fail("pit stop: nothing concurrent 9.5 + 12.5 = 22, + 12 = 34, got " + fuelS + " / " + stopS); return false;
            }

            // A car without the energy row fills at the plain rate.
            LmuPitMenu noVe = LmuRestParser.ParsePitMenu(Menu(false, "0.96", 1), 1000);
            // Without the energy row the plain 4 L/s rate applies: 30 / 4 + 2 = 9.5 s, and the
            // stop is 9.5 + 12 = 21.5 s.
            LmuRestPitStop.Predict(times, noVe, 1000, 30f, out fuelS, out stopS);
            if (!Near(fuelS, 9.5f, 0.001f) || !Near(stopS, 21.5f, 0.001f) || !Near(LmuRestPitStop.EffectiveRateLps(times, noVe, 1000), 4f, 0.0001f))
            {
                Fail("pit stop: no energy row"); return false;
            }

            // An energy car without a usable ratio: unknown.
            LmuPitMenu noRatio = LmuRestParser.ParsePitMenu(Menu(true, "abc", 1), 1000);
            // For an energy car whose ratio did not parse, litres cannot be converted to energy,
            // so every output is null.
            LmuRestPitStop.Predict(times, noRatio, 1000, 30f, out fuelS, out stopS);
            if (fuelS.HasValue || stopS.HasValue || LmuRestPitStop.EffectiveRateLps(times, noRatio, 1000).HasValue)
            {
                Fail("pit stop: energy car without ratio must be null"); return false;
            }

            // Freshness.
            LmuRestPitStop.Predict(times, menu, 4001, 30f, out fuelS, out stopS);
            // The times stamped 1000 are stale at 4001 and still read at 4000. A menu stamped 0 is
            // 4000 ms old at 4000, which on its own makes the prediction and the rate unknown.
            if (fuelS.HasValue || stopS.HasValue || LmuRestPitStop.EffectiveRateLps(times, menu, 4001).HasValue)
            {
                Fail("pit stop: stale times"); return false;
            }
            LmuRestPitStop.Predict(times, menu, 4000, 30f, out fuelS, out stopS);
            if (!fuelS.HasValue) { Fail("pit stop: exactly 3 s is still read"); return false; }
            LmuPitMenu oldMenu = LmuRestParser.ParsePitMenu(Menu(true, "0.96", 1), 0);
            LmuRestPitStop.Predict(times, oldMenu, 4000, 30f, out fuelS, out stopS);
            if (fuelS.HasValue || LmuRestPitStop.EffectiveRateLps(times, oldMenu, 4000).HasValue)
            {
                Fail("pit stop: stale menu"); return false;
            }
            // A missing snapshot on either side gives no rate and no prediction.
            LmuRestPitStop.Predict(null, menu, 1000, 30f, out fuelS, out stopS);
            if (fuelS.HasValue || LmuRestPitStop.EffectiveRateLps(null, menu, 1000).HasValue ||
                LmuRestPitStop.EffectiveRateLps(times, null, 1000).HasValue)
            {
                Fail("pit stop: absent snapshot"); return false;
            }

            // Missing fields.
            LmuRepairAndRefuel noRate = LmuRestParser.ParseRepairAndRefuel(Repair(60d, 5e+08, 8.02e+08, 1, 1, 0).Replace("\"FuelFillRate\":4.0,", ""), 1000);
            // Removing FuelFillRate still parses the body, but nothing that depends on the fuel
            // rate may be produced.
            LmuRestPitStop.Predict(noRate, menu, 1000, 30f, out fuelS, out stopS);
            if (noRate == null || fuelS.HasValue || stopS.HasValue || LmuRestPitStop.EffectiveRateLps(noRate, menu, 1000).HasValue)
            {
                Fail("pit stop: FuelFillRate missing"); return false;
            }
            // Removing FourTireChange keeps the 12.5 s fuel figure but leaves the stop time
            // unknown, because the tyre part cannot be costed.
            LmuRestPitStop.Predict(LmuRestParser.ParseRepairAndRefuel(Repair(60d, 5e+08, 8.02e+08, 1, 1, 0).Replace("\"FourTireChange\":12.0,", ""), 1000),
                                   menu, 1000, 30f, out fuelS, out stopS);
            if (!Near(fuelS, 12.5f, 0.001f) || stopS.HasValue)
            {
                Fail("pit stop: FourTireChange missing -> no tyre time only"); return false;
            }

            // Each of these must give null: an empty object, an array root, the literal null,
            // empty or null text, malformed text, pitStopTimes as a number, and times as a string.
            string[] absentBodies = new string[] { "{}", "[]", "null", "", null, "{not json", "{\"pitStopTimes\":5}", "{\"pitStopTimes\":{\"times\":\"x\"}}" };
            for (int i = 0; i < absentBodies.Length; i++)
            {
                if (LmuRestParser.ParseRepairAndRefuel(absentBodies[i], 0) != null) { Fail("pit stop: RepairAndRefuel must be absent for #" + i); return false; }
            }
            // A quoted rate still lets the body parse but leaves that one field null; a string
            // value is not converted to a number.
            LmuRepairAndRefuel quoted = LmuRestParser.ParseRepairAndRefuel(
                Repair(60d, 5e+08, 8.02e+08, 1, 1, 0).Replace("\"FuelFillRate\":4.0", "\"FuelFillRate\":\"4.0\""), 0);
            if (quoted == null || quoted.FuelFillRateLps.HasValue) { Fail("pit stop: wrong type is absent"); return false; }

            // The store.
            LmuRestStore store = new LmuRestStore();
            store.Publish(times);
            if (!Object.ReferenceEquals(store.RepairAndRefuel, times)) { Fail("pit stop: store publish"); return false; }
            store.Clear();
            if (store.RepairAndRefuel != null) { Fail("pit stop: store clear"); return false; }
            return true;
        }

        // ---------------- car join ----------------

        // Simulated SimHub cars: every third one GT3, the rest Hyper, one of them the player's.
        private static string SimClass(int i) => i % 3 == 0 ? "GT3" : "Hyper";

        private static CarInput SimCar(int i, int playerSlot)
        {
            // Id, number and driver name all derive from i, exactly as StandingsRow writes them
            // for slot i. Standings row i and simulated car i therefore share number, class and
            // name.
            return new CarInput
            {
                Id = "id" + i.ToString(CultureInfo.InvariantCulture),
                CarNumber = i.ToString(CultureInfo.InvariantCulture),
                CarClassRaw = SimClass(i),
                DriverName = "Driver " + i.ToString(CultureInfo.InvariantCulture),
                IsPlayer = i == playerSlot
            };
        }

        private static CarInput[] SimCars(int n, int playerSlot)
        {
            CarInput[] cars = new CarInput[n];
            // Slots start at 1, so car i sits at index i − 1. A playerSlot of 0, or one past n,
            // leaves the field without a player.
            for (int i = 1; i <= n; i++) { cars[i - 1] = SimCar(i, playerSlot); }
            return cars;
        }

        private static bool Join()
        {
            // There are five rows with the player at slot 2, hence PlayerIndex 1. The row at index
            // 2 is slot 3: number "3", class GT3 because 3 % 3 == 0, pit stops 3 % 4 = 3 and
            // penalties 3 % 2 = 1.
            LmuStandings standings = Standings(StandingsBody(5, 2, 358.18), 1000);
            if (standings == null || standings.Cars.Length != 5 || standings.PlayerIndex != 1 ||
                !standings.Cars[1].IsPlayer || standings.Cars[0].IsPlayer)
            {
                Fail("join: rows / player index"); return false;
            }
            LmuRestCar row = standings.Cars[2];
            if (row.CarNumber != "3" || row.CarClass != "GT3" || row.DriverName != "Driver 3" ||
                row.PitStops != 3 || row.Penalties != 1)
            {
                Fail("join: row fields, got " + row.CarNumber + "/" + row.CarClass + "/" + row.DriverName + "/" + row.PitStops + "/" + row.Penalties); return false;
            }

            // Row tolerance: a value of the wrong type, and a car without the number.
            LmuStandings odd = Standings(
                "[{\"player\":true,\"carNumber\":7,\"carClass\":{\"carClass\":\"GT3\"},\"pitstops\":\"2\",\"penalties\":-1}," +
                "{\"player\":false,\"carNumber\":\"8\",\"pitstops\":2.0,\"x\":{\"pitstops\":9,\"carNumber\":\"99\"}}]", 0);
            // In row 0, a numeric carNumber, an object carClass, a quoted pitstops and a negative
            // penalty count each become null rather than being converted. In row 1, pitstops 2.0
            // is accepted as 2, and the nested x object must not overwrite the row's own values. A
            // row without driverName gets null.
            if (odd == null || odd.Cars.Length != 2 || odd.Cars[0].CarNumber != null || odd.Cars[0].CarClass != null ||
                odd.Cars[0].PitStops.HasValue || odd.Cars[0].Penalties.HasValue ||
                odd.Cars[1].CarNumber != "8" || odd.Cars[1].PitStops != 2 || odd.Cars[1].Penalties.HasValue || odd.Cars[1].DriverName != null)
            {
                Fail("join: row tolerance"); return false;
            }

            // UTF-8 from the stream, including a multibyte first name.
            LmuStandings accent = Standings("[{\"player\":true,\"driverName\":\"André Müller\"}]", 0);
            // Bytes encodes the body as UTF-8 without a byte-order mark, and the multibyte
            // characters must come back intact from the stream parser.
            if (accent == null || accent.Cars[0].DriverName != "André Müller") { Fail("join: UTF-8 driver name"); return false; }

            // PitState read off the row's own `"pitState":"<NAME>"` scalar: mapped, or absent when
            // missing / not a string; a name this build does not know is Unknown.
            LmuStandings withState = Standings(
                "[{\"player\":true,\"carNumber\":\"1\",\"carClass\":\"A\",\"driverName\":\"P\",\"pitState\":\"STOPPED\"}," +
                "{\"player\":false,\"carNumber\":\"2\",\"carClass\":\"A\",\"driverName\":\"Q\",\"pitState\":\"NONE\"}," +
                "{\"player\":false,\"carNumber\":\"3\",\"carClass\":\"A\",\"driverName\":\"R\"}," +
                "{\"player\":false,\"carNumber\":\"4\",\"carClass\":\"A\",\"driverName\":\"S\",\"pitState\":\"SOMETHING_NEW\"}," +
                "{\"player\":false,\"carNumber\":\"5\",\"carClass\":\"A\",\"driverName\":\"T\",\"pitState\":3,\"x\":{\"pitState\":\"STOPPED\"}}]", 1000);
            // The expected values per row are STOPPED, NONE, null for a missing key, Unknown for
            // an unknown name, and null for a numeric value even though a nested object carries a
            // decoy string.
            LmuPitState?[] expected = new LmuPitState?[]
            {
                LmuPitState.Stopped, LmuPitState.None, null, LmuPitState.Unknown, null
            };
            if (withState == null || withState.Cars.Length != 5) { Fail("join: pitState rows"); return false; }
            for (int i = 0; i < 5; i++)
            {
                if (withState.Cars[i].PitState != expected[i])
                {
                    Fail("join: pitState of row " + (i + 1) + " is " + withState.Cars[i].PitState + ", expected " + expected[i]); return false;
                }
            }
            // The simulated cars copy each row's driver name and use class A, so number, class and
            // name all agree and all five must join, carrying each row's pit state across.
            CarInput[] stateCars = new CarInput[5];
            for (int i = 1; i <= 5; i++)
            {
                stateCars[i - 1] = SimCar(i, 1);
                stateCars[i - 1].CarClassRaw = "A";
                stateCars[i - 1].DriverName = withState.Cars[i - 1].DriverName;
            }
            if (LmuRestJoin.Apply(withState, 1500, stateCars, stateCars.Length) != 5) { Fail("join: pitState rows must join 5 of 5"); return false; }
            for (int i = 0; i < 5; i++)
            {
                if (stateCars[i].RestPitState != expected[i]) { Fail("join: car " + (i + 1) + " got pitState " + stateCars[i].RestPitState + ", expected " + expected[i]); return false; }
            }
            // At 4001 the stamp of 1000 is stale. Apply must return −1 and also clear the pit
            // states written by the previous join, not leave them on the cars.
            if (LmuRestJoin.Apply(withState, 4001, stateCars, stateCars.Length) != -1)
            {
                Fail("join: a stale pitState snapshot must join nothing"); return false;
            }
            for (int i = 0; i < 5; i++)
            {
                if (stateCars[i].RestPitState.HasValue) { Fail("join: a stale snapshot must clear pitState of car " + (i + 1)); return false; }
            }

            // finishStatus: read off the row's own `"finishStatus":"<FSTAT_NAME>"` scalar.
            if (!JoinFinishStatus())
            {
                return false;
            }

            // The player is at slot 2, as in the body. For car i, the joined values are i % 4
            // stops and i % 2 penalties, the same formulas StandingsBody used to write the rows.
            CarInput[] cars = SimCars(5, 2);
            int joined = LmuRestJoin.Apply(standings, 1500, cars, cars.Length);
            if (joined != 5) { Fail("join: 5 of 5, got " + joined); return false; }
            for (int i = 1; i <= 5; i++)
            {
                if (cars[i - 1].RestPitStops != i % 4 || cars[i - 1].RestPenalties != i % 2)
                {
                    Fail("join: car " + i + " got stops " + cars[i - 1].RestPitStops + " penalties " + cars[i - 1].RestPenalties); return false;
                }
            }

            // Class guard: a mismatch falls back to the unique driver name.
            cars = SimCars(5, 2);
            // Car 3 is GT3 in the body, so marking it Hyper breaks the class match. Its name,
            // Driver 3, is unique on both sides, so it still joins with 3 stops.
            cars[2].CarClassRaw = "Hyper";
            if (LmuRestJoin.Apply(standings, 1500, cars, cars.Length) != 5 || cars[2].RestPitStops != 3)
            {
                Fail("join: class mismatch must fall back to the unique name"); return false;
            }
            // With the name changed as well, nothing matches car 3: four cars join and car 3
            // receives nothing.
            cars[2].DriverName = "Somebody Else";
            if (LmuRestJoin.Apply(standings, 1500, cars, cars.Length) != 4 || cars[2].RestPitStops.HasValue)
            {
                Fail("join: class mismatch and name mismatch must leave the car out"); return false;
            }

            // Player guard: a mismatch refuses the whole join.
            cars = SimCars(5, 4);
            // −2 means the player check failed. The SimHub player is slot 4 while the body's
            // player is slot 2, and no value may be written to any car.
            if (LmuRestJoin.Apply(standings, 1500, cars, cars.Length) != -2 || AnyRest(cars))
            {
                Fail("join: a player mismatch must refuse the whole join"); return false;
            }
            cars = SimCars(5, 0);
            if (LmuRestJoin.Apply(standings, 1500, cars, cars.Length) != -2 || AnyRest(cars))
            {
                Fail("join: no SimHub player must refuse the join"); return false;
            }
            cars = SimCars(5, 2);
            // The player car 2 is Hyper in the body. Changing its SimHub class makes the player
            // check fail even though the number matches.
            cars[1].CarClassRaw = "GT3";
            if (LmuRestJoin.Apply(standings, 1500, cars, cars.Length) != -2)
            {
                Fail("join: the player's class must match too"); return false;
            }

            // Freshness, and the missing pieces.
            cars = SimCars(5, 2);
            // Stale or null standings give −1. A snapshot exactly 3000 ms old, at 4000, is still
            // joined.
            if (LmuRestJoin.Apply(standings, 4001, cars, cars.Length) != -1 || AnyRest(cars) ||
                LmuRestJoin.Apply(null, 1000, cars, cars.Length) != -1)
            {
                Fail("join: a stale or missing snapshot joins nothing"); return false;
            }
            if (LmuRestJoin.Apply(standings, 4000, cars, cars.Length) != 5)
            {
                Fail("join: a snapshot exactly 3 s old is still fresh"); return false;
            }

            // Two SimHub cars with the same number: ambiguous, both left out, not a wrong join.
            cars = SimCars(5, 2);
            cars[3].CarNumber = "5";                                    // same number as car 5 ...
            cars[3].DriverName = "Ghost";                               // ... and a name no row has
            // Cars 4 and 5 both carry number 5, so that number is ambiguous and both stay out, and
            // car 4's name, Ghost, matches no row. The remaining three join, including the player
            // and car 1 with 1 stop.
            joined = LmuRestJoin.Apply(standings, 1500, cars, cars.Length);
            if (joined != 3 || cars[3].RestPitStops.HasValue || cars[4].RestPitStops.HasValue || cars[0].RestPitStops != 1)
            {
                Fail("join: a SimHub duplicate must ignore both cars only, joined " + joined); return false;
            }

            // A duplicate car number in the server's own list: the car stays out, no name fallback.
            LmuStandings dup = Standings(
                "[{\"player\":true,\"carNumber\":\"1\",\"carClass\":\"A\",\"driverName\":\"P\",\"pitstops\":1,\"penalties\":0}," +
                "{\"player\":false,\"carNumber\":\"2\",\"carClass\":\"A\",\"driverName\":\"X\",\"pitstops\":5,\"penalties\":0}," +
                "{\"player\":false,\"carNumber\":\"2\",\"carClass\":\"A\",\"driverName\":\"Y\",\"pitstops\":6,\"penalties\":0}]", 1000);
            // The body has number 2 twice. Car X has number 2 and a name only one row has, but a
            // shared REST number rules out the name fallback. Car Z has number 3, which no row
            // has, and a name no row has. Only the player joins.
            CarInput[] dupCars = new CarInput[3];
            dupCars[0] = SimCar(1, 1); dupCars[0].CarClassRaw = "A"; dupCars[0].DriverName = "P";
            dupCars[1] = SimCar(2, 1); dupCars[1].CarClassRaw = "A"; dupCars[1].DriverName = "X";
            dupCars[2] = SimCar(3, 1); dupCars[2].CarClassRaw = "A"; dupCars[2].DriverName = "Z";
            joined = LmuRestJoin.Apply(dup, 1000, dupCars, dupCars.Length);
            if (joined != 1 || dupCars[0].RestPitStops != 1 || dupCars[1].RestPitStops.HasValue || dupCars[2].RestPitStops.HasValue)
            {
                Fail("join: a REST duplicate must leave the car out (no name fallback on a shared key), joined " + joined); return false;
            }

            // Driver name fallback, only on a name unique on both sides.
            LmuStandings one = Standings(
                "[{\"player\":true,\"carNumber\":\"1\",\"carClass\":\"A\",\"driverName\":\"P\",\"pitstops\":1,\"penalties\":0}," +
                "{\"player\":false,\"carNumber\":\"7\",\"carClass\":\"A\",\"driverName\":\"André\",\"pitstops\":4,\"penalties\":3}]", 1000);
            // The car numbers differ as text ("007" against "7"), so only the name fallback can
            // match this car, and its name is unique in both lists.
            CarInput[] oneCars = new CarInput[2];
            oneCars[0] = SimCar(1, 1); oneCars[0].CarClassRaw = "A"; oneCars[0].DriverName = "P";
            oneCars[1] = SimCar(7, 1); oneCars[1].CarNumber = "007"; oneCars[1].CarClassRaw = "A"; oneCars[1].DriverName = "André";
            if (LmuRestJoin.Apply(one, 1000, oneCars, oneCars.Length) != 2 || oneCars[1].RestPitStops != 4 || oneCars[1].RestPenalties != 3)
            {
                Fail("join: driver name fallback"); return false;
            }

            // Duplicate names on either side: not a join, no matter the number.
            oneCars[1].DriverName = "P";
            // Renaming the car to P makes its name shared with the player row and the player car,
            // so the car stays out whatever its number.
            if (LmuRestJoin.Apply(one, 1000, oneCars, oneCars.Length) != 1 || oneCars[1].RestPitStops.HasValue)
            {
                Fail("join: a shared name must not join"); return false;
            }

            // Cost, and allocations, on a 54-car field.
            return JoinCost();
        }

        // FSTAT_NONE / FSTAT_FINISHED / FSTAT_DNF / FSTAT_DQ map to 0 / 1 / 2 / 3, anything else
        // (or a non-string) leaves the value absent.
        private static bool JoinFinishStatus()
        {
            // Ten rows: the four known codes, then an unknown code, a number, a missing key, a
            // decoy inside a nested object, a lower-case spelling and null. Only exact,
            // case-sensitive names map.
            LmuStandings standings = Standings(
                "[{\"player\":true,\"carNumber\":\"1\",\"carClass\":\"A\",\"driverName\":\"P\",\"finishStatus\":\"FSTAT_NONE\"}," +
                "{\"player\":false,\"carNumber\":\"2\",\"carClass\":\"A\",\"driverName\":\"Q\",\"finishStatus\":\"FSTAT_FINISHED\"}," +
                "{\"player\":false,\"carNumber\":\"3\",\"carClass\":\"A\",\"driverName\":\"R\",\"finishStatus\":\"FSTAT_DNF\"}," +
                "{\"player\":false,\"carNumber\":\"4\",\"carClass\":\"A\",\"driverName\":\"S\",\"finishStatus\":\"FSTAT_DQ\"}," +
                "{\"player\":false,\"carNumber\":\"5\",\"carClass\":\"A\",\"driverName\":\"T\",\"finishStatus\":\"FSTAT_SOMETHING_NEW\"}," +
                "{\"player\":false,\"carNumber\":\"6\",\"carClass\":\"A\",\"driverName\":\"U\",\"finishStatus\":3}," +
                "{\"player\":false,\"carNumber\":\"7\",\"carClass\":\"A\",\"driverName\":\"V\"}," +
                "{\"player\":false,\"carNumber\":\"8\",\"carClass\":\"A\",\"driverName\":\"W\",\"x\":{\"finishStatus\":\"FSTAT_DQ\"}}," +
                "{\"player\":false,\"carNumber\":\"9\",\"carClass\":\"A\",\"driverName\":\"X\",\"finishStatus\":\"fstat_dq\"}," +
                "{\"player\":false,\"carNumber\":\"10\",\"carClass\":\"A\",\"driverName\":\"Y\",\"finishStatus\":null}]", 1000);
            byte?[] expected = new byte?[]
            {
                0, 1, 2, 3,
                null, null, null, null, null, null
            };
            if (standings == null || standings.Cars.Length != expected.Length) { Fail("join: finishStatus rows"); return false; }
            for (int i = 0; i < expected.Length; i++)
            {
                if (standings.Cars[i].FinishStatus != expected[i])
                {
                    Fail("join: finishStatus of row " + (i + 1) + " is " + standings.Cars[i].FinishStatus + ", expected " + expected[i]); return false;
                }
            }

            // Two full-length rows: finishStatus sits in the middle of a real row.
            LmuStandings long1 = Standings("[" + StandingsRow(52, "30", "GT3", false, 358.18, "NONE", 1, 0, "FSTAT_NONE") + "," +
                                           StandingsRow(53, "31", "GT3", true, 299.47784423828125, "EXITING", 1, 0, "FSTAT_DQ") + "]", 2000);
            // These full-size rows from StandingsRow put finishStatus among many other keys. The
            // second row is the player at index 1, with EXITING as its pit state.
            if (long1 == null || long1.PlayerIndex != 1 || long1.Cars[0].FinishStatus != 0 ||
                long1.Cars[1].FinishStatus != 3 || long1.Cars[1].PitState != LmuPitState.Exiting)
            {
                Fail("join: the real FSTAT_DQ row"); return false;
            }

            // Two cars, joined by number and class.
            CarInput[] cars = new CarInput[2];
            // Numbers and names are set to match the two rows, and SimCar(2, 2) makes the second
            // car the SimHub player, in line with the body's player row.
            cars[0] = SimCar(1, 2); cars[0].CarNumber = "30"; cars[0].CarClassRaw = "GT3"; cars[0].DriverName = "Driver 52";
            cars[1] = SimCar(2, 2); cars[1].CarNumber = "31"; cars[1].CarClassRaw = "GT3"; cars[1].DriverName = "Driver 53";
            // Both rows join by number and class: FSTAT_NONE reaches car 0 as 0 and FSTAT_DQ
            // reaches car 1 as 3. Read at 5001, the same snapshot is 3001 ms old and must give −1
            // with both values cleared.
            if (LmuRestJoin.Apply(long1, 2000, cars, cars.Length) != 2 ||
                cars[0].RestFinishStatus != 0 || cars[1].RestFinishStatus != 3)
            {
                Fail("join: finishStatus must reach the joined cars, got " + cars[0].RestFinishStatus + "/" + cars[1].RestFinishStatus); return false;
            }

            // A stale snapshot clears it.
            if (LmuRestJoin.Apply(long1, 5001, cars, cars.Length) != -1 || cars[0].RestFinishStatus.HasValue || cars[1].RestFinishStatus.HasValue)
            {
                Fail("join: a stale snapshot must clear finishStatus"); return false;
            }

            // A player mismatch clears it too.
            cars[1].RestFinishStatus = 3;
            // RestFinishStatus is set by hand first so the check can see a −2 result clear it. The
            // SimHub player then carries number 98, while the body's player is 31.
            cars[0].CarNumber = "99";                                       // not this body's player
            cars[1].CarNumber = "98";
            cars[1].IsPlayer = true;                                        // the SimHub player ...
            cars[0].IsPlayer = false;                                       // ... and nobody else
            if (LmuRestJoin.Apply(long1, 2000, cars, cars.Length) != -2 || AnyRest(cars))
            {
                Fail("join: a player mismatch must clear finishStatus too"); return false;
            }
            return true;
        }

        /// <summary>
        /// Returns true when any car still carries a value from the REST standings. After a refused
        /// join, it shows that −1 and −2 leave every car cleared.
        /// </summary>
        private static bool AnyRest(CarInput[] cars)
        {
            for (int i = 0; i < cars.Length; i++)
            {
                if (cars[i].RestPitStops.HasValue || cars[i].RestPenalties.HasValue || cars[i].RestPitState.HasValue ||
                    cars[i].RestFinishStatus.HasValue) { return true; }
            }
            return false;
        }

        private static bool JoinCost()
        {
            // The first Apply checks that all 54 cars join, and it also serves as the warm-up
            // before the measured runs.
            LmuStandings standings = Standings(StandingsBody(54, 7, 358.18), 1000);
            CarInput[] cars = SimCars(54, 7);
            if (standings == null || LmuRestJoin.Apply(standings, 1000, cars, cars.Length) != 54)
            {
                Fail("join: 54 of 54"); return false;
            }
            // GC.GetAllocatedBytesForCurrentThread counts only this thread's allocations. A budget
            // of 512 bytes across 2000 joins means, in effect, no allocation per join.
            long before = GC.GetAllocatedBytesForCurrentThread();
            Stopwatch sw = Stopwatch.StartNew();
            const int Runs = 2000;
            for (int i = 0; i < Runs; i++) { LmuRestJoin.Apply(standings, 1000, cars, cars.Length); }
            sw.Stop();
            long allocated = GC.GetAllocatedBytesForCurrentThread() - before;
            // The mean in microseconds per join is the total milliseconds × 1000 / 2000. Both
            // limits are checked only after the figures have been logged.
            double usPerRun = sw.Elapsed.TotalMilliseconds * 1000.0 / Runs;
            Logging.Current.Info("DorriVio: LMU REST join, 54 cars: " + usPerRun.ToString("F1", CultureInfo.InvariantCulture) +
                                 " us and " + allocated + " bytes allocated over " + Runs + " runs");
            if (allocated > 512)
            {
                Fail("join: allocates " + allocated + " bytes over " + Runs + " runs"); return false;
            }
            if (usPerRun > 2000)
            {
                Fail("join: takes " + usPerRun + " us"); return false;
            }
            return true;
        }

        // ---------------- pit box read from standings + session info ----------------

        // A standings row in the shape of a real response, keys sorted alphabetically.
        private static string StandingsRow(int slot, string number, string carClass, bool player,
                                           double pitLapDistance, string pitState, int pitstops, int penalties,
                                           string finishStatus = "FSTAT_NONE")
        {
            // Every value other than the parameters is constant filler, so each row has roughly
            // the size and key order of a real one. pitLapDistance uses "R", which writes 1.0 as
            // "1"; the pit-box check relies on that when it strips the key.
            CultureInfo inv = CultureInfo.InvariantCulture;
            return "{\"attackMode\":{\"remainingCount\":0,\"timeRemaining\":0,\"totalCount\":0}," +
                "\"bestLapSectorTime1\":-1.0,\"bestLapSectorTime2\":-1.0,\"bestLapTime\":-1.0," +
                "\"bestSectorTime1\":-1.0,\"bestSectorTime2\":-1.0," +
                "\"carAcceleration\":{\"velocity\":5.693108558654785,\"x\":-5.650399208068848,\"y\":0.686135470867157,\"z\":0.11701786518096924}," +
                "\"carClass\":\"" + carClass + "\",\"carId\":\"bdce56f13d0982567c522b70488bb127bc93abff\",\"carNumber\":\"" + number + "\"," +
                "\"carPosition\":{\"type\":-1,\"x\":312.8634948730469,\"y\":2.1918931007385254,\"z\":-400.51812744140625}," +
                "\"carVelocity\":{\"velocity\":36.25022506713867,\"x\":0.1237640380859375,\"y\":0.29567670822143555,\"z\":-36.248809814453125}," +
                "\"countLapFlag\":\"COUNT_NEITHER\",\"currentSectorTime1\":-1.0,\"currentSectorTime2\":-1.0," +
                "\"driverName\":\"Driver " + slot + "\",\"drsActive\":false," +
                "\"estimatedLapTime\":80.2429428100586,\"finishStatus\":\"" + finishStatus + "\",\"flag\":\"GREEN\",\"focus\":false," +
                "\"fuelFraction\":0.8078432083129883,\"fullTeamName\":\"Team " + slot + "\",\"gamePhase\":\"FORMATION\"," +
                "\"hasFocus\":false,\"headlights\":false,\"inControl\":1,\"inGarageStall\":false," +
                "\"lapDistance\":594.7013549804688,\"lapStartET\":0.0,\"lapsBehindClassLeader\":0,\"lapsBehindLeader\":0,\"lapsBehindNext\":0,\"lapsCompleted\":0," +
                "\"lastLapTime\":0.0,\"lastSectorTime1\":0.0,\"lastSectorTime2\":0.0,\"pathLateral\":-1.1654335260391235," +
                "\"penalties\":" + penalties + ",\"pitGroup\":\"Group24\",\"pitLapDistance\":" +
                pitLapDistance.ToString("R", inv) + ",\"pitState\":\"" + pitState + "\"," +
                "\"pitstops\":" + pitstops + ",\"pitting\":false,\"player\":" + (player ? "true" : "false") + "," +
                "\"position\":" + slot + ",\"qualification\":7,\"sector\":\"SECTOR2\",\"serverScored\":true," +
                "\"slotID\":" + slot + ",\"steamID\":0,\"timeBehindClassLeader\":2.8561534881591797,\"timeBehindLeader\":2.8561534881591797," +
                "\"timeBehindNext\":0.5284767150878906,\"timeIntoLap\":10.148438453674316,\"trackEdge\":-8.475000381469727," +
                "\"underYellow\":false,\"upgradePack\":\"22250000000000000000000000000000\",\"veFraction\":1.0," +
                "\"vehicleFilename\":\"car_" + slot + "\",\"vehicleName\":\"Car model " + slot + "\"}";
        }

        private static string StandingsBody(int cars, int playerSlot, double playerPitLapDistance)
        {
            // The capacity is only a size hint for the builder.
            StringBuilder b = new StringBuilder(cars * 1900);
            b.Append('[');
            for (int i = 1; i <= cars; i++)
            {
                if (i > 1) { b.Append(','); }
                bool player = i == playerSlot;
                // Only the player row gets playerPitLapDistance, while the others get 86.26 + i.
                // Pit stops and penalties are i % 4 and i % 2, which the join checks read back.
                b.Append(StandingsRow(i, i.ToString(CultureInfo.InvariantCulture), SimClass(i), player,
                                      player ? playerPitLapDistance : 86.26188659667969 + i, "NONE", i % 4, i % 2, "FSTAT_NONE"));
            }
            b.Append(']');
            return b.ToString();
        }

        private static MemoryStream Bytes(string json)
        {
            // A null body becomes a null stream, so the parser's own null handling is exercised.
            // UTF8Encoding(false) writes no byte-order mark.
            return json == null ? null : new MemoryStream(new UTF8Encoding(false).GetBytes(json));
        }

        private static LmuStandings Standings(string json, long at)
        {
            return LmuRestParser.ParseStandings(Bytes(json), at);
        }

        private static bool PitBox()
        {
            // The player is at slot 2 with a pit distance of 358.1822509765625, and both the
            // standings and the session info are stamped 1000.
            LmuStandings standings = Standings(StandingsBody(4, 2, 358.1822509765625), 1000);
            LmuSessionInfo sessionInfo = LmuRestParser.ParseSessionInfo(SessionInfoAtlanta, 1000);
            if (standings == null || sessionInfo == null || !Near(standings.PlayerPitLapDistanceM, 358.18225f))
            {
                Fail("pit box: parse (player row)"); return false;
            }
            // Expected value: 358.18225 / 4083.4543 = 0.0877155. It is checked to 5e-5 against the
            // rounded figure and to 1e-6 against the exact quotient as a double.
            float? box = LmuRestPitBox.Resolve(standings, sessionInfo, 1000);
            // Fraction of a lap: 358.18225 / 4083.4543 = 0.08771550.
            if (!box.HasValue || Math.Abs(box.Value - 0.0877f) > 5e-5f ||
                Math.Abs(box.Value - 0.08771550351377755) > 1e-6)
            {
                Fail("pit box: 358.18 / 4083.45 must be 0.0877, got " + box); return false;
            }

            // 'player' and 'pitLapDistance' may appear later in a row — a row is scanned as a whole,
            // nested objects included, not stopped at a key.
            LmuStandings lateKeys = Standings(
                "[{\"player\":true,\"x\":{\"player\":false,\"pitLapDistance\":5.0},\"pitLapDistance\":358.0}]", 0);
            // The x object's player false and pitLapDistance 5.0 must be ignored. Only the row's
            // own keys count, wherever they stand in the row.
            if (lateKeys == null || !Near(lateKeys.PlayerPitLapDistanceM, 358f)) { Fail("pit box: property order / nested names"); return false; }
            // Two player rows: the first one wins.
            LmuStandings two = Standings(
                "[{\"pitLapDistance\":10.0,\"player\":false},{\"pitLapDistance\":20.0,\"player\":true},{\"pitLapDistance\":30.0,\"player\":true}]", 0);
            // Slots 2 and 3 both claim to be the player, and slot 2's 20.0 must win.
            if (two == null || !Near(two.PlayerPitLapDistanceM, 20f)) { Fail("pit box: first player row"); return false; }

            // Freshness: standings 3.0 s old still read, older is absent; same for the lap length.
            if (!LmuRestPitBox.Resolve(standings, sessionInfo, 4000).HasValue) { Fail("pit box: a 3.0 s old snapshot is still read"); return false; }
            if (LmuRestPitBox.Resolve(standings, sessionInfo, 4001).HasValue) { Fail("pit box: standings older than 3 s"); return false; }
            // At 4001, standings stamped 3000 are 1001 ms old and fresh. The session info stamped
            // 1000 is 3001 ms old, so the lap length is stale and the result must be absent.
            LmuStandings standingsOld = Standings(StandingsBody(4, 2, 358.18), 3000);
            if (LmuRestPitBox.Resolve(standingsOld, sessionInfo, 4001).HasValue) { Fail("pit box: lap length older than 3 s"); return false; }
            // Endpoint ceased / not fetched yet: absent.
            if (LmuRestPitBox.Resolve(null, sessionInfo, 1000).HasValue || LmuRestPitBox.Resolve(standings, null, 1000).HasValue)
            {
                Fail("pit box: a missing endpoint is absent"); return false;
            }
            // The body knows no player at all: absent.
            if (Standings(StandingsBody(4, 99, 358.18), 1000) != null) { Fail("pit box: no player row"); return false; }
            // A player row without 'pitLapDistance': absent.
            LmuStandings noDistance = Standings(StandingsBody(3, 2, 1.0).Replace("\"pitLapDistance\":1,", ""), 1000);
            // Because "R" wrote the player's 1.0 as "1", the Replace strips exactly that key, and
            // the other rows keep their own distances. The standings still parse, but without a
            // player distance.
            if (noDistance == null || noDistance.PlayerPitLapDistanceM.HasValue || LmuRestPitBox.Resolve(noDistance, sessionInfo, 1000).HasValue)
            {
                Fail("pit box: player without pitLapDistance"); return false;
            }
            // 0, a negative and a value longer than the lap: absent.
            double[] bogus = new double[] { 0, -5.0, 9000.0 };
            // 0, a negative distance and 9000 m, longer than the 4083.45 m lap, all parse as
            // standings but resolve to no fraction.
            for (int i = 0; i < bogus.Length; i++)
            {
                LmuStandings s = Standings(StandingsBody(3, 2, bogus[i]), 1000);
                if (s == null || LmuRestPitBox.Resolve(s, sessionInfo, 1000).HasValue) { Fail("pit box: value " + bogus[i] + " must be absent"); return false; }
            }

            // Bodies read as nothing at all.
            string[] absent = new string[] { "{}", "null", "", "{not json", "[]", "[1,2]", "\"x\"", "[{\"pitLapDistance\":358.0,\"player\":tr" };
            // An empty object, the literal null, empty text, malformed text, an empty array, an
            // array of numbers, a string root and a row cut off mid-token all give null standings.
            // An empty array counts as null here because it has no player row.
            for (int i = 0; i < absent.Length; i++)
            {
                if (Standings(absent[i], 0) != null) { Fail("pit box: standings must be absent for #" + i); return false; }
            }
            if (LmuRestParser.ParseStandings(null, 0) != null) { Fail("pit box: null stream"); return false; }
            // Wrong types: a string number and a string flag give no number back — absent, not 0, not default.
            LmuStandings quoted = Standings("[{\"player\":true,\"pitLapDistance\":\"358\"}]", 0);
            // A quoted distance keeps the row and the player but drops the number. A quoted player
            // flag means no row is the player, so the whole snapshot is null, as with slot 99
            // above.
            LmuStandings quotedFlag = Standings("[{\"player\":\"true\",\"pitLapDistance\":358.0}]", 0);
            if (quoted == null || quoted.PlayerPitLapDistanceM.HasValue || quotedFlag != null)
            {
                Fail("pit box: wrong types are absent, never defaults"); return false;
            }

            // Session info: only a positive, finite 'lapDistance'.
            string[] badSessions = new string[] { "{}", "[]", "null", "", "{\"lapDistance\":0}", "{\"lapDistance\":-3.0}",
                                                  "{\"lapDistance\":\"4083\"}", "{\"lapDistance\":null}" };
            // Session info is absent unless lapDistance is a positive number. Missing, zero,
            // negative, quoted and null values all give null, as do non-object roots.
            for (int i = 0; i < badSessions.Length; i++)
            {
                if (LmuRestParser.ParseSessionInfo(badSessions[i], 0) != null) { Fail("pit box: sessionInfo must be absent for #" + i); return false; }
            }

            // The store: both snapshots read back.
            LmuRestStore store = new LmuRestStore();
            store.Publish(standings);
            store.Publish(sessionInfo);
            if (!Object.ReferenceEquals(store.Standings, standings) || !Object.ReferenceEquals(store.SessionInfo, sessionInfo)) { Fail("pit box: store publish"); return false; }

            // REST on: the read place; REST off or no snapshot: null.
            PitGeometry geom = new PitGeometry();
            // With REST on, ForTick returns the resolved fraction and SetReadBox stores it. With
            // REST off, ForTick returns null and SetReadBox(null) must clear the stored box.
            geom.SetReadBox(LmuRestPitBox.ForTick(true, store, 1000));
            if (!Near(geom.BoxPos, 0.0877f)) { Fail("pit box: REST on -> read place"); return false; }
            float? off = LmuRestPitBox.ForTick(false, store, 1000);
            geom.SetReadBox(off);
            if (off.HasValue || geom.BoxPos.HasValue) { Fail("pit box: REST off must give null"); return false; }
            store.Clear();
            if (store.Standings != null || store.SessionInfo != null) { Fail("pit box: store clear"); return false; }
            if (LmuRestPitBox.ForTick(true, store, 1000).HasValue) { Fail("pit box: REST on but no snapshot"); return false; }

            // Cost, and allocations: 54 cars, streamed, with the parsed tree as the comparison.
            byte[] body = new UTF8Encoding(false).GetBytes(StandingsBody(54, 7, 358.1822509765625));
            // This single untimed parse keeps JIT compilation and type loading out of the
            // measurement.
            LmuRestParser.ParseStandings(new MemoryStream(body), 0);            // JIT and type loading out of the measurement
            long before = GC.GetAllocatedBytesForCurrentThread();
            Stopwatch sw = Stopwatch.StartNew();
            const int Runs = 30;
            for (int i = 0; i < Runs; i++)
            {
                // MemoryStream(body, false) wraps the same byte array without copying it, so each
                // run parses the bytes directly.
                LmuStandings s = LmuRestParser.ParseStandings(new MemoryStream(body, false), 0);
                if (s == null || !Near(s.PlayerPitLapDistanceM, 358.18225f)) { Fail("pit box: 54-car body"); return false; }
            }
            sw.Stop();
            // The allocation per parse is the thread's total over 30 runs divided by 30.
            long allocatedBytes = (GC.GetAllocatedBytesForCurrentThread() - before) / Runs;
            double msPerParse = sw.Elapsed.TotalMilliseconds / Runs;
            Logging.Current.Info("DorriVio: LMU REST standings stream parse: " + (body.Length / 1024) + " KB, 54 cars, " +
                                 msPerParse.ToString("F2", CultureInfo.InvariantCulture) + " ms and " + (allocatedBytes / 1024) +
                                 " KB allocated per parse (mean of " + Runs + ")");
            if (msPerParse > 50)
            {
                Fail("pit box: parse of 54 cars takes " + msPerParse + " ms"); return false;
            }
            // Reference: reading and parsing the whole body into a JSON tree.
            long beforeTree = GC.GetAllocatedBytesForCurrentThread();
            // For comparison, the same bytes are decoded to a string and parsed into a Newtonsoft
            // JToken tree. The stream parse must allocate less than half of that, checked after
            // both figures are logged.
            for (int i = 0; i < Runs; i++)
            {
                JToken t = JToken.Parse(new UTF8Encoding(false).GetString(body));
                if (t == null) { return false; }
            }
            long treeBytes = (GC.GetAllocatedBytesForCurrentThread() - beforeTree) / Runs;
            // A .NET string holds UTF-16, so the decoded text alone is about twice the byte count
            // of the body.
            Logging.Current.Info("DorriVio: LMU REST standings, string + JSON tree for comparison: " + (treeBytes / 1024) +
                                 " KB allocated per parse (the string alone is " + (body.Length * 2 / 1024) + " KB, on the large object heap)");
            if (allocatedBytes * 2 > treeBytes)
            {
                Fail("pit box: stream parse allocates " + allocatedBytes + " bytes, tree " + treeBytes); return false;
            }
            return true;
        }

        // ---------------- pit menu reads ----------------

        private static readonly int[] AllWet = new int[] { 2, 2, 2, 2 };     // every corner on the third setting (new wets)

        // One tyre corner row: no change, INVALID, then the two given settings.
        private static string TyreRow(string name, int current, string third, string fourth)
        {
            // Setting index 0 is no change, 1 is an INVALID medium entry, and 2 and 3 are the
            // third and fourth settings passed in. current selects one of them for this corner.
            return "{\"PMC Value\":13,\"currentSetting\":" + current + ",\"default\":0,\"name\":\"" + name +
                   "\",\"settings\":[{\"text\":\"Aucun changement\"},{\"isUsed\":false,\"text\":\"INVALID\",\"type\":\"Medium\"}," +
                   third + "," + fourth + "]}";
        }

        // A GT3 pit menu: energy and ratio rows at the given settings, the tyre rows with the given corners,
        // then wing, pressure, brake duct and brake rows.
        private static string Gt3Menu(int energyPct, int ratioIndex, int[] corners, string third, string fourth)
        {
            // The rows appear in menu order, with extra rows before and after the ones the
            // pit-menu code reads, so rows must be found by name.
            StringBuilder b = new StringBuilder();
            b.Append("[{\"PMC Value\":2,\"currentSetting\":0,\"default\":0,\"name\":\"DAMAGE:\",\"settings\":[{\"text\":\"N/A\"}]},");
            b.Append("{\"PMC Value\":5,\"currentSetting\":0,\"default\":0,\"name\":\"DRIVER:\",\"settings\":[{\"text\":\"Test Driver\"}]},");
            b.Append("{\"PMC Value\":6,\"currentSetting\":").Append(energyPct).Append(",\"default\":100,\"name\":\"VIRTUAL ENERGY:\",\"settings\":[");
            // There are 101 energy settings, 0 to 100, so currentSetting equals the percentage.
            // The laps text is s × 14 / 100 in integer arithmetic, so 95 gives 13.
            for (int s = 0; s <= 100; s++)
            {
                int laps = s * 14 / 100;
                b.Append(s == 0 ? "" : ",").Append("{\"text\":\"").Append(s).Append("% ").Append(laps).Append(laps == 1 ? " tour" : " laps").Append("\"}");
            }
            b.Append("]},{\"PMC Value\":7,\"currentSetting\":").Append(ratioIndex).Append(",\"default\":59,\"name\":\"FUEL RATIO:\",\"settings\":[");
            // There are 120 ratio settings, "0.01" to "1.20", and index i holds (i + 1) / 100. A
            // ratioIndex of 95 therefore selects 0.96 and 119 selects 1.20.
            for (int k = 1; k <= 120; k++)
            {
                b.Append(k == 1 ? "" : ",").Append("{\"text\":\"").Append((k / 100.0).ToString("0.00", CultureInfo.InvariantCulture)).Append("\"}");
            }
            b.Append("]},");
            // The TIRES row takes the front-left corner's setting, but its list is fixed here
            // rather than built from the third and fourth settings passed in.
            b.Append("{\"PMC Value\":8,\"currentSetting\":").Append(corners[0]).Append(",\"default\":0,\"name\":\"TIRES:\",\"settings\":[{\"text\":\"Aucun changement\"},{\"isUsed\":false,\"text\":\"INVALID\",\"type\":\"Medium\"},{\"isUsed\":false,\"text\":\"Neuf Mouillé \",\"type\":\"Wet\"},{\"isUsed\":true,\"text\":\"INVALID\",\"type\":\"Medium\"},{\"isUsed\":true,\"text\":\"Pneus mixtes\",\"type\":\"Wet\"}]},");
            b.Append(TyreRow("FL TIRE:", corners[0], third, fourth)).Append(',');
            b.Append(TyreRow("FR TIRE:", corners[1], third, fourth)).Append(',');
            b.Append(TyreRow("RL TIRE:", corners[2], third, fourth)).Append(',');
            b.Append(TyreRow("RR TIRE:", corners[3], third, fourth)).Append(',');
            b.Append("{\"PMC Value\":20,\"currentSetting\":0,\"default\":21,\"name\":\"R WING:\",\"settings\":[{\"text\":\"1.75 deg (-21)\"}]},");
            b.Append("{\"PMC Value\":25,\"currentSetting\":0,\"default\":0,\"name\":\"FL PRESS:\",\"settings\":[{\"text\":\"136\"}]},");
            b.Append("{\"PMC Value\":33,\"currentSetting\":0,\"default\":1,\"name\":\"F BRAKE DUCT:\",\"settings\":[{\"text\":\"Ouvert\"}]},");
            b.Append("{\"PMC Value\":35,\"currentSetting\":0,\"default\":0,\"name\":\"REPLACE BRAKES:\",\"settings\":[{\"text\":\"Non\"},{\"text\":\"Oui\"}]}]");
            return b.ToString();
        }

        /// <summary>
        /// This builds only the fuelInfo part of a RepairAndRefuel body, with the energy fields
        /// held constant.
        /// </summary>
        private static string FuelInfo(double currentFuel, double maxFuel)
        {
            CultureInfo inv = CultureInfo.InvariantCulture;
            return "{\"fuelInfo\":{\"currentBattery\":0.0,\"currentFuel\":" + currentFuel.ToString("R", inv) +
                   ",\"currentVirtualEnergy\":643697536.0,\"maxBattery\":0.0,\"maxFuel\":" + maxFuel.ToString("R", inv) +
                   ",\"maxVirtualEnergy\":802000000.0}}";
        }

        /// <summary>
        /// Appends an expected MessagePack float32: the 0xCA marker, then the four IEEE bytes in
        /// big-endian order, reversing BitConverter's output on little-endian machines.
        /// </summary>
        private static void PutFloatBe(List<byte> b, float v)
        {
            byte[] f = BitConverter.GetBytes(v);
            if (BitConverter.IsLittleEndian) { Array.Reverse(f); }
            b.Add(0xCA);
            b.AddRange(f);
        }

        private static bool PitMenu()
        {
            // The menu has energy at 95%, ratio index 95 (0.96) and every corner on new wets, with
            // 75.37 L aboard a 120 L tank.
            LmuPitMenu menu = LmuRestParser.ParsePitMenu(Gt3Menu(95, 95, AllWet, WetNew, MediumUsed85), 1000);
            LmuRepairAndRefuel fuelInfo = LmuRestParser.ParseRepairAndRefuel(FuelInfo(75.37164306640625, 120.0), 1000);
            if (menu == null || fuelInfo == null || !Near(menu.EnergyTargetPct, 95f) || !Near(menu.FuelRatio, 0.96f))
            {
                Fail("pit menu: parse of the GT3 menu"); return false;
            }
            TelemetryPacket.PitMenuInfo p = new TelemetryPacket.PitMenuInfo();
            LmuRestPitMenu.Fill(menu, fuelInfo, 1500, 120f, p);
            // The target is 0.95 × 0.96 × 100 = 91.2 L, and subtracting the 75.37164 L aboard
            // gives 15.828355 L to add. That is well below the 120 L tank, so no bound applies.
            float expectedFuel = 15.828355f;
            if (!p.Present || !Near(p.FuelL, expectedFuel, 0.001f) || Math.Abs(expectedFuel - 15.828f) > 0.01f ||
                p.FuelFill != true || p.Compound != "WET" || p.TyresUsed != false || !Near(p.EnergyPct, 95f) ||
                !Near(p.FuelRatio, 0.96f) || p.FastRepair != null)
            {
                Fail("pit menu: GT3 values (fuel " + p.FuelL + ", compound " + p.Compound + ")"); return false;
            }
            // Every corner must be ticked, and no pressure value is set.
            for (int i = 0; i < 4; i++)
            {
                if (p.TyreChange[i] != true || p.PressureBar[i] != null)
                {
                    Fail("pit menu: GT3 tyres / pressures"); return false;
                }
            }
            // The struct serializes as a map of 7 keys, with unset fields such as pressures and
            // fast repair left out. 0x94 marks a four-element array, 0xC3 and 0xC2 are true and
            // false, and 0xA3 marks a three-byte string. Keys 1, 2, 3, 5, 10, 11 and 12 are
            // single-byte positive fixints.
            MsgPackWriter w = new MsgPackWriter();
            p.Serialize(w);
            List<byte> expectedWire = new List<byte>();
            expectedWire.Add(0x87);                                // a map of 7 keys
            expectedWire.Add(0x01);
            // The expected float is taken from p.FuelL itself, so the byte check does not depend
            // on how the litres computation rounds.
            PutFloatBe(expectedWire, p.FuelL.Value);
            expectedWire.AddRange(new byte[] { 0x02, 0x94, 0xC3, 0xC3, 0xC3, 0xC3,     // tyre change: true x4
                                               0x03, 0xC3,                             // true
                                               0x05, 0xA3, 0x57, 0x45, 0x54,           // WET
                                               0x0A });
            PutFloatBe(expectedWire, 95f);
            expectedWire.Add(0x0B);
            PutFloatBe(expectedWire, p.FuelRatio.Value);
            expectedWire.Add(0x0C);
            expectedWire.Add(0xC2);
            if (w.Length != expectedWire.Count)
            {
                Fail("pit menu: wire length " + w.Length + " != " + expectedWire.Count); return false;
            }
            for (int i = 0; i < expectedWire.Count; i++)
            {
                if (w.Buffer[i] != expectedWire[i])
                {
                    Fail("pit menu: wire byte " + i); return false;
                }
            }

            // The struct inside a Telemetry packet: key 81 only.
            TelemetryPacket t = new TelemetryPacket();
            // After Clear only the pit menu is filled, so the packet is a 2-key map (0x82). The
            // first key and its one-byte value occupy bytes 1 and 2, followed by key 81 (0x51) and
            // the nested 7-key map (0x87). PitRepairs must stay not present.
            t.Clear();
            LmuRestPitMenu.Fill(menu, fuelInfo, 1500, 120f, t.PitMenu);
            MsgPackWriter tw = new MsgPackWriter();
            t.Serialize(tw, 0);
            if (tw.Buffer[0] != 0x82 || tw.Buffer[3] != 0x51 || tw.Buffer[4] != 0x87 || t.PitRepairs.Present)
            {
                Fail("pit menu: Telemetry key 81 only"); return false;
            }

            // Used mediums and no fill, then one corner ticked.
            LmuPitMenu damageOnly = LmuRestParser.ParsePitMenu(Gt3Menu(35, 95, new[] { 3, 3, 3, 3 }, WetNew, MediumUsed85), 2000);
            // Energy at 35% and a ratio of 0.96 give a 33.6 L target, which is below the 85.59 L
            // aboard, so fuel to add is 0 with no fill. Every corner on setting 3 gives used
            // mediums.
            LmuRepairAndRefuel fullTank = LmuRestParser.ParseRepairAndRefuel(FuelInfo(85.59, 120.0), 2000);
            LmuRestPitMenu.Fill(damageOnly, fullTank, 2000, 120f, p);
            if (p.FuelL != 0f || p.FuelFill != false || p.Compound != "MEDIUM" || p.TyresUsed != true || !Near(p.EnergyPct, 35f))
            {
                Fail("pit menu: used mediums, no fill"); return false;
            }
            // Only the front left is on new wets, and the corners on setting 0 read as no change.
            // The compound comes from the single ticked corner.
            LmuPitMenu oneIsKept = LmuRestParser.ParsePitMenu(Gt3Menu(95, 95, new[] { 2, 0, 0, 0 }, WetNew, MediumUsed85), 2000);
            LmuRestPitMenu.Fill(oneIsKept, fullTank, 2000, 120f, p);
            if (p.TyreChange[0] != true || p.TyreChange[1] != false || p.TyreChange[3] != false || p.Compound != "WET" || p.TyresUsed != false)
            {
                Fail("pit menu: one corner ticked"); return false;
            }

            // A mixed set: the verdict is absent, never a guess.
            LmuPitMenu mixed = LmuRestParser.ParsePitMenu(Gt3Menu(95, 95, new[] { 2, 3, 0, 0 }, WetNew, MediumUsed85), 2000);
            // The front left is on new wets and the front right on used mediums, so the compound
            // and the used verdict are null while each corner's change still reads.
            LmuRestPitMenu.Fill(mixed, fullTank, 2000, 120f, p);
            if (p.Compound != null || p.TyresUsed != null || p.TyreChange[1] != true)
            {
                Fail("pit menu: mixed sets"); return false;
            }
            // With no corner ticked, the struct stays present with every change false and no
            // compound.
            LmuRestPitMenu.Fill(LmuRestParser.ParsePitMenu(Gt3Menu(95, 95, new[] { 0, 0, 0, 0 }, WetNew, MediumUsed85), 2000), fullTank, 2000, 120f, p);
            if (!p.Present || p.TyreChange[0] != false || p.Compound != null || p.TyresUsed != null)
            {
                Fail("pit menu: no tyre ticked"); return false;
            }

            // "INVALID" is no tyre change at all: that corner is unknown.
            LmuRestPitMenu.Fill(LmuRestParser.ParsePitMenu(Gt3Menu(95, 95, new[] { 1, 2, 2, 2 }, WetNew, MediumUsed85), 2000), fullTank, 2000, 120f, p);
            // Setting 1 is INVALID, so that corner's change is null, while the other three wet
            // corners still give WET, new.
            if (p.TyreChange[0] != null || p.TyreChange[1] != true || p.Compound != "WET" || p.TyresUsed != false)
            {
                Fail("pit menu: INVALID setting counted as ticked"); return false;
            }
            // With all four corners INVALID, no change is known on any corner and there is no
            // compound, yet the struct is still present.
            LmuRestPitMenu.Fill(LmuRestParser.ParsePitMenu(Gt3Menu(95, 95, new[] { 1, 1, 1, 1 }, WetNew, MediumUsed85), 2000), fullTank, 2000, 120f, p);
            if (p.TyreChange[0] != null || p.TyreChange[3] != null || p.Compound != null || p.TyresUsed != null || !p.Present)
            {
                Fail("pit menu: four INVALID settings"); return false;
            }
            // A compound type that is no known name: no compound, the change still reads.
            string junkThird = "{\"isUsed\":false,\"text\":\"Neuf Mouillé\",\"type\":\"Mouillé\"}";
            // The type Mouillé is no known compound name, so Compound is null, while the change
            // and isUsed still read.
            LmuRestPitMenu.Fill(LmuRestParser.ParsePitMenu(Gt3Menu(95, 95, AllWet, junkThird, MediumUsed85), 2000), fullTank, 2000, 120f, p);
            if (p.Compound != null || p.TyreChange[0] != true || p.TyresUsed != false)
            {
                Fail("pit menu: non-ASCII type"); return false;
            }
            // CompoundCode trims and upper-cases, so " Soft " becomes SOFT. Empty or null text
            // gives null.
            if (LmuRestPitMenu.CompoundCode(" Soft ") != "SOFT" || LmuRestPitMenu.CompoundCode("") != null || LmuRestPitMenu.CompoundCode(null) != null)
            {
                Fail("pit menu: compound code"); return false;
            }

            // An empty menu: key 81 absent.
            LmuRestPitMenu.Fill(LmuRestParser.ParsePitMenu("[]", 2000), fullTank, 2000, 120f, p);
            // An empty array parses to a menu with nothing in it. Fill must then mark the struct
            // not present, even though p held values from the previous call.
            if (p.Present)
            {
                Fail("pit menu: empty menu must leave key 81 absent"); return false;
            }

            // Freshness on both snapshots, and an endpoint that never answered.
            LmuRestPitMenu.Fill(menu, fuelInfo, 4001, 120f, p);
            // A menu stamped 1000 and read at 4001 is stale. Fill must clear Present rather than
            // keep the contents p held from earlier calls.
            if (p.Present)
            {
                Fail("pit menu: stale menu"); return false;
            }
            LmuRestPitMenu.Fill(null, fuelInfo, 1000, 120f, p);
            if (p.Present)
            {
                Fail("pit menu: no menu"); return false;
            }
            // The menu is fresh at 5000, but the fuelInfo stamped 1000 is 4000 ms old. The struct
            // is present without the fuel figures that need fuelInfo, while the compound and
            // energy still come from the menu.
            LmuRestPitMenu.Fill(LmuRestParser.ParsePitMenu(Gt3Menu(95, 95, AllWet, WetNew, MediumUsed85), 5000), fuelInfo, 5000, 120f, p);
            if (!p.Present || p.FuelL.HasValue || p.FuelFill.HasValue || p.Compound != "WET" || !Near(p.EnergyPct, 95f))
            {
                Fail("pit menu: stale fuelInfo"); return false;
            }

            // Full energy at ratio 1.20 with 50 L of a 110 L tank: the target is bounded by the tank, 60 L.
            LmuRestPitMenu.Fill(LmuRestParser.ParsePitMenu(Gt3Menu(100, 119, AllWet, WetNew, MediumUsed85), 2000),
                                LmuRestParser.ParseRepairAndRefuel(FuelInfo(50.0, 110.0), 2000), 2000, 110f, p);
            // Energy at 100% and a ratio of 1.20 give 120 L, bounded by the 110 L tank. Less the
            // 50 L aboard, that leaves 60 L to add.
            if (!Near(p.FuelL, 60f, 0.001f) || !Near(p.FuelRatio, 1.20f))
            {
                Fail("pit menu: target bounded by the tank"); return false;
            }

            // A car without the virtual energy system: no fuel target, no energy, the ratio still read.
            LmuPitMenu noVe = LmuRestParser.ParsePitMenu(Menu(false, "0.96", 1), 2000);
            // Menu() without an energy row gives no energy target to convert, so there is no fuel
            // figure or energy percentage, but the ratio row is still reported.
            LmuRestPitMenu.Fill(noVe, fullTank, 2000, 120f, p);
            if (p.FuelL.HasValue || p.FuelFill.HasValue || p.EnergyPct.HasValue || !Near(p.FuelRatio, 0.96f))
            {
                Fail("pit menu: car without virtual energy"); return false;
            }
            return true;
        }
    }
}
