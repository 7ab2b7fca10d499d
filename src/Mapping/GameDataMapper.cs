/*
 * Translates one SimHub GameReaderCommon frame (GameData and its NewData) into the plugin's
 * StatusPacket and TelemetryPacket, and builds per-car CarInput rows from the opponent list.
 * MapStatusGeneric fills session-level fields and MapTelemetryGeneric fills driving inputs, laps,
 * sectors, tyres and fuel. MapFuelAndStint then reads packet fields those two already wrote
 * (SessionType, InPit, Speed, LapCurrent, TrackPos, FuelL, FuelCapacityL, LapsTotal), so it has to
 * run after them for the same frame. Frame-to-frame state lives only in the caller-owned
 * TyreCompoundCache, DeltaCalculator, LeaderboardBuilder and PlayerLapLog instances. FindPlayer is
 * the shared way every mapper picks the player's Opponent entry.
 */
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using GameReaderCommon;
using log4net;
using DorriVio.Packets;

namespace DorriVio.Mapping
{
    /// <summary>
    /// Holds no state of its own; each method writes into packets or objects passed in by the
    /// caller.
    /// </summary>
    internal static class GameDataMapper
    {
        /// <summary>
        /// Upper bound in seconds (24 hours) for both SessionTimeLeftS and FuelTimeLeftS; larger or
        /// non-positive values become null rather than being clamped.
        /// </summary>
        private const double MaxFuelTimeLeftS = 86400.0;

        /// <summary>
        /// Tyre sensor values below/above this are treated as "no reading".
        /// </summary>
        internal const double MinPlausibleTyreTempC = -100.0;
        internal const double MaxPlausibleTyreTempC = 400.0;

        public static void MapStatusGeneric(GameData data, StatusPacket status)
        {
            // On the early-out path only these three fields are reset; every other status field
            // keeps whatever value the packet already held.
            if (data == null || !data.GameRunning || data.NewData == null)
            {
                status.Game = 0;
                status.GameRunning = false;
                status.SessionLoaded = false;
                return;
            }

            StatusDataBase nd = data.NewData;
            status.Game = GameEnumFromName(data.GameName);
            status.GameRunning = true;
            // A session counts as loaded once the game reports any non-empty track id, regardless
            // of the track name.
            status.SessionLoaded = !string.IsNullOrEmpty(nd.TrackId);
            status.SessionType = SessionTypeFromName(nd.SessionTypeName);
            status.TrackName = BuildTrackName(nd.TrackName, nd.TrackConfig);
            double left = nd.SessionTimeLeft.TotalSeconds;
            // The cast truncates toward zero, so 1800.7 s becomes 1800; 0 or negative (no timer)
            // and anything above 86400 s become null.
            status.SessionTimeLeftS = left > 0.0 && left <= MaxFuelTimeLeftS
                ? (int?)left
                : null;
            // An exact 0.0 reading is treated as no sensor value, so a genuine 0 °C air or track
            // temperature is reported as null.
            status.AirTemp = nd.AirTemperature != 0.0 ? (float?)nd.AirTemperature : null;
            status.TrackTemp = nd.RoadTemperature != 0.0 ? (float?)nd.RoadTemperature : null;
            status.DriverName = !string.IsNullOrEmpty(nd.PlayerName) ? nd.PlayerName : null;

            Opponent player = FindPlayer(nd);
            status.CarNumber = player != null && !string.IsNullOrEmpty(player.CarNumber)
                ? player.CarNumber
                : null;
            // The literal "None" is treated the same as an empty class name.
            status.CarClass = !string.IsNullOrEmpty(nd.CarClass) && nd.CarClass != "None"
                ? nd.CarClass
                : null;
            status.CarModel = !string.IsNullOrEmpty(nd.CarModel)
                ? nd.CarModel
                : null;
        }

