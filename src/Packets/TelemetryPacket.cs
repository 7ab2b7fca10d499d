/*
 * Holds one snapshot of telemetry as nullable fields and writes it as a MessagePack map keyed by
 * small integers, leaving out every field that is null. Serialize makes two passes over the same
 * conditions: the first counts the entries for the map header, and the second writes each
 * key/value pair, so the two passes must stay in step. The nested PitMenuInfo, PitRepairsInfo and
 * TyreInfo types follow the same pattern, each with its own key space and a stored Present flag
 * that the parent checks before writing them. Clear nulls everything in place, so one instance can
 * be refilled and reused without reallocating its arrays or nested objects.
 */
using DorriVio.Net;

namespace DorriVio.Packets
{
    public sealed class TelemetryPacket
    {
        /// <summary>
        /// One slot per sector. The three slots are written together as a single 3-element array
        /// under key 21, with nil for empty slots. The key is dropped only when all three slots are
        /// null.
        /// </summary>
        public readonly int?[] SectorTimes = new int?[3];
        public readonly int?[] SectorDeltas = new int?[3];

        /// <summary>
        /// Bytes are widened and written as ints under key 23, in the same positional array form as
        /// SectorTimes.
        /// </summary>
        public readonly byte?[] SectorState = new byte?[3];

        public float? Throttle;
        public float? Brake;
        public float? Steer;
        public float? Speed;
        public int? Gear;
        public int? Rpm;

        public int? LapCurrent;
        public int? LapsTotal;
        public int? LapLastMs;
        public int? LapBestMs;
        public int? LapEstMs;
        public int? DeltaBest;
        public float? LapsToFlag;

        public int? SectorIndex;
        public int? SectorCount;
        public int? PosOverall;
        public int? PosClass;
        public int? CarsClass;
        public int? CarsTotal;

        public float? FuelL;
        public int? FuelTimeLeftS;
        public float? FuelLapsEst;
        public float? FuelPerLapLast;
        public float? FuelPerLapAvg2;
        public float? FuelPerLapAvg5;
        public float? FuelPerLapAvg10;
        public float? FuelToAddL;
        public float? FuelCapacityL;
        public int? StopsRemaining;

        /// <summary>
        /// Exactly four entries, created once and never replaced. Clear and Serialize index 0..3
        /// directly, so every slot must stay non-null.
        /// </summary>
        public readonly TyreInfo[] Tyres = new TyreInfo[4]
        {
            new TyreInfo(), new TyreInfo(), new TyreInfo(), new TyreInfo()
        };
        public byte? TyreType;
        public string TyreCompound;
        public int? TyreSetLaps;

        public float? Bias;

        public int? Tc;
        public int? Abs;
        public int? EngineMap;

        public bool? InPit;
        public int? StintTimeS;
        public int? StintLaps;
        public int? PitWindowFromLap;
        public int? PitWindowToLap;
        public float? TrackPos;
        public int? LapsToPit;
        public bool? PitLimiterOn;
        public float? PitLimiterKmh;
        public float? PitStopElapsedS;
        public float? FuelAddMinL;

        /// <summary>
        /// The parent writes key 81 only when PitMenu.Present is true, and that flag is not derived
        /// from the fields. After filling the menu, call UpdatePresent (or set Present), or the
        /// data is silently omitted.
        /// </summary>
        public readonly PitMenuInfo PitMenu = new PitMenuInfo();

        /// <summary>
        /// Gated the same way as PitMenu: key 82 is written only when Present is true, so call
        /// UpdatePresent after assigning the repair fields.
        /// </summary>
        public readonly PitRepairsInfo PitRepairs = new PitRepairsInfo();

        public float? FuelMarginLaps;
        public float? PitLaneLossS;
        public int? PitLossSamples;
        public byte? PitLossSource;
        public float? RefuelRateLps;
        public float? PitStopFuelS;
        public float? PitStopTyresS;

        public float? ExitTrackPos;
        public int? ExitPosClass;
        public int? ExitPosOverall;
        public int? ExitPlacesLostClass;
        public float? ExitStopS;
        public float? ExitRemainingS;
        public int? ExitPlacesLostReal;
        public float? FuelTankL;

