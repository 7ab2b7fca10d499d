using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Net;
using System.Net.Sockets;
using System.Threading;
using DorriVio.Packets;
using DorriVio.Perf;

namespace DorriVio.Net
{
    /// <summary>
    /// Puts every packet on the wire to the tablets. Callers on the DataUpdate, UI and action
    /// threads hand over a body; the sender's own background thread stamps the 8-byte header,
    /// sends the frame to every destination, records it and writes the perf log.
    /// <para>
    /// Status, telemetry, leaderboard and track map are latest-wins slots: a newer body replaces
    /// one the thread has not sent yet. Roster and test packets go through a bounded queue, so
    /// neither is replaced by the next; commands go through the repeat list, each sent again
    /// under its one sequence number.
    /// </para>
    /// </summary>
    internal sealed class UdpSender
    {
        /// <summary>Queued frames beyond this are dropped and counted.</summary>
        private const int QueueCapacity = 64;
        /// <summary>The registry is pruned once a second, and the discovery beacon goes out as often while no manual IP is set.</summary>
        private const int DiscoveryIntervalMs = 1000;
        /// <summary>A tablet that sent no Hello for this long is removed from the registry.</summary>
        private static readonly TimeSpan ClientTimeout = TimeSpan.FromSeconds(10);
        /// <summary>The thread wakes at least this often even when nothing is handed over.</summary>
        private const int IdleWaitMs = 100;
        /// <summary>With LogSendErrors on, at most one send failure is logged in this interval.</summary>
        private const int ErrorLogIntervalMs = 10000;

        private readonly ClientRegistry _registry;
        private readonly string _pluginVersion;
        private readonly Stopwatch _clock = Stopwatch.StartNew();
        private readonly AutoResetEvent _wake = new AutoResetEvent(false);

        private readonly Slot _status = new Slot();
        private readonly Slot _telemetry = new Slot();
        private readonly Slot _leaderboard = new Slot();
        private readonly Slot _trackMap = new Slot();
        private readonly Queue<byte[]> _queue = new Queue<byte[]>();
        private readonly List<Repeat> _repeats = new List<Repeat>();

        private readonly object _recordLock = new object();
        private readonly SessionRecorder _recorder = new SessionRecorder();
        private volatile PerfLog _perfLog;
        private PerfSample _perfSample;
        private readonly long[] _sentByType = new long[256];

        private volatile Destination _destination = new Destination(Protocol.DefaultDataPort, Protocol.DefaultHelloPort, Protocol.DefaultBroadcastPort, null);
        private UdpClient _socket;
        private Thread _thread;
        private volatile bool _running;
        private ushort _seq;
        private long _nextDiscoveryMs;
        private long _nextErrorLogMs;
        private int _clientsVersion = -1;
        private List<IPEndPoint> _clients = new List<IPEndPoint>();
        private readonly byte[] _sendScratch = new byte[Protocol.MaxPacketSize];
        private readonly MsgPackWriter _discoveryWriter = new MsgPackWriter();

        private long _packetsSent;
        private long _bytesSent;
        private long _drops;
        private long _errors;

        public UdpSender(ClientRegistry registry, string pluginVersion)
        {
            _registry = registry;
            _pluginVersion = pluginVersion;
        }

        /// <summary>
        /// Where the discovery beacon goes. The broadcast address in SimHub; tests and local runs
        /// point it at loopback.
        /// </summary>
        internal IPAddress BroadcastAddress { get; set; } = IPAddress.Broadcast;

        public bool LogSendErrors { get; set; }

        public long PacketsSent => Interlocked.Read(ref _packetsSent);
        public long BytesSent => Interlocked.Read(ref _bytesSent);
        public long Drops => Interlocked.Read(ref _drops);
        public long Errors => Interlocked.Read(ref _errors);

        public string ActiveRecordingPath
        {
            get
            {
                lock (_recordLock)
                {
                    return _recorder.CurrentPath;
                }
            }
        }

        /// <summary>
        /// An empty or null manualIp means discovery: the registry's tablets and the beacon.
        /// Settings.Validate has already turned an unparsable IP into empty.
        /// </summary>
        public void Configure(int dataPort, int helloPort, int broadcastPort, string manualIp)
        {
            IPAddress manual = null;
            if (!string.IsNullOrEmpty(manualIp)) IPAddress.TryParse(manualIp, out manual);
            _destination = new Destination(dataPort, helloPort, broadcastPort, manual);
            _wake.Set();
        }

        public void Start()
        {
            if (_running) return;
            try
            {
                // An ephemeral local port: tablets answer the beacon on the hello port, not here.
                _socket = new UdpClient(new IPEndPoint(IPAddress.Any, 0));
                _socket.EnableBroadcast = true;
            }
            catch (SocketException ex)
            {
                SimHub.Logging.Current.Error("DorriVio: cannot open the UDP send socket (" + ex.Message + "); nothing will reach the tablets.");
                return;
            }
            _running = true;
            _thread = new Thread(Run) { IsBackground = true, Name = "DorriVio-UdpSender" };
            _thread.Start();
        }

