using System;
using DorriVio.Mapping;
using DorriVio.Net;

namespace DorriVio.Packets
{
    /// <summary>
    /// PKT_TRACK_MAP (type 0x30) - one track centerline, normalised to the unit
    /// square, plus sector boundary markers expressed as index positions into
    /// the 200-entry point array, optional pit entry / exit / box positions
    /// and an optional 40-point pit lane polyline with its lap-fraction span.
    /// </summary>
    public sealed class TrackMapPacket
    {
        public const int PointCount = 200;
        public const int PointFloatCount = PointCount * 2;
        public const int SectorBoundaryCount = 3;
        public const int MaxTrackIdLength = 48;
        public const int PitLanePointCount = 40;
        public const int PitLaneFloatCount = PitLanePointCount * 2;

        public readonly float[] Points = new float[PointFloatCount];
        public string TrackId;
        public bool HasPoints;                 // "pt" (key 2) present
        public int StartFinishIndex;           // key 3
        public readonly int?[] SectorBoundaries = new int?[SectorBoundaryCount]; // key 4
        public bool HasSectorBoundaries;       // "sb" (key 4) present
        public bool Ready;                     // key 5, always present
        public float? PitEntryPos;             // key 6
        public float? PitExitPos;              // key 7
        public float? PitBoxPos;               // key 8
        public readonly float[] PitLanePoints = new float[PitLaneFloatCount]; // key 10
        public bool HasPitLane;
        public float PitLaneFrom;              // key 11
        public float PitLaneTo;                // key 12

        public void Clear()
        {
            TrackId = null;
            HasPoints = false;
            StartFinishIndex = 0;
            SectorBoundaries[0] = SectorBoundaries[1] = SectorBoundaries[2] = null;
            HasSectorBoundaries = false;
            Ready = false;
            PitEntryPos = null;
            PitExitPos = null;
            PitBoxPos = null;
            HasPitLane = false;
            PitLaneFrom = 0f;
            PitLaneTo = 0f;
        }

        public void Serialize(MsgPackWriter w, uint tsMs)
        {
            // Header count must equal the number of key/value pairs written below; adding or
            // removing a key without updating this count desynchronises the map for any reader.
            int entries = 3; // ts + tid + ready: always present
            // Points go out only when the map is Ready, so a half-recorded outline is never sent
            // even if HasPoints is set.
            bool sendPoints = Ready && HasPoints;
            if (sendPoints) entries++;          // pt
            if (Ready) entries++;               // si
            if (HasSectorBoundaries) entries++; // sb
            if (PitEntryPos.HasValue) entries++;
            if (PitExitPos.HasValue) entries++;
            if (PitBoxPos.HasValue) entries++;
            bool sendPitLane = Ready && HasPitLane;
            // The pit lane contributes three entries (keys 10, 11, 12) as one unit; they are never
            // sent partially.
            if (sendPitLane) entries += 3;      // lane points + from + to
            // Seven or fewer entries fit a fixmap byte, so 0x83 to 0x87 is the first byte here;
            // the maximum is eleven, still a fixmap.
            w.WriteMapHeader(entries);
            w.WriteInt(0);
            w.WriteUInt32(tsMs);
            w.WriteInt(1);
            // A null TrackId is written as an empty string rather than nil, so key 1 always
            // carries a string.
            w.WriteString(TrackId ?? string.Empty);
            if (sendPoints)
            {
                w.WriteInt(2);
                // 400 floats exceed 15, so this takes the 16-bit array form: 0xDC 0x01 0x90.
                w.WriteArrayHeader(PointFloatCount);
                for (int i = 0; i < PointFloatCount; i++) w.WriteFloat32(Points[i]);
            }
            if (Ready)
            {
                w.WriteInt(3);
                w.WriteInt(StartFinishIndex);
            }
            if (HasSectorBoundaries)
            {
                w.WriteInt(4);
                w.WriteArrayHeader(SectorBoundaryCount);
                for (int i = 0; i < SectorBoundaryCount; i++)
                {
                    // Unset boundaries are written as nil so the array keeps exactly three slots
                    // and positions stay aligned to sectors 1 to 3.
                    if (SectorBoundaries[i].HasValue) w.WriteInt(SectorBoundaries[i].Value);
                    else w.WriteNil();
                }
            }
            // Key 5 is written even when false, which is why the base count starts at three.
            w.WriteInt(5);
            w.WriteBool(Ready);
            if (PitEntryPos.HasValue)
            {
                w.WriteInt(6);
                w.WriteFloat32(PitEntryPos.Value);
            }
            if (PitExitPos.HasValue)
            {
                w.WriteInt(7);
                w.WriteFloat32(PitExitPos.Value);
            }
            if (PitBoxPos.HasValue)
            {
                w.WriteInt(8);
                w.WriteFloat32(PitBoxPos.Value);
            }
            if (sendPitLane)
            {
                w.WriteInt(10);
                w.WriteArrayHeader(PitLaneFloatCount);
                for (int i = 0; i < PitLaneFloatCount; i++) w.WriteFloat32(PitLanePoints[i]);
                w.WriteInt(11);
                w.WriteFloat32(PitLaneFrom);
                w.WriteInt(12);
                w.WriteFloat32(PitLaneTo);
            }
        }