        /// <summary>
        /// Resets each scalar to null, the fixed arrays element by element, and the nested objects
        /// through their own Clear, leaving every allocation in place for reuse. A new field needs
        /// a line here as well as in both passes of Serialize, or stale values carry into the next
        /// snapshot.
        /// </summary>
        public void Clear()
        {
            Throttle = Brake = Steer = Speed = null;
            Gear = Rpm = null;
            LapCurrent = LapsTotal = LapLastMs = LapBestMs = LapEstMs = DeltaBest = null;
            LapsToFlag = null;
            SectorIndex = null; SectorTimes[0] = SectorTimes[1] = SectorTimes[2] = null;
            SectorDeltas[0] = SectorDeltas[1] = SectorDeltas[2] = null;
            SectorState[0] = SectorState[1] = SectorState[2] = null;
            SectorCount = PosOverall = PosClass = CarsClass = CarsTotal = null;
            FuelL = null; FuelTimeLeftS = null; FuelLapsEst = FuelPerLapLast = FuelPerLapAvg2 = FuelPerLapAvg5 = FuelPerLapAvg10 =
            FuelToAddL = FuelCapacityL = null; StopsRemaining = null;
            for (var i = 0; i < 4; i++) Tyres[i].Clear();
            TyreType = null; TyreCompound = null; TyreSetLaps = null;
            Bias = null;
            Tc = Abs = EngineMap = null;
            InPit = null; StintTimeS = StintLaps = PitWindowFromLap = PitWindowToLap = null; TrackPos = null; LapsToPit = null; PitLimiterOn = null; PitLimiterKmh = PitStopElapsedS = FuelAddMinL = null; PitMenu.Clear(); PitRepairs.Clear();
            FuelMarginLaps = PitLaneLossS = null; PitLossSamples = null; PitLossSource = null; RefuelRateLps = PitStopFuelS = PitStopTyresS = null;
            ExitTrackPos = null; ExitPosClass = ExitPosOverall = ExitPlacesLostClass = null;
            ExitStopS = ExitRemainingS = null; ExitPlacesLostReal = null;
            FuelTankL = null;
        }

