/*
 * Joins UdpSender, HelloListener and ClientRegistry over loopback and checks what reaches two
 * local UDP sockets: one plays the tablet, the other receives the discovery beacon. A tablet
 * registers by sending a Hello to the listener, or the sender is given a manual IP. The tests then
 * check the frame header and body of each packet type, repeated commands, dropping of oversize
 * frames, the recording file layout, the performance log line and when the beacon is sent. xUnit
 * builds a new instance per test, so each test gets fresh sockets and a fresh sender, and Dispose
 * stops them and removes the temp folder.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using System.Threading;
using DorriVio.Net;
using DorriVio.Packets;
using DorriVio.Perf;
using Xunit;

namespace DorriVio.Tests
{
    // The sender, the Hello listener and the registry joined as DorriVioPlugin.Init joins them,
    // with a tablet socket on loopback and the beacon pointed at loopback.
    public sealed class UdpSenderTests : IDisposable
    {
        private readonly ClientRegistry _registry = new ClientRegistry();
        private readonly UdpSender _sender;
        /// <summary>
        /// Port 0 lets the OS pick a free port; the tests read it back through TabletPort and
        /// BroadcastPort.
        /// </summary>
        private readonly UdpClient _tablet = new UdpClient(new IPEndPoint(IPAddress.Loopback, 0));
        private readonly UdpClient _broadcast = new UdpClient(new IPEndPoint(IPAddress.Loopback, 0));
        private readonly string _dir = Path.Combine(Path.GetTempPath(), "dorrivio-sender-" + Guid.NewGuid().ToString("N"));
        private HelloListener _listener;

        public UdpSenderTests()
        {
            // A packet that never arrives makes Receive throw after 3 s instead of blocking the
            // test run.
            _tablet.Client.ReceiveTimeout = 3000;
            _broadcast.Client.ReceiveTimeout = 3000;
            // The beacon goes to loopback so that the broadcast socket can receive it. 9.8.7 is
            // the version expected later in the discovery packet and the perf log.
            _sender = new UdpSender(_registry, "9.8.7") { BroadcastAddress = IPAddress.Loopback };
        }

        private int TabletPort => ((IPEndPoint)_tablet.Client.LocalEndPoint).Port;
        private int BroadcastPort => ((IPEndPoint)_broadcast.Client.LocalEndPoint).Port;

        public void Dispose()
        {
            _sender.Stop();
            // The listener is null in tests that never start one.
            _listener?.Stop();
            _tablet.Close();
            _broadcast.Close();
            try { Directory.Delete(_dir, true); } catch (Exception) { }
        }

        private static int FreePort()
        {
            // Binds to port 0, reads the assigned port and releases it so that the sender or
            // listener can bind it next.
            var probe = new UdpClient(new IPEndPoint(IPAddress.Loopback, 0));
            int port = ((IPEndPoint)probe.Client.LocalEndPoint).Port;
            probe.Close();
            return port;
        }

        private void StartManual()
        {
            // Data goes to the tablet socket and the manual address is loopback, so frames reach
            // the tablet without any Hello.
            _sender.Configure(TabletPort, FreePort(), BroadcastPort, "127.0.0.1");
            _sender.Start();
        }

        private static byte[] Body(Action<MsgPackWriter> serialize)
        {
            var w = new MsgPackWriter();
            serialize(w);
            // The writer's buffer is larger than the body; only the first Length bytes are kept.
            return w.Buffer.Take(w.Length).ToArray();
        }

        private static byte[] Receive(UdpClient socket)
        {
            // The sender's address is not checked.
            var from = new IPEndPoint(IPAddress.Any, 0);
            return socket.Receive(ref from);
        }

        /// <summary>
        /// A frame is a PacketHeader.Size-byte header, with protocol version 1 at byte 4 and the
        /// packet type at byte 5, followed by the body unchanged.
        /// </summary>
        private static void AssertFrame(byte[] frame, byte type, byte[] body)
        {
            Assert.True(PacketHeader.HasValidMagic(frame));
            Assert.Equal(1, frame[4]);
            Assert.Equal(type, frame[5]);
            Assert.Equal(body, frame.Skip(PacketHeader.Size).ToArray());
        }

        [Fact]
        public void TabletThatSaidHelloReceivesEveryPacketType()
        {
            int helloPort = FreePort();
            // There is no manual IP here, so the tablet is reached only after its Hello has
            // registered it.
            _sender.Configure(FreePort(), helloPort, BroadcastPort, "");
            _sender.Start();
            _listener = new HelloListener(helloPort, _registry);
            _listener.Start();

            SendHello(helloPort, TabletPort);
            // Polls for up to 2 s for the listener to register the tablet.
            for (int i = 0; i < 100 && _registry.Count == 0; i++) Thread.Sleep(20);
            // Single also fails if more than one client registered.
            Assert.Equal("Tab A", _registry.Snapshot().Single().DeviceName);

            var bodies = new Dictionary<byte, byte[]>
            {
                [Protocol.PacketType.Status] = Body(w => new StatusPacket { Game = 1 }.Serialize(w, 5)),
                [Protocol.PacketType.Telemetry] = Body(w => new TelemetryPacket().Serialize(w, 6)),
                [Protocol.PacketType.Leaderboard] = Body(w => new LeaderboardPacket().Serialize(w, 7)),
                [Protocol.PacketType.TrackMap] = Body(w => new TrackMapPacket { TrackId = "x" }.Serialize(w, 8)),
                [Protocol.PacketType.Roster] = Body(w => new RosterPacket().Serialize(w, 9)),
            };
            // The sender copies the body, so the caller's buffer may be reused at once.
            var scratch = new byte[MsgPackWriter.Capacity];
            // The scratch buffer is cleared right after each call, so a sender that kept the
            // buffer instead of copying it would send zeros and fail the body comparison.
            void Hand(byte type, Action<byte[], int> call)
            {
                Array.Copy(bodies[type], scratch, bodies[type].Length);
                call(scratch, bodies[type].Length);
                Array.Clear(scratch, 0, scratch.Length);
            }
            Hand(Protocol.PacketType.Status, _sender.SetStatusSnapshot);
            Hand(Protocol.PacketType.Telemetry, _sender.PublishTelemetry);
            Hand(Protocol.PacketType.Leaderboard, _sender.PublishLeaderboard);
            Hand(Protocol.PacketType.TrackMap, (b, n) => _sender.SetTrackMapSnapshot(b, n, false));
            // Roster has no dedicated call and goes through the generic queue.
            Hand(Protocol.PacketType.Roster, (b, n) => _sender.Enqueue(Protocol.PacketType.Roster, b, n));

            var got = new Dictionary<byte, byte[]>();
            // Frames are stored by type byte, so they may arrive in any order; the loop ends once
            // every type has been seen.
            while (got.Count < bodies.Count)
            {
                byte[] frame = Receive(_tablet);
                got[frame[5]] = frame;
            }
            foreach (var pair in bodies) AssertFrame(got[pair.Key], pair.Key, pair.Value);
        }

        private void SendHello(int helloPort, int listenPort, byte version = 1, byte type = Protocol.PacketType.Hello)
        {
            var hello = new MsgPackWriter();
            // Key 2 carries the device name and key 3 the port the tablet listens on.
            hello.WriteMapHeader(2);
            hello.WriteInt(2); hello.WriteString("Tab A");
            hello.WriteInt(3); hello.WriteInt(listenPort);
            // The datagram has room for the header and the encoded map. Write fills the header,
            // then byte 4 is overwritten with the chosen version.
            var datagram = new byte[PacketHeader.Size + hello.Length];
            PacketHeader.Write(datagram, type, 0);
            datagram[4] = version;
            Array.Copy(hello.Buffer, 0, datagram, PacketHeader.Size, hello.Length);
            _tablet.Send(datagram, datagram.Length, new IPEndPoint(IPAddress.Loopback, helloPort));
        }

        [Fact]
        public void HelloFromANewerProtocolAnotherTypeOrWithoutPortIsIgnored_AndAStaleTabletIsPruned()
        {
            int helloPort = FreePort();
            _listener = new HelloListener(helloPort, _registry);
            _listener.Start();
            // Three Hellos that must all be ignored: one with a newer version, one with the Status
            // type, and one with a listen port of 0.
            SendHello(helloPort, TabletPort, version: 2);
            SendHello(helloPort, TabletPort, type: Protocol.PacketType.Status);
            SendHello(helloPort, 0);
            // A fixed wait is used because there is nothing to poll for when nothing should
            // happen.
            Thread.Sleep(300);
            Assert.Equal(0, _registry.Count);
            SendHello(helloPort, TabletPort);
            for (int i = 0; i < 100 && _registry.Count == 0; i++) Thread.Sleep(20);
            Assert.Equal(1, _registry.Count);
            Assert.Equal(1, _registry.JoinGeneration);

            // A repeated Hello is no new join; one after a prune is.
            SendHello(helloPort, TabletPort);
            // Waits for the registry version to move past the first join, which shows that the
            // repeat was processed.
            for (int i = 0; i < 100 && _registry.Version < 2; i++) Thread.Sleep(20);
            Assert.Equal(1, _registry.JoinGeneration);
            // A zero age prunes every client.
            _registry.Prune(TimeSpan.Zero);
            Assert.Equal(0, _registry.Count);
            SendHello(helloPort, TabletPort);
            for (int i = 0; i < 100 && _registry.Count == 0; i++) Thread.Sleep(20);
            // Registration after a prune counts as a new join.
            Assert.Equal(2, _registry.JoinGeneration);
        }

        [Fact]
        public void ManualIpReachesTheTabletWithoutHelloAndRepeatsCommandsThreeTimes()
        {
            StartManual();
            // The test packet as SendTestPacket builds it.
            byte[] test = Body(w => new StatusPacket { Game = 0, GameRunning = false, SessionLoaded = false }.Serialize(w, 1));
            // In manual mode this is delivered straight away, with no Hello sent.
            _sender.Enqueue(Protocol.PacketType.Status, test, test.Length);
            AssertFrame(Receive(_tablet), Protocol.PacketType.Status, test);

            byte[] body = Body(w => new CommandPacket { Command = 2, Arg = 1 }.Serialize(w, 1));
            _sender.EnqueueRepeated(Protocol.PacketType.Command, body, body.Length, repeats: 3, spacingMs: 40);

            // Each Receive waits up to 3 s, well over the 40 ms spacing.
            var frames = new[] { Receive(_tablet), Receive(_tablet), Receive(_tablet) };
            foreach (byte[] frame in frames) AssertFrame(frame, Protocol.PacketType.Command, body);
            // After 150 ms nothing else may be waiting, which shows that exactly three copies were
            // sent.
            Thread.Sleep(150);
            Assert.Equal(0, _tablet.Available);
        }

        [Fact]
        public void OversizeFrameIsDroppedAndCounted()
        {
            StartManual();
            // This body is one byte more than fits: header plus body comes to MaxPacketSize + 1.
            var body = new byte[Protocol.MaxPacketSize - PacketHeader.Size + 1];
            _sender.Enqueue(Protocol.PacketType.Roster, body, body.Length);
            _sender.PublishTelemetry(body, body.Length);
            // One byte less makes a frame of exactly MaxPacketSize, which must still be sent. It
            // is the only frame the tablet receives.
            _sender.Enqueue(Protocol.PacketType.Status, body, body.Length - 1);

            byte[] frame = Receive(_tablet);
            Assert.Equal(Protocol.MaxPacketSize, frame.Length);
            // Only the two oversize frames count as drops.
            Assert.Equal(2, _sender.Drops);
        }

        [Fact]
        public void RecordingHoldsTheHeaderAndOneRecordPerFrame()
        {
            StartManual();
            string path = Path.Combine(_dir, "s.cbpr");
            _sender.StartRecording(path);
            Assert.Equal(path, _sender.ActiveRecordingPath);
            // 0x80 is an empty MsgPack map, so each frame is the header plus one byte: 9 bytes in
            // all.
            byte[] body = { 0x80 };
            _sender.Enqueue(Protocol.PacketType.Roster, body, 1);
            _sender.EnqueueRepeated(Protocol.PacketType.Command, body, 1, 3, 10);
            // One roster frame and three command copies reach the tablet.
            for (int i = 0; i < 4; i++) Receive(_tablet);
            _sender.StopRecording();
            // A second stop must be harmless and leave no recording active.
            _sender.StopRecording();
            Assert.Null(_sender.ActiveRecordingPath);

            byte[] file = File.ReadAllBytes(path);
            Assert.Equal("CBPR", System.Text.Encoding.ASCII.GetString(file, 0, 4));
            // Byte 5 of the file header holds the protocol version.
            Assert.Equal(Protocol.ProtocolVersion, file[5]);
            // 16-byte header, then per frame a 6-byte prefix and the 9-byte frame; the three
            // copies of a command are one frame.
            Assert.Equal(16 + 2 * (6 + 9), file.Length);
            // This is the type byte of the first frame: skip the 16-byte header and the 6-byte
            // prefix, then take byte 5 of the frame.
            Assert.Equal(Protocol.PacketType.Roster, file[16 + 6 + 5]);
            Assert.Equal(Protocol.PacketType.Command, file[16 + 15 + 6 + 5]);
        }

        [Fact]
        public void PerfLogLineCarriesTheSenderCounters()
        {
            StartManual();
            string path = Path.Combine(_dir, "20260101-000000.jsonl");
            _sender.ConfigurePerfLog(path);
            byte[] body = { 0x80 };
            _sender.Enqueue(Protocol.PacketType.Roster, body, 1);
            Receive(_tablet);
            // The loop below waits up to 2 s for the log file to appear.
            _sender.SetPerfSample(new PerfSample { Game = "LMU" });
            for (int i = 0; i < 100 && !File.Exists(path); i++) Thread.Sleep(20);
            _sender.Stop();

            string line = File.ReadAllText(path);
            Assert.Contains("\"ver\":\"9.8.7\"", line);
            Assert.Contains("\"pkt\":{\"34\":1}", line);
            // One 9-byte frame was sent, as in the recording test.
            Assert.Contains("\"bytes\":9,", line);
            // No tablet said Hello, so the client count is 0 even though frames went to the manual
            // address.
            Assert.Contains("\"clients\":0}}", line);
        }

        [Fact]
        public void DiscoveryBeaconReachesTheBroadcastPortAndStopsInManualMode()
        {
            // With the default settings the beacon reaches the hello port, where the pitboard
            // listens for Discovery.
            var defaults = new Settings();
            // The pitboard socket binds the default hello port on loopback, where the loopback
            // beacon lands.
            using (var pitboard = new UdpClient(new IPEndPoint(IPAddress.Loopback, defaults.HelloPort)) { Client = { ReceiveTimeout = 3000 } })
            {
                _sender.Configure(defaults.DataPort, defaults.HelloPort, defaults.BroadcastPort, defaults.ManualIp);
                _sender.Start();
                // Checks the type byte of the first beacon.
                Assert.Equal(Protocol.PacketType.Discovery, Receive(pitboard)[5]);
            }

            int helloPort = FreePort();
            // Reconfiguring the running sender with no manual IP moves the beacon to the test's
            // broadcast port.
            _sender.Configure(FreePort(), helloPort, BroadcastPort, "");

            byte[] frame = Receive(_broadcast);
            Assert.Equal(Protocol.PacketType.Discovery, frame[5]);
            // The expected body uses timestamp 0 and the hello port just configured. The real
            // timestamp may take more bytes, so the comparison below aligns the two bodies at
            // their ends.
            byte[] body = Body(w => new DiscoveryPacket
            {
                HostName = Environment.MachineName, PluginVersion = "9.8.7",
                ProtocolVersion = Protocol.ProtocolVersion, HelloPort = helloPort,
            }.Serialize(w, 0));
            // Everything after the timestamp (key 0; 0 takes one byte here) matches.
            Assert.Equal(body.Skip(3).ToArray(), frame.Skip(frame.Length - body.Length + 3).ToArray());

            // A manual IP switches the beacon off.
            _sender.Configure(TabletPort, helloPort, BroadcastPort, "127.0.0.1");
            Thread.Sleep(100);
            while (_broadcast.Available > 0) Receive(_broadcast);
            // Any beacon arriving within the next 1.2 s fails the test.
            Thread.Sleep(1200);
            Assert.Equal(0, _broadcast.Available);
        }
    }
}