        /// <summary>
        /// Host-side self-checks: the synthetic-oval normalisation and packet
        /// size test, the pit lane wire-layout test, the dead-reckoning
        /// closure-correction test and the clockwise orientation test.
        /// Returns true when all pass.
        /// </summary>
        internal static bool SelfTest()
        {
            return SelfTestSyntheticOvalNormalizesAndFitsPacketCap()
                && SelfTestPitLaneWire()
                && SelfTestDeadReckoningCircleClosesAfterCorrection()
                && SelfTestOrientationMatchesRealWorldClockwise();
        }

        /// <summary>
        /// Synthetic smooth closed oval - not real telemetry. Asserts every
        /// normalized coordinate is inside the unit square, that the serialized
        /// map fits the 8192-byte packet cap, and that the map with all pit
        /// fields set stays within 4088 bytes.
        /// </summary>
        private static bool SelfTestSyntheticOvalNormalizesAndFitsPacketCap()
        {
            var px = new double[PointCount];
            var pz = new double[PointCount];
            for (int i = 0; i < PointCount; i++)
            {
                // Even angular steps give a smooth closed shape with no repeated endpoint.
                double t = 2.0 * Math.PI * i / PointCount;
                px[i] = 1000.0 + 120.0 * Math.Cos(t);
                pz[i] = -500.0 + 80.0 * Math.Sin(t);
            }

            var normalized = new float[PointFloatCount];
            TrackNormalization.NormalizeToScreen(px, pz, PointCount, normalized);

            for (int i = 0; i < PointFloatCount; i++)
            {
                // A small tolerance absorbs float rounding at the edges of the unit square.
                if (normalized[i] < -0.0001f || normalized[i] > 1.0001f) return false;
            }

            var maxPacket = new TrackMapPacket();
            maxPacket.Clear();
            maxPacket.TrackId = "selftest-oval";
            Array.Copy(normalized, maxPacket.Points, PointFloatCount);
            maxPacket.HasPoints = true;
            maxPacket.StartFinishIndex = 0;
            maxPacket.SectorBoundaries[0] = 0;
            maxPacket.SectorBoundaries[1] = 66;
            maxPacket.SectorBoundaries[2] = 133;
            maxPacket.HasSectorBoundaries = true;
            maxPacket.Ready = true;
            var writer = new MsgPackWriter();
            maxPacket.Serialize(writer, 0);
            // Eight bytes are added for the packet header that precedes the MsgPack body.
            if (PacketHeader.Size + writer.Length > MsgPackWriter.Capacity) return false;

            maxPacket.PitEntryPos = 0.957f;
            maxPacket.PitExitPos = 0.092f;
            maxPacket.PitBoxPos = 0.05f;
            FillSelfTestPitLane(maxPacket);
            writer.Reset();
            // uint.MaxValue forces the widest timestamp encoding (0xCE plus 4 bytes) so the size
            // bound is a worst case.
            maxPacket.Serialize(writer, uint.MaxValue);
            // 4088 plus the 8-byte header leaves the full-pit packet at no more than 4096 bytes.
            return PacketHeader.Size + writer.Length <= 4088;
        }

