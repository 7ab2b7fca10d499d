/*
 * Writes outbound frames into a binary file made of a 16-byte header followed by records. Each
 * record is a 6-byte little-endian prefix (elapsed milliseconds, then payload length) and then the
 * frame bytes. Start opens the stream and writes the header, RecordFrame appends while the stream
 * is open, and Stop flushes and closes it. RecordFrame and Stop do nothing until Start succeeds.
 * The stream field doubles as the recording flag, and the failure paths shown go through
 * CloseQuiet so the instance returns to the not-recording state.
 */
using System;
using System.Diagnostics;
using System.IO;
using SimHub;

namespace DorriVio.Net
{
    /// <summary>
    /// Records the bridge's outbound frames to a local file for offline replay. The file
    /// holds a fixed-size header followed by timestamped records.
    /// </summary>
    internal sealed class SessionRecorder
    {
        private const int BufferSize = 65536;
        private const int FlushIntervalMs = 5000;
        private const int HeaderSize = 16;

        // Reused for the fixed-size file header and per-record prefix instead of allocating a fresh
        // array on every recorded frame.
        private readonly byte[] _headerScratch = new byte[HeaderSize];
        /// <summary>
        /// Holds the 4-byte timestamp and 2-byte length that are written before each frame.
        /// </summary>
        private readonly byte[] _recordPrefixScratch = new byte[6];

        private FileStream _stream;
        private string _currentPath;
        /// <summary>
        /// Set only by Start, and RecordFrame measures record timestamps from it; the separate
        /// flush stopwatch only paces periodic flushes.
        /// </summary>
        private Stopwatch _openStopwatch;
        private readonly Stopwatch _flushStopwatch = new Stopwatch();

        public string CurrentPath { get { return _currentPath; } }
        public bool IsRecording { get { return _stream != null; } }

        /// <summary>Starts recording to path, creating parent directories as needed. Overwrites an existing file.</summary>
        public void Start(string path, byte protocolVersion)
        {
            // Closing any previous recording first keeps at most one file open per instance.
            if (_stream != null) { Stop(); }

            try
            {
                string directory = Path.GetDirectoryName(path);
                if (!string.IsNullOrEmpty(directory) && !Directory.Exists(directory))
                {
                    Directory.CreateDirectory(directory);
                }

                // FileShare.Read lets other readers open the file while it is still being written.
                _stream = new FileStream(path, FileMode.Create, FileAccess.Write, FileShare.Read,
                    BufferSize, FileOptions.None);
                WriteHeader(protocolVersion);
                _currentPath = path;
                _openStopwatch = Stopwatch.StartNew();
                _flushStopwatch.Restart();
                Logging.Current.Info("DorriVio: recording session to " + path);
            }
            catch (Exception ex) when (ex is IOException || ex is UnauthorizedAccessException || ex is ArgumentException)
            {
                Logging.Current.Error("DorriVio: could not start recording to " + path + ": " + ex.Message);
                // Clears the stream and path so IsRecording reports false after a failed start,
                // including when the header write throws after the file was created.
                CloseQuiet();
            }
        }

        /// <summary>
        /// Layout: bytes 0-3 are a fixed marker, byte 4 is the value 1, byte 5 is the protocol
        /// version, and bytes 8-11 are the UTC start time in Unix seconds, little-endian; bytes 6-7
        /// and 12-15 are zero.
        /// </summary>
        private void WriteHeader(byte protocolVersion)
        {
            _headerScratch[0] = (byte)'C';
            _headerScratch[1] = (byte)'B';
            _headerScratch[2] = (byte)'P';
            _headerScratch[3] = (byte)'R';
            _headerScratch[4] = 1;
            _headerScratch[5] = protocolVersion;
            _headerScratch[6] = 0;
            _headerScratch[7] = 0;
            uint startedUnixSeconds = (uint)DateTimeOffset.UtcNow.ToUnixTimeSeconds();
            // Example: a value of 0x01020304 is stored as the bytes 04 03 02 01.
            _headerScratch[8] = (byte)startedUnixSeconds;
            _headerScratch[9] = (byte)(startedUnixSeconds >> 8);
            _headerScratch[10] = (byte)(startedUnixSeconds >> 16);
            _headerScratch[11] = (byte)(startedUnixSeconds >> 24);
            _headerScratch[12] = 0;
            _headerScratch[13] = 0;
            _headerScratch[14] = 0;
            _headerScratch[15] = 0;
            _stream.Write(_headerScratch, 0, HeaderSize);
        }

        /// <summary>Appends one frame stamped with milliseconds since Start. On a write failure the file is closed.</summary>
        public void RecordFrame(byte[] frame, int length)
        {
            if (_stream == null) { return; }

            try
            {
                // Example: 1500 ms (0x05DC) with a 20-byte frame gives the prefix DC 05 00 00 14
                // 00.
                uint tMs = (uint)_openStopwatch.ElapsedMilliseconds;
                ushort payloadLength = (ushort)length;
                _recordPrefixScratch[0] = (byte)tMs;
                _recordPrefixScratch[1] = (byte)(tMs >> 8);
                _recordPrefixScratch[2] = (byte)(tMs >> 16);
                _recordPrefixScratch[3] = (byte)(tMs >> 24);
                _recordPrefixScratch[4] = (byte)payloadLength;
                _recordPrefixScratch[5] = (byte)(payloadLength >> 8);
                _stream.Write(_recordPrefixScratch, 0, 6);
                _stream.Write(frame, 0, length);
                // Flushing at most once per 5000 ms, rather than per frame, lets the 64 KB buffer
                // batch small writes while bounding how long frames stay only in the buffer.
                if (_flushStopwatch.ElapsedMilliseconds >= FlushIntervalMs)
                {
                    _stream.Flush();
                    _flushStopwatch.Restart();
                }
            }
            catch (IOException ex)
            {
                Logging.Current.Error("DorriVio: recording write failed, stopping: " + ex.Message);
                // After closing, later RecordFrame calls return early at the null check.
                CloseQuiet();
            }
        }

        /// <summary>Stops recording and logs the final file path. No-op if not recording.</summary>
        public void Stop()
        {
            if (_stream == null) { return; }
            // The path is captured before CloseQuiet clears it so the log line can still name the
            // file.
            string path = _currentPath;
            // A failed final flush is ignored so the stream is still disposed.
            try { _stream.Flush(); }
            catch (IOException) { }
            CloseQuiet();
            Logging.Current.Info("DorriVio: stopped recording " + path);
        }

        private void CloseQuiet()
        {
            if (_stream != null)
            {
                try { _stream.Dispose(); }
                catch (IOException) { }
                _stream = null;
            }
            _currentPath = null;
        }
    }
}
