/*
 * Receives UDP datagrams on a background thread and turns valid Hello announcements into
 * ClientRegistry entries. Start binds the socket and launches Run. Run loops on a blocking receive
 * and passes each datagram, with its sender address, to HandlePacket. HandlePacket checks the
 * header, version byte and type, then asks MiniMsgPack to decode the body's port and device name
 * before calling Touch. Stop clears the running flag before closing the socket, so the exception
 * that unblocks the receive is read as shutdown rather than as an error.
 */
using System;
using System.Net;
using System.Net.Sockets;
using System.Text;
using System.Threading;
using DorriVio.Packets;
using SimHub.Logging;

namespace DorriVio.Net
{
    /// <summary>
    /// UDP socket that listens for tablet Hello announcements and registers
    /// clients in the shared ClientRegistry. Runs on its own background
    /// thread so the blocking receive never stalls the caller.
    /// </summary>
    public sealed class HelloListener
    {
        /// <summary>
        /// Consecutive socket errors before the listener gives up rather than
        /// spinning forever. Stopping here only disables auto-discovery;
        /// manual IP mode stays usable.
        /// </summary>
        private const int MaxConsecutiveErrors = 20;
        /// <summary>
        /// Pause after each failed receive; with 20 errors allowed, about nineteen pauses (roughly
        /// one second of sleeping) pass before the listener gives up.
        /// </summary>
        private const int ErrorBackoffMs = 50;

        public readonly int Port;
        private readonly ClientRegistry _registry;
        private UdpClient _socket;
        private Thread _thread;
        /// <summary>
        /// Written by Start and Stop on the caller's thread and read by the listener thread on
        /// every loop, hence volatile.
        /// </summary>
        private volatile bool _running;
        /// <summary>
        /// Only the listener thread touches this, so the newer-version warning is logged once per
        /// listener instance.
        /// </summary>
        private bool _loggedVersionMismatch;

        public HelloListener(int port, ClientRegistry registry)
        {
            Port = port;
            _registry = registry;
        }

        public void Start()
        {
            try
            {
                // Binds on all interfaces; if the port is taken, Start logs and returns without
                // setting the running flag or creating the thread, so a later Stop has nothing to
                // join.
                _socket = new UdpClient(new IPEndPoint(IPAddress.Any, Port));
            }
            catch (SocketException ex)
            {
                SimHub.Logging.Current.Error("DorriVio: cannot bind Hello listener on UDP port " + Port +
                    " (" + ex.Message + "). Auto-discovered tablets will not register; " +
                    "manual IP mode is still usable.");
                return;
            }
            _running = true;
            _thread = new Thread(Run);
            _thread.IsBackground = true;
            _thread.Name = "DorriVio-HelloListener";
            _thread.Start();
        }

        public void Stop()
        {
            // Cleared before the socket is closed so that, when the close throws the thread out of
            // Receive, the loop sees shutdown and exits instead of counting an error.
            _running = false;
            if (_socket != null)
            {
                try { _socket.Close(); } catch (Exception) { }
            }
            if (_thread != null)
            {
                // Waits at most one second; if the thread has not finished by then, Stop returns
                // anyway, and as a background thread it does not keep the process alive.
                _thread.Join(1000);
            }
        }

        private void Run()
        {
            // Reused for every receive; Receive overwrites it with each datagram's sender, whose
            // address becomes the registry key.
            var remote = new IPEndPoint(IPAddress.Any, 0);
            int consecutiveErrors = 0;
            while (_running)
            {
                byte[] data;
                try
                {
                    data = _socket.Receive(ref remote);
                }
                catch (SocketException ex)
                {
                    if (!_running) break; // shutdown: the close above unblocked the receive
                    // Counts only consecutive failures; any successful receive resets the count
                    // below.
                    consecutiveErrors++;
                    if (consecutiveErrors >= MaxConsecutiveErrors)
                    {
                        SimHub.Logging.Current.Error("DorriVio: Hello listener stopped after " + consecutiveErrors + " consecutive socket errors (last: " + ex.Message + "). Manual IP mode remains usable; restart the plugin to retry auto-discovery.");
                        break;
                    }
                    Thread.Sleep(ErrorBackoffMs); // don't spin if a socket error turns out to be persistent
                    continue;
                }
                catch (ObjectDisposedException)
                {
                    // Raised once the socket has been closed, so the loop ends without logging.
                    break;
                }
                // Reset after any datagram arrives, even one HandlePacket later rejects, since
                // only the socket's health matters for the give-up rule.
                consecutiveErrors = 0;
                try
                {
                    // Any exception from decoding is logged and swallowed, so one bad packet never
                    // ends the loop.
                    HandlePacket(data, remote.Address);
                }
                catch (Exception ex)
                {
                    SimHub.Logging.Current.Warn("DorriVio: ignored malformed Hello packet: " + ex.Message);
                }
            }
        }

