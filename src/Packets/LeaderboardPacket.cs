using DorriVio.Net;

namespace DorriVio.Packets
{
    /// <summary>Reusable leaderboard snapshot with nested per-class and per-car records.
    /// <see cref="Serialize(MsgPackWriter,uint)"/> writes only the fields the plugin
    /// chooses; the shared ts_ms timestamp is added there.
    ///
    /// Held and reused across every build with fixed-capacity arrays
    /// (<see cref="MaxClasses"/>, <see cref="MaxEntries"/>) and a <see cref="Clear"/>
    /// reset — never reallocated per tick.</summary>
    public sealed class LeaderboardPacket
    {
        /// <summary>Protocol cap on class_defs length.</summary>
        public const int MaxClasses = 8;

        /// <summary>Protocol cap on cars length.</summary>
        public const int MaxEntries = 64;

        /// <summary>Number of valid leading <see cref="ClassInfo"/> records in <see cref="Classes"/> this build.</summary>
        public int ClassCount;

        /// <summary>Number of valid leading <see cref="Entry"/> records in <see cref="Entries"/> this build.</summary>
        public int EntryCount;

        /// <summary>The <see cref="Entry.Idx"/> of the car ahead of the player, or null to omit.</summary>
        public byte? AheadIdx;

        /// <summary>The <see cref="Entry.Idx"/> of the car behind the player, or null to omit.</summary>
        public byte? BehindIdx;

        /// <summary>Maximum entries in the exit-traffic ranking.</summary>
        public const int MaxExitTraffic = 4;

        /// <summary>The <see cref="Entry.Idx"/> of the nearest exit-traffic car ahead of the player, or null to omit.</summary>
        public byte? ExitAheadIdx;

        /// <summary>The <see cref="Entry.Idx"/> of the nearest exit-traffic car behind the player, or null to omit.</summary>
        public byte? ExitBehindIdx;

        /// <summary>Number of valid leading bytes in <see cref="ExitTrafficIdx"/> this leaderboard.</summary>
        public int ExitTrafficCount;

        /// <summary>Size of the full ranked exit-traffic list; written clamped between the
        /// number of indices sent and 255.</summary>
        public int ExitTrafficTotal;

        private static ClassInfo[] NewClasses()
        {
            var a = new ClassInfo[MaxClasses];
            for (int i = 0; i < MaxClasses; i++) a[i] = new ClassInfo();
            return a;
        }

        private static Entry[] NewEntries()
        {
            var a = new Entry[MaxEntries];
            for (int i = 0; i < MaxEntries; i++) a[i] = new Entry();
            return a;
        }

        public readonly ClassInfo[] Classes = NewClasses();
        public readonly Entry[] Entries = NewEntries();
        public readonly byte[] ExitTrafficIdx = new byte[MaxExitTraffic];

        public void Clear()
        {
            ClassCount = 0;
            EntryCount = 0;
            AheadIdx = null;
            BehindIdx = null;
            ExitAheadIdx = null;
            ExitBehindIdx = null;
            ExitTrafficCount = 0;
            ExitTrafficTotal = 0;
        }

        public void Serialize(MsgPackWriter w, uint tsMs)
        {
            // ts_ms + class_defs + cars, then the optional player-relative keys.
            int n = 3;
            if (AheadIdx.HasValue) n++;
            if (BehindIdx.HasValue) n++;
            if (ExitAheadIdx.HasValue) n++;
            if (ExitBehindIdx.HasValue) n++;
            // When ExitTrafficCount is positive, keys 7 and 8 are written together as a pair. A
            // count of zero omits both.
            if (ExitTrafficCount > 0) n += 2;
            w.WriteMapHeader(n);

            w.WriteInt(0);
            w.WriteUInt32(tsMs);
            w.WriteInt(1);
            // Only the first ClassCount or EntryCount records are sent. Stale records beyond those
            // counts are never read.
            w.WriteArrayHeader(ClassCount);
            for (int k = 0; k < ClassCount; k++) Classes[k].Serialize(w);
            w.WriteInt(2);
            w.WriteArrayHeader(EntryCount);
            // Past FinishStatusMaxGrid cars key 33 is left out, so a full grid still fits a datagram.
            bool withFinishStatus = EntryCount <= Mapping.LeaderboardBuilder.FinishStatusMaxGrid;
            for (int k = 0; k < EntryCount; k++) Entries[k].Serialize(w, withFinishStatus);

            if (AheadIdx.HasValue) { w.WriteInt(3); w.WriteInt(AheadIdx.Value); }
            if (BehindIdx.HasValue) { w.WriteInt(4); w.WriteInt(BehindIdx.Value); }
            if (ExitAheadIdx.HasValue) { w.WriteInt(5); w.WriteInt(ExitAheadIdx.Value); }
            if (ExitBehindIdx.HasValue) { w.WriteInt(6); w.WriteInt(ExitBehindIdx.Value); }
            if (ExitTrafficCount > 0)
            {
                // The count is clamped to the array size, so an oversized ExitTrafficCount cannot
                // read past ExitTrafficIdx.
                int count = ExitTrafficCount < MaxExitTraffic ? ExitTrafficCount : MaxExitTraffic;
                w.WriteInt(7);
                w.WriteArrayHeader(count);
                for (int k = 0; k < count; k++) w.WriteInt(ExitTrafficIdx[k]);
                w.WriteInt(8);
                // The total is clamped to the range from count to 255. Examples: count 4 with
                // total 2 writes 4, and total 300 writes 255.
                w.WriteInt(ExitTrafficTotal < count ? count : ExitTrafficTotal > 255 ? 255 : ExitTrafficTotal);
            }
        }