        /// <summary>
        /// Writes the timestamp under key 0, then one pair per present field using the numeric keys
        /// below: 1-6, 10-16, 20-24, 30-33, 40-49, 50-53, 60-63, 70-89, 90-96 and 100. Example:
        /// with only Throttle and Gear set, n ends at 3 and the output is {0: tsMs, 1: throttle, 5:
        /// gear}.
        /// </summary>
        public void Serialize(MsgPackWriter w, uint tsMs)
        {
            // Count present scalar fields first.
            var n = 1; // ts mandatory
            if (Throttle.HasValue) n++;
            if (Brake.HasValue) n++;
            if (Steer.HasValue) n++;
            if (Speed.HasValue) n++;
            if (Gear.HasValue) n++;
            if (Rpm.HasValue) n++;
            if (LapCurrent.HasValue) n++;
            if (LapsTotal.HasValue) n++;
            if (LapLastMs.HasValue) n++;
            if (LapBestMs.HasValue) n++;
            if (LapEstMs.HasValue) n++;
            if (DeltaBest.HasValue) n++;
            if (LapsToFlag.HasValue) n++;
            if (SectorIndex.HasValue) n++;

            // Each array field counts as one map entry, present when any of its slots has a value.
            // The flag is reused in the writing pass so both passes agree.
            var sectorTimesAny = SectorTimes[0].HasValue ||
                                 SectorTimes[1].HasValue ||
                                 SectorTimes[2].HasValue;

            if (sectorTimesAny)
            {
                n++;
            }

            var sectorDeltasAny = SectorDeltas[0].HasValue ||
                                  SectorDeltas[1].HasValue ||
                                  SectorDeltas[2].HasValue;

            if (sectorDeltasAny)
            {
                n++;
            }

            var sectorStateAny = SectorState[0].HasValue ||
                                 SectorState[1].HasValue ||
                                 SectorState[2].HasValue;

            if (sectorStateAny)
            {
                n++;
            }

            if (SectorCount.HasValue) n++;
            if (PosOverall.HasValue) n++;
            if (PosClass.HasValue) n++;
            if (CarsClass.HasValue) n++;
            if (CarsTotal.HasValue) n++;
            if (FuelL.HasValue) n++;
            if (FuelTimeLeftS.HasValue) n++;
            if (FuelLapsEst.HasValue) n++;
            if (FuelPerLapLast.HasValue) n++;
            if (FuelPerLapAvg2.HasValue) n++;
            if (FuelPerLapAvg5.HasValue) n++;
            if (FuelPerLapAvg10.HasValue) n++;
            if (FuelToAddL.HasValue) n++;
            if (FuelCapacityL.HasValue) n++;
            if (StopsRemaining.HasValue) n++;

            // Tyre presence comes from each TyreInfo's stored Present flag, not from whether its
            // values are set. One present tyre is enough to emit all four under key 50.
            var tyresAny = Tyres[0].Present  || Tyres[1].Present  || Tyres[2].Present  || Tyres[3].Present;

            if (tyresAny)
            {
                n++;
            }

            if (TyreType.HasValue) n++;
            // Presence for the string is a null check, so an empty string still counts and is
            // written.
            if (TyreCompound != null) n++;
            if (TyreSetLaps.HasValue) n++;
            if (Bias.HasValue) n++;
            if (Tc.HasValue) n++;
            if (Abs.HasValue) n++;
            if (EngineMap.HasValue) n++;
            if (InPit.HasValue) n++;
            if (StintTimeS.HasValue) n++;
            if (StintLaps.HasValue) n++;
            if (PitWindowFromLap.HasValue) n++;
            if (PitWindowToLap.HasValue) n++;
            if (TrackPos.HasValue) n++;
            if (LapsToPit.HasValue) n++;
            if (PitLimiterOn.HasValue) n++;
            if (PitLimiterKmh.HasValue) n++;
            if (PitStopElapsedS.HasValue) n++;
            if (FuelAddMinL.HasValue) n++;
            if (FuelMarginLaps.HasValue) n++;
            if (PitLaneLossS.HasValue) n++;
            if (PitLossSamples.HasValue) n++;
            if (PitLossSource.HasValue) n++;
            if (RefuelRateLps.HasValue) n++;
            if (PitStopFuelS.HasValue) n++;
            if (PitStopTyresS.HasValue) n++;
            if (PitMenu.Present) n++;
            if (PitRepairs.Present) n++;
            if (ExitTrackPos.HasValue) n++;
            if (ExitPosClass.HasValue) n++;
            if (ExitPosOverall.HasValue) n++;
            if (ExitPlacesLostClass.HasValue) n++;
            if (ExitStopS.HasValue) n++;
            if (ExitRemainingS.HasValue) n++;
            if (ExitPlacesLostReal.HasValue) n++;
            if (FuelTankL.HasValue) n++;

            // The header count must equal the number of key/value pairs written below. Otherwise a
            // MessagePack reader misaligns keys and values for the rest of the stream.
            w.WriteMapHeader(n);
            // Key 0 is the timestamp, written as an unsigned 32-bit millisecond value.
            w.WriteInt(0);
            w.WriteUInt32(tsMs);

            if (Throttle.HasValue) { w.WriteInt(1); w.WriteFloat32(Throttle.Value); }
            if (Brake.HasValue) { w.WriteInt(2); w.WriteFloat32(Brake.Value); }
            if (Steer.HasValue) { w.WriteInt(3); w.WriteFloat32(Steer.Value); }
            if (Speed.HasValue) { w.WriteInt(4); w.WriteFloat32(Speed.Value); }
            if (Gear.HasValue) { w.WriteInt(5); w.WriteInt(Gear.Value); }
            if (Rpm.HasValue) { w.WriteInt(6); w.WriteInt(Rpm.Value); }
            if (LapCurrent.HasValue) { w.WriteInt(10); w.WriteInt(LapCurrent.Value); }
            if (LapsTotal.HasValue) { w.WriteInt(11); w.WriteInt(LapsTotal.Value); }
            if (LapLastMs.HasValue) { w.WriteInt(12); w.WriteInt(LapLastMs.Value); }
            if (LapBestMs.HasValue) { w.WriteInt(13); w.WriteInt(LapBestMs.Value); }
            if (LapEstMs.HasValue) { w.WriteInt(14); w.WriteInt(LapEstMs.Value); }
            if (DeltaBest.HasValue) { w.WriteInt(15); w.WriteInt(DeltaBest.Value); }
            if (LapsToFlag.HasValue) { w.WriteInt(16); w.WriteFloat32(LapsToFlag.Value); }
            if (SectorIndex.HasValue) { w.WriteInt(20); w.WriteInt(SectorIndex.Value); }

            if (sectorTimesAny)
            {
                w.WriteInt(21);
                WriteIntArray3(w, SectorTimes);
            }

            if (sectorDeltasAny)
            {
                w.WriteInt(22);
                WriteIntArray3(w, SectorDeltas);
            }

            if (sectorStateAny)
            {
                w.WriteInt(23);
                // Writes all three slots, using nil for empty ones, so slot i in the array always
                // corresponds to SectorState[i].
                w.WriteArrayHeader(3);
                for (var i = 0; i < 3; i++)
                {
                    if (SectorState[i].HasValue) w.WriteInt(SectorState[i].Value);
                    else w.WriteNil();
                }
            }

            if (SectorCount.HasValue) { w.WriteInt(24); w.WriteInt(SectorCount.Value); }
            if (PosOverall.HasValue) { w.WriteInt(30); w.WriteInt(PosOverall.Value); }
            if (PosClass.HasValue) { w.WriteInt(31); w.WriteInt(PosClass.Value); }
            if (CarsClass.HasValue) { w.WriteInt(32); w.WriteInt(CarsClass.Value); }
            if (CarsTotal.HasValue) { w.WriteInt(33); w.WriteInt(CarsTotal.Value); }

            if (FuelL.HasValue) { w.WriteInt(40); w.WriteFloat32(FuelL.Value); }
            if (FuelTimeLeftS.HasValue) { w.WriteInt(41); w.WriteInt(FuelTimeLeftS.Value); }
            if (FuelLapsEst.HasValue) { w.WriteInt(42); w.WriteFloat32(FuelLapsEst.Value); }
            if (FuelPerLapLast.HasValue) { w.WriteInt(43); w.WriteFloat32(FuelPerLapLast.Value); }
            if (FuelPerLapAvg2.HasValue) { w.WriteInt(44); w.WriteFloat32(FuelPerLapAvg2.Value); }
            if (FuelPerLapAvg5.HasValue) { w.WriteInt(45); w.WriteFloat32(FuelPerLapAvg5.Value); }
            if (FuelPerLapAvg10.HasValue) { w.WriteInt(46); w.WriteFloat32(FuelPerLapAvg10.Value); }
            if (FuelToAddL.HasValue) { w.WriteInt(47); w.WriteFloat32(FuelToAddL.Value); }
            if (FuelCapacityL.HasValue) { w.WriteInt(48); w.WriteFloat32(FuelCapacityL.Value); }
            if (StopsRemaining.HasValue) { w.WriteInt(49); w.WriteInt(StopsRemaining.Value); }

            if (tyresAny)
            {
                // All four tyres are written whenever any one is present. A tyre that is not
                // present becomes nil in TyreInfo.Serialize, which keeps each tyre at its array
                // index.
                w.WriteInt(50);
                w.WriteArrayHeader(4);
                for (var i = 0; i < 4; i++) Tyres[i].Serialize(w);
            }

            if (TyreType.HasValue) { w.WriteInt(51); w.WriteInt(TyreType.Value); }
            if (TyreCompound != null) { w.WriteInt(52); w.WriteString(TyreCompound); }
            if (TyreSetLaps.HasValue) { w.WriteInt(53); w.WriteInt(TyreSetLaps.Value); }

            if (Bias.HasValue) { w.WriteInt(60); w.WriteFloat32(Bias.Value); }

            if (Tc.HasValue) { w.WriteInt(61); w.WriteInt(Tc.Value); }
            if (Abs.HasValue) { w.WriteInt(62); w.WriteInt(Abs.Value); }
            if (EngineMap.HasValue) { w.WriteInt(63); w.WriteInt(EngineMap.Value); }

            if (InPit.HasValue) { w.WriteInt(70); w.WriteBool(InPit.Value); }
            if (StintTimeS.HasValue) { w.WriteInt(71); w.WriteInt(StintTimeS.Value); }
            if (StintLaps.HasValue) { w.WriteInt(72); w.WriteInt(StintLaps.Value); }
            if (PitWindowFromLap.HasValue) { w.WriteInt(73); w.WriteInt(PitWindowFromLap.Value); }
            if (PitWindowToLap.HasValue) { w.WriteInt(74); w.WriteInt(PitWindowToLap.Value); }
            if (TrackPos.HasValue) { w.WriteInt(75); w.WriteFloat32(TrackPos.Value); }
            if (LapsToPit.HasValue) { w.WriteInt(76); w.WriteInt(LapsToPit.Value); }
            if (PitLimiterOn.HasValue) { w.WriteInt(77); w.WriteBool(PitLimiterOn.Value); }
            if (PitLimiterKmh.HasValue) { w.WriteInt(78); w.WriteFloat32(PitLimiterKmh.Value); }
            if (PitStopElapsedS.HasValue) { w.WriteInt(79); w.WriteFloat32(PitStopElapsedS.Value); }
            if (FuelAddMinL.HasValue) { w.WriteInt(80); w.WriteFloat32(FuelAddMinL.Value); }
            // The key is written here, and PitMenu.Serialize then writes its own nested map as the
            // value.
            if (PitMenu.Present) { w.WriteInt(81); PitMenu.Serialize(w); }
            // Same pattern as key 81: the nested repairs map becomes the value of key 82.
            if (PitRepairs.Present) { w.WriteInt(82); PitRepairs.Serialize(w); }
            if (FuelMarginLaps.HasValue) { w.WriteInt(83); w.WriteFloat32(FuelMarginLaps.Value); }
            if (PitLaneLossS.HasValue) { w.WriteInt(84); w.WriteFloat32(PitLaneLossS.Value); }
            if (PitLossSamples.HasValue) { w.WriteInt(85); w.WriteInt(PitLossSamples.Value); }
            if (PitLossSource.HasValue) { w.WriteInt(86); w.WriteInt(PitLossSource.Value); }
            if (RefuelRateLps.HasValue) { w.WriteInt(87); w.WriteFloat32(RefuelRateLps.Value); }
            if (PitStopFuelS.HasValue) { w.WriteInt(88); w.WriteFloat32(PitStopFuelS.Value); }
            if (PitStopTyresS.HasValue) { w.WriteInt(89); w.WriteFloat32(PitStopTyresS.Value); }
            if (ExitTrackPos.HasValue) { w.WriteInt(90); w.WriteFloat32(ExitTrackPos.Value); }
            if (ExitPosClass.HasValue) { w.WriteInt(91); w.WriteInt(ExitPosClass.Value); }
            if (ExitPosOverall.HasValue) { w.WriteInt(92); w.WriteInt(ExitPosOverall.Value); }
            if (ExitPlacesLostClass.HasValue) { w.WriteInt(93); w.WriteInt(ExitPlacesLostClass.Value); }
            if (ExitStopS.HasValue) { w.WriteInt(94); w.WriteFloat32(ExitStopS.Value); }
            if (ExitRemainingS.HasValue) { w.WriteInt(95); w.WriteFloat32(ExitRemainingS.Value); }
            if (ExitPlacesLostReal.HasValue) { w.WriteInt(96); w.WriteInt(ExitPlacesLostReal.Value); }
            if (FuelTankL.HasValue) { w.WriteInt(100); w.WriteFloat32(FuelTankL.Value); }
        }