        /// <summary>
        /// Joins the track name and its layout as "Track · Layout", unless the layout is missing
        /// or already part of the track name.
        /// </summary>
        private static string BuildTrackName(string trackName, string trackConfig)
        {
            // With "Ring" and "North" the result is "Ring · North"; with "Ring North" and "north"
            // the layout is found case-insensitively and "Ring North" is returned unchanged.
            if (string.IsNullOrEmpty(trackName))
            {
                return null;
            }
            if (string.IsNullOrEmpty(trackConfig) || trackConfig == "None")
            {
                return trackName;
            }
            if (trackName.IndexOf(trackConfig, StringComparison.OrdinalIgnoreCase) >= 0)
            {
                return trackName;
            }
            return trackName + " · " + trackConfig;
        }

        private static byte GameEnumFromName(string name)
        {
            // Exact, case-sensitive matches; any other non-empty game name maps to 4 and a missing
            // name to 0.
            if (string.IsNullOrEmpty(name))
            {
                return 0;
            }
            if (name == "IRacing")
            {
                return 1;
            }
            if (name == "LMU")
            {
                return 2;
            }
            if (name == "Automobilista2")
            {
                return 3;
            }
            return 4;
        }

        /// <summary>
        /// 1 = practice, 2 = qualify, 3 = race, 4 = warmup, 5 = other; null when no session name.
        /// </summary>
        private static byte? SessionTypeFromName(string name)
        {
            if (string.IsNullOrEmpty(name))
            {
                return null;
            }
            // Checks run in this order on the lower-cased name, so the first match wins:
            // "Qualifying" gives 2, and a name containing both "warmup" and "race" gives 3 because
            // "race" is tested before "warmup".
            string n = name.ToLowerInvariant();
            if (n.Contains("practice") || n.Contains("testing"))
            {
                return 1;
            }
            if (n.Contains("qualif"))
            {
                return 2;
            }
            if (n.Contains("race"))
            {
                return 3;
            }
            if (n.Contains("warmup"))
            {
                return 4;
            }
            return 5;
        }

