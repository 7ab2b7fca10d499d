using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Text;
using System.Threading;
using Newtonsoft.Json;
using SimHub.Logging;

namespace DorriVio.Mapping
{
    /// <summary>
    /// Persists the learned pit-lane positions (entry / exit / box-line fractions), pit-loss samples
    /// and lane path per track, plus a machine-wide refuel rate table.
    /// </summary>
    /// <remarks>
    /// All disk I/O runs on a single background worker, so callers never block on a read or a write.
    /// Each file is written to a temporary file first and then moved into place.
    /// </remarks>
    internal sealed class PitGeometryStore
    {
        internal const string StorageFolder = "RallaRen";
        internal const string PitFolder = "pit";

        private const int FileVersion = 1;

        // Resolves a track id (or RefuelRatesFileId) to its file path. With deferStart the worker
        // does not run until Start() is called, so the resolver is not used before it is ready.
        private readonly Func<string, string> _pathFor;
        // 0/1 flag + ConcurrentQueue: queued work runs in order on at most one pool thread at a time.
        private readonly ConcurrentQueue<Action> _queue = new ConcurrentQueue<Action>();
        /// <summary>
        /// 1 while a pool thread is draining the queue, 0 otherwise. It is only changed through
        /// Interlocked, so at most one worker runs and queued work keeps its order.
        /// </summary>
        private int _workerRunning;
        /// <summary>
        /// Only ever incremented, so each BeginLoad gets a higher number than any earlier one.
        /// </summary>
        private int _loadGeneration;
        private Snapshot _lastLoad;

        internal const string RefuelRatesFileId = "refuel_rates";
        private Dictionary<string, float> _lastRefuelLoad;
        private int _started;

        public PitGeometryStore(Func<string, string> pathFor, bool deferStart = false)
        {
            _pathFor = pathFor;
            // With deferStart the worker is held back until Start(), and queued work waits in the
            // queue. Without it, work may start on the first Enqueue.
            _started = deferStart ? 0 : 1;
        }

        public void Start()
        {
            // Work queued before Start() has no worker yet, so the worker is started here to drain
            // it.
            Interlocked.Exchange(ref _started, 1);
            StartWorkerIfIdle();
        }

        /// <summary>
        /// Queue a background read for a track's saved positions; returns the load generation of this
        /// request, so a caller can tell a stale result from the one it asked for.
        /// </summary>
        public int BeginLoad(string trackId)
        {
            // The generation is taken even for an empty track id, so a caller can still move past
            // older requests; no result is queued for that number.
            int generation = Interlocked.Increment(ref _loadGeneration);
            // With no track id nothing is read, and TryConsumeLoaded will not return this
            // generation.
            if (string.IsNullOrEmpty(trackId)) return generation;
            // Only the newest finished load is kept. A result not yet consumed is overwritten by
            // the next one, and a failed load stores null, so the pending result is dropped rather
            // than left stale.
            Enqueue(() => Interlocked.Exchange(ref _lastLoad, LoadBlocking(trackId, generation)));
            return generation;
        }

        /// <summary>Take the most recent finished load, or null if none has finished since the last call.</summary>
        public Snapshot TryConsumeLoaded()
        {
            // The exchange hands each result to exactly one consumer and clears the slot in the
            // same step.
            return Interlocked.Exchange(ref _lastLoad, null);
        }

        /// <summary>Queue a background write; a null snapshot or empty track id is skipped.</summary>
        public void BeginSave(Snapshot snapshot)
        {
            if (snapshot == null || string.IsNullOrEmpty(snapshot.TrackId)) return;
            Enqueue(() => SaveBlocking(snapshot));
        }

        /// <summary>
        /// Queue a background delete of a track's saved positions file. A missing file is success,
        /// any other failure is logged. The refuel-rates file is never deletable through this.
        /// </summary>
        public void BeginDelete(string trackId)
        {
            // The refuel table shares the same path resolver, so its id is refused here to keep it
            // out of reach of a track delete.
            if (string.IsNullOrEmpty(trackId) || trackId == RefuelRatesFileId) return;
            Enqueue(() => DeleteBlocking(trackId));
        }