        /// <summary>
        /// Writes exactly three elements and reads values[0..2], so the array must have at least
        /// three slots. Example: [12000, null, 30500] is written as [12000, nil, 30500].
        /// </summary>
        private static void WriteIntArray3(MsgPackWriter w, int?[] values)
        {
            w.WriteArrayHeader(3);

            for (var i = 0; i < 3; i++)
            {
                if (values[i].HasValue)
                {
                    w.WriteInt(values[i].Value);
                }
                else
                {
                    w.WriteNil();
                }
            }
        }

        /// <summary>
        /// A set of nullable pit-menu values with its own key space (1-12). The parent uses the
        /// stored Present flag to decide whether to write it.
        /// </summary>
        public sealed class PitMenuInfo
        {
            /// <summary>
            /// Not kept in sync automatically: Clear sets it false, CopyFrom copies it, and
            /// UpdatePresent recomputes it from the fields.
            /// </summary>
            public bool Present;
            public readonly bool?[] TyreChange = new bool?[4];
            public float? FuelL;
            public bool? FuelFill;
            public bool? FastRepair;
            public string Compound;
            public readonly float?[] PressureBar = new float?[4];
            public float? EnergyPct;
            public float? FuelRatio;
            public bool? TyresUsed;

            public void Clear()
            {
                Present = false;
                FuelL = null;
                FuelFill = FastRepair = null;
                Compound = null;
                for (var i = 0; i < 4; i++)
                {
                    TyreChange[i] = null;
                    PressureBar[i] = null;
                }
                EnergyPct = FuelRatio = null; TyresUsed = null;
            }