        public static void MapTelemetryGeneric(GameData data, TelemetryPacket tel,
            TyreCompoundCache compoundCache, DeltaCalculator deltaCalculator,
            LeaderboardBuilder leaderboardBuilder)
        {
            // Reads data.NewData without a null check, so callers need a frame that actually
            // carries data.
            StatusDataBase nd = data.NewData;

            // Pedal inputs arrive as 0–100; dividing by 100 and clamping gives 0–1, so 55 becomes
            // 0.55 and an overshoot of 105 becomes 1.
            tel.Throttle = ClampUnit((float)(nd.Throttle / 100.0));
            tel.Brake = ClampUnit((float)(nd.Brake / 100.0));
            tel.Speed = (float)nd.SpeedKmh;
            tel.Gear = ParseGear(nd.Gear);
            tel.Rpm = (int)nd.Rpms;
            tel.LapCurrent = nd.CurrentLap;
            tel.LapsTotal = nd.TotalLaps > 0 ? (int?)nd.TotalLaps : null;
            // A zero TimeSpan means no lap recorded yet and becomes null; otherwise the
            // milliseconds are truncated to int.
            tel.LapLastMs = nd.LastLapTime != TimeSpan.Zero ? (int?)nd.LastLapTime.TotalMilliseconds : null;
            tel.LapBestMs = nd.BestLapTime != TimeSpan.Zero ? (int?)nd.BestLapTime.TotalMilliseconds : null;
            // The game delta is in seconds; multiplying by 1000 gives milliseconds, so -0.234 s
            // becomes -234.
            tel.DeltaBest = nd.DeltaToSessionBest.HasValue
                ? (int?)(nd.DeltaToSessionBest.Value * 1000.0)
                : null;
            MapSectors(nd, tel);
            Opponent player = FindPlayer(nd);
            tel.PosOverall = nd.Position > 0 ? (int?)nd.Position : null;
            // Class position and class car count are taken from the leaderboard builder's last
            // computed state, not from this frame's NewData.
            tel.PosClass = leaderboardBuilder.PlayerPosClass;
            tel.CarsClass = leaderboardBuilder.PlayerClassCarCount;
            tel.CarsTotal = nd.OpponentsCount > 0 ? (int?)nd.OpponentsCount : null;
            tel.FuelL = (float)nd.Fuel;
            tel.FuelCapacityL = nd.MaxFuel > 0
                ? (float?)nd.MaxFuel
                : null;
            tel.FuelLapsEst = nd.EstimatedFuelRemaingLaps.HasValue
                ? (float?)nd.EstimatedFuelRemaingLaps.Value
                : null;
            MapTyres(nd, tel);
            if (player != null)
            {
                // Compound is only written when a player entry is found, otherwise the packet
                // keeps its previous compound.
                tel.TyreCompound = compoundCache.Normalize(player.FrontTyreCompound);
            }
            tel.Bias = nd.BrakeBias != 0.0 ? (float?)nd.BrakeBias : null;
            tel.Tc = nd.TCLevel;
            tel.Abs = nd.ABSLevel;
            // The game uses -1 for no engine map; any other value, including 0, is passed through.
            tel.EngineMap = nd.EngineMap != -1 ? (int?)nd.EngineMap : null;
            // Being in either the pit lane or the pit box counts as in pit.
            tel.InPit = nd.IsInPitLane != 0 || nd.IsInPit != 0;
            tel.PitLimiterOn = nd.PitLimiterOn != 0;
            tel.PitLimiterKmh = nd.PitLimiterSpeed.HasValue && nd.PitLimiterSpeed.Value > 0
                ? (float?)nd.PitLimiterSpeed.Value
                : null;
            double tp = nd.TrackPositionPercent;
            // Track position is a lap fraction; values outside 0–1 are dropped as invalid.
            tel.TrackPos = tp >= 0.0 && tp <= 1.0 ? (float?)tp : null;
            // LapEstMs is computed after this call, so it reads tel.DeltaBest as it stands once
            // the delta calculator has run.
            deltaCalculator.Update(data, tel);
            // Predicted lap time is best lap plus current delta, for example 90000 ms best and
            // -234 ms delta give 89766 ms; null unless both exist.
            tel.LapEstMs = tel.LapBestMs.HasValue && tel.DeltaBest.HasValue
                ? (int?)(tel.LapBestMs.Value + tel.DeltaBest.Value)
                : null;
        }

