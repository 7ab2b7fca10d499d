using DorriVio.Net;

namespace DorriVio.Packets
{
    /// <summary>Broadcast beacon. Holds only the fields the plugin chooses; the
    /// serialiser adds the shared ts_ms timestamp.</summary>
    public sealed class DiscoveryPacket
    {
        /// <summary>Human-friendly host label (machine name), or null to omit.</summary>
        public string? HostName;

        /// <summary>Plugin version string (e.g. "1.0.0-beta"), or null to omit.</summary>
        public string? PluginVersion;

        /// <summary>CB Pitboard protocol version implemented.</summary>
        public int ProtocolVersion;

        /// <summary>UDP port the plugin listens on for pit-board Hellos.</summary>
        public int HelloPort;

        public void Serialize(MsgPackWriter w, uint tsMs)
        {
            // ts_ms + optional host_name/plugin_version + protocol_version + port.
            int n = 1;
            if (HostName != null) n++;
            if (PluginVersion != null) n++;
            n += 2;
            w.WriteMapHeader(n);

            w.WriteInt(0);
            w.WriteUInt32(tsMs);
            if (HostName != null)
            {
                w.WriteInt(1); w.WriteString(HostName);
            }
            if (PluginVersion != null)
            {
                w.WriteInt(2); w.WriteString(PluginVersion);
            }
            w.WriteInt(3); w.WriteInt(ProtocolVersion);
            w.WriteInt(4); w.WriteInt(HelloPort);
        }
    }
}
