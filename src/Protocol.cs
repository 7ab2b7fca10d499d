using System.Diagnostics;

namespace DorriVio
{
    /// <summary>
    /// The UDP protocol spoken between this plugin and the pitboard.
    /// </summary>
    public static class Protocol
    {
        /// <summary>
        /// Protocol version byte. The packet type, enum and command byte values below are shared
        /// with the pitboard, so renumbering any of them changes what it receives.
        /// </summary>
        public const byte ProtocolVersion = 1;

        /// <summary>Default port for telemetry / leaderboard / track map / status.</summary>
        public const int DefaultDataPort = 20777;

        /// <summary>Default port for Discovery and Hello.</summary>
        public const int DefaultHelloPort = 20778;

        /// <summary>Default destination port for UDP broadcast discovery.</summary>
        public const int DefaultBroadcastPort = 20778;

        /// <summary>Largest datagram the plugin sends.</summary>
        public const int MaxPacketSize = 8192;

        /// <summary>
        /// Milliseconds since the plugin process started, the clock behind every packetUptimeMs
        /// field.
        /// </summary>
        private static readonly Stopwatch UptimeWatch = Stopwatch.StartNew();

        public static uint UptimeMs()
        {
            // Elapsed milliseconds are truncated to 32 bits, so this wraps back to 0 after 2^32
            // ms, about 49.7 days of uptime.
            return (uint)UptimeWatch.ElapsedMilliseconds;
        }

        public static void ResetUptime()
        {
            // Restart zeroes the clock and keeps it running, so every uptime read after this call
            // starts again from 0.
            UptimeWatch.Restart();
        }

        /// <summary>
        /// Checks that the uptime clock advances and restarts from zero on reset.
        /// </summary>
        public static bool SelfTest()
        {
            // The 30 ms sleep with a 25 ms threshold leaves 5 ms of slack for timer resolution and
            // scheduling.
            System.Threading.Thread.Sleep(30);
            uint first = UptimeMs();
            ResetUptime();
            uint afterReset = UptimeMs();
            // After a reset the reading must have dropped below the first one and be under 20 ms,
            // which tolerates a short delay between the two calls.
            return first >= 25 && afterReset < first && afterReset < 20;
        }

        // PacketType values are grouped by class: 0x0_ handshake, 0x1_ status, 0x2_ live data,
        // 0x3_ track map, 0x4_ commands.
        public static class PacketType
        {
            /// <summary>
            /// Discovery and Hello form the 0x0_ handshake group. Their port is the hello port, not
            /// the data port.
            /// </summary>
            public const byte Discovery = 0x01;
            public const byte Hello = 0x02;
            public const byte Status = 0x10;
            public const byte Telemetry = 0x20;
            public const byte Leaderboard = 0x21;
            public const byte Roster = 0x22;
            public const byte TrackMap = 0x30;
            public const byte Command = 0x40;
        }

        public static class TyreType
        {
            public const byte Unknown = 0;
            public const byte Dry = 1;
            public const byte Wet = 2;
            public const byte Intermediate = 3;
        }

        public static class TrackState
        {
            public const byte Dry = 0;
            public const byte Damp = 1;
            public const byte Wet = 2;
            public const byte Flooded = 3;
        }

        // The pitboard's WeatherCondition enum; values are part of the wire format.
        public static class WeatherCondition
        {
            /// <summary>
            /// These values must match the pitboard's enum one for one, so add new conditions at
            /// the end without reordering.
            /// </summary>
            public const byte Clear = 0;
            public const byte PartlyCloudy = 1;
            public const byte Cloudy = 2;
            public const byte Overcast = 3;
            public const byte LightRain = 4;
            public const byte Rain = 5;
            public const byte HeavyRain = 6;
            public const byte Storm = 7;
            public const byte Fog = 8;
        }

        /// <summary>Command codes carried by Command packets.</summary>
        public static class Command
        {
            public const byte NextPanel = 0;
            public const byte PrevPanel = 1;
            public const byte GotoPanel = 2;
            public const byte GotoIdle = 3;
            public const byte ScrollBoard = 4;
            public const byte FlashMessage = 5;
        }

        public static class SessionType
        {
            public const byte Unknown = 0;
            public const byte Practice = 1;
            public const byte Qualify = 2;
            public const byte Race = 3;
            public const byte Warmup = 4;
            public const byte Other = 5;
        }

        /// <summary>The pitboard's GAME_* constants.</summary>
        public static class Game
        {
            public const byte None = 0;
            public const byte IRacing = 1;
            public const byte Lmu = 2;
            public const byte Ams2 = 3;
            public const byte Other = 4;
        }

        public static class FinishStatus
        {
            public const byte None = 0;
            public const byte Finished = 1;
            public const byte Dnf = 2;
            public const byte Dq = 3;
        }

        public static class PitState
        {
            public const byte Out = 0;
            public const byte In = 1;
            public const byte Entering = 2;
            public const byte Exiting = 3;
        }

        public static class SectorState
        {
            public const byte None = 0;
            public const byte Slower = 1;
            public const byte Faster = 2;
            public const byte Best = 3;
        }
    }
}
