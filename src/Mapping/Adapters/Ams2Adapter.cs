/*
 * Maps Automobilista 2 raw properties, read by name through RawProps, onto the plugin's status and
 * telemetry packets. EnrichStatus does the session work. It fills weather, session time and
 * duration, and refreshes two caches: the race lap total, and the tyre compound with its dry/wet
 * class. EnrichTelemetry copies those caches onto each telemetry packet along with a clamped
 * steering value, so telemetry reflects whatever the most recent EnrichStatus call read.
 * Leaderboard enrichment and track recording do nothing here, and car coordinates come from
 * GameDataMapper.
 */
using System;
using DorriVio.Packets;
using GameReaderCommon;
using SimHub.Plugins;

namespace DorriVio.Mapping.Adapters
{
    /// <summary>
    /// Automobilista 2 — leitura via DataCorePlugin.GameRawData.* (NCalc), contagem de pits
    /// pelo nosso próprio detector.
    /// </summary>
    internal sealed class Ams2Adapter : IGameAdapter
    {
        /// <summary>
        /// Every property key is this prefix plus the raw field name; the tyre compound key uses a
        /// dotted path to reach its value.
        /// </summary>
        private const string Prefix = "DataCorePlugin.GameRawData.";
        private const string Steering = Prefix + "mSteering";
        private const string RainDensity = Prefix + "mRainDensity";
        private const string CloudBrightness = Prefix + "mCloudBrightness";
        private const string WindSpeed = Prefix + "mWindSpeed";
        private const string WindDirectionX = Prefix + "mWindDirectionX";
        private const string WindDirectionY = Prefix + "mWindDirectionY";
        private const string EventTimeRemaining = Prefix + "mEventTimeRemaining";
        private const string SessionDuration = Prefix + "mSessionDuration";
        private const string LapsInEvent = Prefix + "mLapsInEvent";
        private const string TyreCompound01Value = Prefix + "mTyreCompound01.value";

        // Reusada entre frames — evita alocar um record novo a cada entrega.
        private readonly StatusPacket.WeatherInfo _weatherInfo = new StatusPacket.WeatherInfo();

        /// <summary>
        /// The fields below are written by EnrichStatus and only read by EnrichTelemetry; until the
        /// first status call they stay null and telemetry keeps its own values.
        /// </summary>
        private int? _cachedLapsTotal;
        private string _cachedTyreCompound;
        private byte? _cachedTyreType;
        /// <summary>
        /// Holds the raw compound string seen last time, so an unchanged string skips
        /// reclassifying; because it starts at null, a missing compound on the first frame also
        /// returns early and leaves the caches null.
        /// </summary>
        private string _lastRawTyreCompound;
        public bool EstimatesPosition => false;
        public bool CountsPitStops => false; // detectado pelo nosso próprio trigger
        public bool MirrorY => false;
        public void EnrichStatus(PluginManager pm, GameData data, StatusPacket status)
        {
            ApplyWeather(pm, status);

            // mEventTimeRemaining / mSessionDuration (double, seg).
            var timeRemaining = RawProps.RawDouble(pm, EventTimeRemaining);
            // A missing or non-positive remaining time leaves SessionTimeLeftS as it was, while
            // the duration below is set to null in the same case; the int cast truncates, so 125.9
            // s becomes 125.
            if (timeRemaining.HasValue && timeRemaining.Value > 0)
                status.SessionTimeLeftS = (int)timeRemaining.Value;
            var sessionDuration = RawProps.RawDouble(pm, SessionDuration);
            status.SessionDurationS = sessionDuration.HasValue && sessionDuration.Value > 0
                ? (int?)sessionDuration.Value : null;

            // mLapsInEvent (AMS2 shared memory): total de voltas da corrida.
            var laps = RawProps.RawInt(pm, LapsInEvent);
            // Overwritten on every status call, so a zero or missing lap count clears the total
            // instead of keeping an earlier one.
            _cachedLapsTotal = laps.HasValue && laps.Value > 0 ? laps : (int?)null;

            UpdateTyreCache(pm);
        }
        public void EnrichTelemetry(PluginManager pm, GameData data, TelemetryPacket tel)
        {
            var steer = RawProps.RawDouble(pm, Steering);
            if (steer.HasValue)
            {
                var s = steer.Value;
                // Clamps to -1..1, so a raw 1.4 is sent as 1 and -2 as -1.
                if (s > 1) s = 1; else if (s < -1) s = -1;
                tel.Steer = (float)s;
            }

            // Only non-null caches are copied, so a cleared cache leaves whatever the packet
            // already held rather than writing null.
            if (_cachedLapsTotal.HasValue) tel.LapsTotal = _cachedLapsTotal;
            if (_cachedTyreCompound != null) tel.TyreCompound = _cachedTyreCompound;
            if (_cachedTyreType.HasValue) tel.TyreType = _cachedTyreType;
        }

        /// <summary>
        /// No game-specific leaderboard data is added here.
        /// </summary>
        public void EnrichLeaderboard(PluginManager pm, GameData data, LeaderboardBuilder builder)
        {
        }
        public bool TryGetXY(PluginManager pm, GameData data, out double x, out double y)
            => GameDataMapper.TryGetCarCoordinatesXY(data, out x, out y);

        public void ResetTrackRecording() { }