        private void DeleteBlocking(string trackId)
        {
            string path = null;
            try
            {
                path = _pathFor(trackId);
                // A file that is already missing is not an error, so deleting twice or deleting an
                // unknown id is a no-op.
                if (File.Exists(path)) File.Delete(path);
            }
            catch (Exception ex)
            {
                Current.Error("DorriVio: could not delete pit geometry " + (path ?? trackId) + ": " + ex.Message);
            }
        }

        /// <summary>
        /// Queue a background read of the machine-wide refuel rate table, re-reading it from disk on
        /// every call; the result is taken with <see cref="TryConsumeRefuelRates"/>.
        /// </summary>
        public void BeginLoadRefuelRates()
        {
            // The load reads the file only when its turn in the queue comes, so earlier queued
            // saves are already merged into it.
            Enqueue(() => Interlocked.Exchange(ref _lastRefuelLoad, LoadRefuelBlocking()));
        }

        /// <summary>Take the most recent finished refuel-rates load, or null if none has finished since the last call.</summary>
        public Dictionary<string, float> TryConsumeRefuelRates()
        {
            return Interlocked.Exchange(ref _lastRefuelLoad, null);
        }

        /// <summary>Queue a background read-modify-write of the machine-wide refuel rate table.</summary>
        public void BeginSaveRefuelRates(Dictionary<string, float> rates)
        {
            if (rates == null) return;
            Enqueue(() => SaveRefuelBlocking(rates));
        }

        private enum RefuelReadOutcome { Missing, Malformed, Ok }

        private static RefuelReadOutcome TryReadRefuelFile(string path, out Dictionary<string, float> rates)
        {
            rates = null;
            if (!File.Exists(path)) return RefuelReadOutcome.Missing;
            try
            {
                var model = JsonConvert.DeserializeObject<RefuelFileModel>(File.ReadAllText(path));
                // A missing rates object counts as malformed, not empty, so a save after this read
                // will not overwrite the file.
                if (model == null || model.version != FileVersion || model.rates == null)
                {
                    Current.Warn("DorriVio: refuel rates file " + path + " is malformed or a different version, ignoring");
                    return RefuelReadOutcome.Malformed;
                }
                // Keys are compared ordinally, so keys that differ only in case or culture stay
                // separate entries.
                rates = new Dictionary<string, float>(model.rates, StringComparer.Ordinal);
                return RefuelReadOutcome.Ok;
            }
            catch (Exception ex)
            {
                Current.Error("DorriVio: could not read refuel rates " + path + ": " + ex.Message);
                return RefuelReadOutcome.Malformed;
            }
        }

        private Dictionary<string, float> LoadRefuelBlocking()
        {
            string path = null;
            try
            {
                path = _pathFor(RefuelRatesFileId);
                Dictionary<string, float> rates;
                // Missing and malformed are treated alike here: the caller gets an empty table
                // instead of null.
                TryReadRefuelFile(path, out rates);
                return rates ?? new Dictionary<string, float>(StringComparer.Ordinal);
            }
            catch (Exception ex)
            {
                Current.Error("DorriVio: could not load refuel rates " + (path ?? RefuelRatesFileId) + ": " + ex.Message);
                // An empty table instead of null, so a waiting TryConsumeRefuelRates still gets an
                // answer.
                return new Dictionary<string, float>(StringComparer.Ordinal);
            }
        }

        private void SaveRefuelBlocking(Dictionary<string, float> rates)
        {
            string path = null;
            try
            {
                path = _pathFor(RefuelRatesFileId);
                Dictionary<string, float> existing;
                var outcome = TryReadRefuelFile(path, out existing);
                // An unreadable or other-version file is left as it is. Writing now would replace
                // every other car's rate with only the caller's keys.
                if (outcome == RefuelReadOutcome.Malformed)
                {
                    Current.Warn("DorriVio: refuel rates file " + path + " could not be re-read before merging, not saving this round");
                    return;
                }

                // A missing file is a normal first save: the merge starts from an empty table.
                if (outcome == RefuelReadOutcome.Missing)
                    existing = new Dictionary<string, float>(StringComparer.Ordinal);
                // The caller's keys win, and keys absent from the call are kept. For example, a
                // file holding A=2.75 and B=2.5, saved with A=2.74, ends up as A=2.74 and B=2.5.
                foreach (var kv in rates)
                    existing[kv.Key] = kv.Value;

                var file = new RefuelFileModel
                {
                    version = FileVersion,
                    rates = existing,
                    updated_at = DateTime.UtcNow.ToString("yyyy-MM-ddTHH:mm:ssZ"),
                };

                WriteAtomically(path, JsonConvert.SerializeObject(file, Formatting.None));
            }
            catch (Exception ex)
            {
                Current.Error("DorriVio: could not save refuel rates: " + ex.Message);
            }
        }

