using DorriVio.Net;

namespace DorriVio.Packets
{
    /// <summary>A command from the pit board to this plugin. Holds only the
    /// client-chosen fields; the serialiser adds the shared ts_ms timestamp.</summary>
    public sealed class CommandPacket
    {
        /// <summary>Command type byte.</summary>
        public byte Command;

        /// <summary>Command argument, or null to omit the key.</summary>
        public int? Arg;

        public void Serialize(MsgPackWriter w, uint tsMs)
        {
            // The map header count must equal the number of key/value pairs written below. Key 2
            // is counted and written only when Arg has a value.
            int n = Arg.HasValue ? 3 : 2;
            w.WriteMapHeader(n);
            w.WriteInt(0);
            w.WriteUInt32(tsMs);
            w.WriteInt(1);
            w.WriteInt(Command);
            if (Arg.HasValue)
            {
                w.WriteInt(2);
                w.WriteInt(Arg.Value);
            }
        }
    }
}