        private void HandlePacket(byte[] data, IPAddress from)
        {
            // The length check guarantees that bytes 4 and 5, read below, lie inside the datagram.
            if (!PacketHeader.HasValidMagic(data) || data.Length < PacketHeader.Size) return;
            byte protocolVersion = data[4];
            byte type = data[5];
            // Older or equal versions are accepted; only a version byte above the supported value
            // is dropped.
            if (protocolVersion > Protocol.ProtocolVersion)
            {
                if (!_loggedVersionMismatch)
                {
                    _loggedVersionMismatch = true;
                    SimHub.Logging.Current.Warn("DorriVio: received a Hello with protocol_version " + protocolVersion + " > " + Protocol.ProtocolVersion + " supported by this plugin - update GALRANIA Pitboard Bridge.");
                }
                return; // ignored after a one-time warning
            }
            // Other packet types arriving on this port are ignored silently.
            if (type != Protocol.PacketType.Hello) return;

            int listenPort;
            string deviceName;
            // The body starts right after the fixed header and runs to the end of the datagram; a
            // decode failure drops the packet without registering anything.
            if (!MiniMsgPack.TryReadHelloBody(data, PacketHeader.Size, data.Length - PacketHeader.Size, out listenPort, out deviceName)) return;
            // A missing port key leaves listenPort at 0 and is rejected here, as is anything above
            // 65535, e.g. 70000.
            if (listenPort <= 0 || listenPort > 65535) return;
            // The client is keyed by the datagram's source address, not by anything in the body; a
            // missing device name arrives as null.
            _registry.Touch(from, listenPort, deviceName);
        }
    }

    /// <summary>
    /// Just enough MsgPack decoding for a Hello packet body: map headers,
    /// ints, nil/bool and str scalars - unknown int keys are skipped, which
    /// preserves forward compatibility. Strict about structure: any malformed
    /// or unsupported element returns false rather than registering a
    /// half-trusted client.
    /// </summary>
    internal static class MiniMsgPack
    {
        /// <summary>
        /// Walks one map, accepting integer keys only. Key 2 with a string sets the device name,
        /// key 3 with an integer sets the port, and when a key repeats the last value wins. Values
        /// of other scalar types, or under other keys, are read and dropped. Arrays, maps, floats
        /// and binary have no reader, so any of them fails the whole body. Returns true even when
        /// neither field was found.
        /// </summary>
        public static bool TryReadHelloBody(byte[] buf, int offset, int length, out int listenPort, out string deviceName)
        {
            listenPort = 0;
            deviceName = null;
            int pos = offset;
            int end = offset + length;
            int count;
            // A claimed count larger than the data cannot run away: each pass consumes at least
            // one byte, so the loop fails once pos reaches end.
            if (!TryReadMapHeader(buf, ref pos, end, out count)) return false;
            for (int i = 0; i < count; i++)
            {
                object key;
                if (!TryReadScalar(buf, ref pos, end, out key)) return false;
                // Non-integer keys (strings, nil, bools) reject the body.
                if (!(key is long)) return false;
                long k = (long)key;
                object value;
                if (!TryReadScalar(buf, ref pos, end, out value)) return false;
                if (k == 2 && value is string) deviceName = (string)value;
                else if (k == 3 && value is long) listenPort = (int)(long)value;
            }
            return true;
        }

        /// <summary>
        /// Reads a fixmap (0x80–0x8F, count in the low nibble, e.g. 0x83 gives 3), a map16 (0xDE)
        /// or a map32 (0xDF), each with a big-endian count; any other lead byte is not a map.
        /// </summary>
        private static bool TryReadMapHeader(byte[] buf, ref int pos, int end, out int count)
        {
            count = 0;
            if (pos >= end) return false;
            byte b = buf[pos++];
            if (b >= 0x80 && b <= 0x8F)
            {
                count = b & 0x0F;
                return true;
            }
            if (b == 0xDE)
            {
                if (pos + 2 > end) return false;
                count = (buf[pos] << 8) | buf[pos + 1];
                pos += 2;
                return true;
            }
            if (b == 0xDF)
            {
                if (pos + 4 > end) return false;
                long claimed = ((long)buf[pos] << 24) | ((long)buf[pos + 1] << 16) | ((long)buf[pos + 2] << 8) | buf[pos + 3];
                pos += 4;
                // Counts above int.MaxValue cannot fit the out int, so they fail instead of
                // wrapping negative.
                if (claimed > int.MaxValue) return false;
                count = (int)claimed;
                return true;
            }
            return false;
        }