        /// <summary>
        /// Fuel-per-lap history, stint and pit-stop timing, and in races the fuel strategy
        /// (see <see cref="FuelStrategy"/> and <see cref="PlayerLapLog"/>).
        /// </summary>
        public static void MapFuelAndStint(GameData data, TelemetryPacket tel, StatusPacket status,
            PlayerLapLog lapLog)
        {
            StatusDataBase nd = data.NewData;
            // Race strategy below applies only to session type 3 as assigned by
            // SessionTypeFromName.
            bool race = status.SessionType.HasValue && status.SessionType.Value == 3;

            // The lap log is fed from its own clock plus packet fields already mapped this frame;
            // its outputs are copied into the packet just below.
            lapLog.Update(lapLog.ClockS, nd.CompletedLaps, (float)nd.Fuel,
                tel.InPit.GetValueOrDefault(), tel.Speed, nd.LastLapTime.TotalSeconds, race,
                data.GamePaused, tel.LapCurrent, tel.TrackPos, status.SessionTimeLeftS);

            tel.FuelPerLapLast = lapLog.Last;
            tel.FuelPerLapAvg2 = lapLog.Avg2;
            tel.FuelPerLapAvg5 = lapLog.Avg5;
            tel.FuelPerLapAvg10 = lapLog.Avg10;

            tel.StintTimeS = lapLog.StintTimeS;
            tel.StintLaps = lapLog.StintLap;
            tel.PitStopElapsedS = lapLog.PitStopElapsedS;
            float endedS;
            // When the lap log reports an ended pit stop, its measured duration is logged next to
            // the game's own LastPitStopDuration, both formatted with the invariant culture.
            if (lapLog.TryConsumePitStopEnded(out endedS))
            {
                SimHub.Logging.Current.Info("DorriVio: pit stop: " + endedS.ToString("0.0", System.Globalization.CultureInfo.InvariantCulture) + " s elapsed, game LastPitStopDuration " + nd.LastPitStopDuration.ToString("0.00", System.Globalization.CultureInfo.InvariantCulture) + " s");
            }

            float? usedPerLap = lapLog.ReferencePerLap;

            // Lap-based rundown fallback when the game gives no estimate.
            if (!tel.FuelLapsEst.HasValue && usedPerLap.HasValue)
            {
                // With 30 L in the tank and a reference use of 2.5 L per lap this gives 12 laps;
                // it stays null if fuel level is unknown.
                tel.FuelLapsEst = tel.FuelL.HasValue ? tel.FuelL.Value / usedPerLap.Value : (float?)null;
            }
            if (tel.FuelLapsEst.HasValue && lapLog.ReferenceLapS.HasValue)
            {
                // Laps of fuel times reference lap time gives seconds of running left, for example
                // 12 laps × 95 s = 1140 s, then bounded by MaxFuelTimeLeftS.
                double s = tel.FuelLapsEst.Value * lapLog.ReferenceLapS.Value;
                tel.FuelTimeLeftS = s >= 0.0 && s <= MaxFuelTimeLeftS ? (int?)s : null;
            }

            if (!race)
            {
                // Outside races the strategy fields below are not written and keep their previous
                // values.
                return;
            }

            double? lapsRemaining = FuelStrategy.LapsRemaining(lapLog.PositionLap,
                lapLog.PositionTrackPos, tel.LapsTotal, lapLog.LapsDoneAtLine,
                lapLog.TimeLeftAtLineS, lapLog.ReferenceLapS);

            tel.LapsToFlag = lapsRemaining.HasValue ? (float?)lapsRemaining.Value : null;
            tel.FuelToAddL = FuelStrategy.FuelToAdd(lapsRemaining, usedPerLap, tel.FuelL);
            // The margin is reported only alongside a fuel-to-add figure, so the two are null
            // together.
            tel.FuelMarginLaps = tel.FuelToAddL.HasValue ? FuelStrategy.MarginLaps : (float?)null;
            // Minimum fuel is the fixed margin in laps converted to litres with the reference
            // per-lap use.
            float? fuelMin = usedPerLap.HasValue
                ? FuelStrategy.MarginLaps * usedPerLap.Value
                : (float?)null;
            FuelStrategy.StopsAndMinimum(tel.FuelToAddL, tel.FuelCapacityL, fuelMin,
                out int? stops, out float? addMin);
            tel.StopsRemaining = stops;
            tel.FuelAddMinL = addMin;

            // Pit window and laps-to-pit need laps remaining, per-lap use and current fuel;
            // without all three these fields are left as they were.
            if (lapsRemaining.HasValue && usedPerLap.HasValue && tel.FuelL.HasValue)
            {
                FuelStrategy.PitWindow(lapLog.PositionLap.Value, lapLog.PositionTrackPos.Value,
                    lapsRemaining.Value, usedPerLap.Value, tel.FuelL.Value, tel.FuelCapacityL,
                    out int? fromLap, out int? toLap);
                tel.PitWindowFromLap = fromLap;
                tel.PitWindowToLap = toLap;
                tel.LapsToPit = FuelStrategy.LapsToPit(toLap, lapLog.PositionLap.Value);
            }
        }

        private static float ClampUnit(float value)
        {
            if (value < 0f) return 0f;
            if (value > 1f) return 1f;
            return value;
        }