            /// <summary>
            /// Copies element by element into this instance's own arrays rather than taking other's
            /// array references. Later changes to other's arrays therefore do not show up here.
            /// Passing null throws.
            /// </summary>
            public void CopyFrom(PitMenuInfo other)
            {
                Present = other.Present;
                FuelL = other.FuelL;
                FuelFill = other.FuelFill;
                FastRepair = other.FastRepair;
                Compound = other.Compound;
                for (var i = 0; i < 4; i++)
                {
                    TyreChange[i] = other.TyreChange[i];
                    PressureBar[i] = other.PressureBar[i];
                }
                EnergyPct = other.EnergyPct; FuelRatio = other.FuelRatio; TyresUsed = other.TyresUsed;
            }

            /// <summary>
            /// True when any field holds a value. Each pressure slot and, through AnyTyre, each
            /// tyre-change slot is checked individually.
            /// </summary>
            public void UpdatePresent()
            {
                Present = FuelL.HasValue || FuelFill.HasValue || FastRepair.HasValue ||
                          Compound != null || AnyTyre() ||
                          PressureBar[0].HasValue || PressureBar[1].HasValue ||
                          PressureBar[2].HasValue || PressureBar[3].HasValue ||
                          EnergyPct.HasValue || FuelRatio.HasValue || TyresUsed.HasValue;
            }