        /// <summary>
        /// Lê chuva/nuvens/vento do AMS2 e preenche o clima do status.
        /// </summary>
        private void ApplyWeather(PluginManager pm, StatusPacket status)
        {
            var rain = RawProps.RawDouble(pm, RainDensity);
            byte? condition = null, trackState = null;
            float? rainPct = null;
            if (rain.HasValue)
            {
                // For example, r = 0.45 gives rainPct 45, light rain and a Wet track, while r = 0
                // gives rainPct 0, a Dry track and a condition chosen from cloud brightness.
                var r = rain.Value;
                rainPct = (float)(r * 100.0); // mRainDensity 0..1 -> rainPct 0..100
                if (r <= 0)
                {
                    // mCloudBrightness: maior = mais claro.
                    var clouds = RawProps.RawDouble(pm, CloudBrightness);
                    // If cloud brightness is missing on a dry track, condition stays null while
                    // track state is still Dry.
                    if (clouds.HasValue)
                    {
                        var c = clouds.Value;
                        // Thresholds are checked from brightest down, so 1.2 falls into cloudy and
                        // anything under 1.0 counts as overcast.
                        if (c >= 1.5) condition = Protocol.WeatherCondition.Clear;
                        else if (c >= 1.0) condition = Protocol.WeatherCondition.Cloudy;
                        else condition = Protocol.WeatherCondition.Overcast;
                    }
                }
                else if (r > 0.7) condition = Protocol.WeatherCondition.HeavyRain;
                else condition = Protocol.WeatherCondition.LightRain;

                // Track bands use strict less-than, so exactly 0.7 is flooded while the condition
                // calls it light rain.
                if (r <= 0) trackState = Protocol.TrackState.Dry;
                else if (r < 0.3) trackState = Protocol.TrackState.Damp;
                else if (r < 0.7) trackState = Protocol.TrackState.Wet;
                else trackState = Protocol.TrackState.Flooded;
            }

            var windSpeedMs = RawProps.RawDouble(pm, WindSpeed);
            // For example, 5 m/s becomes 18 km/h.
            var windKmh = windSpeedMs.HasValue ? (float)(windSpeedMs.Value * 3.6) : (float?)null; // m/s -> km/h
            float? windDir = null;
            var wX = RawProps.RawDouble(pm, WindDirectionX);
            var wY = RawProps.RawDouble(pm, WindDirectionY);
            if (wX.HasValue && wY.HasValue)
            {
                // Angle of the (X, Y) direction vector in degrees, measured from +X toward +Y;
                // Atan2 gives -180..180 and the next two steps move it into 0..360, so X=0, Y=-1
                // gives -90 and then 270.
                var d = Math.Atan2(wY.Value, wX.Value) * 180.0 / Math.PI;
                d %= 360;
                if (d < 0) d += 360;
                windDir = (float)d;
            }

            // status.Weather is only replaced when at least one value was read; otherwise any
            // weather already on the packet is left unchanged.
            if (condition.HasValue || trackState.HasValue || rainPct.HasValue || windKmh.HasValue || windDir.HasValue)
            {
                _weatherInfo.Condition = condition;
                _weatherInfo.IsNight = null;
                _weatherInfo.TrackState = trackState;
                _weatherInfo.RainPct = rainPct;
                _weatherInfo.WindKmh = windKmh;
                _weatherInfo.WindDirDeg = windDir;
                _weatherInfo.Forecast = null; // sem props de previsão AMS2 mapeadas até o momento
                // The same reused instance is handed to every status packet, so each call
                // overwrites the fields seen through packets given it earlier.
                status.Weather = _weatherInfo;
            }
        }

        private void UpdateTyreCache(PluginManager pm)
        {
            var raw = RawProps.RawString(pm, TyreCompound01Value);
            // The comparison is ordinal, so a change only in letter case counts as a new string
            // and is reclassified.
            if (string.Equals(raw, _lastRawTyreCompound, StringComparison.Ordinal))
                return; // mesmo valor do frame anterior — mantém o cache intacto.
            _lastRawTyreCompound = raw;

            // A null or empty string clears both cached values, and telemetry then stops
            // overriding its tyre fields.
            if (string.IsNullOrEmpty(raw))
            {
                _cachedTyreCompound = null;
                _cachedTyreType = null;
                return;
            }

            // The stored compound is the raw text upper-cased, so "soft" becomes "SOFT"; slick is
            // tested first, so a name containing both slick and wet is classed as dry, and a name
            // matching neither is Unknown.
            _cachedTyreCompound = raw.ToUpperInvariant();
            // Classificação por substring: "Slick" -> seco; "Pluie"/"Wet"/"Rain" -> chuva.
            if (raw.IndexOf("slick", StringComparison.OrdinalIgnoreCase) >= 0)
                _cachedTyreType = Protocol.TyreType.Dry;
            else if (raw.IndexOf("pluie", StringComparison.OrdinalIgnoreCase) >= 0
                     || raw.IndexOf("wet", StringComparison.OrdinalIgnoreCase) >= 0
                     || raw.IndexOf("rain", StringComparison.OrdinalIgnoreCase) >= 0)
                _cachedTyreType = Protocol.TyreType.Wet;
            else
                _cachedTyreType = Protocol.TyreType.Unknown;
        }
    }
}
