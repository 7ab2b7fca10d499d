/*
 * Keeps each track's recorded map in a JSON file in SimHub's common storage and reads and writes
 * it on thread-pool threads so the caller's tick never waits on disk. Loads run one at a time: a
 * request made during a load waits in a single pending slot where the newest track id wins, and
 * each finished result sits in _lastLoad until TryConsumeLoaded takes it. Saves also run one at a
 * time, but a save asked for while another runs is not done. Any failure to resolve, read or
 * validate a file yields a result with Found false, and write errors are only logged.
 */
using System;
using System.IO;
using System.Text;
using System.Threading;
using Newtonsoft.Json;
using SimHub.Logging;
using SimHub.Plugins;

namespace DorriVio.Mapping
{
    internal sealed class TrackMapStore
    {
        private const string StorageFolder = "RallaRen";
        private const string TracksFolder = "tracks";
        /// <summary>
        /// Files whose version differs from this are treated as not found, so the map is recorded
        /// again.
        /// </summary>
        private const int FileVersion = 2;

        /// <summary>
        /// Holds only the newest finished load; an unconsumed result is replaced when the next load
        /// finishes.
        /// </summary>
        private LoadedMap _lastLoad;
        /// <summary>
        /// 0 or 1 flags changed only through Interlocked, one gating loads and one gating saves.
        /// </summary>
        private int _loadInProgress;
        private int _saveInProgress;
        private string _pendingLoadTrackId;

        internal sealed class LoadedMap
        {
            public readonly string TrackId;
            public readonly bool Found;                  // false also covers corrupt/old-version file
            public readonly float[] Points;              // 400 floats xy 0..1
            public readonly int?[] SectorBoundaries;
            /// <summary>
            /// Null when the file has no frame or an unusable one, even though Found is true.
            /// </summary>
            public readonly TrackFrame? Frame;

            public LoadedMap(string trackId, bool found, float[] points, int?[] sectorBoundaries, TrackFrame? frame = null)
            {
                TrackId = trackId;
                Found = found;
                Points = points;
                SectorBoundaries = sectorBoundaries;
                Frame = frame;
            }
        }

        private sealed class FileModel
        {
            public int version;
            public string track_id;
            public float[] points;
            public int?[] sector_boundaries;
            public FrameModel frame;
            public string recorded_at;
        }

        private sealed class FrameModel
        {
            public double min_x;
            public double min_y;
            public double scale;
            public double pad_x;
            public double pad_y;
        }

        public void BeginLoad(PluginManager pm, string trackId)
        {
            if (string.IsNullOrEmpty(trackId)) return;
            // Only the caller that flips the flag from 0 to 1 starts a load; others leave their
            // track id behind.
            if (Interlocked.CompareExchange(ref _loadInProgress, 1, 0) != 0)
            {
                Interlocked.Exchange(ref _pendingLoadTrackId, trackId);   // latest wins
                // A load that ended before the write has already read the pending slot, so the
                // request is then taken back and loaded here.
                if (Volatile.Read(ref _loadInProgress) != 0) return;
                string pending = Interlocked.Exchange(ref _pendingLoadTrackId, null);
                // If the finished load already took the request, pending is null and nothing more
                // happens.
                if (pending != null) BeginLoad(pm, pending);
                return;
            }
            RunLoad(pm, trackId);
        }

        private void RunLoad(PluginManager pm, string trackId)
        {
            ThreadPool.QueueUserWorkItem(_ =>
            {
                try { Interlocked.Exchange(ref _lastLoad, LoadBlocking(pm, trackId)); }
                finally
                {
                    // The gate opens before the pending slot is drained; draining first would
                    // strand a request written between the drain and the reopening until some
                    // later BeginLoad.
                    Interlocked.Exchange(ref _loadInProgress, 0);
                    string pending = Interlocked.Exchange(ref _pendingLoadTrackId, null);
                    if (pending != null) BeginLoad(pm, pending);
                }
            });
        }

        public LoadedMap TryConsumeLoaded()
        {
            // Returns each result once and null when nothing new has finished, since the slot is
            // emptied as it is read.
            return Interlocked.Exchange(ref _lastLoad, null);
        }