            private bool AnyTyre()
            {
                return TyreChange[0].HasValue || TyreChange[1].HasValue ||
                       TyreChange[2].HasValue || TyreChange[3].HasValue;
            }

            /// <summary>
            /// Does not check Present itself; the parent does. TyreChange goes under key 2 as one
            /// 4-element array with nil gaps. PressureBar slots become separate keys 6 to 9.
            /// Example: with only FuelL and PressureBar[2] set, n is 2 and the keys written are 1
            /// and 8.
            /// </summary>
            public void Serialize(MsgPackWriter w)
            {
                var any = AnyTyre();
                var n = 0;
                if (FuelL.HasValue) n++;
                if (any) n++;
                if (FuelFill.HasValue) n++;
                if (FastRepair.HasValue) n++;
                if (Compound != null) n++;
                // Each pressure slot is counted separately because the writing pass gives each
                // slot its own key.
                for (var i = 0; i < 4; i++) if (PressureBar[i].HasValue) n++;
                if (EnergyPct.HasValue) n++;
                if (FuelRatio.HasValue) n++;
                if (TyresUsed.HasValue) n++;
                w.WriteMapHeader(n);
                if (FuelL.HasValue) { w.WriteInt(1); w.WriteFloat32(FuelL.Value); }
                if (any)
                {
                    w.WriteInt(2);
                    w.WriteArrayHeader(4);
                    for (var i = 0; i < 4; i++)
                    {
                        if (TyreChange[i].HasValue) w.WriteBool(TyreChange[i].Value);
                        else w.WriteNil();
                    }
                }
                if (FuelFill.HasValue) { w.WriteInt(3); w.WriteBool(FuelFill.Value); }
                if (FastRepair.HasValue) { w.WriteInt(4); w.WriteBool(FastRepair.Value); }
                if (Compound != null) { w.WriteInt(5); w.WriteString(Compound); }
                for (var i = 0; i < 4; i++)
                {
                    if (PressureBar[i].HasValue)
                    {
                        // Key is 6 plus the slot index, so slots 0-3 map to keys 6-9, just below
                        // EnergyPct at 10.
                        w.WriteInt(6 + i);
                        w.WriteFloat32(PressureBar[i].Value);
                    }
                }
                if (EnergyPct.HasValue) { w.WriteInt(10); w.WriteFloat32(EnergyPct.Value); }
                if (FuelRatio.HasValue) { w.WriteInt(11); w.WriteFloat32(FuelRatio.Value); }
                if (TyresUsed.HasValue) { w.WriteInt(12); w.WriteBool(TyresUsed.Value); }
            }
        }

