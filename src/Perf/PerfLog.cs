/*
 * Writes one JSON line per Write call to a log file that is opened lazily on the first write. Open
 * creates the directory, deletes the oldest .jsonl files so that 19 remain, and then creates the
 * new file. Format builds each record in one reused StringBuilder, using the invariant culture
 * throughout. Any exception during opening, formatting or writing sets a sticky failure flag and
 * closes the writer, so later Write calls return immediately. SelfTest exercises rotation and
 * formatting in a throwaway temp directory.
 */
using System;
using System.Globalization;
using System.IO;
using System.Text;

namespace DorriVio.Perf
{
    /// <summary>Append-only JSONL sink for the plugin's periodic diagnostic record.
    /// Opening rotates the directory so at most 20 .jsonl files remain. Writing never
    /// throws — a full disk or a permission problem disables the sink rather than
    /// raising into SimHub.</summary>
    internal sealed class PerfLog
    {
        public const int KeepFiles = 20;
        private readonly string _path;
        /// <summary>
        /// Null until the first Write opens it and set back to null by Close, so a Write after
        /// Close runs Open again, which rotates the directory and recreates the file at the same
        /// path.
        /// </summary>
        private StreamWriter? _writer;
        /// <summary>
        /// Nothing clears this flag, so after one failure the instance writes nothing more.
        /// </summary>
        private bool _failed;
        /// <summary>
        /// Shared by every Format call; Format clears it first, so it holds exactly one record at a
        /// time.
        /// </summary>
        private readonly StringBuilder _sb = new StringBuilder(1024);

        public PerfLog(string path) => _path = path;

        public string Path => _path;

        /// <summary>The sender's cumulative counters, passed by value.</summary>
        internal struct SenderCounters
        {
            public long[]? SentByType;
            public long BytesSent;
            public long Drops;
            public long SendErrors;
            public long QueueCount;
            public long PendingRepeats;
            public long Clients;
        }

        public void Write(PerfSample s, SenderCounters c, string version)
        {
            if (_failed)
                return;
            try
            {
                if (_writer == null)
                    Open();
                Format(s, c, version);
                _writer!.WriteLine(_sb.ToString());
                // Flushing after each line hands every record to the file before Write returns,
                // instead of holding it in the writer's buffer.
                _writer.Flush();
            }
            catch (Exception ex)
            {
                // The flag is set before Close so the instance stays disabled even though Close
                // swallows its own errors.
                _failed = true;
                SimHub.Logging.Current.Warn("DorriVio: perf log disabled: " + ex.Message);
                Close();
            }
        }

        public void Close()
        {
            // Errors while closing are ignored so Close can run inside Write's catch block without
            // throwing again.
            try { _writer?.Close(); } catch (Exception) { }
            _writer = null;
        }

        private void Open()
        {
            var dir = System.IO.Path.GetDirectoryName(_path)!;
            Directory.CreateDirectory(dir);
            Rotate(dir);
            // FileMode.Create truncates any existing file at this path, and FileShare.Read lets
            // other processes read the log while it is open.
            var fs = new FileStream(_path, FileMode.Create, FileAccess.Write, FileShare.Read);
            // Passing false omits the byte-order mark, so the file's first byte is the record's
            // opening brace.
            _writer = new StreamWriter(fs, new UTF8Encoding(false));
        }

        private static void Rotate(string dir)
        {
            var files = Directory.GetFiles(dir, "*.jsonl");
            // With ordinal order the oldest files come first only when the names sort
            // chronologically, as the timestamp-style names in SelfTest do.
            Array.Sort(files, StringComparer.Ordinal);
            // Leaves room for the file about to be created. For example, 25 existing files give an
            // excess of 6, leaving 19 plus the new one. With 19 or fewer, the excess is zero or
            // negative and the loop does nothing.
            var excess = files.Length - (KeepFiles - 1);
            for (int i = 0; i < excess; i++)
            {
                // A file that cannot be deleted is skipped so rotation never stops the log from
                // opening.
                try { File.Delete(files[i]); } catch (Exception) { }
            }
        }