        private static void WriteAtomically(string path, string json)
        {
            // save to tmp, then move: a process killed mid-write leaves a stray <path>.tmp, not a
            // truncated <path>; the next save overwrites the stray.
            string tmp = path + ".tmp";
            File.WriteAllText(tmp, json, new UTF8Encoding(false));
            // File.Move on .NET Framework throws if the destination exists, so the old file is
            // removed first. Between the delete and the move, only <path>.tmp holds the data.
            if (File.Exists(path)) File.Delete(path);
            File.Move(tmp, path);
        }

        private void Enqueue(Action work)
        {
            _queue.Enqueue(work);
            StartWorkerIfIdle();
        }

        private void StartWorkerIfIdle()
        {
            // Before Start() nothing runs; Enqueue still queues, and Start() picks the work up.
            if (Volatile.Read(ref _started) == 0) return;
            // Only the caller that flips 0 to 1 starts a worker. Every other caller relies on that
            // running worker to dequeue its item.
            if (Interlocked.CompareExchange(ref _workerRunning, 1, 0) != 0) return;
            ThreadPool.QueueUserWorkItem(_ =>
            {
                Action work;
                while (_queue.TryDequeue(out work))
                {
                    // One failing item must not end the loop, or the items behind it would wait
                    // until the next Enqueue.
                    try { work(); }
                    catch (Exception ex) { Current.Error("DorriVio: pit geometry I/O failed: " + ex.Message); }
                }
                // Cleared only after the queue looked empty. The check just below covers items
                // queued in that gap.
                Interlocked.Exchange(ref _workerRunning, 0);
                // an enqueue can land between this empty TryDequeue and the flag exchange, its own
                // StartWorkerIfIdle then saw 1 and didn't start a second worker
                if (!_queue.IsEmpty) StartWorkerIfIdle();
            });
        }

        private Snapshot LoadBlocking(string trackId, int generation)
        {
            string path = null;
            try
            {
                path = _pathFor(trackId);
                // The snapshot still carries the generation, so "no file yet" can be told apart
                // from a stale answer.
                if (!File.Exists(path)) return new Snapshot(trackId, null, null, null, generation);
                var file = JsonConvert.DeserializeObject<FileModel>(File.ReadAllText(path));
                // Another version or a null body is ignored the same way as a missing file,
                // instead of half-reading it.
                if (file == null || file.version != FileVersion)
                {
                    Current.Warn("DorriVio: pit geometry file " + path + " is malformed or a different version, ignoring");
                    return new Snapshot(trackId, null, null, null, generation);
                }
                string[] lossClasses;
                float[] lossValues;
                SplitLoss(file.loss, out lossClasses, out lossValues);
                return new Snapshot(trackId, file.entry, file.exit, file.box, lossClasses, lossValues, generation, LaneFromModel(file.lane, path));
            }
            catch (Exception ex)
            {
                Current.Error("DorriVio: could not load pit geometry " + (path ?? trackId) + ": " + ex.Message);
                return null;
            }
        }

