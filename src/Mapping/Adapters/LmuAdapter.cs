/*
 * Fills the status, telemetry and leaderboard packets for Le Mans Ultimate from raw SimHub
 * properties and the raw scoring object, adding to what the packets already hold. EnrichStatus
 * must run before EnrichTelemetry in each frame: it detects session changes, derives session times
 * and weather, and caches the lap total and front tyre type that EnrichTelemetry copies. Tyre
 * temperatures come from three inner-layer zones per wheel, read at a throttled rate and passed
 * through TyreTempSession, which picks a source once per session. EnrichLeaderboard rebuilds
 * penalties and finish status on every call from a chain of per-car sources. SelfTest checks the
 * name table, the mean and the session state machine.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Globalization;
using System.Reflection;
using DorriVio.Packets;
using GameReaderCommon;
using SimHub.Plugins;

namespace DorriVio.Mapping.Adapters
{
    // Reads raw DataCorePlugin.GameRawData.* properties for Le Mans Ultimate.
    internal sealed class LmuAdapter : IGameAdapter
    {
        // mScoringInfo
        private const string ScoringPrefix = "DataCorePlugin.GameRawData.Scoring.mScoringInfo.";
        /// <summary>
        /// Each scoring key is this prefix plus a member name. Every RawProps read returns a
        /// nullable, and every caller below checks HasValue before using the value.
        /// </summary>
        private const string Raining = ScoringPrefix + "mRaining";
        private const string DarkCloud = ScoringPrefix + "mDarkCloud";
        private const string AvgPathWetness = ScoringPrefix + "mAvgPathWetness";
        private const string WindX = ScoringPrefix + "mWind.x";
        private const string WindY = ScoringPrefix + "mWind.y";
        private const string EndEt = ScoringPrefix + "mEndET";
        private const string CurrentEt = ScoringPrefix + "mCurrentET";
        private const string MaxLaps = ScoringPrefix + "mMaxLaps";
        private const string GamePhase = ScoringPrefix + "mGamePhase";
        /// <summary>
        /// Together with GameData.SessionId, this value forms the session key compared by
        /// UpdateSessionKey; a change in either one counts as a new session.
        /// </summary>
        private const string SessionNumber = ScoringPrefix + "mSession";
        /// <summary>
        /// Caps how many rows of the raw mVehicles array are scanned, because the array can be
        /// longer than the number of cars in use.
        /// </summary>
        private const string NumVehicles = ScoringPrefix + "mNumVehicles";

        // mGamePhase value of the green flag: the session clock begins here.
        private const int GamePhaseGreen = 5;

        /// <summary>
        /// Used twice: ReadTimeOfDay reduces mTimeOfDay modulo this value, and
        /// UpdateSessionDuration rejects any green-flag duration longer than one day.
        /// </summary>
        private const double SecondsPerDay = 86400.0;

        // mTimeOfDay lives in the native block, in seconds; it is reduced modulo one day.
        private const string TimeOfDay = "DataCorePlugin.GameRawData.LMUNativeTelemetry.scoring.scoringInfo.mTimeOfDay";

        /// <summary>
        /// The steering value is clamped before use, and the class is written only when the status
        /// packet has no class yet.
        /// </summary>
        private const string PlayerNativePrefix = "DataCorePlugin.GameRawData.PlayerNativeTelemetry.";
        private const string UnfilteredSteering = PlayerNativePrefix + "mUnfilteredSteering";
        private const string VehicleClass = PlayerNativePrefix + "mVehicleClass";

        // Player penalties and finish status from the native participant struct.
        private const string PlayerPenalties = "DataCorePlugin.GameRawData.PlayerNativeScoring.mNumPenalties";
        /// <summary>
        /// Both player keys are read with pm.GetPropertyValue and BoxedInteger, so a value counts
        /// only when its boxed type is a small integer or a bool.
        /// </summary>
        private const string PlayerFinishStatus = "DataCorePlugin.GameRawData.PlayerNativeScoring.mFinishStatus";

        // A lap count at or above this value is LMU's unlimited-laps sentinel, not a real session length.
        private const int UnlimitedLapsThreshold = 1000000;

        // Lap total cached during EnrichStatus so EnrichTelemetry can copy it without re-reading the sentinel.
        private int? _cachedLapsTotal;

        // Front tyre type is read in EnrichStatus and reused in EnrichTelemetry.
        private byte? _cachedTyreType;

        // Session change detection for the green-flag clock and the per-session penalty caches.
        private bool _sessionKeyKnown;
        /// <summary>
        /// The last seen GameData.SessionId, or Guid.Empty when data was null.
        /// </summary>
        private Guid _sessionId;
        /// <summary>
        /// The last seen mSession value. It is null when the property could not be read, and null
        /// compares equal to null in the key check.
        /// </summary>
        private int? _sessionNumber;
        /// <summary>
        /// The previous mGamePhase. It is needed to see the rise to green and to keep restarting
        /// the pit stop count before green.
        /// </summary>
        private int? _lastGamePhase;
        /// <summary>
        /// The event time at which the phase was first seen rising to green in this session. It is
        /// null before green, or when the adapter joined a session that was already green.
        /// </summary>
        private double? _greenEt;
        /// <summary>
        /// One instance is reused for every call and assigned by reference to status.Weather, so
        /// its fields change on the next call that writes weather.
        /// </summary>
        private readonly StatusPacket.WeatherInfo _weatherInfo = new StatusPacket.WeatherInfo();

        // UpdateSessionKey sets this flag on any session change (mSession or SessionId); the
        // next EnrichLeaderboard call consumes it and restarts the pit stop count.
        private bool _pitCountSessionChanged;

        private const bool TyreTempFromCarcass = false;

        /// <summary>
        /// Appears only in log messages, so the logs name the channel being used.
        /// </summary>
        private const string TyreTempSourceLabel = "inner layer (mean of 3 zones)";

        /// <summary>
        /// A tyre number from 1 to 4 is appended to this prefix, giving mWheels01 to mWheels04.
        /// </summary>
        private const string WheelsPrefix = "DataCorePlugin.GameRawData.CurrentPlayerTelemetry.mWheels0";
        private const int WheelCount = 4;

        /// <summary>
        /// Minimum gap between two rounds of twelve property reads, which allows at most five
        /// rounds per second.
        /// </summary>
        private const long TyreTempIntervalMs = 200;
        /// <summary>
        /// How long the last good inner reading stays in the packet after reads stop succeeding. At
        /// the hold age or beyond, the temperatures become null.
        /// </summary>
        private const long TyreTempHoldMs = 1000;
        /// <summary>
        /// How long a session must report the inner properties as fully absent before the surface
        /// channel is chosen.
        /// </summary>
        private const long TyreTempDecideSurfaceAfterMs = 10000;
        /// <summary>
        /// Subtracted from each kelvin value to get Celsius. For example, 348.38 K becomes 75.23 C.
        /// </summary>
        private const double KelvinToCelsius = 273.15;

        // The mean of the three inner-layer zone readings is the tyre temperature sent on.
        private static readonly string[] TyreTempFields =
        {
            "mTireInnerLayerTemperature01",
            "mTireInnerLayerTemperature02",
            "mTireInnerLayerTemperature03",
        };

        /// <summary>
        /// Static initializers run in textual order, so TyreTempFields is already set when
        /// BuildTyreTempNames runs. Moving this line above that array would make the builder read a
        /// null array.
        /// </summary>
        private static readonly string[] TyreTempNames = BuildTyreTempNames();
        /// <summary>
        /// Each reader handles one member name and caches the lookup per runtime type, so repeated
        /// passes over the same row types avoid a new reflection search.
        /// </summary>
        private readonly MemberReader _penaltiesMember = new MemberReader("mNumPenalties");
        private readonly MemberReader _placeMember = new MemberReader("mPlace");
        private readonly MemberReader _isPlayerMember = new MemberReader("mIsPlayer");
        private readonly MemberReader _scoringMember = new MemberReader("Scoring");
        private readonly MemberReader _vehiclesMember = new MemberReader("mVehicles");
        private const int MaxPlace = 255;
        /// <summary>
        /// Penalties indexed by race place 1..255. A slot is read only when _rowsByPlace marks it
        /// as written exactly once in the current pass, so stale values from older passes are never
        /// used.
        /// </summary>
        private readonly int[] _penaltiesByPlace = new int[MaxPlace + 1]; // index 0 unused
        /// <summary>
        /// Counts of rows per place, capped at 2, so that a place claimed by more than one row can
        /// be told apart and skipped.
        /// </summary>
        private readonly byte[] _rowsByPlace = new byte[MaxPlace + 1];     // index 0 unused
        /// <summary>
        /// Times one penalty pass. The timing appears only in the one-time source log.
        /// </summary>
        private readonly Stopwatch _penaltyPassWatch = new Stopwatch();

        // Per-car penalty source, as logged once per session.
        private const int PenaltySourceNone = 1, PenaltySourceExtraData = 2, PenaltySourceRawScoring = 3;
        private bool _perCarPenaltiesFailed; // per-car reads disabled for the session once an exception escapes.
        private int _loggedPenaltySources;    // one bit per PenaltySource value, logged once per session.

        // Trust order per EnrichLeaderboard call: Opponent.ExtraData, then GetRawDataObject().Scoring.mVehicles joined on
        // mPlace, then PlayerNativeScoring.mNumPenalties for the player only.

        public LmuAdapter()
        {
        }

        /// <summary>
        /// Called once per status update. The lap total and tyre type it caches are what
        /// EnrichTelemetry copies, so a telemetry packet built before any status call gets neither
        /// value.
        /// </summary>
        public void EnrichStatus(PluginManager pm, GameData data, StatusPacket status)
        {
            // Runs first so that any session change has already cleared the green-flag event time
            // and the last phase before UpdateSessionDuration reads them.
            UpdateSessionKey(pm, data);

            // Remaining session time: delta of event-time members.
            double? endEt = RawProps.RawDouble(pm, EndEt);
            double? currentEt = RawProps.RawDouble(pm, CurrentEt);
            if (!status.SessionTimeLeftS.HasValue && endEt.HasValue && currentEt.HasValue)
            {
                // The difference is truncated toward zero. For example, end 3600 and current
                // 1234.7 give 2365. A zero or negative result leaves the field unset, and a value
                // already supplied by another source is kept.
                int remaining = (int)(endEt.Value - currentEt.Value);
                if (remaining > 0) status.SessionTimeLeftS = remaining;
            }

            // Always assigned, so it becomes null whenever no green-flag time is known.
            status.SessionDurationS = UpdateSessionDuration(pm, endEt, currentEt);

            double? tod = ReadTimeOfDay(pm);
            // Seconds since midnight, truncated. For example, 45296.7 becomes 45296, which is
            // 12:34:56.
            if (tod.HasValue) status.SessionClock = (int)tod.Value;

            // Receives the same reduced time of day, which decides whether it is night.
            ApplyWeather(pm, status, tod);

            // Lap total, with the sentinel guard.
            int? maxLaps = RawProps.RawInt(pm, MaxLaps);
            // A real limit such as 24 is cached as 24. A value of 0, a negative value, or 1000000
            // and above caches null, and EnrichTelemetry then leaves LapsTotal alone.
            _cachedLapsTotal = (maxLaps.HasValue && maxLaps.Value > 0 && maxLaps.Value < UnlimitedLapsThreshold)
                ? maxLaps
                : (int?)null;

            // Car class.
            if (string.IsNullOrEmpty(status.CarClass))
            {
                string cls = RawProps.RawString(pm, VehicleClass);
                if (!string.IsNullOrEmpty(cls)) status.CarClass = cls;
            }

            // Player car model and front-tyre type.
            string carModel = CarNameTable.ModelOf(data != null && data.NewData != null
                ? GameDataMapper.FindPlayer(data.NewData)
                : null);
            // A null model leaves any existing CarModel as it is.
            if (carModel != null) status.CarModel = carModel;

            string frontCompound = GameDataMapper.PlayerFrontTyreCompound(data);
            // A compound whose name starts with W in either case gives wet (2), and any other
            // non-null compound gives dry (1). A null compound keeps the previous cached value.
            if (frontCompound != null)
                _cachedTyreType = frontCompound.IndexOf("W", StringComparison.OrdinalIgnoreCase) == 0
                    ? (byte)2 : (byte)1; // 2 = wet, 1 = dry.
        }

        /// <summary>
        /// Adds the clamped steering, the values cached by EnrichStatus and the tyre temperatures
        /// to a telemetry packet.
        /// </summary>
        public void EnrichTelemetry(PluginManager pm, GameData data, TelemetryPacket tel)
        {
            // Unfiltered steering from the native telemetry struct, clamped to -1.0..+1.0.
            double? steer = RawProps.RawDouble(pm, UnfilteredSteering);
            if (steer.HasValue)
            {
                double s = steer.Value;
                // For example, 1.3 becomes 1.0 and -1.7 becomes -1.0. Values inside the range pass
                // through unchanged.
                if (s > 1.0) s = 1.0; else if (s < -1.0) s = -1.0;
                tel.Steer = (float)s;
            }

            // A null cache leaves whatever the packet already holds.
            if (_cachedLapsTotal.HasValue) tel.LapsTotal = _cachedLapsTotal;
            if (_cachedTyreType.HasValue) tel.TyreType = _cachedTyreType;

            ApplyTyreTemperatures(pm, tel);
        }

        /// <summary>
        /// Starts true so the first call reads at once. UpdateSessionKey sets it again on a session
        /// change so the new session does not wait for the interval.
        /// </summary>
        private bool _tyreTempReadDue = true;
        /// <summary>
        /// Reusable buffer of per-tyre means in Celsius, ordered FL, FR, RL, RR. Only
        /// TyreTempSession.OnRead copies it, and only on a successful read.
        /// </summary>
        private float[] _tyreTempReadC = new float[WheelCount];
        private long _tyreTempLastReadMs;
        private bool _tyreTempFailureLogged;

        /// <summary>
        /// A monotonic clock started with the adapter. All tyre-temperature times, including the
        /// hold and the decision delays, are measured on it.
        /// </summary>
        private readonly Stopwatch _tyreTempClock = Stopwatch.StartNew();
        /// <summary>
        /// One slot per property name, refilled on every read round. A missing property leaves
        /// null, which MeanTyreTempsC reports as absent.
        /// </summary>
        private readonly double?[] _tyreTempKelvins = new double?[TyreTempNames.Length];
        private readonly TyreTempSession _tyreTemps = new TyreTempSession();

        /// <summary>
        /// Builds names tyre-major. For example, index 5 is tyre 1 (FR), zone 3, which is mWheels02
        /// with mTireInnerLayerTemperature03.
        /// </summary>
        private static string[] BuildTyreTempNames()
        {
            // Zones per tyre (FL=0, FR=1, RL=2, RR=3) flattened tyre-major.
            string[] names = new string[WheelCount * TyreTempFields.Length];
            for (int tyre = 0; tyre < WheelCount; tyre++)
                for (int field = 0; field < TyreTempFields.Length; field++)
                    names[tyre * TyreTempFields.Length + field]
                        = WheelsPrefix + (tyre + 1).ToString(CultureInfo.InvariantCulture)
                          + "." + TyreTempFields[field];
            return names;
        }

        /// <summary>
        /// Once the source is Surface, the method returns before reading, so neither the properties
        /// nor tel are touched for the rest of the session.
        /// </summary>
        private void ApplyTyreTemperatures(PluginManager pm, TelemetryPacket tel)
        {
            // Once the session settled on the generic surface channel, it is left untouched.
            if (_tyreTemps.Source == TyreTempSession.Surface)
                return;

            // ApplyTo below runs on every call, not only on read rounds, so the hold expires on
            // time even between reads.
            long now = _tyreTempClock.ElapsedMilliseconds;
            if (_tyreTempReadDue || now - _tyreTempLastReadMs >= TyreTempIntervalMs)
            {
                _tyreTempReadDue = false;
                _tyreTempLastReadMs = now;
                for (int i = 0; i < TyreTempNames.Length; i++)
                    _tyreTempKelvins[i] = RawProps.RawDouble(pm, TyreTempNames[i]);

                // Classifies the round as ok, not simulated or absent. On a failed round the
                // buffer may be partly overwritten, but OnRead copies it only on ok.
                int read = MeanTyreTempsC(_tyreTempKelvins, TyreTempFields.Length, _tyreTempReadC);
                // Captured before OnRead so that the first change from Undecided can be detected
                // and logged exactly once per session.
                bool first = _tyreTemps.Source == TyreTempSession.Undecided;
                _tyreTemps.OnRead(now, read, _tyreTempReadC);
                // The log runs before ApplyTo, so the surface temperatures it prints are the
                // packet's values before this method overwrites them.
                if (first && _tyreTemps.Source != TyreTempSession.Undecided)
                    LogTyreTempSource(tel);
                else if (read != TyreTempSession.ReadOk
                    && _tyreTemps.Source == TyreTempSession.Inner
                    && !_tyreTempFailureLogged)
                {
                    // Set before logging, so the mid-session failure message appears at most once
                    // per session. UpdateSessionKey clears the flag on a new session.
                    _tyreTempFailureLogged = true;
                    SimHub.Logging.Current.Info("DorriVio: LMU tyre temperature (" + TyreTempSourceLabel + ") "
                        + (read == TyreTempSession.ReadAbsent ? "absent" : "not simulated (0 K or out of range)")
                        + " mid-session: last values held up to " + TyreTempHoldMs + " ms, then nil");
                }
            }
            _tyreTemps.ApplyTo(now, tel);
        }

        // Mean per tyre of the zone reads (kelvins, zones flattened tyre-major) in Celsius.
        // Returns ReadOk, ReadNotSimulated (a zone out of the plausible range) or ReadAbsent.
        internal static int MeanTyreTempsC(double?[] kelvins, int fieldsPerWheel, float[] celsius)
        {
            // A shape mismatch counts as absent. For example, twelve kelvins with fieldsPerWheel 1
            // give 12 != 4.
            if (kelvins == null || celsius == null || fieldsPerWheel <= 0
                || kelvins.Length != WheelCount * fieldsPerWheel || celsius.Length < WheelCount)
                return TyreTempSession.ReadAbsent;

            // The null scan covers all zones before any plausibility check, so one missing zone
            // reports absent even if another zone holds 0 K.
            for (int i = 0; i < kelvins.Length; i++)
                if (!kelvins[i].HasValue) return TyreTempSession.ReadAbsent;

            for (int tyre = 0; tyre < WheelCount; tyre++)
            {
                double sum = 0.0;
                for (int field = 0; field < fieldsPerWheel; field++)
                {
                    double k = kelvins[tyre * fieldsPerWheel + field].Value;
                    // The whole round fails at the first implausible zone, converted to Celsius.
                    // NaN, 0 K and 61.7 K all fail here, as the self test checks.
                    if (!GameDataMapper.IsPlausibleTyreTempC(k - KelvinToCelsius))
                        return TyreTempSession.ReadNotSimulated;
                    sum += k;
                }
                // The kelvins are averaged before converting. For example, (348.444 + 348.438 +
                // 348.263) / 3 − 273.15 = 75.23 C.
                celsius[tyre] = (float)(sum / fieldsPerWheel - KelvinToCelsius);
            }
            return TyreTempSession.ReadOk;
        }

        /// <summary>
        /// Writes one line with the chosen source and the time it took to decide. For the inner
        /// source, the line also lists the inner means next to the surface values.
        /// </summary>
        private void LogTyreTempSource(TelemetryPacket tel)
        {
            CultureInfo inv = CultureInfo.InvariantCulture;
            // Tyre order is FL/FR/RL/RR, and a missing value prints as a dash.
            string surface = FormatTemp(tel.Tyres[0].Temp, inv) + "/" + FormatTemp(tel.Tyres[1].Temp, inv) + "/"
                + FormatTemp(tel.Tyres[2].Temp, inv) + "/" + FormatTemp(tel.Tyres[3].Temp, inv) + " C";
            string after = " after " + _tyreTemps.DecidedAfterMs.ToString(inv) + " ms";
            // The surface case is a warning, because the inner properties never appeared during
            // the decision window.
            if (_tyreTemps.Source == TyreTempSession.Surface)
            {
                SimHub.Logging.Current.Warn("DorriVio: LMU tyre temperature source for this session: surface (generic), "
                    + TyreTempSourceLabel + " properties absent" + after + "; surface FL/FR/RL/RR " + surface);
                return;
            }
            SimHub.Logging.Current.Info("DorriVio: LMU tyre temperature source for this session: "
                + TyreTempSourceLabel + after + ", FL/FR/RL/RR "
                + _tyreTempReadC[0].ToString("0.0", inv) + "/" + _tyreTempReadC[1].ToString("0.0", inv) + "/"
                + _tyreTempReadC[2].ToString("0.0", inv) + "/" + _tyreTempReadC[3].ToString("0.0", inv)
                + " C (surface " + surface + ")");
        }

        /// <summary>
        /// Formats with one decimal in the invariant culture, and uses a dash for a missing value.
        /// </summary>
        private static string FormatTemp(float? celsius, CultureInfo inv)
        {
            if (!celsius.HasValue) return "-";
            return celsius.Value.ToString("0.0", inv);
        }

        /// <summary>
        /// Returns true only when all three checks pass. The &amp;&amp; operator stops at the first
        /// failure.
        /// </summary>
        internal static bool SelfTest()
        {
            return SelfTestNames() && SelfTestMean() && SelfTestSession();
        }

        /// <summary>
        /// Compares every generated property name, in order and ordinally, against the expected
        /// tyre-major list.
        /// </summary>
        private static bool SelfTestNames()
        {
            string[] expected =
            {
                "DataCorePlugin.GameRawData.CurrentPlayerTelemetry.mWheels01.mTireInnerLayerTemperature01",
                "DataCorePlugin.GameRawData.CurrentPlayerTelemetry.mWheels01.mTireInnerLayerTemperature02",
                "DataCorePlugin.GameRawData.CurrentPlayerTelemetry.mWheels01.mTireInnerLayerTemperature03",
                "DataCorePlugin.GameRawData.CurrentPlayerTelemetry.mWheels02.mTireInnerLayerTemperature01",
                "DataCorePlugin.GameRawData.CurrentPlayerTelemetry.mWheels02.mTireInnerLayerTemperature02",
                "DataCorePlugin.GameRawData.CurrentPlayerTelemetry.mWheels02.mTireInnerLayerTemperature03",
                "DataCorePlugin.GameRawData.CurrentPlayerTelemetry.mWheels03.mTireInnerLayerTemperature01",
                "DataCorePlugin.GameRawData.CurrentPlayerTelemetry.mWheels03.mTireInnerLayerTemperature02",
                "DataCorePlugin.GameRawData.CurrentPlayerTelemetry.mWheels03.mTireInnerLayerTemperature03",
                "DataCorePlugin.GameRawData.CurrentPlayerTelemetry.mWheels04.mTireInnerLayerTemperature01",
                "DataCorePlugin.GameRawData.CurrentPlayerTelemetry.mWheels04.mTireInnerLayerTemperature02",
                "DataCorePlugin.GameRawData.CurrentPlayerTelemetry.mWheels04.mTireInnerLayerTemperature03",
            };
            if (TyreTempNames.Length != expected.Length) return false;
            for (int i = 0; i < expected.Length; i++)
                if (!string.Equals(TyreTempNames[i], expected[i], StringComparison.Ordinal)) return false;
            return true;
        }

        private static bool SelfTestMean()
        {
            // Twelve zone readings in kelvin for one frame. FL averages to 75.23 C and RR to 78.53
            // C.
            double?[] kelvins =
            {
                348.4439453305704, 348.4382384433392, 348.2627833331461,
                348.144931821755, 348.3798168114192, 348.4512399903697,
                350.8856724742841, 351.6798279735317, 351.9111235768311,
                352.3149475601417, 351.9582689647784, 350.76544438914476,
            };
            float[] celsius = new float[WheelCount];
            // Each mean must be within 0.01 C, as checked by Near.
            if (MeanTyreTempsC(kelvins, 3, celsius) != TyreTempSession.ReadOk
                || !Near(celsius[0], 75.23f) || !Near(celsius[1], 75.18f)
                || !Near(celsius[2], 78.34f) || !Near(celsius[3], 78.53f))
                return false;

            // With one zone per wheel the mean is the single reading. For example, 349.687 −
            // 273.15 = 76.54 C.
            double?[] single = { 349.6870171596216, 349.6680341932816, 351.3064346875078, 351.27865222515527 };
            if (MeanTyreTempsC(single, 1, celsius) != TyreTempSession.ReadOk
                || !Near(celsius[0], 76.54f) || !Near(celsius[1], 76.52f)
                || !Near(celsius[2], 78.16f) || !Near(celsius[3], 78.13f))
                return false;

            // The clone keeps the source array intact. Zone 7 is FR, zone 2, set in turn to 0, NaN
            // and 61.7 K, each of which must fail plausibility.
            double?[] broken = (double?[])kelvins.Clone();
            broken[7] = 0.0;
            if (MeanTyreTempsC(broken, 3, celsius) != TyreTempSession.ReadNotSimulated) return false;
            broken[7] = double.NaN;
            if (MeanTyreTempsC(broken, 3, celsius) != TyreTempSession.ReadNotSimulated) return false;
            broken[7] = 61.7;
            if (MeanTyreTempsC(broken, 3, celsius) != TyreTempSession.ReadNotSimulated) return false;
            // A null zone, or null together with 0 K elsewhere, must report absent, because the
            // null scan comes first.
            broken[7] = null;
            if (MeanTyreTempsC(broken, 3, celsius) != TyreTempSession.ReadAbsent) return false;
            broken[0] = 0.0;
            if (MeanTyreTempsC(broken, 3, celsius) != TyreTempSession.ReadAbsent) return false;
            // A length mismatch must report absent.
            if (MeanTyreTempsC(kelvins, 1, celsius) != TyreTempSession.ReadAbsent) return false;

            // Checks the plausibility bounds. Absolute zero, even as a float-rounded value, NaN
            // and 500 C are rejected, while 185.13 C and −5 C are accepted.
            return !GameDataMapper.IsPlausibleTyreTempC(-273.15)
                && !GameDataMapper.IsPlausibleTyreTempC(-273.1499938964844)
                && !GameDataMapper.IsPlausibleTyreTempC(double.NaN)
                && !GameDataMapper.IsPlausibleTyreTempC(500.0)
                && GameDataMapper.IsPlausibleTyreTempC(185.13)
                && GameDataMapper.IsPlausibleTyreTempC(-5.0);
        }

        /// <summary>
        /// Walks the state machine through holding, fresh reads, undecided waits, the surface
        /// choice and resets, checking the FL and RR output at chosen times.
        /// </summary>
        private static bool SelfTestSession()
        {
            float[] inner = { 75.2f, 75.2f, 78.3f, 78.5f };
            float[] other = { 80f, 81f, 82f, 83f };
            const float surface = 61.9f;
            TelemetryPacket tel = new TelemetryPacket();
            TyreTempSession session = new TyreTempSession();

            // A first ok read decides Inner at once, with a decision time of 0.
            session.OnRead(0, TyreTempSession.ReadOk, inner);
            if (session.Source != TyreTempSession.Inner || session.DecidedAfterMs != 0
                || !ApplyAndCheck(session, 150, tel, surface, inner[0], inner[3]))
                return false;

            // A failed read keeps Inner and the held values. At 999 ms the hold, which started at
            // 0, is still fresh. At 1000 ms it equals TyreTempHoldMs and must clear.
            session.OnRead(TyreTempIntervalMs, TyreTempSession.ReadNotSimulated, other);
            if (session.Source != TyreTempSession.Inner
                || !ApplyAndCheck(session, 999, tel, surface, inner[0], inner[3])
                || !ApplyAndCheck(session, TyreTempHoldMs, tel, surface, null, null))
                return false;

            // An ok read at 1200 refreshes the hold, and an absent read at 1400 does not. At 2200
            // the age is 1000 ms, so the output is null.
            session.OnRead(1200, TyreTempSession.ReadOk, other);
            session.OnRead(1400, TyreTempSession.ReadAbsent, inner);
            if (session.Source != TyreTempSession.Inner
                || !ApplyAndCheck(session, 1410, tel, surface, other[0], other[3])
                || !ApplyAndCheck(session, 2200, tel, surface, null, null))
                return false;

            // After Reset the source is Undecided, and ApplyTo writes null rather than holding
            // values from before the reset.
            session.Reset();
            if (session.Source != TyreTempSession.Undecided
                || !ApplyAndCheck(session, 50000, tel, surface, null, null))
                return false;
            // Not-simulated reads count as present, so 25 s of them never choose Surface. The
            // first ok read at 75000 decides Inner after 25000 ms.
            for (long t = 50000; t < 75000; t += TyreTempIntervalMs)
            {
                session.OnRead(t, TyreTempSession.ReadNotSimulated, other);
                if (session.Source != TyreTempSession.Undecided
                    || !ApplyAndCheck(session, t + 10, tel, surface, null, null))
                    return false;
            }
            session.OnRead(75000, TyreTempSession.ReadOk, inner);
            if (session.Source != TyreTempSession.Inner || session.DecidedAfterMs != 25000
                || !ApplyAndCheck(session, 75010, tel, surface, inner[0], inner[3]))
                return false;

            // Absent reads before 10000 ms stay Undecided. The read at exactly 10000 ms reaches
            // the threshold and picks Surface.
            session.Reset();
            for (long t = 0; t < TyreTempDecideSurfaceAfterMs; t += TyreTempIntervalMs)
            {
                session.OnRead(t, TyreTempSession.ReadAbsent, other);
                if (session.Source != TyreTempSession.Undecided
                    || !ApplyAndCheck(session, t + 10, tel, surface, null, null))
                    return false;
            }
            session.OnRead(TyreTempDecideSurfaceAfterMs, TyreTempSession.ReadAbsent, other);
            if (session.Source != TyreTempSession.Surface
                || session.DecidedAfterMs != TyreTempDecideSurfaceAfterMs
                || !ApplyAndCheck(session, 10010, tel, surface, surface, surface))
                return false;
            // The Surface choice is final for the session, so a later ok read changes nothing and
            // ApplyTo leaves the surface values.
            session.OnRead(10200, TyreTempSession.ReadOk, inner);
            if (session.Source != TyreTempSession.Surface
                || !ApplyAndCheck(session, 10210, tel, surface, surface, surface))
                return false;

            // One not-simulated read marks the properties as present, so 20 s of absent reads
            // afterwards still never choose Surface.
            session.Reset();
            session.OnRead(0, TyreTempSession.ReadAbsent, other);
            session.OnRead(TyreTempIntervalMs, TyreTempSession.ReadNotSimulated, other);
            for (long t = 400; t <= 20000; t += TyreTempIntervalMs)
            {
                session.OnRead(t, TyreTempSession.ReadAbsent, other);
                if (session.Source != TyreTempSession.Undecided) return false;
            }
            session.OnRead(20200, TyreTempSession.ReadOk, inner);
            if (session.Source != TyreTempSession.Inner) return false;

            session.Reset();
            for (long t = 0; t <= TyreTempDecideSurfaceAfterMs; t += TyreTempIntervalMs)
                session.OnRead(t, TyreTempSession.ReadAbsent, other);
            if (session.Source != TyreTempSession.Surface) return false;
            // In Surface mode ApplyTo does nothing, so Temp can only be empty here if SetTyre
            // itself leaves a near-absolute-zero surface temperature unset. BrakeTemp must survive
            // as 400.
            for (int i = 0; i < WheelCount; i++)
                GameDataMapper.SetTyre(tel.Tyres[i], 25.0, -273.1499938964844, 99.0, 400.0, 0.0689476);
            session.ApplyTo(20000, tel);
            if (tel.Tyres[0].Temp.HasValue || tel.Tyres[3].Temp.HasValue
                || tel.Tyres[0].BrakeTemp.GetValueOrDefault() != 400f)
                return false;
            GameDataMapper.SetTyre(tel.Tyres[0], 25.0, 73.78, 99.0, 400.0, 0.0689476);
            session.ApplyTo(20200, tel);
            if (tel.Tyres[0].Temp.GetValueOrDefault() != 73.78f) return false;

            // After a reset, an immediate ok read must again decide Inner and be output at once.
            session.Reset();
            session.OnRead(0, TyreTempSession.ReadOk, inner);
            return session.Source == TyreTempSession.Inner
                && ApplyAndCheck(session, 10, tel, surface, inner[0], inner[3]);
        }

        /// <summary>
        /// Fills all four tyres with the surface value, applies the session, then compares FL and
        /// RR. A null expectation means ApplyTo must have cleared the value.
        /// </summary>
        private static bool ApplyAndCheck(TyreTempSession session, long nowMs, TelemetryPacket tel,
            float? surface, float? expectedFl, float? expectedRr)
        {
            for (int i = 0; i < WheelCount; i++)
                tel.Tyres[i].Temp = surface;
            session.ApplyTo(nowMs, tel);
            return tel.Tyres[0].Temp == expectedFl && tel.Tyres[3].Temp == expectedRr;
        }

        /// <summary>
        /// Tolerance of 0.01 C for the rounded expected means.
        /// </summary>
        private static bool Near(float actual, float expected)
        {
            return Math.Abs(actual - expected) < 0.01f;
        }

        /// <summary>
        /// Clearing penalties and finish status first means a car gets a value only when some
        /// source supplied one during this call.
        /// </summary>
        public void EnrichLeaderboard(PluginManager pm, GameData data, LeaderboardBuilder builder)
        {
            // The session-change flag is consumed here, so the restart with false happens once per
            // session change.
            if (_pitCountSessionChanged)
            {
                _pitCountSessionChanged = false;
                builder.RestartPitStopCount(false);
            }
            // Before the green flag the pit stop count keeps restarting.
            if (_lastGamePhase.HasValue && _lastGamePhase.Value < GamePhaseGreen)
                builder.RestartPitStopCount(true);

            // Stale per-car values from the previous call must not survive when a source stops
            // supplying them.
            builder.ClearAllPenalties();
            builder.ClearAllFinishStatus();

            StatusDataBase nd = data != null ? data.NewData : null;
            if (nd == null || nd.Opponents == null) return;
            List<Opponent> opponents = nd.Opponents;

            // Once a pass throws, per-car lookup stays off until UpdateSessionKey sees a new
            // session. Only the player values below are then written.
            if (!_perCarPenaltiesFailed)
            {
                try
                {
                    _penaltyPassWatch.Restart();
                    // Opponent.ExtraData is tried first. Only when it yields no car at all is the
                    // raw mVehicles join tried.
                    int source = PenaltySourceExtraData;
                    int found = ApplyPenaltiesFromExtraData(opponents, builder);
                    if (found == 0)
                    {
                        source = PenaltySourceRawScoring;
                        found = ApplyPenaltiesFromRawScoring(pm, nd, opponents, builder);
                    }
                    _penaltyPassWatch.Stop();
                    // A session with only the player is not logged, so the one-time log reflects a
                    // field with other cars.
                    if (opponents.Count > 1)
                        LogPenaltySourceOnce(found > 0 ? source : PenaltySourceNone, found, opponents.Count);
                }
                catch (Exception ex)
                {
                    // Any exception from either pass clears penalties that were partly written, so
                    // no mix of sources is left behind.
                    _perCarPenaltiesFailed = true;
                    builder.ClearAllPenalties();
                    SimHub.Logging.Current.Warn("DorriVio: LMU per-car penalties lookup failed, player only for the rest of the session: "
                        + ex.Message);
                }
            }

            // Set after the per-car passes, so the player's value from the native struct replaces
            // whatever a per-car source gave the player. Negative values are ignored.
            int? playerPenalties = BoxedInteger(pm.GetPropertyValue(PlayerPenalties));
            if (playerPenalties.HasValue && playerPenalties.Value >= 0)
            {
                Opponent player = GameDataMapper.FindPlayer(nd);
                if (player != null)
                    builder.SetCarPenalties(LeaderboardBuilder.CarKeyFor(player.Id, player.CarNumber), playerPenalties.Value);
            }

            // Finish status comes only from the player struct, so other cars keep the cleared
            // state.
            int? finishStatus = BoxedInteger(pm.GetPropertyValue(PlayerFinishStatus));
            if (finishStatus.HasValue)
            {
                Opponent player = GameDataMapper.FindPlayer(nd);
                if (player != null)
                    builder.SetCarFinishStatus(LeaderboardBuilder.CarKeyFor(player.Id, player.CarNumber), finishStatus.Value);
            }
        }

        /// <summary>
        /// Updates only the player's finish status, keyed by the CarInput Id. Only the first
        /// IsPlayer entry among the first count cars is used, and nothing happens if the property
        /// is missing.
        /// </summary>
        internal void RefreshPlayerFinishStatus(PluginManager pm, CarInput[] cars, int count, LeaderboardBuilder builder)
        {
            int? finishStatus = BoxedInteger(pm.GetPropertyValue(PlayerFinishStatus));
            if (!finishStatus.HasValue) return;
            for (int i = 0; i < count; i++)
            {
                if (cars[i].IsPlayer)
                {
                    builder.SetCarFinishStatus(cars[i].Id, finishStatus.Value);
                    return;
                }
            }
        }

        /// <summary>
        /// For each opponent, the first ExtraData item that has mNumPenalties decides. The inner
        /// loop stops after that item whether it is used or rejected. Returns how many cars were
        /// set.
        /// </summary>
        private int ApplyPenaltiesFromExtraData(List<Opponent> opponents, LeaderboardBuilder builder)
        {
            int found = 0;
            for (int i = 0; i < opponents.Count; i++)
            {
                Opponent opponent = opponents[i];
                // Opponents with no ExtraData list are skipped.
                List<object> extra = opponent != null ? (List<object>)opponent.ExtraData : null;
                if (extra == null) continue;
                for (int j = 0; j < extra.Count; j++)
                {
                    object penaltiesValue;
                    // Items without the member are skipped, so later items in the list are still
                    // checked.
                    if (!_penaltiesMember.TryRead(extra[j], out penaltiesValue)) continue;

                    // A row whose place disagrees with the opponent belongs to another car.
                    object placeValue;
                    if (_placeMember.TryRead(extra[j], out placeValue))
                    {
                        // An opponent position of 0 skips the place check. A mismatch rejects this
                        // opponent without trying its later items.
                        int? place = BoxedInteger(placeValue);
                        if (opponent.Position > 0 && place.HasValue && place.Value != opponent.Position)
                            break;
                    }
                    // A missing or negative penalty count rejects this opponent.
                    int? penalties = BoxedInteger(penaltiesValue);
                    if (!penalties.HasValue || penalties.Value < 0)
                        break;
                    builder.SetCarPenalties(LeaderboardBuilder.CarKeyFor(opponent.Id, opponent.CarNumber), penalties.Value);
                    found++;
                    break;
                }
            }
            return found;
        }

        /// <summary>
        /// Fallback: indexes raw rows by mPlace, then matches opponents by Position. Returns 0
        /// whenever the join cannot be checked, and in that case sets nothing.
        /// </summary>
        private int ApplyPenaltiesFromRawScoring(PluginManager pm, StatusDataBase nd, List<Opponent> opponents, LeaderboardBuilder builder)
        {
            object scoring, vehiclesValue;
            // The Scoring object and its mVehicles member are found by reflection on the raw data
            // object. If either is missing, this source is not used.
            if (!_scoringMember.TryRead(nd.GetRawDataObject(), out scoring)
                || !_vehiclesMember.TryRead(scoring, out vehiclesValue))
                return 0;
            Array vehicles = vehiclesValue as Array;
            if (vehicles == null) return 0;

            // For example, an array of 128 rows with mNumVehicles 20 scans 20 rows. A negative
            // count or a count beyond the array is ignored.
            int rows = vehicles.Length;
            int? numVehicles = RawProps.RawInt(pm, NumVehicles);
            if (numVehicles.HasValue && numVehicles.Value >= 0 && numVehicles.Value < rows)
                rows = numVehicles.Value;

            // Only the counts need clearing. A penalty slot is read only where this pass set its
            // count to exactly 1, so stale penalty slots are harmless.
            Array.Clear(_rowsByPlace, 0, _rowsByPlace.Length);
            int playerPlace = 0;
            for (int i = 0; i < rows; i++)
            {
                object vehicle = vehicles.GetValue(i);
                object placeValue, penaltiesValue;
                // One row without both members means the row type does not fit, so the whole
                // source is abandoned before any car is set.
                if (!_placeMember.TryRead(vehicle, out placeValue) || !_penaltiesMember.TryRead(vehicle, out penaltiesValue))
                    return 0;
                int? place = BoxedInteger(placeValue);
                int? penalties = BoxedInteger(penaltiesValue);
                if (!place.HasValue || place.Value <= 0 || place.Value > MaxPlace) continue;

                // Counts saturate at 2. Two rows claiming place 3 give count 2, and place 3 is
                // then skipped below.
                if (_rowsByPlace[place.Value] < 2) _rowsByPlace[place.Value]++;
                // A missing penalty is stored as -1, which the match below excludes.
                _penaltiesByPlace[place.Value] = penalties.HasValue ? penalties.Value : -1;
                object isPlayerValue;
                if (_isPlayerMember.TryRead(vehicle, out isPlayerValue))
                {
                    // A non-zero mIsPlayer marks the player's row. If several rows are marked, the
                    // last one wins.
                    int? isPlayer = BoxedInteger(isPlayerValue);
                    if (isPlayer.HasValue && isPlayer.Value != 0) playerPlace = place.Value;
                }
            }

            // The join on place is only trusted when the player's place agrees on both sides.
            Opponent player = GameDataMapper.FindPlayer(nd);
            // For example, a raw player place of 4 with player Position 5 means the two sides are
            // ordered differently, so no car is set.
            if (player == null || playerPlace == 0 || player.Position != playerPlace) return 0;

            int found = 0;
            for (int i = 0; i < opponents.Count; i++)
            {
                Opponent opponent = opponents[i];
                // Requires a position in 1..255 held by exactly one raw row with a known,
                // non-negative penalty count.
                if (opponent != null && opponent.Position > 0 && opponent.Position <= MaxPlace
                    && _rowsByPlace[opponent.Position] == 1 && _penaltiesByPlace[opponent.Position] >= 0)
                {
                    builder.SetCarPenalties(LeaderboardBuilder.CarKeyFor(opponent.Id, opponent.CarNumber),
                        _penaltiesByPlace[opponent.Position]);
                    found++;
                }
            }
            return found;
        }

        /// <summary>
        /// Logs each source at most once per session. UpdateSessionKey clears the mask on a new
        /// session.
        /// </summary>
        private void LogPenaltySourceOnce(int source, int found, int opponentCount)
        {
            // The source values 1, 2 and 3 map to bits 2, 4 and 8.
            int bit = 1 << source;
            if ((_loggedPenaltySources & bit) != 0) return;
            _loggedPenaltySources |= bit;

            string label;
            switch (source)
            {
                case PenaltySourceRawScoring:
                    label = "GetRawDataObject().Scoring.mVehicles joined on mPlace";
                    break;
                case PenaltySourceExtraData:
                    label = "Opponent.ExtraData";
                    break;
                default:
                    label = "none found, player only";
                    break;
            }
            SimHub.Logging.Current.Info("DorriVio: LMU per-car penalties: " + label + " ("
                + found + "/" + opponentCount + " cars, pass "
                + _penaltyPassWatch.Elapsed.TotalMilliseconds.ToString("0.000", CultureInfo.InvariantCulture) + " ms)");
        }

        /// <summary>
        /// Delegates to the generic coordinate reader, and the pm argument is not used.
        /// </summary>
        public bool TryGetXY(PluginManager pm, GameData data, out double x, out double y)
        {
            return GameDataMapper.TryGetCarCoordinatesXY(data, out x, out y);
        }

        /// <summary>
        /// Nothing is recorded here, so there is nothing to reset.
        /// </summary>
        public void ResetTrackRecording()
        {
        }

        /// <summary>
        /// Returns false: this adapter does not estimate positions.
        /// </summary>
        public bool EstimatesPosition
        {
            get { return false; }
        }

        /// <summary>
        /// Returns true, so the pit stop count restarts driven by EnrichLeaderboard apply to this
        /// game.
        /// </summary>
        public bool CountsPitStops
        {
            get { return true; }
        }

        /// <summary>
        /// Returns false: the Y axis is not flipped.
        /// </summary>
        public bool MirrorY
        {
            get { return false; }
        }

        // Session length from the green flag: end time minus the event time at which the phase turned green.
        private int? UpdateSessionDuration(PluginManager pm, double? endEt, double? currentEt)
        {
            // The phase is read with pm.GetPropertyValue and BoxedInteger, so a boxed type other
            // than a small integer or bool counts as missing and leaves the state as it is.
            int? phase = BoxedInteger(pm.GetPropertyValue(GamePhase));
            if (phase.HasValue)
            {
                // Any phase before green clears the start. Only an observed rise from a lower
                // phase to exactly green records it, so a phase after green never records a start.
                if (phase.Value < GamePhaseGreen)
                    _greenEt = null;
                else if (phase.Value == GamePhaseGreen && _lastGamePhase.HasValue
                    && _lastGamePhase.Value < GamePhaseGreen && currentEt.HasValue)
                    _greenEt = currentEt.Value;
                _lastGamePhase = phase.Value;
            }

            // For example, end 3600 and green at 120 give 3480 s.
            if (!_greenEt.HasValue || !endEt.HasValue) return null;
            double duration = endEt.Value - _greenEt.Value;
            // The negated comparison also rejects NaN. Durations over one day are rejected as
            // well.
            if (!(duration > 0.0) || duration > SecondsPerDay) return null;
            // Rounded up, so 3479.2 becomes 3480.
            return (int)Math.Ceiling(duration);
        }

        /// <summary>
        /// Compares the SessionId and mSession pair with the last seen pair. On any difference it
        /// resets the green-flag state, the penalty logging and failure flags, and marks the pit
        /// count for a restart.
        /// </summary>
        private void UpdateSessionKey(PluginManager pm, GameData data)
        {
            Guid sessionId = data != null ? data.SessionId : Guid.Empty;
            int? sessionNumber = RawProps.RawInt(pm, SessionNumber);
            if (_sessionKeyKnown && sessionId == _sessionId && sessionNumber == _sessionNumber)
                return;

            // On the very first call the tyre-temperature state is already fresh, so it is reset
            // only when an earlier session was known.
            bool wasKnown = _sessionKeyKnown;
            _sessionKeyKnown = true;
            _sessionId = sessionId;
            _sessionNumber = sessionNumber;
            _lastGamePhase = null;
            _greenEt = null;
            _pitCountSessionChanged = true;
            _perCarPenaltiesFailed = false;
            _loggedPenaltySources = 0;
            // A new session must decide its tyre source again and log a mid-session failure again.
            if (wasKnown)
            {
                _tyreTemps.Reset();
                _tyreTempReadDue = true;
                _tyreTempFailureLogged = false;
            }
        }

        /// <summary>
        /// Returns seconds into the day. Missing, non-finite, zero or negative raw values give
        /// null.
        /// </summary>
        private static double? ReadTimeOfDay(PluginManager pm)
        {
            double? raw = RawProps.RawDouble(pm, TimeOfDay);
            if (!raw.HasValue || double.IsNaN(raw.Value) || double.IsInfinity(raw.Value) || !(raw.Value > 0.0))
                return null;
            // For example, 90000 becomes 3600, which is 01:00 on the next day.
            return raw.Value % SecondsPerDay;
        }

        /// <summary>
        /// Unboxes only byte, sbyte, short, ushort, int and bool, with bool mapping to 1 or 0. Any
        /// other boxed type, including long, uint and float, gives null.
        /// </summary>
        private static int? BoxedInteger(object v)
        {
            if (v == null) return null;
            if (v is byte) return (byte)v;
            if (v is sbyte) return (sbyte)v;
            if (v is short) return (short)v;
            if (v is ushort) return (ushort)v;
            if (v is int) return (int)v;
            // The bool case lets a boolean mIsPlayer take part in the non-zero test.
            if (v is bool) return (bool)v ? 1 : 0;
            return null;
        }

        /// <summary>
        /// Weather is written only when at least one input was readable. Otherwise status.Weather
        /// keeps what it had.
        /// </summary>
        private void ApplyWeather(PluginManager pm, StatusPacket status, double? timeOfDay)
        {
            // Condition: 0-3 dry by cloud cover, 4-6 wet by rain intensity.
            double? raining = RawProps.RawDouble(pm, Raining);
            // Condition stays null when it is dry and the cloud value is missing.
            byte? condition = null;
            float? rainPct = null;
            if (raining.HasValue)
            {
                double rain = raining.Value;
                // The 0..1 fraction is sent as a percentage, so 0.42 becomes 42.
                rainPct = (float)(rain * 100.0);
                // Dry by cloud: 0.2 gives 0, 0.5 gives 1, 0.7 gives 2, 0.9 gives 3. Wet by rain:
                // 0.2 gives 4, 0.5 gives 5, 0.8 gives 6.
                if (rain <= 0.0)
                {
                    double? darkCloud = RawProps.RawDouble(pm, DarkCloud);
                    if (darkCloud.HasValue)
                    {
                        double cloud = darkCloud.Value;
                        if (cloud < 0.3) condition = 0;
                        else if (cloud < 0.6) condition = 1;
                        else if (cloud < 0.85) condition = 2;
                        else condition = 3;
                    }
                }
                else if (rain > 0.7) condition = 6;
                else if (rain > 0.3) condition = 5;
                else condition = 4;
            }

            // Track state: 0 dry to 3 wet.
            byte? trackState = null;
            double? wetness = RawProps.RawDouble(pm, AvgPathWetness);
            if (wetness.HasValue)
            {
                // For example, 0.0 gives 0, 0.1 gives 1, 0.5 gives 2, 0.7 and above give 3.
                double w = wetness.Value;
                if (w <= 0.0) trackState = 0;
                else if (w < 0.3) trackState = 1;
                else if (w < 0.7) trackState = 2;
                else trackState = 3;
            }

            // Wind speed in m/s, sent in km/h.
            double? windX = RawProps.RawDouble(pm, WindX);
            double? windY = RawProps.RawDouble(pm, WindY);
            float? windKmh = null;
            if (windX.HasValue && windY.HasValue)
            {
                // The length of the horizontal wind vector. For example, x 3 and y 4 give 5 m/s,
                // which is 18 km/h.
                double speed = Math.Sqrt(windX.Value * windX.Value + windY.Value * windY.Value);
                windKmh = (float)(speed * 3.6);
            }

            bool? isNight = null;
            if (timeOfDay.HasValue)
            {
                // Night is before 06:00 or after 20:00, so 21600 s is exactly 6.0 h and counts as
                // day.
                double hours = timeOfDay.Value / 3600.0;
                isNight = hours < 6.0 || hours > 20.0;
            }

            // Wind direction and forecast are not read from this game and are cleared on each
            // write.
            if (condition.HasValue || isNight.HasValue || trackState.HasValue || rainPct.HasValue || windKmh.HasValue)
            {
                _weatherInfo.Condition = condition;
                _weatherInfo.IsNight = isNight;
                _weatherInfo.TrackState = trackState;
                _weatherInfo.RainPct = rainPct;
                _weatherInfo.WindKmh = windKmh;
                _weatherInfo.WindDirDeg = null;
                _weatherInfo.Forecast = null;
                status.Weather = _weatherInfo;
            }
        }

        // Per-session choice between the inner-layer mean and the generic surface channel, with a short
        // hold of the last good inner reading.
        internal sealed class TyreTempSession
        {
            /// <summary>
            /// Source states. Undecided becomes Inner or Surface, and only Reset returns it to
            /// Undecided.
            /// </summary>
            internal const int Undecided = 0;
            internal const int Inner = 1;
            internal const int Surface = 2;

            /// <summary>
            /// Read results passed to OnRead by MeanTyreTempsC.
            /// </summary>
            internal const int ReadOk = 0;
            internal const int ReadNotSimulated = 1;
            internal const int ReadAbsent = 2;

            /// <summary>
            /// The last good per-tyre temperatures and when they were taken. They are used only
            /// while _hasHeld is true and the source is Inner.
            /// </summary>
            private readonly float[] _held = new float[WheelCount];
            private long _heldAtMs;
            private bool _hasHeld;
            /// <summary>
            /// Start of the decision window, set by the first read after a reset.
            /// </summary>
            private long _firstReadMs;
            private bool _hasFirstRead;
            /// <summary>
            /// True once any round was not absent. It blocks the Surface choice for the rest of the
            /// undecided period.
            /// </summary>
            private bool _sawPresent;

            /// <summary>
            /// Set only by OnRead and Reset.
            /// </summary>
            internal int Source { get; private set; }

            /// <summary>
            /// Milliseconds from the first read to the decision, shown in the source log.
            /// </summary>
            internal long DecidedAfterMs { get; private set; }

            /// <summary>
            /// Clears the flags but not the stored times and values. Those stay unused until new
            /// flags are set.
            /// </summary>
            internal void Reset()
            {
                Source = Undecided;
                _hasHeld = false;
                _hasFirstRead = false;
                _sawPresent = false;
                DecidedAfterMs = 0;
            }

            /// <summary>
            /// While Undecided, decides Inner on the first ok round, or Surface once every round
            /// for 10 s was absent. Then, while Inner, stores each ok round as the new hold.
            /// </summary>
            internal void OnRead(long nowMs, int read, float[] celsius)
            {
                bool ok = read == ReadOk;
                // Once decided, the source is fixed until Reset, so later rounds only refresh the
                // hold.
                if (Source == Undecided)
                {
                    if (!_hasFirstRead)
                    {
                        _firstReadMs = nowMs;
                        _hasFirstRead = true;
                    }
                    if (read != ReadAbsent) _sawPresent = true;

                    // The surface channel is chosen only when the properties never appeared at all.
                    if (ok)
                    {
                        Source = Inner;
                        DecidedAfterMs = nowMs - _firstReadMs;
                    }
                    else if (!_sawPresent && nowMs - _firstReadMs >= TyreTempDecideSurfaceAfterMs)
                    {
                        Source = Surface;
                        DecidedAfterMs = nowMs - _firstReadMs;
                    }
                }

                // The decision and the hold use the same round, so the deciding ok read is output
                // at once.
                if (Source == Inner && ok)
                {
                    for (int i = 0; i < WheelCount; i++)
                        _held[i] = celsius[i];
                    _heldAtMs = nowMs;
                    _hasHeld = true;
                }
            }

            /// <summary>
            /// Surface leaves the packet alone. Otherwise each tyre gets the held value while it is
            /// younger than TyreTempHoldMs, and null in every other case, including Undecided.
            /// </summary>
            internal void ApplyTo(long nowMs, TelemetryPacket tel)
            {
                if (Source == Surface) return;
                // For example, with a hold taken at 200, calls at 1199 keep it and calls at 1200
                // clear it.
                bool fresh = Source == Inner && _hasHeld && nowMs - _heldAtMs < TyreTempHoldMs;
                for (int i = 0; i < WheelCount; i++)
                {
                    TelemetryPacket.TyreInfo tyre = tel.Tyres[i];
                    tyre.Temp = fresh ? _held[i] : (float?)null;
                }
            }
        }

        // Reads a named field or parameterless property by reflection, cached per runtime type.
        private sealed class MemberReader
        {
            /// <summary>
            /// Private members are searched as well as public ones. Only instance members are
            /// considered, and inherited private fields are not.
            /// </summary>
            private const BindingFlags Flags = BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic;

            private readonly string _name;
            /// <summary>
            /// A type without the member is cached as null, so the failed search is not repeated
            /// for that type.
            /// </summary>
            private readonly Dictionary<Type, MemberInfo> _byType = new Dictionary<Type, MemberInfo>();

            internal MemberReader(string name)
            {
                _name = name;
            }

            /// <summary>
            /// Returns false for a null target or a type without the member. Otherwise it returns
            /// true and the value, which may itself be null.
            /// </summary>
            internal bool TryRead(object target, out object value)
            {
                value = null;
                if (target == null) return false;

                Type type = target.GetType();
                MemberInfo member;
                // The cache key is the runtime type, so each row type gets its own lookup.
                if (!_byType.TryGetValue(type, out member))
                {
                    member = Resolve(type);
                    _byType[type] = member;
                }

                // Fields are preferred. Resolve returns a property only when no field has the
                // name.
                FieldInfo field = member as FieldInfo;
                if (field != null)
                {
                    value = field.GetValue(target);
                    return true;
                }
                PropertyInfo property = member as PropertyInfo;
                if (property != null)
                {
                    value = property.GetValue(target, null);
                    return true;
                }
                return false;
            }

            /// <summary>
            /// Looks for a field first. A property counts only when it is readable and has no index
            /// parameters; otherwise null is returned.
            /// </summary>
            private MemberInfo Resolve(Type type)
            {
                FieldInfo field = type.GetField(_name, Flags);
                if (field != null) return field;
                PropertyInfo property = type.GetProperty(_name, Flags);
                if (property != null && property.CanRead && property.GetIndexParameters().Length == 0)
                    return property;
                return null;
            }
        }
    }
}