        /// <summary>One entry of class_defs.</summary>
        public sealed class ClassInfo
        {
            /// <summary>Maximum class-name length written to the wire.</summary>
            public const int MaxNameLength = 16;

            public byte Id;

            /// <summary><see cref="MaxNameLength"/> chars max, single line.</summary>
            public string? Name;

            /// <summary>"#RRGGBB", optional.</summary>
            public string? ColorHint;

            public int CarCount;

            /// <summary>The class's strength of field, or null to omit.</summary>
            public int? Sof;

            /// <summary>Reset to defaults before repopulating.</summary>
            public void Clear() { Id = 0; Name = null; ColorHint = null; CarCount = 0; Sof = null; }

            public void Serialize(MsgPackWriter w)
            {
                // Keys 1 (Id) and 4 (CarCount) are always written.
                int n = 2;
                if (Name != null) n++;
                if (ColorHint != null) n++;
                if (Sof.HasValue) n++;
                w.WriteMapHeader(n);
                w.WriteInt(1);
                w.WriteInt(Id);
                if (Name != null) { w.WriteInt(2); w.WriteString(Name); }
                if (ColorHint != null) { w.WriteInt(3); w.WriteString(ColorHint); }
                w.WriteInt(4);
                w.WriteInt(CarCount);
                if (Sof.HasValue) { w.WriteInt(5); w.WriteInt(Sof.Value); }
            }
        }

        /// <summary>One entry of <see cref="Entries"/>, reused between builds.</summary>
        public sealed class Entry
        {
            public byte Idx;

            /// <summary>Written as an empty string when null.</summary>
            public string? CarNumber;

            public byte ClassId;

            public int Laps;

            /// <summary>ms; null to omit.</summary>
            public int? BestMs;

            /// <summary>Last completed lap, ms; null to omit.</summary>
            public int? LastMs;

            public int? S1;

            public int? S2;

            public int? S3;

            public byte? PitState;

            /// <summary>Gap to the class leader, ms.</summary>
            public int? GapClassMs;

            /// <summary>Gap to the car ahead, ms.</summary>
            public int? IntervalMs;

            /// <summary>Gap to the player, ms.</summary>
            public int? GapToPlayerMs;

            public int? PitCount;

            public float? TrackPos;

            /// <summary>Always written.</summary>
            public bool IsPlayer;

            public int? Pos;

            public int? PosClass;

            public int? LapsToLeader;

            /// <summary>Always written.</summary>
            public bool IsConnected;

            /// <summary>Gap to the overall leader, ms.</summary>
            public int? GapLeaderMs;

            public int? PosGainClass;

            public int? Penalties;

            public int? LastPitLap;

            /// <summary>Written only when true.</summary>
            public bool IsClassBest;

            public int? GapAtExitMs;

            /// <summary>Written only when true and <see cref="PassedWhileStopped"/> is false.</summary>
            public bool PassesWhileStopped;

            /// <summary>Written only when true.</summary>
            public bool PassedWhileStopped;

            public int? TrackGapAtExitMs;

            /// <summary>0 means in the race and is omitted from the wire.</summary>
            public byte? FinishStatus;

            /// <summary>True for <see cref="FinishStatus"/> 2 or 3.</summary>
            public bool IsOutOfRace => FinishStatus == Protocol.FinishStatus.Dnf || FinishStatus == Protocol.FinishStatus.Dq;
            private bool EmitsFinishStatus => FinishStatus.HasValue && FinishStatus.Value != Protocol.FinishStatus.None;

            /// <summary>Reset to defaults before repopulating.</summary>
            public void Clear() { Idx = 0; CarNumber = null; ClassId = 0; Laps = 0; BestMs = null; LastMs = null; S1 = null; S2 = null; S3 = null; PitState = null; GapClassMs = null; IntervalMs = null; GapToPlayerMs = null; PitCount = null; TrackPos = null; IsPlayer = false; Pos = null; PosClass = null; LapsToLeader = null; IsConnected = false; GapLeaderMs = null; PosGainClass = null; Penalties = null; LastPitLap = null; IsClassBest = false; GapAtExitMs = null; PassesWhileStopped = false; PassedWhileStopped = false; TrackGapAtExitMs = null; FinishStatus = null; }