        public void BeginSave(PluginManager pm, string trackId, float[] points400, int?[] sectorBoundaries3, TrackFrame? frame)
        {
            if (string.IsNullOrEmpty(trackId)) return;
            // A save requested while one runs is not queued, so the caller must ask again to save
            // newer data.
            if (Interlocked.CompareExchange(ref _saveInProgress, 1, 0) != 0) return;
            // The arrays are copied on the caller's thread so its buffers can keep changing while
            // the worker writes.
            var pointsCopy = new float[TrackRecorder.PointFloatCount]; Array.Copy(points400, pointsCopy, TrackRecorder.PointFloatCount);
            var boundariesCopy = new int?[TrackRecorder.SectorBoundaryCount]; Array.Copy(sectorBoundaries3, boundariesCopy, TrackRecorder.SectorBoundaryCount);
            ThreadPool.QueueUserWorkItem(_ =>
            {
                try { SaveBlocking(pm, trackId, pointsCopy, boundariesCopy, frame); }
                finally { Interlocked.Exchange(ref _saveInProgress, 0); }
            });
        }

        private static string PathFor(PluginManager pm, string trackId)
        {
            // The file name is the track id plus .json inside the tracks folder, made absolute.
            return Path.GetFullPath(pm.GetCommonStoragePath(
                true,
                StorageFolder,
                TracksFolder,
                trackId + ".json"));
        }

        private static LoadedMap LoadBlocking(PluginManager pm, string trackId)
        {
            string path;
            // A path that cannot be resolved is logged and reported as not found rather than
            // thrown.
            try { path = PathFor(pm, trackId); }
            catch (Exception ex)
            { Current.Error("DorriVio: could not resolve track map path for " + trackId + ": " + ex.Message + " (will re-record)"); return new LoadedMap(trackId, false, null, null); }
            return LoadBlocking(path, trackId);
        }

        private static LoadedMap LoadBlocking(string path, string trackId)
        {
            try
            {
                // A missing file is the normal first visit and is not logged.
                if (!File.Exists(path)) return new LoadedMap(trackId, false, null, null);
                var m = JsonConvert.DeserializeObject<FileModel>(File.ReadAllText(path));
                // Both arrays must have exactly the recorder's lengths, so a file written with
                // other sizes is rejected as a whole.
                if (m == null || m.version != FileVersion || m.points == null || m.points.Length != TrackRecorder.PointFloatCount || m.sector_boundaries == null || m.sector_boundaries.Length != TrackRecorder.SectorBoundaryCount)
                {
                    Current.Warn("DorriVio: track map file " + path + " is malformed or a different version, ignoring (will re-record)");
                    return new LoadedMap(trackId, false, null, null);
                }
                for (int i = 0; i < m.points.Length; i++)
                {
                    float v = m.points[i];
                    // Every coordinate must be finite and within 0..1, the range NormalizeToScreen
                    // produces; one bad value rejects the file.
                    if (float.IsNaN(v) || float.IsInfinity(v) || v < 0f || v > 1f)
                    {
                        Current.Warn("DorriVio: track map file " + path + " has an invalid point at index " + i + ", ignoring (will re-record)");
                        return new LoadedMap(trackId, false, null, null);
                    }
                }
                TrackFrame? frame = null;
                bool frameInvalid = false;
                if (m.frame != null)
                {
                    var f = new TrackFrame
                    {
                        MinX = m.frame.min_x,
                        MinY = m.frame.min_y,
                        Scale = m.frame.scale,
                        PadX = m.frame.pad_x,
                        PadY = m.frame.pad_y,
                    };
                    // A frame that is not finite or has scale <= 0 reads as absent.
                    if (f.IsUsable) frame = f; else frameInvalid = true;
                }
                // Absent and unusable frames both leave Frame null but get different warnings; the
                // points are still returned with Found true.
                if (frameInvalid)
                    Current.Warn("DorriVio: track map file " + path + " has an unusable normalization frame (not finite, or scale <= 0): the pit lane will not be drawn on this circuit until 'Re-record track map' is ticked");
                else if (frame == null)
                    Current.Warn("DorriVio: track map file " + path + " has no normalization frame (recorded before the pit lane was learned): the pit lane will not be drawn on this circuit until 'Re-record track map' is ticked");
                return new LoadedMap(trackId, true, m.points, m.sector_boundaries, frame);
            }
            catch (Exception ex)
            { Current.Error("DorriVio: could not load track map " + path + ": " + ex.Message + " (will re-record)"); return new LoadedMap(trackId, false, null, null); }
        }