        public void Stop()
        {
            // Cleared before the wake so the loop ends instead of sending again.
            _running = false;
            _wake.Set();
            _thread?.Join(1000);
            _thread = null;
            try { _socket?.Close(); } catch (Exception) { }
            _socket = null;
            StopRecording();
            _perfLog?.Close();
        }

        public void SetStatusSnapshot(byte[] buf, int len) => Publish(_status, Protocol.PacketType.Status, buf, len);

        public void PublishTelemetry(byte[] buf, int len) => Publish(_telemetry, Protocol.PacketType.Telemetry, buf, len);

        public void PublishLeaderboard(byte[] buf, int len) => Publish(_leaderboard, Protocol.PacketType.Leaderboard, buf, len);

        /// <summary>The ready flag travels inside the body; the sender treats both states alike.</summary>
        public void SetTrackMapSnapshot(byte[] buf, int len, bool ready) => Publish(_trackMap, Protocol.PacketType.TrackMap, buf, len);

        public void Enqueue(byte type, byte[] buf, int len)
        {
            byte[] frame = MakeFrame(type, buf, len);
            if (frame == null) return;
            lock (_queue)
            {
                if (_queue.Count >= QueueCapacity)
                {
                    Interlocked.Increment(ref _drops);
                    return;
                }
                _queue.Enqueue(frame);
            }
            _wake.Set();
        }

        /// <summary>
        /// All copies carry the same sequence number, so a tablet that got the first can drop the
        /// rest as duplicates.
        /// </summary>
        public void EnqueueRepeated(byte type, byte[] buf, int len, int repeats, int spacingMs)
        {
            byte[] frame = MakeFrame(type, buf, len);
            if (frame == null || repeats <= 0) return;
            lock (_repeats)
            {
                _repeats.Add(new Repeat { Frame = frame, Left = repeats, SpacingMs = spacingMs, DueMs = _clock.ElapsedMilliseconds });
            }
            _wake.Set();
        }

        public void StartRecording(string path)
        {
            lock (_recordLock)
            {
                _recorder.Start(path, Protocol.ProtocolVersion);
            }
        }

        public void StopRecording()
        {
            lock (_recordLock)
            {
                _recorder.Stop();
            }
        }

        public void ConfigurePerfLog(string path)
        {
            _perfLog?.Close();
            _perfLog = new PerfLog(path);
        }

        public void SetPerfSample(PerfSample s)
        {
            Volatile.Write(ref _perfSample, s);
            _wake.Set();
        }

        private void Publish(Slot slot, byte type, byte[] buf, int len)
        {
            if (!Fits(len)) return;
            lock (slot)
            {
                Buffer.BlockCopy(buf, 0, slot.Frame, PacketHeader.Size, len);
                slot.Length = PacketHeader.Size + len;
                slot.Type = type;
                slot.Pending = true;
            }
            _wake.Set();
        }

        private byte[] MakeFrame(byte type, byte[] buf, int len)
        {
            if (!Fits(len)) return null;
            var frame = new byte[PacketHeader.Size + len];
            Buffer.BlockCopy(buf, 0, frame, PacketHeader.Size, len);
            frame[5] = type;
            return frame;
        }

        private bool Fits(int len)
        {
            if (PacketHeader.Size + len <= Protocol.MaxPacketSize) return true;
            Interlocked.Increment(ref _drops);
            return false;
        }

        private void Run()
        {
            while (_running)
            {
                try
                {
                    Tick();
                }
                catch (Exception ex)
                {
                    // One bad round must not end the thread that every packet depends on.
                    SimHub.Logging.Current.Warn("DorriVio: sender round failed: " + ex.Message);
                }
                _wake.WaitOne(NextWaitMs());
            }
        }

        private void Tick()
        {
            long now = _clock.ElapsedMilliseconds;
            Destination dest = _destination;
            if (now >= _nextDiscoveryMs)
            {
                _nextDiscoveryMs = now + DiscoveryIntervalMs;
                _registry.Prune(ClientTimeout);
                if (dest.Manual == null) SendDiscovery(dest);
            }
            List<IPEndPoint> targets = Targets(dest);

            SendSlot(_status, targets);
            SendSlot(_telemetry, targets);
            SendSlot(_leaderboard, targets);
            SendSlot(_trackMap, targets);

            while (true)
            {
                byte[] frame;
                lock (_queue)
                {
                    if (_queue.Count == 0) break;
                    frame = _queue.Dequeue();
                }
                StampAndSend(frame, frame.Length, frame[5], targets, true);
            }

            lock (_repeats)
            {
                for (int i = _repeats.Count - 1; i >= 0; i--)
                {
                    Repeat r = _repeats[i];
                    if (now < r.DueMs) continue;
                    // Only the first copy gets a sequence number and goes into the recording.
                    bool first = !r.Stamped;
                    r.Stamped = true;
                    StampAndSend(r.Frame, r.Frame.Length, r.Frame[5], targets, first);
                    r.Left--;
                    r.DueMs = now + r.SpacingMs;
                    if (r.Left <= 0) _repeats.RemoveAt(i);
                }
            }

            PerfSample sample = Interlocked.Exchange(ref _perfSample, null);
            if (sample != null) _perfLog?.Write(sample, Counters(), _pluginVersion);
        }