        /// <summary>
        /// Repair timings and fast-repair counts, written as a nested map with keys 1-4. Presence
        /// is handled the same way as in PitMenuInfo.
        /// </summary>
        public sealed class PitRepairsInfo
        {
            public bool Present;
            public float? RepairS;
            public float? OptRepairS;
            public int? FastRepairAvailable;
            public int? FastRepairUsed;

            public void Clear()
            {
                Present = false;
                RepairS = null;
                OptRepairS = null;
                FastRepairAvailable = null;
                FastRepairUsed = null;
            }

            public void CopyFrom(PitRepairsInfo other)
            {
                Present = other.Present;
                RepairS = other.RepairS;
                OptRepairS = other.OptRepairS;
                FastRepairAvailable = other.FastRepairAvailable;
                FastRepairUsed = other.FastRepairUsed;
            }

            public void UpdatePresent()
            {
                // True when any of the four fields holds a value.
                Present = RepairS.HasValue || OptRepairS.HasValue || FastRepairAvailable.HasValue || FastRepairUsed.HasValue;
            }

            /// <summary>
            /// Writes an empty map when nothing is set. The parent avoids that case by calling this
            /// only when Present is true.
            /// </summary>
            public void Serialize(MsgPackWriter w)
            {
                int n = 0;
                if (RepairS.HasValue) n++;
                if (OptRepairS.HasValue) n++;
                if (FastRepairAvailable.HasValue) n++;
                if (FastRepairUsed.HasValue) n++;
                w.WriteMapHeader(n);
                if (RepairS.HasValue) { w.WriteInt(1); w.WriteFloat32(RepairS.Value); }
                if (OptRepairS.HasValue) { w.WriteInt(2); w.WriteFloat32(OptRepairS.Value); }
                if (FastRepairAvailable.HasValue) { w.WriteInt(3); w.WriteInt(FastRepairAvailable.Value); }
                if (FastRepairUsed.HasValue) { w.WriteInt(4); w.WriteInt(FastRepairUsed.Value); }
            }
        }

        /// <summary>
        /// Per-tyre values written as a nested map with keys 1-5. It has no UpdatePresent, so
        /// whoever fills a tyre must set Present directly.
        /// </summary>
        public sealed class TyreInfo
        {
            public bool Present;
            public float? Pressure;
            public float? Temp;
            public float? Wear;
            public float? BrakeTemp;
            public float? WearAtFlag;

            public void Clear()
            {
                Present = false;
                Pressure = Temp = Wear = BrakeTemp = WearAtFlag = null;
            }

            /// <summary>
            /// A tyre that is not present is written as nil. A present tyre with all values null is
            /// written as an empty map. Readers can therefore tell "no tyre data" apart from "tyre
            /// reported with no values".
            /// </summary>
            public void Serialize(MsgPackWriter w)
            {
                if (!Present)
                {
                    w.WriteNil();
                    return;
                }

                int n = 0;
                if (Pressure.HasValue) n++;
                if (Temp.HasValue) n++;
                if (Wear.HasValue) n++;
                if (BrakeTemp.HasValue) n++;
                if (WearAtFlag.HasValue) n++;
                w.WriteMapHeader(n);
                if (Pressure.HasValue) { w.WriteInt(1); w.WriteFloat32(Pressure.Value); }
                if (Temp.HasValue) { w.WriteInt(2); w.WriteFloat32(Temp.Value); }
                if (Wear.HasValue) { w.WriteInt(3); w.WriteFloat32(Wear.Value); }
                if (BrakeTemp.HasValue) { w.WriteInt(4); w.WriteFloat32(BrakeTemp.Value); }
                if (WearAtFlag.HasValue) { w.WriteInt(5); w.WriteFloat32(WearAtFlag.Value); }
            }
        }
    }
}