        private static void FillSelfTestPitLane(TrackMapPacket packet)
        {
            for (int i = 0; i < PitLanePointCount; i++)
            {
                // Values are deliberately not round so the float bytes are non-trivial.
                packet.PitLanePoints[2 * i] = 0.123456f + i * 0.01f;
                packet.PitLanePoints[2 * i + 1] = 0.654321f - i * 0.01f;
            }
            packet.PitLaneFrom = 0.957f;
            // From is greater than To, covering a pit lane span that wraps across the start/finish
            // line.
            packet.PitLaneTo = 0.092f;
            packet.HasPitLane = true;
        }

        /// <summary>
        /// Checks the exact wire layout of the pit lane tail (keys 10, 11, 12
        /// with a 16-bit array header and big-endian float32 values), that the
        /// map header count follows Ready / HasPitLane, and that Clear() drops
        /// the pit lane.
        /// </summary>
        private static bool SelfTestPitLaneWire()
        {
            var packet = new TrackMapPacket();
            packet.Clear();
            packet.TrackId = "t";
            packet.Ready = true;
            FillSelfTestPitLane(packet);
            var writer = new MsgPackWriter();
            packet.Serialize(writer, 0);
            // ts, tid, pt absent, si, ready, plus lane, from and to: seven entries gives 0x87.
            if (writer.Buffer[0] != 0x87) return false;

            // Tail is key 10 (1) + array header (3) + 80 floats at 5 bytes + keys 11 and 12 each
            // with a float (2 × 6 = 12).
            const int tailLength = 4 + PitLaneFloatCount * 5 + 12;
            int start = writer.Length - tailLength;
            if (start < 0) return false;
            byte[] buf = writer.Buffer;
            // PitLaneFloatCount is 80, so the 16-bit count's high byte is 0 and low byte is 80.
            if (buf[start] != 10 || buf[start + 1] != 0xDC || buf[start + 2] != 0 || buf[start + 3] != PitLaneFloatCount) return false;

            int after = start + 4 + PitLaneFloatCount * 5;
            if (buf[start + 4] != 0xCA || buf[after] != 11 || buf[after + 1] != 0xCA || buf[after + 6] != 12 || buf[after + 7] != 0xCA) return false;

            byte[] expected = BitConverter.GetBytes(0.092f);
            // The wire form is big-endian; BitConverter yields host order, so it is reversed on
            // little-endian machines.
            if (BitConverter.IsLittleEndian) Array.Reverse(expected);
            for (int i = 0; i < 4; i++)
            {
                if (buf[after + 8 + i] != expected[i]) return false;
            }

            packet.Ready = false;
            writer.Reset();
            packet.Serialize(writer, 0);
            // With Ready false only ts, tid and ready remain: 0x83.
            if (writer.Buffer[0] != 0x83) return false;

            packet.Ready = true;
            packet.HasPitLane = false;
            writer.Reset();
            packet.Serialize(writer, 0);
            // Ready without pit lane adds only si: 0x84.
            if (writer.Buffer[0] != 0x84) return false;

            FillSelfTestPitLane(packet);
            packet.Clear();
            // Clear must reset HasPitLane even though the lane point values themselves are left in
            // the array.
            return !packet.HasPitLane;
        }