            public void Serialize(MsgPackWriter w, bool withFinishStatus = true)
            {
                // Six keys are always written: 1, 2, 3, 8, 20 and 24. Every optional key below
                // must be counted under the same condition used to write it.
                int n = 6;
                if (BestMs != null) n++;
                if (LastMs != null) n++;
                if (S1 != null) n++;
                if (S2 != null) n++;
                if (S3 != null) n++;
                if (PitState != null) n++;
                if (GapClassMs != null) n++;
                if (IntervalMs != null) n++;
                // Null means the key is absent.
                if (GapToPlayerMs != null) n++;
                if (PitCount != null) n++;
                if (TrackPos != null) n++;
                if (Pos != null) n++;
                if (PosClass != null) n++;
                if (LapsToLeader != null) n++;
                if (GapLeaderMs != null) n++;
                if (PosGainClass != null) n++;
                if (Penalties != null) n++;
                if (LastPitLap != null) n++;
                if (IsClassBest) n++;
                if (GapAtExitMs != null) n++;
                // One key for the pair: 34 when passed, otherwise 31 when passes.
                if (PassesWhileStopped || PassedWhileStopped) n++;
                if (TrackGapAtExitMs != null) n++;
                // A FinishStatus of 0 counts and writes the same as null, so an in-race car sends
                // no key 33.
                if (withFinishStatus && EmitsFinishStatus) n++;

                w.WriteMapHeader(n);

                w.WriteInt(1);
                w.WriteInt(Idx);
                w.WriteInt(2);
                w.WriteString(CarNumber ?? string.Empty);
                w.WriteInt(3);
                w.WriteInt(ClassId);
                w.WriteInt(8);
                w.WriteInt(Laps);

                if (BestMs != null) { w.WriteInt(9); w.WriteInt(BestMs.Value); }
                if (LastMs != null) { w.WriteInt(10); w.WriteInt(LastMs.Value); }
                if (S1 != null) { w.WriteInt(11); w.WriteInt(S1.Value); }
                if (S2 != null) { w.WriteInt(12); w.WriteInt(S2.Value); }
                if (S3 != null) { w.WriteInt(13); w.WriteInt(S3.Value); }
                if (PitState != null) { w.WriteInt(14); w.WriteInt(PitState.Value); }
                if (GapClassMs != null) { w.WriteInt(15); w.WriteInt(GapClassMs.Value); }
                if (IntervalMs != null) { w.WriteInt(16); w.WriteInt(IntervalMs.Value); }
                if (GapToPlayerMs != null) { w.WriteInt(17); w.WriteInt(GapToPlayerMs.Value); }
                if (PitCount != null) { w.WriteInt(18); w.WriteInt(PitCount.Value); }
                // TrackPos is the only value written as a 32-bit float.
                if (TrackPos != null) { w.WriteInt(19); w.WriteFloat32(TrackPos.Value); }

                // ip is always emitted.
                w.WriteInt(20);
                w.WriteBool(IsPlayer);
                if (Pos != null) { w.WriteInt(21); w.WriteInt(Pos.Value); }
                if (PosClass != null) { w.WriteInt(22); w.WriteInt(PosClass.Value); }
                if (LapsToLeader != null) { w.WriteInt(23); w.WriteInt(LapsToLeader.Value); }
                // ic is always emitted.
                w.WriteInt(24);
                w.WriteBool(IsConnected);
                if (GapLeaderMs != null) { w.WriteInt(25); w.WriteInt(GapLeaderMs.Value); }
                if (PosGainClass != null) { w.WriteInt(26); w.WriteInt(PosGainClass.Value); }
                if (Penalties != null) { w.WriteInt(27); w.WriteInt(Penalties.Value); }
                if (LastPitLap != null) { w.WriteInt(28); w.WriteInt(LastPitLap.Value); }
                if (IsClassBest) { w.WriteInt(29); w.WriteBool(true); }
                if (GapAtExitMs != null) { w.WriteInt(30); w.WriteInt(GapAtExitMs.Value); }
                if (PassesWhileStopped && !PassedWhileStopped) { w.WriteInt(31); w.WriteBool(true); }
                if (TrackGapAtExitMs != null) { w.WriteInt(32); w.WriteInt(TrackGapAtExitMs.Value); }
                // The ! is covered by EmitsFinishStatus, which requires HasValue.
                if (withFinishStatus && EmitsFinishStatus) { w.WriteInt(33); w.WriteInt(FinishStatus!.Value); }
                if (PassedWhileStopped) { w.WriteInt(34); w.WriteBool(true); }
            }
        }
    }
}