        private void Format(PerfSample s, SenderCounters c, string version)
        {
            var inv = CultureInfo.InvariantCulture;
            _sb.Clear();
            // The 'Z' suffix is written literally, so the value is taken as UTC without being
            // converted.
            _sb.Append("{\"src\":\"plugin\",\"t\":\"").Append(s.UtcNow.ToString("yyyy-MM-dd'T'HH:mm:ss'Z'", inv)).Append('"');
            _sb.Append(",\"up_s\":").Append(s.UptimeS.ToString("0.#", inv));
            _sb.Append(",\"win_s\":").Append(s.WindowS.ToString("0.#", inv));
            _sb.Append(",\"ver\":");
            AppendString(_sb, version);
            _sb.Append(",\"game\":");
            AppendString(_sb, s.Game);
            _sb.Append(",\"active\":").Append(s.Active ? "true" : "false");
            _sb.Append(",\"cars\":").Append(s.Cars.ToString(inv));
            _sb.Append(",\"du_n\":").Append(s.DuTicks.ToString(inv));
            _sb.Append(",\"du_p50_us\":").Append(s.DuP50Us.ToString(inv));
            _sb.Append(",\"du_p99_us\":").Append(s.DuP99Us.ToString(inv));
            _sb.Append(",\"du_max_us\":").Append(s.DuMaxUs.ToString(inv));
            _sb.Append(",\"du_alloc_b\":").Append(s.DuAllocBytes.ToString(inv));
            _sb.Append(",\"gc_heap_b\":").Append(s.GcHeapBytes.ToString(inv));
            _sb.Append(",\"gc0\":").Append(s.Gc0.ToString(inv));
            _sb.Append(",\"gc1\":").Append(s.Gc1.ToString(inv));
            _sb.Append(",\"gc2\":").Append(s.Gc2.ToString(inv));
            _sb.Append(",\"pkt\":{");
            // Only packet types with a non-zero count appear, keyed by the type index in decimal;
            // for example, SentByType[0x20] = 1800 gives "32":1800.
            bool first = true;
            for (int t = 0; t < c.SentByType!.Length; t++)
            {
                if (c.SentByType[t] == 0)
                    continue;
                if (!first)
                    _sb.Append(',');
                first = false;
                _sb.Append('"').Append(t.ToString(inv)).Append("\":").Append(c.SentByType[t].ToString(inv));
            }
            _sb.Append('}');
            _sb.Append(",\"bytes\":").Append(c.BytesSent.ToString(inv));
            _sb.Append(",\"drops\":").Append(c.Drops.ToString(inv));
            _sb.Append(",\"send_errors\":").Append(c.SendErrors.ToString(inv));
            _sb.Append(",\"cnt\":{");
            // Writes one key per CounterNames entry in index order, each paired with the Counters
            // value at the same index.
            for (int i = 0; i < PerfSample.CounterNames.Length; i++)
            {
                if (i > 0)
                    _sb.Append(',');
                _sb.Append('"').Append(PerfSample.CounterNames[i]).Append("\":").Append(s.Counters[i].ToString(inv));
            }
            // No brace closes cnt before this point, so udp_queue, udp_pending_repeats and clients
            // become members of the cnt object, and the closing "}}" ends cnt and then the record.
            _sb.Append(",\"udp_queue\":").Append(c.QueueCount.ToString(inv));
            _sb.Append(",\"udp_pending_repeats\":").Append(c.PendingRepeats.ToString(inv));
            _sb.Append(",\"clients\":").Append(c.Clients.ToString(inv));
            _sb.Append("}}");
        }

        /// <summary>Minimal JSON string escape for the version and game name: quotes and
        /// backslashes are escaped, control characters become spaces.</summary>
        private static void AppendString(StringBuilder b, string? v)
        {
            // A null value becomes the JSON literal null, without quotes.
            if (v == null) { b.Append("null"); return; }
            b.Append('"');
            for (int i = 0; i < v.Length; i++)
            {
                char ch = v[i];
                if (ch == '"' || ch == '\\')
                {
                    b.Append('\\').Append(ch);
                }
                else if (ch < 0x20)
                {
                    // Replacing control characters, including newlines, with spaces keeps each
                    // record on a single line.
                    b.Append(' ');
                }
                else
                {
                    b.Append(ch);
                }
            }
            b.Append('"');
        }

        /// <summary>Self-check: write one entry to a temp directory, prove the rotation
        /// keeps exactly the last 20 files and check the produced line. When
        /// CBP_PERF_SAMPLE_OUT is set the line is also copied to that file. Returns
        /// false on failure.</summary>
        public static bool SelfTest()
        {
            var dir = System.IO.Path.Combine(System.IO.Path.GetTempPath(),
                "cbp-perf-selftest-" + Guid.NewGuid().ToString("N"));
            try
            {
                // Trace: 22 existing files give an excess of 3, so the three lowest-sorting names
                // are deleted. The new file name sorts after them, and it brings the count back to
                // 20.
                Directory.CreateDirectory(dir);
                // 22 historical files + the fresh one so Open() rotates with excess > 0.
                for (int i = 0; i < 22; i++)
                    File.WriteAllText(System.IO.Path.Combine(dir, "20260101-0000" + i.ToString("00") + ".jsonl"), "{}\n");
                var log = new PerfLog(System.IO.Path.Combine(dir, "20260930-120000.jsonl"));
                var s = new PerfSample
                {
                    UtcNow = new DateTime(2026, 9, 30, 12, 0, 0, DateTimeKind.Utc),
                    Game = "IRacing", Active = true, Cars = 24, DuTicks = 3600,
                    DuP99Us = 850, Counters = { [PerfSample.CtrIdxByOpponent] = 24 },
                };
                // The 256-slot array can hold any byte-sized type index, and because only 0x20 is
                // set, pkt comes out as exactly {"32":1800}.
                var c = new SenderCounters { SentByType = new long[256], BytesSent = 12345 };
                c.SentByType[0x20] = 1800;
                log.Write(s, c, "1.0.0-beta");
                log.Close();
                var files = Directory.GetFiles(dir, "*.jsonl");
                if (files.Length != KeepFiles)
                    return false;
                var line = File.ReadAllText(log.Path).Trim();
                // When this variable is set, the produced line is also copied to the file it
                // names.
                var cap = Environment.GetEnvironmentVariable("CBP_PERF_SAMPLE_OUT");
                if (!string.IsNullOrEmpty(cap))
                    File.WriteAllText(cap!, line + "\n");
                return line.StartsWith("{\"src\":\"plugin\",\"t\":\"2026-09-30T12:00:00Z\"", StringComparison.Ordinal)
                    && line.Contains("\"pkt\":{\"32\":1800}")
                    && line.Contains("\"idx_by_opponent\":24")
                    && line.Contains("\"du_p99_us\":850")
                    && line.EndsWith("}}", StringComparison.Ordinal)
                    && line.IndexOf('\n') < 0;
            }
            finally
            {
                // The finally block removes the whole temp directory even when a check fails, and
                // ignores errors from the delete.
                try { Directory.Delete(dir, true); } catch (Exception) { }
            }
        }
    }
}