        /// <summary>
        /// "R" maps to -1, "N" to 0, numeric strings such as "3" to their value, and any other text
        /// to null.
        /// </summary>
        private static int? ParseGear(string gear)
        {
            if (string.IsNullOrEmpty(gear)) return null;
            if (gear == "R") return -1;
            if (gear == "N") return 0;
            { int gearNumber; if (int.TryParse(gear, out gearNumber)) return gearNumber; }
            return null;
        }

        private static void MapTyres(StatusDataBase nd, TelemetryPacket tel)
        {
            // psi -> bar: 1 psi = 0.0689476 bar
            const double psiToBar = 0.0689476;
            // Tyre slots are fixed: 0 front-left, 1 front-right, 2 rear-left, 3 rear-right.
            SetTyre(tel.Tyres[0], nd.TyrePressureFrontLeft, nd.TyreTemperatureFrontLeft, nd.TyreWearFrontLeft, nd.BrakeTemperatureFrontLeft, psiToBar);
            SetTyre(tel.Tyres[1], nd.TyrePressureFrontRight, nd.TyreTemperatureFrontRight, nd.TyreWearFrontRight, nd.BrakeTemperatureFrontRight, psiToBar);
            SetTyre(tel.Tyres[2], nd.TyrePressureRearLeft, nd.TyreTemperatureRearLeft, nd.TyreWearRearLeft, nd.BrakeTemperatureRearLeft, psiToBar);
            SetTyre(tel.Tyres[3], nd.TyrePressureRearRight, nd.TyreTemperatureRearRight, nd.TyreWearRearRight, nd.BrakeTemperatureRearRight, psiToBar);
        }

        internal static bool IsPlausibleTyreTempC(double tempC)
        {
            return tempC >= MinPlausibleTyreTempC && tempC <= MaxPlausibleTyreTempC;
        }

        internal static void SetTyre(TelemetryPacket.TyreInfo tyre, double pressurePsi, double tempC, double wearPct, double brakeTempC, double psiToBar)
        {
            // 0.0 psi is read as no sensor value; otherwise 26 psi × 0.0689476 gives about 1.793
            // bar.
            tyre.Pressure = pressurePsi != 0.0 ? (float?)(pressurePsi * psiToBar) : null;
            // A temperature must be non-zero and within -100 to 400 °C, so 450 or -120 both become
            // null.
            tyre.Temp = tempC != 0.0 && IsPlausibleTyreTempC(tempC) ? (float?)tempC : null;
            // Wear is copied as-is, including 0, and every tyre passed here is marked present.
            tyre.Wear = (float?)wearPct;
            tyre.BrakeTemp = brakeTempC != 0.0 ? (float?)brakeTempC : null;
            tyre.Present = true;
        }

        private static void MapSectors(StatusDataBase nd, TelemetryPacket tel)
        {
            // The game index is 1-based and the packet index 0-based, so game sector 2 becomes 1;
            // 0 or below becomes null.
            tel.SectorIndex = nd.CurrentSectorIndex >= 1 ? (int?)(nd.CurrentSectorIndex - 1) : null;
            tel.SectorCount = nd.SectorsCount.HasValue && nd.SectorsCount.Value > 0
                ? (int?)nd.SectorsCount.Value
                : null;
            // Collect split 1, 2, 3 times from SectorDetails.
            TimeSpan? split1 = null;
            TimeSpan? split2 = null;
            TimeSpan? split3 = null;
            ReadOnlyCollection<SectorHistoryEntry> details = nd.SectorDetails;
            if (details != null)
            {
                for (int i = 0, n = details.Count; i < n; i++)
                {
                    SectorHistoryEntry e = details[i];
                    if (e == null) continue;
                    // If several entries share a sector index, the last one in the list wins.
                    if (e.SectorIndex == 1) split1 = e.SectorTime;
                    else if (e.SectorIndex == 2) split2 = e.SectorTime;
                    else if (e.SectorIndex == 3) split3 = e.SectorTime;
                }
            }
            // S2/S3 times are the differences between consecutive splits; S1 is the first split.
            TimeSpan? s2 = split2.HasValue && split1.HasValue ? (TimeSpan?)(split2.Value - split1.Value) : null;
            TimeSpan? s3 = split3.HasValue && split2.HasValue ? (TimeSpan?)(split3.Value - split2.Value) : null;
            MapOneSector(nd, tel, 0, 1, split1);
            MapOneSector(nd, tel, 1, 2, s2);
            MapOneSector(nd, tel, 2, 3, s3);
        }