        private void SaveBlocking(Snapshot snapshot)
        {
            try
            {
                string path = _pathFor(snapshot.TrackId);
                var file = new FileModel
                {
                    version = FileVersion,
                    track_id = snapshot.TrackId,
                    entry = snapshot.Entry,
                    exit = snapshot.Exit,
                    box = snapshot.Box,
                };
                // read the existing file only when the snapshot lacks loss or lane, so those are kept
                // rather than cleared; if the file is missing or unreadable, only the snapshot's fields are written.
                FileModel existing = snapshot.Lane == null || snapshot.LossClasses == null || snapshot.LossValues == null ? ReadExisting(path) : null;
                file.loss = LossForSave(existing, snapshot);
                file.lane = snapshot.Lane != null
                    ? new LaneModel { from = snapshot.Lane.From, to = snapshot.Lane.To, world_points = snapshot.Lane.World }
                    : existing != null ? existing.lane : null;
                // UtcNow together with a literal Z suffix gives a UTC timestamp that does not
                // depend on the machine's culture.
                file.updated_at = DateTime.UtcNow.ToString("yyyy-MM-ddTHH:mm:ssZ");
                var json = JsonConvert.SerializeObject(file, Formatting.None);
                // save to tmp, then move: a mid-write crash can't leave <path> truncated.
                string tmp = path + ".tmp";
                File.WriteAllText(tmp, json, new UTF8Encoding(false));
                // Same ordering as WriteAtomically: Move fails when the destination exists, so the
                // old file goes first.
                if (File.Exists(path)) File.Delete(path);
                File.Move(tmp, path);
            }
            catch (Exception ex)
            {
                Current.Error("DorriVio: could not save pit geometry for " + snapshot.TrackId + ": " + ex.Message);
            }
        }

        private static FileModel ReadExisting(string path)
        {
            if (!File.Exists(path)) return null;
            try
            {
                var file = JsonConvert.DeserializeObject<FileModel>(File.ReadAllText(path));
                // Any unreadable or other-version file yields null, so nothing from it is carried
                // into the new save.
                return file != null && file.version == FileVersion ? file : null;
            }
            catch (Exception) { return null; }
        }

        private static LossSample[] LossForSave(FileModel existing, Snapshot snapshot)
        {
            // without both classes and values, keep the file's existing loss as it was.
            if (snapshot.LossClasses == null || snapshot.LossValues == null)
                return existing == null ? null : existing.loss;

            // Samples pair up by index, and any extra entries in the longer array are dropped. For
            // example, 3 classes and 2 values give 2 samples.
            int count = Math.Min(snapshot.LossClasses.Length, snapshot.LossValues.Length);
            var loss = new LossSample[count];
            for (int i = 0; i < count; i++)
                loss[i] = new LossSample { c = snapshot.LossClasses[i], s = snapshot.LossValues[i] };
            return loss;
        }

        private static Lane LaneFromModel(LaneModel m, string path)
        {
            if (m == null) return null;
            // The lane is checked before it is returned, so callers never receive one that
            // PitLaneRecorder rejects.
            var lane = new Lane(m.from, m.to, m.world_points);
            // a hand-edited or corrupt file can hold a lane that is not usable; drop it so it is learned again.
            if (!PitLaneRecorder.IsUsable(lane))
            {
                Current.Warn("DorriVio: pit lane in " + path + " is malformed, ignoring (will be learned again)");
                return null;
            }
            return lane;
        }

        // one pit-loss sample in the file: car class (c) and its value (s).
        private sealed class LossSample
        {
            public string c;
            public float s;
        }

        private static void SplitLoss(LossSample[] loss, out string[] classes, out float[] values)
        {
            classes = null;
            values = null;
            if (loss == null) return;
            classes = new string[loss.Length];
            values = new float[loss.Length];
            for (int i = 0; i < loss.Length; i++)
            {
                classes[i] = loss[i] != null ? loss[i].c : null;
                // A null sample keeps its slot, with a null class and a NaN value, so the two
                // arrays stay the same length and aligned by index.
                values[i] = loss[i] != null ? loss[i].s : float.NaN;
            }
        }

        internal sealed class Lane
        {
            public const int PerLapBinCount = 1000;
            public const int FixedPointCount = DorriVio.Packets.TrackMapPacket.PitLanePointCount;
            public const int WorldFloatCount = DorriVio.Packets.TrackMapPacket.PitLaneFloatCount;
            public readonly float From;
            public readonly float To;
            public readonly double[] World;
            public Lane(float from, float to, double[] world)
            {
                From = from;
                To = to;
                World = world;
            }
        }

        internal sealed class Snapshot
        {
            public readonly string TrackId;
            public readonly float[] Entry;
            public readonly float[] Exit;
            public readonly float[] Box;
            public readonly int Generation;
            public readonly string[] LossClasses;
            public readonly float[] LossValues;
            public readonly Lane Lane;

