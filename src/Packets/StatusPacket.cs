/*
 * Holds a snapshot of game session, car and weather state and writes it as a MessagePack map keyed
 * by small integers, including only values that are set. Serialize first counts the present fields
 * so the map header matches the entries, then writes key 0 with the timestamp followed by each
 * present field. Weather and its forecast are written the same way, as nested maps. Clear returns
 * every field to null, so a cleared packet serializes as a one-entry map holding only the
 * timestamp.
 */
using DorriVio.Net;

namespace DorriVio.Packets
{
    /// <summary>
    /// Full session + event state.
    ///
    /// All fields nullable. Unknown (null) fields are omitted from the
    /// serialized map, keeping the payload minimal.
    /// </summary>
    public sealed class StatusPacket
    {
        public byte? Game;
        public bool? GameRunning;
        public bool? SessionLoaded;
        public byte? SessionType;
        public string TrackName;
        public int? SessionTimeLeftS;
        public int? SessionClock;          // time of day in seconds, 0..86400
        public WeatherInfo Weather;
        public float? AirTemp;             // C
        public float? TrackTemp;           // C
        public string DriverName;
        public string CarNumber;
        public string CarClass;
        public string CarModel;
        public int? SessionDurationS;       // total session length in seconds

        /// <summary>
        /// After this runs, Serialize still writes one entry, because key 0 is not conditional on
        /// any field.
        /// </summary>
        public void Clear()
        {
            Game = null;
            GameRunning = null;
            SessionLoaded = null;
            SessionType = null;
            TrackName = null;
            SessionTimeLeftS = null;
            SessionClock = null;
            Weather = null;
            AirTemp = null;
            TrackTemp = null;
            DriverName = null;
            CarNumber = null;
            CarClass = null;
            CarModel = null;
            SessionDurationS = null;
        }

        public void Serialize(MsgPackWriter w, uint tsMs)
        {
            // Every check here must pair with a conditional write below, or the header count will
            // disagree with the pairs that follow. For example, with only Game and TrackName set,
            // count is 3: timestamp, key 1 and key 5.
            int count = 1; // timestamp
            if (Game.HasValue) count++;
            if (GameRunning.HasValue) count++;
            if (SessionLoaded.HasValue) count++;
            if (SessionType.HasValue) count++;
            if (TrackName != null) count++;
            if (SessionTimeLeftS.HasValue) count++;
            if (SessionClock.HasValue) count++;
            if (Weather != null) count++;
            if (AirTemp.HasValue) count++;
            if (TrackTemp.HasValue) count++;
            if (DriverName != null) count++;
            if (CarNumber != null) count++;
            if (CarClass != null) count++;
            if (CarModel != null) count++;
            if (SessionDurationS.HasValue) count++;

            // A MessagePack map header states the number of key/value pairs up front, which is why
            // the counting pass runs before any entry is written.
            w.WriteMapHeader(count);
            // The timestamp goes under key 0 as an unsigned 32-bit value and is written for every
            // call.
            w.WriteInt(0); w.WriteUInt32(tsMs);
            // The byte fields Game and SessionType widen to int for WriteInt.
            if (Game.HasValue) { w.WriteInt(1); w.WriteInt(Game.Value); }
            if (GameRunning.HasValue) { w.WriteInt(2); w.WriteBool(GameRunning.Value); }
            if (SessionLoaded.HasValue) { w.WriteInt(3); w.WriteBool(SessionLoaded.Value); }
            if (SessionType.HasValue) { w.WriteInt(4); w.WriteInt(SessionType.Value); }
            if (TrackName != null) { w.WriteInt(5); w.WriteString(TrackName); }
            if (SessionTimeLeftS.HasValue) { w.WriteInt(6); w.WriteInt(SessionTimeLeftS.Value); }
            if (SessionClock.HasValue) { w.WriteInt(7); w.WriteInt(SessionClock.Value); }
            // Only a null Weather is omitted. A WeatherInfo with no values set still produces key
            // 8 holding an empty map.
            if (Weather != null) { w.WriteInt(8); Weather.Serialize(w); }
            if (AirTemp.HasValue) { w.WriteInt(9); w.WriteFloat32(AirTemp.Value); }
            if (TrackTemp.HasValue) { w.WriteInt(10); w.WriteFloat32(TrackTemp.Value); }
            if (DriverName != null) { w.WriteInt(11); w.WriteString(DriverName); }
            if (CarNumber != null) { w.WriteInt(12); w.WriteString(CarNumber); }
            if (CarClass != null) { w.WriteInt(13); w.WriteString(CarClass); }
            if (CarModel != null) { w.WriteInt(14); w.WriteString(CarModel); }
            if (SessionDurationS.HasValue) { w.WriteInt(15); w.WriteInt(SessionDurationS.Value); }
        }

        /// <summary>
        /// Key numbers restart at 1 inside this nested map, so they overlap the outer keys without
        /// conflict.
        /// </summary>
        public sealed class WeatherInfo
        {
            public byte? Condition;
            public bool? IsNight;
            public byte? TrackState;
            public float? RainPct;
            public float? WindKmh;
            public float? WindDirDeg;
            public ForecastInfo Forecast;

            public void Serialize(MsgPackWriter w)
            {
                // The count starts at 0 here because no timestamp is written, unlike the outer
                // packet.
                int count = 0;
                if (Condition.HasValue) count++;
                if (IsNight.HasValue) count++;
                if (TrackState.HasValue) count++;
                if (RainPct.HasValue) count++;
                if (WindKmh.HasValue) count++;
                if (WindDirDeg.HasValue) count++;
                if (Forecast != null) count++;
                w.WriteMapHeader(count);
                if (Condition.HasValue) { w.WriteInt(1); w.WriteInt(Condition.Value); }
                if (IsNight.HasValue) { w.WriteInt(2); w.WriteBool(IsNight.Value); }
                if (TrackState.HasValue) { w.WriteInt(3); w.WriteInt(TrackState.Value); }
                if (RainPct.HasValue) { w.WriteInt(4); w.WriteFloat32(RainPct.Value); }
                if (WindKmh.HasValue) { w.WriteInt(5); w.WriteFloat32(WindKmh.Value); }
                if (WindDirDeg.HasValue) { w.WriteInt(6); w.WriteFloat32(WindDirDeg.Value); }
                // Forecast becomes a map nested one level deeper, under key 7 of the weather map.
                if (Forecast != null) { w.WriteInt(7); Forecast.Serialize(w); }
            }
        }

        /// <summary>
        /// Uses the same count-then-write scheme as WeatherInfo, with keys 1 to 3 local to this
        /// map.
        /// </summary>
        public sealed class ForecastInfo
        {
            public byte? Condition;
            public int? InMinutes;
            public float? RainPct;

            public void Serialize(MsgPackWriter w)
            {
                int count = 0;
                if (Condition.HasValue) count++;
                if (InMinutes.HasValue) count++;
                if (RainPct.HasValue) count++;
                w.WriteMapHeader(count);
                if (Condition.HasValue) { w.WriteInt(1); w.WriteInt(Condition.Value); }
                if (InMinutes.HasValue) { w.WriteInt(2); w.WriteInt(InMinutes.Value); }
                if (RainPct.HasValue) { w.WriteInt(3); w.WriteFloat32(RainPct.Value); }
            }
        }
    }
}