        private static void MapOneSector(StatusDataBase nd, TelemetryPacket tel, int index,
            int sectorNumber, TimeSpan? currentLapValue)
        {
            // Falls back to the game's last-lap sector time when the current lap has no value for
            // this sector yet.
            TimeSpan? lastValue = currentLapValue.HasValue ? currentLapValue : SectorLastLapTime(nd, sectorNumber);
            TimeSpan? bestValue = SectorBestTime(nd, sectorNumber);
            if (lastValue.HasValue)
            {
                // Time and delta slots are only written when values exist, so otherwise the
                // previous contents stay in place.
                tel.SectorTimes[index] = (int?)lastValue.Value.TotalMilliseconds;
            }
            // Positive = you are slower than the session best.
            if (lastValue.HasValue && bestValue.HasValue)
            {
                // A 35.2 s sector against a 35.0 s best gives +200 ms.
                tel.SectorDeltas[index] = (int?)(lastValue.Value - bestValue.Value).TotalMilliseconds;
            }
            // State 3 = class best, 2 = personal best, 1 = other, 0 = none.
            tel.SectorState[index] = SectorStateFor(nd, sectorNumber, lastValue, bestValue);
        }

        /// <summary>
        /// Purple when the split is at least as fast as the player's session best and their class
        /// best for that sector, green on a session or best-lap best, yellow otherwise.
        /// </summary>
        private static byte SectorStateFor(StatusDataBase nd, int sectorNumber,
            TimeSpan? value, TimeSpan? best)
        {
            // A missing or zero time gives 0. Matching or beating the session best gives 3 if it
            // also matches the class best, else 2; failing that, matching or beating the best-lap
            // sector gives 2; anything slower gives 1.
            if (!value.HasValue || value.Value == TimeSpan.Zero)
            {
                return 0;
            }
            if (best.HasValue && value.Value <= best.Value)
            {
                TimeSpan? classBest = ClassBestSplit(nd, sectorNumber);
                if (classBest.HasValue && value.Value <= classBest.Value)
                {
                    return 3;
                }
                return 2;
            }
            TimeSpan? bestLap = SectorBestLapTime(nd, sectorNumber);
            if (bestLap.HasValue && value.Value <= bestLap.Value)
            {
                return 2;
            }
            return 1;
        }

        private static TimeSpan? ClassBestSplit(StatusDataBase nd, int sectorNumber)
        {
            // Returns the split of the first row whose SectorIndex equals the 1-based sector
            // number, or null if the list is missing or has no such row.
            List<BestOpponentSplit> splits = nd.BestSessionSplitsPlayerClass;
            if (splits == null)
            {
                return null;
            }
            for (int i = 0, n = splits.Count; i < n; i++)
            {
                BestOpponentSplit row = splits[i];
                if (row != null && row.SectorIndex == sectorNumber)
                {
                    return row.SplitTime;
                }
            }
            return null;
        }

        private static TimeSpan? SectorLastLapTime(StatusDataBase nd, int sectorNumber)
        {
            switch (sectorNumber)
            {
                case 1:
                    return nd.Sector1LastLapTime;
                case 2:
                    return nd.Sector2LastLapTime;
                case 3:
                    return nd.Sector3LastLapTime;
                default:
                    return null;
            }
        }