            /// <summary>
            /// Loss and lane stay null, so a save made with this overload keeps whatever loss and
            /// lane are already on disk.
            /// </summary>
            public Snapshot(string trackId, float[] entry, float[] exit, float[] box, int generation = 0)
                : this(trackId, entry, exit, box, null, null, generation) { }

            public Snapshot(string trackId, float[] entry, float[] exit, float[] box, string[] lossClasses, float[] lossValues, int generation = 0, Lane lane = null)
            {
                Lane = lane;
                TrackId = trackId;
                Entry = entry;
                Exit = exit;
                Box = box;
                LossClasses = lossClasses;
                LossValues = lossValues;
                Generation = generation;
            }
        }

        private sealed class FileModel
        {
            public int version;
            public string track_id;
            public float[] entry;
            public float[] exit;
            public float[] box;
            public LossSample[] loss;
            public LaneModel lane;
            public string updated_at;
        }

        private sealed class LaneModel
        {
            public float from;
            public float to;
            public double[] world_points;
        }

        private sealed class RefuelFileModel
        {
            public int version;
            public Dictionary<string, float> rates;
            public string updated_at;
        }

        internal static bool SelfTest()
        {
            string dir = Path.Combine(Path.GetTempPath(), "cbp-pitstore-" + Guid.NewGuid().ToString("N"));
            Directory.CreateDirectory(dir);
            try
            {
                // No deferStart, so the worker runs as soon as work is queued.
                var store = new PitGeometryStore(trackId => Path.Combine(dir, trackId + ".json"));
                // The tests run in this order and share one store and folder. The refuel tests
                // rely on the merge test creating refuel_rates.json before the bad-read test
                // overwrites it.
                return SelfTestSaveThenLoadInOrder(store) && SelfTestStaleGeneration(store) && SelfTestLossKeptWhenUnknown(store) && SelfTestLaneRoundTripAndKept(store) && SelfTestDeleteThenLoadEmpty(store, dir) && SelfTestRefuelRatesMerged(store) && SelfTestRefuelSaveSkippedOnBadRead(store, dir) && SelfTestRefuelLoadBeforeResolverReady(dir);
            }
            finally
            {
                // a leftover temp dir is cosmetic, don't let teardown mask a real result
                try { Directory.Delete(dir, recursive: true); }
                catch (IOException) { }
                catch (UnauthorizedAccessException) { }
            }
        }

        private static Snapshot WaitForLoad(PitGeometryStore store)
        {
            var sw = Stopwatch.StartNew();
            // Gives up after 5 seconds and returns null, which each test treats as a failure.
            while (sw.ElapsedMilliseconds < 5000)
            {
                var result = store.TryConsumeLoaded();
                if (result != null) return result;
                Thread.Sleep(1);
            }
            return null;
        }

        // a deleted track reads back as "no file" (entry/exit/box all null), and deleting it does not
        // touch another track's file.
        private static bool SelfTestDeleteThenLoadEmpty(PitGeometryStore store, string dir)
        {
            store.BeginSave(new Snapshot("del-a", new[] { 0.0973f }, new float[1], new float[] { }, 0));
            store.BeginSave(new Snapshot("del-b", new[] { 0.9921f }, new[] { 0.05f }, new float[] { }, 0));
            store.BeginDelete("del-a");
            int gen = store.BeginLoad("del-a");
            var snap = WaitForLoad(store);
            if (snap == null || snap.Generation != gen || snap.Entry != null || snap.Exit != null || snap.Box != null || File.Exists(Path.Combine(dir, "del-a.json")))
                return false;
            // deleting a missing id and a null id both just no-op
            store.BeginDelete("del-a");
            store.BeginDelete("never-existed");
            store.BeginDelete(null);
            // The generation is not checked here. The earlier result was already consumed, so the
            // next result is this load's.
            store.BeginLoad("del-b");
            var snapB = WaitForLoad(store);
            return snapB != null && snapB.Entry != null && snapB.Entry.Length == 1 && snapB.Entry[0] == 0.9921f;
        }