        private static void SaveBlocking(PluginManager pm, string trackId, float[] points, int?[] sectorBoundaries, TrackFrame? frame)
        {
            string path;
            try { path = PathFor(pm, trackId); }
            catch (Exception ex)
            { Current.Error("DorriVio: could not save track map for " + trackId + ": " + ex.Message); return; }
            SaveBlocking(path, trackId, points, sectorBoundaries, frame);
        }

        private static void SaveBlocking(string path, string trackId, float[] points, int?[] sectorBoundaries, TrackFrame? frame)
        {
            // Every error is logged and swallowed; the save gate is cleared by BeginSave's finally
            // either way.
            try
            {
                var m = new FileModel
                {
                    version = FileVersion,
                    track_id = trackId,
                    points = points,
                    sector_boundaries = sectorBoundaries
                };
                if (frame != null)
                    m.frame = new FrameModel
                    {
                        min_x = frame.Value.MinX,
                        min_y = frame.Value.MinY,
                        scale = frame.Value.Scale,
                        pad_x = frame.Value.PadX,
                        pad_y = frame.Value.PadY
                    };
                m.recorded_at = DateTime.UtcNow.ToString("yyyy-MM-ddTHH:mm:ssZ");
                string json = JsonConvert.SerializeObject(m, Formatting.None);
                // The JSON is first written whole to a .tmp file beside the target, so the target
                // never holds half-written text.
                string tmp = path + ".tmp";
                File.WriteAllText(tmp, json, new UTF8Encoding(false));
                // File.Move throws if the destination exists, so the old file is deleted first.
                if (File.Exists(path)) File.Delete(path);
                File.Move(tmp, path);
                Current.Info("DorriVio: track map saved to " + path);
            }
            catch (Exception ex)
            { Current.Error("DorriVio: could not save track map for " + trackId + ": " + ex.Message); }
        }

        internal static bool SelfTest()
        {
            // Round-trips maps through a fresh temporary folder using the path-based overloads, so
            // no plugin manager is needed.
            string dir = Path.Combine(Path.GetTempPath(), "cbp-trackstore-" + Guid.NewGuid().ToString("N"));
            Directory.CreateDirectory(dir);
            try
            {
                var pts = new float[400];
                // Values (i % 97) / 100 stay within 0..0.96, so they pass the load's range check.
                for (int i = 0; i < pts.Length; i++) pts[i] = (i % 97) / 100f;
                var bounds = new int?[] { 0, 70, null };
                var frame = new TrackFrame { MinX = -1234.56789012345, MinY = 987.654321, Scale = 0.0006356268870173208, PadX = 0.0, PadY = 0.1734 };
                string path = Path.Combine(dir, "a.json");
                SaveBlocking(path, "a", pts, bounds, frame);
                var loaded = LoadBlocking(path, "a");
                // Also checks that a null boundary comes back as null.
                if (loaded == null || !loaded.Found || loaded.Frame == null || loaded.Points.Length != 400 || loaded.Points[5] != pts[5] || loaded.SectorBoundaries[1] != 70 || loaded.SectorBoundaries[2] != null)
                    return false;
                TrackFrame f = loaded.Frame.Value;
                // Exact equality checks that the frame's doubles survive JSON unchanged.
                if (f.MinX != frame.MinX || f.MinY != frame.MinY || f.Scale != frame.Scale || f.PadX != frame.PadX || f.PadY != frame.PadY)
                    return false;

                // A map without a frame must still load, with Frame null.
                string path2 = Path.Combine(dir, "b.json");
                SaveBlocking(path2, "b", pts, bounds, null);
                // A null frame must not be written as a JSON object.
                if (File.ReadAllText(path2).Contains("\"frame\":{")) return false;
                var l2 = LoadBlocking(path2, "b");
                if (l2 == null || !l2.Found || l2.Frame != null) return false;

                // A frame with zero scale must read as absent.
                frame.Scale = 0.0;
                // With Scale now zero the file still carries a frame object, and the loader must
                // turn it into a null Frame.
                string path3 = Path.Combine(dir, "c.json");
                SaveBlocking(path3, "c", pts, bounds, frame);
                var l3 = LoadBlocking(path3, "c");
                if (l3 == null || !l3.Found || l3.Frame != null) return false;
                return true;
            }
            finally
            {
                // Cleanup errors of these two kinds are ignored so they cannot change the test
                // result.
                try { Directory.Delete(dir, true); }
                catch (IOException) { }
                catch (UnauthorizedAccessException) { }
            }
        }
    }
}