        private static TimeSpan? SectorBestTime(StatusDataBase nd, int sectorNumber)
        {
            switch (sectorNumber)
            {
                case 1:
                    return nd.Sector1BestTime;
                case 2:
                    return nd.Sector2BestTime;
                case 3:
                    return nd.Sector3BestTime;
                default:
                    return null;
            }
        }

        private static TimeSpan? SectorBestLapTime(StatusDataBase nd, int sectorNumber)
        {
            switch (sectorNumber)
            {
                case 1:
                    return nd.Sector1BestLapTime;
                case 2:
                    return nd.Sector2BestLapTime;
                case 3:
                    return nd.Sector3BestLapTime;
                default:
                    return null;
            }
        }

        /// <summary>
        /// Fills scratch from the front and returns how many rows were written; opponents past the
        /// array length are ignored, and null opponents or ones without a car key are skipped
        /// without using a slot.
        /// </summary>
        internal static int BuildCarInputs(StatusDataBase nd, CarInput[] scratch)
        {
            if (nd == null || nd.Opponents == null)
            {
                return 0;
            }
            var opponents = nd.Opponents;
            int count = opponents.Count;
            int n = 0;
            var player = FindPlayer(nd);
            for (int i = 0; i < count && n < scratch.Length; i++)
            {
                var opp = opponents[i];
                if (opp == null)
                {
                    continue;
                }
                string key = LeaderboardBuilder.CarKeyFor(opp.Id, opp.CarNumber);
                if (key == null)
                {
                    continue;
                }
                CarInput ci = default(CarInput);
                ci.Id = key;
                ci.CarNumber = opp.CarNumber;
                ci.ClassKey = LeaderboardBuilder.ClassKeyFor(opp.CarClassID, opp.CarClass);
                ci.ClassColorRaw = opp.CarClassColor;
                ci.CarClassRaw = opp.CarClass;
                ci.Position = opp.Position;
                // Completed laps are current lap minus one, floored at 0: lap 5 gives 4, and a
                // missing lap gives 0.
                ci.Laps = opp.CurrentLap.HasValue ? Math.Max(0, opp.CurrentLap.Value - 1) : 0;
                ci.LapCurrent = opp.CurrentLap;
                ci.PitEnterAtLap = opp.PitEnterAtLap;
                ci.GapToLeaderS = opp.GaptoLeader;
                ci.GapToPlayerS = opp.GaptoPlayer;
                ci.LapsToLeader = opp.LapsToLeader;
                ci.BestMs = opp.BestLapTime != TimeSpan.Zero ? (int?)opp.BestLapTime.TotalMilliseconds : null;
                ci.LastMs = opp.LastLapTime != TimeSpan.Zero ? (int?)opp.LastLapTime.TotalMilliseconds : null;
                var s1 = opp.LastLapSectorTimes != null ? opp.LastLapSectorTimes.GetSectorSplit(1) : null;
                var s2 = opp.LastLapSectorTimes != null ? opp.LastLapSectorTimes.GetSectorSplit(2) : null;
                var s3 = opp.LastLapSectorTimes != null ? opp.LastLapSectorTimes.GetSectorSplit(3) : null;
                ci.S1Ms = s1.HasValue ? (int?)s1.Value.TotalMilliseconds : null;
                ci.S2Ms = s2.HasValue ? (int?)s2.Value.TotalMilliseconds : null;
                ci.S3Ms = s3.HasValue ? (int?)s3.Value.TotalMilliseconds : null;
                ci.InPit = opp.IsCarInPit;
                ci.InPitLane = opp.IsCarInPitLane;
                ci.StandingStill = opp.StandingStillInPitLane;
                ci.PitCount = opp.PitCount;
                ci.StartPosition = opp.StartPosition;
                double? tp = opp.TrackPositionPercent;
                ci.TrackPos = (tp.HasValue && tp.Value >= 0.0 && tp.Value <= 1.0) ? (float?)tp.Value : null;
                // Only the exact object FindPlayer chose is flagged, even if other entries also
                // carry IsPlayer.
                ci.IsPlayer = opp.IsPlayer && ReferenceEquals(opp, player);
                ci.IsConnected = opp.IsConnected;
                // Uses the car name table's model when it has one, otherwise the game's raw car
                // name.
                ci.CarModel = CarNameTable.ModelOf(opp) ?? opp.CarName;
                ci.ShortName = opp.ShortName;
                ci.DriverName = opp.Name;
                scratch[n++] = ci;
            }
            return n;
        }