        /// <summary>Decode one scalar. Strings come back as .NET string, ints as boxed long, nil as null, bools as boxed bool.</summary>
        private static bool TryReadScalar(byte[] buf, ref int pos, int end, out object value)
        {
            value = null;
            if (pos >= end) return false;
            byte b = buf[pos++];
            // Positive fixint: the byte itself is the value, 0 to 127.
            if (b <= 0x7F)
            {
                value = (long)b;
                return true;
            }
            if (b >= 0xE0)
            {
                // Negative fixint: reading the byte as sbyte gives -32 to -1, e.g. 0xFF becomes
                // -1.
                value = (long)(sbyte)b;
                return true;
            }
            if (b == 0xC0)
            {
                value = null;
                return true;
            }
            if (b == 0xC2)
            {
                value = false;
                return true;
            }
            if (b == 0xC3)
            {
                value = true;
                return true;
            }
            if (b == 0xCC)
            {
                if (pos + 1 > end) return false;
                value = (long)buf[pos];
                pos += 1;
                return true;
            }
            if (b == 0xCD)
            {
                if (pos + 2 > end) return false;
                value = (long)((buf[pos] << 8) | buf[pos + 1]);
                pos += 2;
                return true;
            }
            if (b == 0xCE)
            {
                if (pos + 4 > end) return false;
                // The cast through uint keeps a set top bit positive, e.g. FF FF FF FF gives
                // 4294967295 rather than -1.
                value = (long)(uint)((buf[pos] << 24) | (buf[pos + 1] << 16) | (buf[pos + 2] << 8) | buf[pos + 3]);
                pos += 4;
                return true;
            }
            if (b == 0xCF)
            {
                if (pos + 8 > end) return false;
                long u = 0;
                for (int i = 0; i < 8; i++) u = (u << 8) | buf[pos + i];
                pos += 8;
                value = u;
                return true;
            }
            if (b == 0xD0)
            {
                if (pos + 1 > end) return false;
                value = (long)(sbyte)buf[pos];
                pos += 1;
                return true;
            }
            if (b == 0xD1)
            {
                if (pos + 2 > end) return false;
                value = (long)(short)((buf[pos] << 8) | buf[pos + 1]);
                pos += 2;
                return true;
            }
            if (b == 0xD2)
            {
                if (pos + 4 > end) return false;
                // Without a uint cast the 32-bit int sign-extends, e.g. FF FF FF FF gives -1, as
                // int32 requires.
                value = (long)((buf[pos] << 24) | (buf[pos + 1] << 16) | (buf[pos + 2] << 8) | buf[pos + 3]);
                pos += 4;
                return true;
            }
            if (b == 0xD3)
            {
                if (pos + 8 > end) return false;
                long si = 0;
                for (int i = 0; i < 8; i++) si = (si << 8) | buf[pos + i];
                pos += 8;
                value = si;
                return true;
            }
            // fixstr, with its length in the low five bits (0–31 bytes); every string form checks
            // that the payload fits before decoding UTF-8.
            if (b >= 0xA0 && b <= 0xBF)
            {
                int len = b & 0x1F;
                if (pos + len > end) return false;
                value = Encoding.UTF8.GetString(buf, pos, len);
                pos += len;
                return true;
            }
            if (b == 0xD9)
            {
                if (pos + 1 > end) return false;
                int len = buf[pos];
                pos += 1;
                if (pos + len > end) return false;
                value = Encoding.UTF8.GetString(buf, pos, len);
                pos += len;
                return true;
            }
            if (b == 0xDA)
            {
                if (pos + 2 > end) return false;
                int len = (buf[pos] << 8) | buf[pos + 1];
                pos += 2;
                if (pos + len > end) return false;
                value = Encoding.UTF8.GetString(buf, pos, len);
                pos += len;
                return true;
            }
            // str32, binary, floats, arrays, maps and extension types end up here and fail the
            // caller.
            return false;
        }
    }
}