        private int NextWaitMs()
        {
            long now = _clock.ElapsedMilliseconds;
            long wait = IdleWaitMs;
            lock (_repeats)
            {
                foreach (Repeat r in _repeats) wait = Math.Min(wait, r.DueMs - now);
            }
            return (int)Math.Max(0, wait);
        }

        private List<IPEndPoint> Targets(Destination dest)
        {
            if (dest.Manual != null) return dest.ManualTargets;
            // The list is rebuilt only when the registry changed.
            int version = _registry.Version;
            if (version != _clientsVersion)
            {
                var list = new List<IPEndPoint>();
                foreach (ClientInfo c in _registry.Snapshot()) list.Add(new IPEndPoint(c.Address, c.ListenPort));
                _clients = list;
                _clientsVersion = version;
            }
            return _clients;
        }

        private void SendSlot(Slot slot, List<IPEndPoint> targets)
        {
            int len;
            byte type;
            lock (slot)
            {
                if (!slot.Pending) return;
                slot.Pending = false;
                len = slot.Length;
                type = slot.Type;
                Buffer.BlockCopy(slot.Frame, 0, _sendScratch, 0, len);
            }
            StampAndSend(_sendScratch, len, type, targets, true);
        }

        private void SendDiscovery(Destination dest)
        {
            var beacon = new DiscoveryPacket
            {
                HostName = Environment.MachineName,
                PluginVersion = _pluginVersion,
                ProtocolVersion = Protocol.ProtocolVersion,
                HelloPort = dest.HelloPort,
            };
            _discoveryWriter.Reset();
            beacon.Serialize(_discoveryWriter, Protocol.UptimeMs());
            Buffer.BlockCopy(_discoveryWriter.Buffer, 0, _sendScratch, PacketHeader.Size, _discoveryWriter.Length);
            var targets = new List<IPEndPoint> { new IPEndPoint(BroadcastAddress, dest.BroadcastPort) };
            StampAndSend(_sendScratch, PacketHeader.Size + _discoveryWriter.Length, Protocol.PacketType.Discovery, targets, true);
        }

        /// <summary>
        /// A new frame gets the next sequence number and is recorded once and counted per type,
        /// whether or not a tablet is listening; each datagram that leaves counts as sent.
        /// </summary>
        private void StampAndSend(byte[] frame, int len, byte type, List<IPEndPoint> targets, bool isNew)
        {
            if (isNew)
            {
                PacketHeader.Write(frame, type, _seq++);
                Interlocked.Increment(ref _sentByType[type]);
                lock (_recordLock)
                {
                    _recorder.RecordFrame(frame, len);
                }
            }
            UdpClient socket = _socket;
            if (socket == null) return;
            for (int i = 0; i < targets.Count; i++)
            {
                try
                {
                    socket.Send(frame, len, targets[i]);
                    Interlocked.Increment(ref _packetsSent);
                    Interlocked.Add(ref _bytesSent, len);
                }
                catch (Exception ex) when (ex is SocketException || ex is ObjectDisposedException)
                {
                    Interlocked.Increment(ref _errors);
                    long now = _clock.ElapsedMilliseconds;
                    if (LogSendErrors && now >= _nextErrorLogMs)
                    {
                        _nextErrorLogMs = now + ErrorLogIntervalMs;
                        SimHub.Logging.Current.Warn("DorriVio: send to " + targets[i] + " failed: " + ex.Message);
                    }
                }
            }
        }

        private PerfLog.SenderCounters Counters()
        {
            var c = new PerfLog.SenderCounters
            {
                SentByType = new long[_sentByType.Length],
                BytesSent = BytesSent,
                Drops = Drops,
                SendErrors = Errors,
                Clients = _registry.Count,
            };
            for (int i = 0; i < _sentByType.Length; i++) c.SentByType[i] = Interlocked.Read(ref _sentByType[i]);
            lock (_queue)
            {
                c.QueueCount = _queue.Count;
            }
            lock (_repeats)
            {
                foreach (Repeat r in _repeats) c.PendingRepeats += r.Left;
            }
            return c;
        }

        private sealed class Slot
        {
            public readonly byte[] Frame = new byte[Protocol.MaxPacketSize];
            public int Length;
            public byte Type;
            public bool Pending;
        }

        private sealed class Repeat
        {
            public byte[] Frame;
            public int Left;
            public int SpacingMs;
            public long DueMs;
            public bool Stamped;
        }

        /// <summary>One immutable set of ports and manual IP, swapped whole by Configure.</summary>
        private sealed class Destination
        {
            public readonly int HelloPort;
            public readonly int BroadcastPort;
            public readonly IPAddress Manual;
            public readonly List<IPEndPoint> ManualTargets;

            public Destination(int dataPort, int helloPort, int broadcastPort, IPAddress manual)
            {
                HelloPort = helloPort;
                BroadcastPort = broadcastPort;
                Manual = manual;
                ManualTargets = manual != null ? new List<IPEndPoint> { new IPEndPoint(manual, dataPort) } : null;
            }
        }
    }
}
