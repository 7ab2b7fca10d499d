using DorriVio;

namespace DorriVio.Mapping
{
    /// <summary>Gemeinsames Eingabemodell aller Spiel-Adapter (rF2-Shared / LMU-RestAPI).</summary>
    internal struct CarInput
    {
        public string Id;              // Roster-Key ("D47")
        public string CarNumber;
        /// <summary>
        /// Classes are compared case-sensitively, and an empty key is a valid class of its own.
        /// </summary>
        public string ClassKey;        // roh, case-sensitiv eindeutig (HYPER:GT3B / "")
        public string ClassColorRaw;
        public string CarClassRaw;

        /// <summary>
        /// Position counts from 1, so the leader is 1.
        /// </summary>
        public int Position;           // 1-basiert
        public int Laps;               // TotalLaps
        public int? LapCurrent;        // Telemetrie-Runde (<2.0), wenn bekannt
        /// <summary>
        /// Fractional lap, so 12.5 means pit entry halfway through lap 12.
        /// </summary>
        public double? PitEnterAtLap;  // gelatchter Pit-Zeitpunkt, fraktional (<2.0)
        public double? GapToLeaderS;   // Sekunden
        public double? GapToPlayerS;
        public int? LapsToLeader;
        public int? BestMs, LastMs, S1Ms, S2Ms, S3Ms;

        public bool InPit, InPitLane, StandingStill;
        public int? PitCount;

        // Rohspezifika (<2.0 v2-Format: zusätzliche Felder)
        public int? RestPitStops;
        public int? RestPenalties;
        public LmuPitState? RestPitState;
        public byte? RestFinishStatus;
        public int? StartPosition;
        /// <summary>
        /// Fields left null mean the game did not supply the value; consumers omit them rather than
        /// guess.
        /// </summary>
        public float? TrackPos;       // 0..1, Streckenfortschritt (rF2-Shared / LMU-Timing)

        public bool IsPlayer;
        public bool IsConnected;

        public string CarModel;
        public string ShortName;
        public string DriverName;
    }
}