        private static bool SelfTestSaveThenLoadInOrder(PitGeometryStore store)
        {
            for (int i = 0; i < 50; i++)
            {
                float entry = 0.9f + i * 0.001f;
                // The save is queued before the load on the same single worker, so the load always
                // sees this save's values.
                store.BeginSave(new Snapshot("t", new[] { entry }, new[] { 0.09f, entry - 0.9f }, new float[] { }, 0));
                int gen = store.BeginLoad("t");
                var snap = WaitForLoad(store);
                if (snap == null || snap.Generation != gen || snap.Entry == null || snap.Entry.Length != 1 || snap.Entry[0] != entry
                    || snap.Exit == null || snap.Exit.Length != 2)
                    return false;
            }
            return true;
        }

        // the first save carries loss, the second does not: the file must keep the first loss while
        // taking the second save's positions.
        private static bool SelfTestLossKeptWhenUnknown(PitGeometryStore store)
        {
            store.BeginSave(new Snapshot("l", new[] { 0.95f }, null, null, new[] { "GT3", "LMP2" }, new[] { 25.5f, 31.9f }, 0, null));
            // This save uses the overload with loss set to null, which is the case meant to keep
            // the stored loss.
            store.BeginSave(new Snapshot("l", new[] { 0.96f }, null, null, 0));
            int gen = store.BeginLoad("l");
            var snap = WaitForLoad(store);
            return snap != null && snap.Generation == gen && snap.Entry != null && snap.Entry.Length == 1 && snap.Entry[0] == 0.96f
                && snap.LossClasses != null && snap.LossClasses.Length == 2 && snap.LossClasses[1] == "LMP2" && snap.LossValues[1] == 31.9f;
        }

        // a saved lane must round-trip exactly and be kept by a later lane-less save; an unusable lane
        // is dropped on load while its positions still apply.
        private static bool SelfTestLaneRoundTripAndKept(PitGeometryStore store)
        {
            var world = new double[80];
            for (int i = 0; i < world.Length; i++) world[i] = -1234.5678901234 + i * 3.21;
            store.BeginSave(new Snapshot("lane", new[] { 0.95f }, null, null, (string[])null, (float[])null, 0, new Lane(0.9555f, 0.0945f, world)));
            // A lane-less save between the lane save and the load checks that the stored lane
            // survives.
            store.BeginSave(new Snapshot("lane", new[] { 0.96f }, null, null, 0));
            int gen = store.BeginLoad("lane");
            var snap = WaitForLoad(store);
            if (snap == null || snap.Generation != gen || snap.Lane == null)
                return false;
            if (snap.Lane.From != 0.9555f || snap.Lane.To != 0.0945f || snap.Lane.World.Length != world.Length || snap.Entry == null || snap.Entry[0] != 0.96f)
                return false;
            for (int i = 0; i < world.Length; i++)
                if (snap.Lane.World[i] != world[i]) return false;
            // Four points are expected to fail PitLaneRecorder.IsUsable, so the lane comes back
            // null while entry still loads.
            store.BeginSave(new Snapshot("lane", new[] { 0.97f }, null, null, (string[])null, (float[])null, 0, new Lane(0.9f, 0.1f, new double[4])));
            store.BeginLoad("lane");
            var snap2 = WaitForLoad(store);
            return snap2 != null && snap2.Lane == null && snap2.Entry != null && snap2.Entry[0] == 0.97f;
        }

        // successive saves merge into the rate table: new keys are added, an existing key is updated.
        private static bool SelfTestRefuelRatesMerged(PitGeometryStore store)
        {
            store.BeginLoadRefuelRates();
            var initial = WaitForRefuel(store);
            // The test folder is fresh, so there is no refuel file yet and the load must return an
            // empty table, not null.
            if (initial == null || initial.Count != 0)
                return false;

            store.BeginSaveRefuelRates(new Dictionary<string, float> { { "IRacing|Car A", 2.75f } });
            store.BeginSaveRefuelRates(new Dictionary<string, float> { { "Automobilista2|Oreca 07", 2.5f } });
            store.BeginSaveRefuelRates(new Dictionary<string, float> { { "IRacing|Car A", 2.74f } });
            store.BeginLoadRefuelRates();
            var merged = WaitForRefuel(store);
            float rateA, rateB;
            return merged != null && merged.Count == 2
                && merged.TryGetValue("IRacing|Car A", out rateA) && rateA == 2.74f
                && merged.TryGetValue("Automobilista2|Oreca 07", out rateB) && rateB == 2.5f;
        }

