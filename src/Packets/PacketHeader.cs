namespace DorriVio.Packets
{
    /// <summary>The shared 8-byte frame header that prefixes every CB Pitboard packet:
    /// ASCII magic <c>CBPB</c>, version = 1, a type byte, and two low-byte-first
    /// sequence bytes.</summary>
    public static class PacketHeader
    {
        /// <summary>Header size in bytes.</summary>
        public const int Size = 8;

        /// <summary>
        /// The 4-byte magic is shared by Write and HasValidMagic, so the two always agree.
        /// </summary>
        private static readonly byte[] Magic = new byte[] { (byte)'C', (byte)'B', (byte)'P', (byte)'B' };

        /// <summary>Stamp the 8-byte frame header into <paramref name="buf"/>[0..8) for
        /// the given packet type and sequence number. The buffer must be at least
        /// <see cref="Size"/> bytes: magic <c>CBPB</c>, version 1, the type byte, then
        /// seq low byte followed by seq high byte.</summary>
        public static void Write(byte[] buf, byte type, ushort seq)
        {
            if (buf == null) throw new System.ArgumentNullException("buf");
            if (buf.Length < Size)
                throw new System.ArgumentException("buffer too small for a CB Pitboard header", "buf");

            buf[0] = Magic[0];
            buf[1] = Magic[1];
            buf[2] = Magic[2];
            buf[3] = Magic[3];
            buf[4] = Protocol.ProtocolVersion;
            buf[5] = type;
            // The sequence is written low byte first. Example: seq 0x1234 writes 0x34 then 0x12.
            buf[6] = (byte)(seq & 0xFF);
            buf[7] = (byte)((seq >> 8) & 0xFF);
        }

        /// <summary>True when the frame begins with the protocol magic <c>CBPB</c> — a cheap
        /// first filter a receiver can apply before parsing the rest of the header.</summary>
        public static bool HasValidMagic(byte[] buf)
        {
            // Only the 4 magic bytes are checked. A buffer passing this check may still be shorter
            // than Size.
            if (buf == null || buf.Length < 4) return false;
            return buf[0] == Magic[0] && buf[1] == Magic[1] && buf[2] == Magic[2] && buf[3] == Magic[3];
        }
    }
}