        internal static Opponent FindPlayer(StatusDataBase nd)
        {
            if (nd == null || nd.Opponents == null)
            {
                return null;
            }
            return FindPlayer(nd.Opponents, nd.Position);
        }

        /// <summary>
        /// Prefers an IsPlayer entry whose position equals the player's reported position,
        /// otherwise the first IsPlayer entry. Example: IsPlayer entries at positions 3 and 7 with
        /// playerPosition 7 return the second; with playerPosition 0 the first is returned.
        /// </summary>
        internal static Opponent FindPlayer(List<Opponent> list, int playerPosition)
        {
            int n = list.Count;
            Opponent isPlayerFallback = null;
            for (int i = 0; i < n; i++)
            {
                Opponent o = list[i];
                if (o == null || !o.IsPlayer)
                {
                    continue;
                }
                if (isPlayerFallback == null)
                {
                    isPlayerFallback = o;
                }
                if (playerPosition > 0 && o.Position == playerPosition)
                {
                    return o;
                }
            }
            return isPlayerFallback;
        }

        public static string PlayerFrontTyreCompound(GameData data)
        {
            if (data == null || data.NewData == null)
            {
                return null;
            }
            Opponent o = FindPlayer(data.NewData);
            if (o == null || string.IsNullOrEmpty(o.FrontTyreCompound))
            {
                return null;
            }
            return o.FrontTyreCompound;
        }

        /// <summary>
        /// Reads the car's world X/Z coordinates. Returns false when the simulator reports none or
        /// values that are not finite.
        /// </summary>
        public static bool TryGetCarCoordinatesXY(GameData data, out double x, out double y)
        {
            // Both outputs are zeroed first so they are 0 whenever the method returns false.
            x = 0.0;
            y = 0.0;
            StatusDataBase nd = data != null ? data.NewData : null;
            // Fewer than three components is treated as no coordinates.
            double[] coords = nd != null ? nd.CarCoordinates : null;
            if (coords == null || coords.Length < 3)
            {
                return false;
            }
            // Components 0 and 2 (X and Z) form the 2-D position returned as x and y; component 1
            // is not used.
            double cx = coords[0];
            double cz = coords[2];
            if (!IsFinite(cx) || !IsFinite(cz))
            {
                return false;
            }
            x = cx;
            y = cz;
            return true;
        }

        private static bool IsFinite(double v)
        {
            // Rejects NaN and both infinities.
            return !double.IsNaN(v) && !double.IsInfinity(v);
        }
    }

    /// <summary>
    /// Upper-cases the tyre compound name, re-using the last result while the raw string is unchanged.
    /// </summary>
    internal sealed class TyreCompoundCache
    {
        /// <summary>
        /// Per-instance cache, so one TyreCompoundCache should be kept per stream of compound names
        /// for the reuse to apply.
        /// </summary>
        private string _lastRaw;
        private string _lastNormalized;

        public string Normalize(string raw)
        {
            // An empty or null name also resets the cache, so the next non-empty name is always
            // converted afresh.
            if (string.IsNullOrEmpty(raw))
            {
                _lastRaw = raw;
                _lastNormalized = null;
                return null;
            }
            // Comparison is ordinal and case-sensitive, so "soft" then "Soft" converts twice but
            // both give "SOFT".
            if (!string.Equals(raw, _lastRaw, StringComparison.Ordinal))
            {
                _lastRaw = raw;
                _lastNormalized = raw.ToUpperInvariant();
            }
            return _lastNormalized;
        }
    }
}