        // with deferStart, a load queued before the path resolver is ready does not run until Start(),
        // and then reads the real file.
        private static bool SelfTestRefuelLoadBeforeResolverReady(string dir)
        {
            // A subfolder keeps this test's own store from seeing the refuel file the other tests
            // wrote.
            string sub = Path.Combine(dir, "early");
            Directory.CreateDirectory(sub);
            File.WriteAllText(
                Path.Combine(sub, "refuel_rates.json"),
                "{\"version\":" + FileVersion.ToString(System.Globalization.CultureInfo.InvariantCulture) + ",\"rates\":{\"IRacing|Car A\":3.5}}");
            int ready = 0;
            var store = new PitGeometryStore(id =>
            {
                if (Volatile.Read(ref ready) == 0)
                    throw new NullReferenceException("PluginManager not set yet");
                return Path.Combine(sub, id + ".json");
            }, true);
            store.BeginLoadRefuelRates();
            // Gives a worker that wrongly started time to produce a result before the check.
            Thread.Sleep(100);
            if (store.TryConsumeRefuelRates() != null)
                return false;
            Volatile.Write(ref ready, 1);
            store.Start();
            var rates = WaitForRefuel(store);
            float rate;
            return rates != null && rates.TryGetValue("IRacing|Car A", out rate) && rate == 3.5f;
        }

        // a rate file that cannot be re-read (here a different version) must not be overwritten with
        // the caller's table alone; its bytes stay unchanged.
        private static bool SelfTestRefuelSaveSkippedOnBadRead(PitGeometryStore store, string dir)
        {
            store.BeginSaveRefuelRates(new Dictionary<string, float> { { "IRacing|Car A", 2.75f } });
            store.BeginLoadRefuelRates();
            if (WaitForRefuel(store) == null)
                return false;

            string path = Path.Combine(dir, "refuel_rates.json");
            // Version 2 differs from FileVersion, so the re-read before the merge reports it as
            // malformed.
            File.WriteAllText(path, "{\"version\":2,\"rates\":{\"IRacing|Car A\":2.75},\"updated_at\":\"x\"}", new UTF8Encoding(false));
            store.BeginSaveRefuelRates(new Dictionary<string, float> { { "IRacing|Car A", 9.99f } });
            store.BeginLoadRefuelRates();
            if (WaitForRefuel(store) == null)
                return false;
            // The bytes must match exactly, which proves the 9.99 save was skipped rather than
            // merged.
            return File.ReadAllText(path) == "{\"version\":2,\"rates\":{\"IRacing|Car A\":2.75},\"updated_at\":\"x\"}";
        }

        private static Dictionary<string, float> WaitForRefuel(PitGeometryStore store)
        {
            var sw = Stopwatch.StartNew();
            while (sw.ElapsedMilliseconds < 5000)
            {
                var result = store.TryConsumeRefuelRates();
                if (result != null) return result;
                Thread.Sleep(1);
            }
            return null;
        }

        // two loads in a row: only results of those generations may appear, the latest must arrive,
        // and nothing is left to consume afterwards.
        private static bool SelfTestStaleGeneration(PitGeometryStore store)
        {
            int gen1 = store.BeginLoad("t");
            int gen2 = store.BeginLoad("t");
            if (gen2 == gen1) return false;
            var sw = Stopwatch.StartNew();
            bool sawLatest = false;
            while (!sawLatest && sw.ElapsedMilliseconds < 5000)
            {
                var snap = store.TryConsumeLoaded();
                if (snap != null)
                {
                    // gen1 may never be seen, because gen2 can overwrite it before it is polled;
                    // any third generation means a result came from somewhere else.
                    if (snap.Generation != gen1 && snap.Generation != gen2) return false;
                    sawLatest = snap.Generation == gen2;
                }
                Thread.Sleep(1);
            }
            // After the latest result is taken, nothing more may be waiting to consume.
            return sawLatest && store.TryConsumeLoaded() == null;
        }
    }
}
