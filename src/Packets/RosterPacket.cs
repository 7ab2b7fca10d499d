using DorriVio.Net;

namespace DorriVio.Packets
{
    /// <summary>Reusable roster snapshot, the same plain-POCO +
    /// serialise-onto-a-caller-supplied-writer shape <see cref="LeaderboardPacket"/>
    /// uses, with its own Entry carrying the display-metadata fields — a fixed array
    /// reset by Clear(), never reallocated per tick.</summary>
    public sealed class RosterPacket
    {
        /// <summary>Protocol cap on entries length, mirrored from
        /// <see cref="LeaderboardPacket.MaxEntries"/>.</summary>
        public const int MaxEntries = 64;

        /// <summary>Number of valid leading <see cref="Entry"/> records in <see cref="Entries"/> this build.</summary>
        public int EntryCount;

        private static Entry[] NewEntries()
        {
            var a = new Entry[MaxEntries];
            for (int i = 0; i < MaxEntries; i++) a[i] = new Entry();
            return a;
        }

        public readonly Entry[] Entries = NewEntries();

        /// <summary>
        /// Only the count is reset. The Entry records keep their old values until the caller clears
        /// or overwrites each one.
        /// </summary>
        public void Clear() { EntryCount = 0; }

        public void Serialize(MsgPackWriter w, uint tsMs)
        {
            // The map always has exactly two keys. Entries use key 2, and no key 1 is written.
            w.WriteMapHeader(2);  // ts_ms, entries
            w.WriteInt(0);
            w.WriteUInt32(tsMs);
            w.WriteInt(2);
            w.WriteArrayHeader(EntryCount);
            for (int k = 0; k < EntryCount; k++) Entries[k].Serialize(w);
        }

        /// <summary>One entry of <see cref="RosterPacket.Entries"/>.</summary>
        public sealed class Entry
        {
            /// <summary>Protocol cap on car_model length.</summary>
            public const int MaxCarModelLength = 32;

            public byte Idx;

            /// <summary>Written as an empty string when null.</summary>
            public string? CarNumber;

            public byte ClassId;

            /// <summary>Short driver name, or null to omit.</summary>
            public string? DriverShort;

            /// <summary>Car manufacturer, or null to omit.</summary>
            public string? Mfr;

            /// <summary><see cref="MaxCarModelLength"/> chars max, or null to omit.</summary>
            public string? CarModel;

            /// <summary>Driver rating, or null to omit.</summary>
            public int? IRating;

            /// <summary>Licence class, or null to omit.</summary>
            public byte? LicClass;

            /// <summary>Reset to defaults before repopulating.</summary>
            public void Clear() { Idx = 0; CarNumber = null; ClassId = 0; DriverShort = null; Mfr = null; CarModel = null; IRating = null; LicClass = null; }

            public void Serialize(MsgPackWriter w)
            {
                // Keys 1, 2 and 3 are always written. The optional keys are 4 and 6..9, and key 5
                // is never used.
                int n = 3;
                if (DriverShort != null) n++;
                if (Mfr != null) n++;
                if (CarModel != null) n++;
                if (IRating != null) n++;
                if (LicClass != null) n++;

                w.WriteMapHeader(n);

                w.WriteInt(1);
                w.WriteInt(Idx);
                w.WriteInt(2);
                w.WriteString(CarNumber ?? string.Empty);
                w.WriteInt(3);
                w.WriteInt(ClassId);

                if (DriverShort != null) { w.WriteInt(4); w.WriteString(DriverShort); }
                if (Mfr != null) { w.WriteInt(6); w.WriteString(Mfr); }
                if (CarModel != null) { w.WriteInt(7); w.WriteString(CarModel); }
                if (IRating != null) { w.WriteInt(8); w.WriteInt(IRating.Value); }
                if (LicClass != null) { w.WriteInt(9); w.WriteInt(LicClass.Value); }
            }
        }
    }
}