        /// <summary>
        /// Dead-reckons a circle of roughly 50 m radius from uneven steps,
        /// checks the recorded shape has a plausible radius and an open
        /// endpoint gap, and that the closure correction shrinks that gap to
        /// under a tenth of its size.
        /// </summary>
        private static bool SelfTestDeadReckoningCircleClosesAfterCorrection()
        {
            const double speed = 40.0;
            const double lateral = 0.0;
            double x = 0.0;
            double z = 0.0;
            var xs = new double[PointCount];
            var zs = new double[PointCount];
            for (int i = 0; i < PointCount; i++)
            {
                double t = 2.0 * Math.PI * i / PointCount;
                // Step times vary by up to ±10% so the summed path does not close exactly,
                // producing a real endpoint gap.
                double dt = Math.PI / 80.0 * (1.0 + 0.1 * Math.Sin(i * 2.7));
                // With lateral zero this is plain velocity along the tangent; lateral adds a
                // sideways component.
                x += (speed * Math.Cos(t) - lateral * Math.Sin(t)) * dt;
                z += (speed * Math.Sin(t) + lateral * Math.Cos(t)) * dt;
                xs[i] = x;
                zs[i] = z;
            }

            double meanX = 0.0;
            double meanZ = 0.0;
            for (int i = 0; i < PointCount; i++)
            {
                meanX += xs[i];
                meanZ += zs[i];
            }
            meanX /= PointCount;
            meanZ /= PointCount;

            double maxRadius = 0.0;
            for (int i = 0; i < PointCount; i++)
            {
                double dx = xs[i] - meanX;
                double dz = zs[i] - meanZ;
                double r = Math.Sqrt(dx * dx + dz * dz);
                if (r > maxRadius) maxRadius = r;
            }
            // Speed 40 over a total time of about 200 × π/80 ≈ 7.85 s covers ≈ 314 m, a
            // circumference of radius ≈ 50.
            bool radiusOk = maxRadius > 25.0 && maxRadius < 75.0;

            // The path starts at the origin, so the final point's distance from it is the closure
            // gap.
            double gapBefore = Math.Sqrt(x * x + z * z);
            var cx = (double[])xs.Clone();
            var cz = (double[])zs.Clone();
            TrackRecorder.ApplyClosureCorrection(cx, cz, PointCount, x, z);
            double gapAfter = Math.Sqrt(cx[PointCount - 1] * cx[PointCount - 1] + cz[PointCount - 1] * cz[PointCount - 1]);
            return radiusOk && gapBefore > 0.001 && gapAfter < gapBefore / 10.0;
        }

        /// <summary>
        /// A circle normalized to the screen (z increasing down the image)
        /// must come out clockwise.
        /// </summary>
        private static bool SelfTestOrientationMatchesRealWorldClockwise()
        {
            const int n = PointCount;

            var cx = new double[n];
            var cz = new double[n];
            for (int i = 0; i < n; i++)
            {
                double t = 2.0 * Math.PI * i / n;
                cx[i] = 1000.0 + 50.0 * Math.Cos(t);
                cz[i] = -200.0 + 50.0 * Math.Sin(t);
            }

            var normalized = new float[PointFloatCount];
            TrackNormalization.NormalizeToScreen(cx, cz, n, normalized);

            var nx = new double[n];
            var nz = new double[n];
            for (int i = 0; i < n; i++)
            {
                nx[i] = normalized[2 * i];
                nz[i] = normalized[2 * i + 1];
            }
            // Positive shoelace area means clockwise in screen coordinates where z grows downward.
            return Shoelace(nx, nz) > 0.0;
        }

        /// <summary>
        /// Signed shoelace area with x right and z increasing DOWN the image.
        /// Returns > 0 for clockwise motion in that look.
        /// </summary>
        private static double Shoelace(double[] xs, double[] ys)
        {
            int n = xs.Length;
            double sum = 0.0;
            for (int i = 0; i < n; i++)
            {
                // The modulo wraps the last vertex back to the first so the polygon is closed.
                int j = (i + 1) % n;
                sum += xs[i] * ys[j] - xs[j] * ys[i];
            }
            return 0.5 * sum;
        }
    }
}
