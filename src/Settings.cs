using System.Net;
using System.Xml.Serialization;

namespace DorriVio
{
    /// <summary>
    /// Persisted plugin settings.
    /// </summary>
    public sealed class Settings
    {
        /// <summary>
        /// Schema version of the persisted settings.
        /// </summary>
        public int SettingsVersion = 1;

        // --- Network ---
        public int DataPort = Protocol.DefaultDataPort;
        /// <summary>
        /// Hello and broadcast default to the same port, 20778, while data uses 20777.
        /// </summary>
        public int HelloPort = Protocol.DefaultHelloPort;
        public int BroadcastPort = Protocol.DefaultBroadcastPort;
        public int TelemetryHz = 60;     // 30 or 60
        public int LeaderboardHz = 10;   // 5 or 10
        public string ManualIp = "";     // empty = discovery
        public bool ReadLmuRest = true;
        /// <summary>LMU's REST API listener port.</summary>
        public const int DefaultLmuRestPort = 6397;
        public int LmuRestPort = DefaultLmuRestPort;

        // --- Behaviour ---
        /// <summary>Check for a newer release.</summary>
        public bool CheckForUpdates = true;

        // --- Diagnostics ---
        public bool LogSendErrors = false;

        /// <summary>Record sessions.</summary>
        public bool RecordSessions = false;

        /// <summary>Discard a recorded track map instead of loading it.</summary>
        public bool RerecordTrackMap = false;

        /// <summary>
        /// Clamp every field into its valid set. Invalid values revert to defaults.
        /// </summary>
        public void Validate()
        {
            // An out-of-range port reverts to its default instead of snapping to the nearest
            // bound, so 70000 becomes 20777.
            DataPort = ClampPort(DataPort, Protocol.DefaultDataPort);
            HelloPort = ClampPort(HelloPort, Protocol.DefaultHelloPort);
            BroadcastPort = ClampPort(BroadcastPort, Protocol.DefaultBroadcastPort);
            LmuRestPort = ClampPort(LmuRestPort, DefaultLmuRestPort);

            // Only the values offered by the combo boxes survive. Any other rate, such as 45,
            // becomes the higher choice.
            if (TelemetryHz != 30 && TelemetryHz != 60) TelemetryHz = 60;
            if (LeaderboardHz != 5 && LeaderboardHz != 10) LeaderboardHz = 10;

            // Null becomes empty so the Length check below and later callers never see null.
            if (ManualIp == null) ManualIp = "";
            // A non-empty value that does not parse falls back to discovery rather than keeping an
            // unusable target.
            if (ManualIp.Length > 0 && !IPAddress.TryParse(ManualIp, out var _))
            {
                SimHub.Logging.Current.Warn(
                    "DorriVio: ManualIp '" + ManualIp +
                    "' is not a valid IP address, reverting to broadcast discovery.");
                ManualIp = "";
            }
        }

        private static int ClampPort(int port, int fallback)
        {
            // The valid range is 1 to 65535 inclusive, and 0 counts as invalid.
            if (port < 1 || port > 65535) return fallback;
            return port;
        }
    }
}
