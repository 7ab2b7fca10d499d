/*
 * Maps the sim's raw telemetry properties, read by fixed property names through RawProps, into the
 * plugin's status, telemetry and leaderboard packets. EnrichStatus reads the slower values
 * (session clock and length, weather, steering lock, tyre compound, pit menu and repairs) and
 * caches several of them in fields. EnrichTelemetry copies those caches into each telemetry
 * packet, so it carries them only after EnrichStatus has run at least once. EnrichLeaderboard
 * writes per-car iRating and licence plus a per-class strength of field, and resets its licence
 * state whenever the builder's session epoch changes. TryGetXY dead-reckons a position by
 * integrating rotated velocity over elapsed time, and SelfTest checks the pit decoders and their
 * serialized bytes.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Globalization;

using DorriVio.Mapping;
using DorriVio.Net;
using DorriVio.Packets;

using GameReaderCommon;

using SimHub.Logging;
using SimHub.Plugins;

namespace DorriVio.Mapping.Adapters
{
    internal sealed class IRacingAdapter : IGameAdapter
    {
        private const string TelemetryPrefix = "DataCorePlugin.GameRawData.Telemetry.";

        private const string SteeringWheelAngle = TelemetryPrefix + "SteeringWheelAngle";
        private const string SteeringWheelAngleMax = TelemetryPrefix + "SteeringWheelAngleMax";
        private const string SessionTimeOfDay = TelemetryPrefix + "SessionTimeOfDay";

        private const string Skies = TelemetryPrefix + "Skies";
        private const string Precipitation = TelemetryPrefix + "Precipitation";
        private const string TrackWetness = TelemetryPrefix + "TrackWetness";
        private const string WindVel = TelemetryPrefix + "WindVel";
        private const string WindDir = TelemetryPrefix + "WindDir";

        private const string WeatherDeclaredWet = TelemetryPrefix + "WeatherDeclaredWet";

        private const string PitSvTireCompound = TelemetryPrefix + "PitSvTireCompound";

        private const string PitSvFlags = TelemetryPrefix + "PitSvFlags";
        private const string PitSvFuel = TelemetryPrefix + "PitSvFuel";
        private const string PitSvLFP = TelemetryPrefix + "PitSvLFP";
        private const string PitSvRFP = TelemetryPrefix + "PitSvRFP";
        private const string PitSvLRP = TelemetryPrefix + "PitSvLRP";
        private const string PitSvRRP = TelemetryPrefix + "PitSvRRP";
        private const string PitRepairLeft = TelemetryPrefix + "PitRepairLeft";
        private const string PitOptRepairLeft = TelemetryPrefix + "PitOptRepairLeft";
        private const string FastRepairAvailable = TelemetryPrefix + "FastRepairAvailable";
        private const string FastRepairUsed = TelemetryPrefix + "FastRepairUsed";

        /// <summary>
        /// Bit masks tested against the PitSvFlags integer. For example, flags 0x05 set only the
        /// left-front and left-rear tyre changes.
        /// </summary>
        internal const int PitSvLFTireChange = 0x0001;
        internal const int PitSvRFTireChange = 0x0002;
        internal const int PitSvLRTireChange = 0x0004;
        internal const int PitSvRRTireChange = 0x0008;
        internal const int PitSvFuelFill = 0x0010;
        internal const int PitSvWindshieldTearoff = 0x0020;
        internal const int PitSvFastRepair = 0x0040;

        /// <summary>
        /// Session length in laps and in seconds, read from the session info rather than from the
        /// telemetry block.
        /// </summary>
        private const string SessionLaps = "DataCorePlugin.GameRawData.CurrentSessionInfo._SessionLaps";
        private const string SessionTime = "DataCorePlugin.GameRawData.CurrentSessionInfo._SessionTime";

        /// <summary>
        /// Joined with a two-digit number and the suffix below, this forms names such as
        /// DriverTires01.TireCompoundType; ReadPitCompound builds them.
        /// </summary>
        private const string DriverTiresPrefix = "DataCorePlugin.GameRawData.SessionData.DriverInfo.DriverTires";
        private const string TireCompoundTypeSuffix = ".TireCompoundType";

        /// <summary>
        /// One instance is reused for every status packet, and each status packet ends up
        /// referencing it. ApplyWeather rewrites all of its fields before attaching it.
        /// </summary>
        private readonly StatusPacket.WeatherInfo _weatherInfo = new StatusPacket.WeatherInfo();

        /// <summary>
        /// Starts at -1, which no non-negative pit index (n = index + 1) can match, so the first
        /// read always builds the property name.
        /// </summary>
        private int _cachedDriverTiresN = -1;
        /// <summary>
        /// These caches are written by EnrichStatus and read by EnrichTelemetry.
        /// </summary>
        private int? _cachedLapsTotal;
        private byte? _cachedTyreType;
        private string _cachedTyreCompound;
        private double? _cachedAngleMax;
        private string _cachedDriverTiresPropertyName;

        /// <summary>
        /// Refilled by UpdatePitService on each status pass and copied into every telemetry packet.
        /// </summary>
        private readonly TelemetryPacket.PitMenuInfo _pitMenu = new TelemetryPacket.PitMenuInfo();
        private readonly TelemetryPacket.PitRepairsInfo _pitRepairs = new TelemetryPacket.PitRepairsInfo();

        /// <summary>
        /// At most eight classes get a strength of field per pass. Cars in any further class are
        /// skipped by AccumulateSof.
        /// </summary>
        private const int MaxSofClasses = 8;
        private const double SofIRatingScale = 1600.0;
        /// <summary>
        /// The constant is ln 2, so each SoF term equals 2^(-iRating/1600): a car rated 1600 points
        /// higher contributes half as much.
        /// </summary>
        private const double SofLn2 = 0.69314718055994530942;

        /// <summary>
        /// Parallel arrays indexed by class slot. Only the first _sofClassCount entries are valid,
        /// and that count is reset to zero at the start of each leaderboard pass.
        /// </summary>
        private readonly string[] _sofClassKeys = new string[MaxSofClasses];
        private readonly double[] _sofExpSum = new double[MaxSofClasses];
        private readonly int[] _sofCount = new int[MaxSofClasses];
        private int _sofClassCount;

        private const string DriversProperty = "DataCorePlugin.GameRawData.SessionData.DriverInfo.Drivers";

        private readonly IRacingLicences _licences = new IRacingLicences();
        /// <summary>
        /// Holds the last builder session epoch seen. It starts at -1 so the first pass always
        /// resets the licence and logging state.
        /// </summary>
        private int _ratingEpoch = -1;
        private bool _licencesFailed;
        private bool _ratingLogged;
        private int _ratingPasses;
        private const int RatingLogAfterPasses = 30;

        private const string VelocityX = TelemetryPrefix + "VelocityX";
        private const string VelocityY = TelemetryPrefix + "VelocityY";
        private const string YawNorth = TelemetryPrefix + "YawNorth";

        /// <summary>
        /// Caps one integration step, so a long gap between calls adds at most 0.1 s of travel.
        /// </summary>
        private const double MaxDtSeconds = 0.10;

        /// <summary>
        /// The dead-reckoned position, relative to the point where recording started or was last
        /// reset.
        /// </summary>
        private double _trackX;
        private double _trackY;
        private bool _trackStarted;
        private readonly Stopwatch _trackDtWatch = new Stopwatch();

        public void EnrichStatus(PluginManager pm, GameData data, StatusPacket status)
        {
            // The session clock is truncated to whole seconds.
            double? sessionTimeOfDay = RawProps.RawDouble(pm, SessionTimeOfDay);
            if (sessionTimeOfDay.HasValue)
                status.SessionClock = (int)sessionTimeOfDay.Value;

            ApplyWeather(pm, status, sessionTimeOfDay);

            int? laps = RawProps.RawInt(pm, SessionLaps);
            // A zero or negative lap count is stored as null, which reaches the telemetry packet
            // as "no lap total".
            _cachedLapsTotal = laps.HasValue && laps.Value > 0 ? laps : (int?)null;

            double? sessionTimeSec = RawProps.RawDouble(pm, SessionTime);
            // Only values in (0, 24 h] are accepted, truncated to whole seconds: 5400.7 becomes
            // 5400, while 0 or anything above 86400 becomes null.
            status.SessionDurationS = (sessionTimeSec.HasValue &&
                sessionTimeSec.Value > 0.0 && sessionTimeSec.Value <= 24.0 * 3600.0)
                ? (int?)sessionTimeSec.Value : null;

            // Cached for steering normalization. When it is null or zero, EnrichTelemetry leaves
            // Steer unset.
            _cachedAngleMax = RawProps.RawDouble(pm, SteeringWheelAngleMax);

            // The pit compound is read once here and shared by the tyre cache and the pit menu.
            string pitCompound = ReadPitCompound(pm);
            UpdateTyreCache(pm, data, pitCompound);
            UpdatePitService(pm, pitCompound);
        }

        public void EnrichTelemetry(PluginManager pm, GameData data, TelemetryPacket tel)
        {
            double? steeringWheelAngle = RawProps.RawDouble(pm, SteeringWheelAngle);
            if (steeringWheelAngle.HasValue && _cachedAngleMax.HasValue && _cachedAngleMax.Value > 0.0)
            {
                // The angle is negated and divided by the lock, then clamped to [-1, 1] for angles
                // past the lock. For example, 2.0 rad with a max of 4.0 gives -0.5.
                double normalized = -steeringWheelAngle.Value / _cachedAngleMax.Value;
                if (normalized > 1.0) normalized = 1.0;
                else if (normalized < -1.0) normalized = -1.0;
                tel.Steer = (float)normalized;
            }

            // Always assigned, including null, so a session without a lap count clears the total.
            tel.LapsTotal = _cachedLapsTotal;

            // The tyre fields are assigned only once a value has been cached; until then the
            // packet's fields are left as they are.
            if (_cachedTyreType.HasValue)
                tel.TyreType = _cachedTyreType;
            if (_cachedTyreCompound != null)
                tel.TyreCompound = _cachedTyreCompound;

            tel.PitMenu.CopyFrom(_pitMenu);
            tel.PitRepairs.CopyFrom(_pitRepairs);
        }

        /// iRating and licence per car, plus per-class strength of field,
        /// into the leaderboard builder.
        public void EnrichLeaderboard(PluginManager pm, GameData data, LeaderboardBuilder builder)
        {
            // Returns before anything is cleared, so when there are no opponents the builder keeps
            // its previous ratings and SoF.
            StatusDataBase nd = data.NewData;
            if (nd == null || nd.Opponents == null)
                return;

            // Cleared on every pass, so cars or classes that have left the field keep no stale
            // rating or SoF.
            builder.ClearAllClassSof();
            builder.ClearAllRatings();
            _sofClassCount = 0;

            bool haveLicences = PrepareLicences(pm, nd, builder);

            int ratingsResolved = 0, licencesResolved = 0, carsTotal = 0;
            List<Opponent> opps = nd.Opponents;
            for (int n = opps.Count, i = 0; i < n; i++)
            {
                Opponent o = opps[i];
                if (o == null) continue;

                double? iRating = o.IRacing_IRating;
                // The rating is rounded to the nearest integer (1523.6 becomes 1524). A missing,
                // negative or implausibly large value becomes -1, meaning absent.
                int iR = iRating.HasValue && iRating.Value >= 0.0 && iRating.Value < 1e7 ? (int)Math.Round(iRating.Value) : -1;

                int licenceLetter = -1;
                byte licClass;
                // Licences are matched by driver name. The value stays -1 when licences are
                // unavailable or the name is not found.
                if (haveLicences && _licences.TryGet(o.Name, out licClass)) licenceLetter = licClass;

                // Cars with neither a rating nor a licence are not sent and are not counted in the
                // log totals.
                if (iR >= 0 || licenceLetter >= 0)
                {
                    carsTotal++;
                    if (iR >= 0) ratingsResolved++;
                    if (licenceLetter >= 0) licencesResolved++;
                    builder.SetCarRating(LeaderboardBuilder.CarKeyFor(o.Id, o.CarNumber), iR, licenceLetter);
                }

                // The unrounded rating feeds the SoF, and ratings of 1 or below are left out of
                // it, although such a car can still get its rating set above.
                if (iRating.HasValue && !(iRating.Value <= 1.0))
                    AccumulateSof(LeaderboardBuilder.ClassKeyFor(o.CarClassID, o.CarClass), iRating.Value);
            }

            // SoF = -1600/ln2 · ln(mean of 2^(-iR/1600)). For ratings 1600 and 3200 the terms are
            // 0.5 and 0.25, their mean is 0.375, ln(0.375) ≈ -0.981, and the SoF is ≈ 2264.
            // Identical ratings give back that same rating. A class with fewer than two rated cars
            // gets no SoF.
            for (int c = 0; c < _sofClassCount; c++)
            {
                if (_sofCount[c] < 2) continue;
                double meanExp = _sofExpSum[c] / _sofCount[c];
                int sof = (int)Math.Round(-SofIRatingScale / SofLn2 * Math.Log(meanExp));
                builder.SetClassSof(_sofClassKeys[c], sof);
            }

            // Diagnostic: logs once per session, as soon as licences are
            // known or after RatingLogAfterPasses sweeps.
            _ratingPasses++;
            // Logging needs at least one car with data, plus either some licences loaded or 30
            // passes within the current epoch. After it logs, it stays silent until the epoch
            // changes.
            if (!_ratingLogged && carsTotal > 0)
            {
                if (_licences.Count > 0 || _ratingPasses >= RatingLogAfterPasses)
                {
                    _ratingLogged = true;
                    Current.Info("DorriVio: rating: " + ratingsResolved + " iRatings, "
                                 + licencesResolved + " licences resolved on " + carsTotal + " cars");
                }
            }
        }

        private bool PrepareLicences(PluginManager pm, StatusDataBase nd, LeaderboardBuilder builder)
        {
            // A new session epoch re-enables licence reading after an earlier failure and restarts
            // the one-time diagnostic.
            if (_ratingEpoch != builder.SessionEpoch)
            {
                _ratingEpoch = builder.SessionEpoch;
                _licencesFailed = false;
                _ratingLogged = false;
                _ratingPasses = 0;
            }
            // After one exception, licence lookups stay off for the rest of the epoch, and only
            // iRatings are written.
            if (_licencesFailed) return false;
            try
            {
                // The Drivers list first, the raw data object as fallback.
                if (_licences.ReadDrivers(pm.GetPropertyValue(DriversProperty)))
                    return true;
                // Used only when the Drivers property could not be read; the result tells the
                // caller whether licence lookups are usable.
                return _licences.ReadFromRawObject(nd.GetRawDataObject());
            }
            catch (Exception e)
            {
                _licencesFailed = true;
                Current.Warn("DorriVio: iRacing licence lookup failed, iRating only for the rest of the session: " + e.Message);
                return false;
            }
        }

        private void AccumulateSof(string classKey, double iRating)
        {
            // A linear search over at most eight slots, with an ordinal comparison of class keys.
            int idx = -1;
            for (int i = 0; i < _sofClassCount; i++)
            {
                if (string.Equals(_sofClassKeys[i], classKey, StringComparison.Ordinal))
                {
                    idx = i;
                    break;
                }
            }
            if (idx < 0)
            {
                // A class beyond the eighth distinct one is dropped without notice.
                if (_sofClassCount >= MaxSofClasses)
                    return;
                idx = _sofClassCount;
                _sofClassKeys[idx] = classKey;
                _sofExpSum[idx] = 0.0;
                _sofCount[idx] = 0;
                _sofClassCount++;
            }
            // Math.Exp(-iR·ln2/1600) equals 2^(-iR/1600); for example, 3200 contributes 0.25.
            _sofExpSum[idx] += Math.Exp(-iRating / SofIRatingScale * SofLn2);
            _sofCount[idx]++;
        }

        private void ApplyWeather(PluginManager pm, StatusPacket status, double? sessionTimeOfDay)
        {
            byte? condition = null;

            int? skies = RawProps.RawInt(pm, Skies);
            // Only sky values 0 to 3 are used directly as the condition. Any other value leaves it
            // null unless precipitation sets it.
            if (skies.HasValue && skies.Value >= 0 && skies.Value <= 3)
                condition = (byte)skies.Value;

            double? precipitation = RawProps.RawDouble(pm, Precipitation);
            float? rainPct = null;
            if (precipitation.HasValue)
            {
                double p = precipitation.Value;
                rainPct = (float)(p * 100.0);
                // Precipitation overrides the sky value. For example, 0.5 gives rainPct 50 and
                // condition 5, while exactly 0 keeps the sky condition.
                if (p > 0.7) condition = 6;
                else if (p > 0.3) condition = 5;
                else if (p > 0.0) condition = 4;
            }

            // iRacing SessionTimeOfDay is seconds past local midnight;
            // SimHub exposes it unscaled. Day/night: 06:00-20:00 day.
            bool? isNight = null;
            if (sessionTimeOfDay.HasValue)
            {
                // The modulo folds times past midnight back into one day, and the next line fixes
                // negative values. For example, 75600 s becomes hour 21.0, which is night; exactly
                // 20.0 still counts as day.
                double hour = (sessionTimeOfDay.Value / 3600.0) % 24.0;
                if (hour < 0.0) hour += 24.0;
                isNight = hour < 6.0 || hour > 20.0;
            }

            // iRacing TrackWetness: 1 dry, 2 mostly dry, 3 very lightly
            // wet, 4 lightly wet, 5 moderately wet, 6 very wet, 7
            // extremely wet.
            byte? trackState = null;
            int? wetness = RawProps.RawInt(pm, TrackWetness);
            if (wetness.HasValue)
            {
                // A wetness of 0, a negative value or a missing read leaves trackState null.
                if (wetness.Value == 1) trackState = 0;
                else if (wetness.Value == 2 || wetness.Value == 3) trackState = 1;
                else if (wetness.Value == 4 || wetness.Value == 5) trackState = 2;
                else if (wetness.Value >= 6) trackState = 3;
            }

            double? windVel = RawProps.RawDouble(pm, WindVel);
            // Multiplying by 3.6 converts metres per second to km/h, so 5 becomes 18.
            float? windKmh = windVel.HasValue ? (float?)(windVel.Value * 3.6) : null;

            float? windDirDeg = null;
            double? windRad = RawProps.RawDouble(pm, WindDir);
            if (windRad.HasValue)
                windDirDeg = (float)NormalizeDegrees(windRad.Value * (180.0 / Math.PI));

            // When nothing was read, status.Weather is left untouched. Otherwise all six fields
            // are replaced together, so a missing read becomes null rather than keeping an older
            // value.
            if (condition.HasValue || isNight.HasValue || trackState.HasValue || rainPct.HasValue || windKmh.HasValue || windDirDeg.HasValue)
            {
                _weatherInfo.Condition = condition;
                _weatherInfo.IsNight = isNight;
                _weatherInfo.TrackState = trackState;
                _weatherInfo.RainPct = rainPct;
                _weatherInfo.WindKmh = windKmh;
                _weatherInfo.WindDirDeg = windDirDeg;
                _weatherInfo.Forecast = null;
                status.Weather = _weatherInfo;
            }
        }

        private static double NormalizeDegrees(double deg)
        {
            // C#'s % keeps the sign of the dividend, so negatives need the extra 360: -90 becomes
            // 270, and 370 becomes 10.
            deg %= 360.0;
            if (deg < 0.0) deg += 360.0;
            return deg;
        }

        private void UpdateTyreCache(PluginManager pm, GameData data, string pitCompound)
        {
            bool? weatherDeclaredWet = RawProps.RawBool(pm, WeatherDeclaredWet);

            // The compound selected in the pit menu takes precedence over the compound on the
            // player's front tyres.
            string compound = pitCompound ?? GameDataMapper.PlayerFrontTyreCompound(data);
            bool isWet = weatherDeclaredWet.HasValue && weatherDeclaredWet.Value;
            // A compound name containing "WET", in any case, counts as wet even when the weather
            // is not declared wet.
            if (!isWet && compound != null && compound.IndexOf("WET", StringComparison.OrdinalIgnoreCase) >= 0)
                isWet = true;

            // When neither input was read, both caches keep their previous values. Otherwise the
            // compound may become null while the type is still set.
            if (compound != null || weatherDeclaredWet.HasValue)
            {
                _cachedTyreCompound = compound;
                // Type 2 means wet and 1 means dry.
                _cachedTyreType = (byte)(isWet ? 2 : 1);
            }
        }

        public bool TryGetXY(PluginManager pm, GameData data, out double x, out double y)
        {
            double? vx = RawProps.RawDouble(pm, VelocityX);
            double? vy = RawProps.RawDouble(pm, VelocityY);
            double? yaw = RawProps.RawDouble(pm, YawNorth);

            // Missing or non-finite inputs return the last position with false. The stopwatch is
            // not restarted, so the next valid step measures from the last good call, still capped
            // at MaxDtSeconds.
            if (!vx.HasValue || !vy.HasValue || !yaw.HasValue ||
                !IsFinite(vx.Value) || !IsFinite(vy.Value) || !IsFinite(yaw.Value))
            {
                x = _trackX;
                y = _trackY;
                return false;
            }

            double dt;
            // The first call after a start or reset integrates nothing; it only starts the step
            // clock.
            if (!_trackStarted)
            {
                dt = 0.0;
                _trackStarted = true;
            }
            else
            {
                dt = _trackDtWatch.Elapsed.TotalSeconds;
                if (dt < 0.0)
                    dt = 0.0;
                else if (dt > MaxDtSeconds)
                    dt = MaxDtSeconds;
            }
            // Restarted after reading, so each step measures the time since the previous valid
            // call.
            _trackDtWatch.Restart();

            double cosYaw = Math.Cos(yaw.Value);
            double sinYaw = Math.Sin(yaw.Value);
            // Rotates (vx, vy) by the yaw into the track frame and scales by dt. For example, vx
            // 50, vy 0, yaw 0 and dt 0.1 give dx 5 and dy 0; with yaw π/2 they give dy 5 instead.
            double dx = (vx.Value * cosYaw - vy.Value * sinYaw) * dt;
            double dy = (vx.Value * sinYaw + vy.Value * cosYaw) * dt;

            double newX = _trackX + dx;
            double newY = _trackY + dy;
            // A sum that overflows to infinity is rejected, and the stored position is kept.
            if (!IsFinite(newX) || !IsFinite(newY))
            {
                x = _trackX;
                y = _trackY;
                return false;
            }

            _trackX = newX;
            _trackY = newY;
            x = _trackX;
            y = _trackY;
            return true;
        }

        private static bool IsFinite(double v)
        {
            return !double.IsNaN(v) && !double.IsInfinity(v);
        }

        /// <summary>
        /// After a reset, the next TryGetXY call starts again from the origin with a zero step.
        /// </summary>
        public void ResetTrackRecording()
        {
            _trackX = 0.0;
            _trackY = 0.0;
            _trackStarted = false;
            _trackDtWatch.Reset();
        }

        public bool EstimatesPosition { get { return true; } }
        public bool CountsPitStops { get { return false; } }
        public bool MirrorY { get { return false; } }

        // PitSvTireCompound is a zero-based index into the DriverTires
        // list; the compound is read from DriverTires{N}.TireCompoundType
        // with N = index + 1. The property name is rebuilt only when the
        // index changes.
        private string ReadPitCompound(PluginManager pm)
        {
            int? idx = RawProps.RawInt(pm, PitSvTireCompound);
            if (!idx.HasValue)
                return null;

            // The zero-based pit index becomes a 1-based two-digit name: index 0 gives
            // DriverTires01, and index 12 gives DriverTires13.
            int n = idx.Value + 1;
            if (n != _cachedDriverTiresN)
            {
                _cachedDriverTiresN = n;
                _cachedDriverTiresPropertyName = DriverTiresPrefix
                    + n.ToString("00", CultureInfo.InvariantCulture) + TireCompoundTypeSuffix;
            }

            string compound = RawProps.RawString(pm, _cachedDriverTiresPropertyName);
            // An empty or missing name yields null, which makes UpdateTyreCache fall back to the
            // fitted front compound. Non-empty names are upper-cased.
            return string.IsNullOrEmpty(compound) ? null : compound.ToUpperInvariant();
        }

        // Pit menu and repairs, each decoded from its raw properties.
        private void UpdatePitService(PluginManager pm, string pitCompound)
        {
            DecodePitMenu(RawProps.RawInt(pm, PitSvFlags),
                RawProps.RawDouble(pm, PitSvFuel), RawProps.RawDouble(pm, PitSvLFP),
                RawProps.RawDouble(pm, PitSvRFP), RawProps.RawDouble(pm, PitSvLRP),
                RawProps.RawDouble(pm, PitSvRRP), pitCompound, _pitMenu);

            DecodePitRepairs(RawProps.RawDouble(pm, PitRepairLeft),
                RawProps.RawDouble(pm, PitOptRepairLeft),
                RawProps.RawInt(pm, FastRepairAvailable),
                RawProps.RawInt(pm, FastRepairUsed), _pitRepairs);
        }

        /// PitSvFlags decode. Pressures kPa -> bar (/100); zero fuel is
        /// kept, NaN or negative fuel is dropped.
        internal static void DecodePitMenu(int? flags, double? fuelL, double? lfKpa,
            double? rfKpa, double? lrKpa, double? rrKpa, string compound,
            TelemetryPacket.PitMenuInfo into)
        {
            // Clearing first means any field not supplied this call ends up absent instead of
            // keeping the last call's value. The self-test's all-null case checks this.
            into.Clear();
            if (flags.HasValue)
            {
                int f = flags.Value;
                // For example, 95 (0x5F) sets all four tyre changes, fuel fill and fast repair.
                // The 0x20 tear-off bit has no field in the menu.
                into.TyreChange[0] = (f & PitSvLFTireChange) != 0;
                into.TyreChange[1] = (f & PitSvRFTireChange) != 0;
                into.TyreChange[2] = (f & PitSvLRTireChange) != 0;
                into.TyreChange[3] = (f & PitSvRRTireChange) != 0;
                into.FuelFill = (f & PitSvFuelFill) != 0;
                into.FastRepair = (f & PitSvFastRepair) != 0;
            }
            // Zero fuel is kept as 0, unlike zero pressures, which become null.
            if (fuelL.HasValue && IsFinite(fuelL.Value) && fuelL.Value >= 0.0)
                into.FuelL = (float)fuelL.Value;
            into.PressureBar[0] = KpaToBar(lfKpa);
            into.PressureBar[1] = KpaToBar(rfKpa);
            into.PressureBar[2] = KpaToBar(lrKpa);
            into.PressureBar[3] = KpaToBar(rrKpa);
            into.Compound = compound;
            // Called after every field is set; the self-test expects Present to be false when
            // nothing was supplied.
            into.UpdatePresent();
        }

        /// Repair times and fast-repair counts; invalid reads stay absent.
        internal static void DecodePitRepairs(double? repairS, double? optRepairS,
            int? fastAvailable, int? fastUsed, TelemetryPacket.PitRepairsInfo into)
        {
            into.Clear();
            if (repairS.HasValue && IsFinite(repairS.Value) && repairS.Value >= 0.0)
                into.RepairS = (float)repairS.Value;
            if (optRepairS.HasValue && IsFinite(optRepairS.Value) && optRepairS.Value >= 0.0)
                into.OptRepairS = (float)optRepairS.Value;
            // Negative counts are dropped, while zero is kept as a real count.
            if (fastAvailable.HasValue && fastAvailable.Value >= 0)
                into.FastRepairAvailable = fastAvailable.Value;
            if (fastUsed.HasValue && fastUsed.Value >= 0)
                into.FastRepairUsed = fastUsed.Value;
            into.UpdatePresent();
        }

        private static float? KpaToBar(double? kpa)
        {
            // Zero, negative, NaN and infinite pressures all become null. Otherwise kPa is divided
            // by 100, so 172.4 becomes 1.724 bar.
            if (!kpa.HasValue || !IsFinite(kpa.Value) || kpa.Value <= 0.0)
                return null;
            return (float)(kpa.Value / 100.0);
        }

        // Decode pins: bit masks, kPa/100, zero fuel, the NaN/negative
        // filter, the empty-map omit, and the wire bytes.
        internal static bool SelfTest()
        {
            // The checks run in order on reused objects, so each decode must fully overwrite the
            // previous one.
            TelemetryPacket.PitMenuInfo m = new TelemetryPacket.PitMenuInfo();
            DecodePitMenu(95, 40.0, 172.4, 172.4, 165.5, 165.5, "MEDIUM", m);
            if (!m.Present || m.TyreChange[0] != true ||
                m.TyreChange[1] != true || m.TyreChange[2] != true || m.TyreChange[3] != true ||
                m.FuelFill != true || m.FastRepair != true ||
                m.FuelL != 40f || m.Compound != "MEDIUM")
                return Fail("0x5F flags");
            if (!Near(m.PressureBar[0], 1.724f) || !Near(m.PressureBar[2], 1.655f))
                return Fail("kPa -> bar");
            // 37 is 0x25: the left-front, left-rear and tear-off bits. Because flags are present,
            // fuel fill and fast repair read false rather than null.
            DecodePitMenu(37, 0.0, 0.0, null, double.NaN, -1.0, null, m);
            if (m.TyreChange[0] != true || m.TyreChange[1] != false || m.TyreChange[2] != true ||
                m.TyreChange[3] != false || m.FuelFill != false || m.FastRepair != false ||
                m.FuelL != 0f)
                return Fail("0x25 flags");
            if (m.PressureBar[0] != null || m.PressureBar[1] != null ||
                m.PressureBar[2] != null || m.PressureBar[3] != null)
                return Fail("zero / absent / NaN / negative pressures must be nil");
            // With flags absent, the tyre-change and fuel-fill entries must come back null, which
            // proves Clear wiped the previous decode.
            DecodePitMenu(null, null, null, null, null, null, null, m);
            if (m.Present || m.TyreChange[0] != null || m.FuelFill != null)
                return Fail("absent reads must leave the map absent");

            TelemetryPacket.PitRepairsInfo r = new TelemetryPacket.PitRepairsInfo();
            DecodePitRepairs(45.5, 12.0, 1, 0, r);
            if (!r.Present || r.RepairS != 45.5f || r.OptRepairS != 12f ||
                r.FastRepairAvailable != 1 || r.FastRepairUsed != 0)
                return Fail("repairs");
            // Every input here is invalid, so nothing is set and Present must be false.
            DecodePitRepairs(-1.0, double.PositiveInfinity, -1, null, r);
            if (r.Present)
                return Fail("invalid repair reads must leave the map absent");
            // Decodes again with the optional repair time absent, to set up the wire-byte
            // comparison below.
            DecodePitRepairs(45.5, null, 1, 0, r);

            // The serialized output must match these fixed byte sequences exactly, length
            // included.
            MsgPackWriter w = new MsgPackWriter();
            r.Serialize(w);
            byte[] expRepair = { 0x83, 0x01, 0xCA, 0x42, 0x36, 0x00, 0x00, 0x03, 0x01, 0x04, 0x00 };
            if (!SameBytes(w, expRepair)) return Fail("pit_repairs wire bytes");

            DecodePitMenu(0x05, null, null, null, null, null, null, m);
            w.Reset();
            m.Serialize(w);
            byte[] expMenu = { 0x83, 0x02, 0x94, 0xC3, 0xC2, 0xC3, 0xC2, 0x03, 0xC2, 0x04, 0xC2 };
            if (!SameBytes(w, expMenu)) return Fail("pit_menu wire bytes");

            // A cleared packet must serialize to a 3-byte buffer starting with 0x81. After the
            // repairs are copied in, the first byte must become 0x82 and the fourth 0x52.
            TelemetryPacket tel = new TelemetryPacket();
            tel.Clear();
            w.Reset();
            tel.Serialize(w, 0);
            if (w.Length != 3 || w.Buffer[0] != 0x81)
                return Fail("empty Telemetry must carry ts_ms only");
            tel.PitRepairs.CopyFrom(r);
            w.Reset();
            tel.Serialize(w, 0);
            // && binds tighter than ||, so Fail runs only when a byte check fails; it logs and
            // returns false.
            return w.Buffer[0] == 0x82 && w.Buffer[3] == 0x52 || Fail("Telemetry key 82 missing");
        }

        private static bool Near(float? v, float expected)
        {
            // A tolerance of 0.0001 absorbs float rounding in the kPa/100 conversion.
            return v.HasValue && Math.Abs(v.Value - expected) < 0.0001f;
        }

        private static bool SameBytes(MsgPackWriter w, byte[] expected)
        {
            // Lengths are compared first, so a shorter or longer buffer fails before any byte is
            // read.
            if (w.Length != expected.Length) return false;
            for (int i = 0; i < expected.Length; i++)
                if (w.Buffer[i] != expected[i]) return false;
            return true;
        }

        private static bool Fail(string what)
        {
            // Returns false so a failing check can be written as "return Fail(...)".
            Current.Error("DorriVio: IRacingAdapter self-test failed: " + what);
            return false;
        }
    }
}
