using DorriVio.Packets;
using GameReaderCommon;
using SimHub.Plugins;

namespace DorriVio.Mapping.Adapters
{
    /// <summary>
    /// Pro Spiel ein Adapter: liest Features aus dem GameStateWrapper und reichert die
    /// packpc-Werte für &lt;2.0-Module an. Mehrsimfähigkeit: LMU und rFactor 2 laufen
    /// derselben Pipeline — fehlt ein Feld im Spiel, bleibt es absent (Omit, nie raten).
    /// </summary>
    internal interface IGameAdapter
    {
        /// <summary>Quali: Pitstop-Zählung termin-/live-basiert. LMU liefert sie roh.</summary>
        bool CountsPitStops { get; }

        /// <summary>
        /// Weltkoordinaten des Spielers für die minimap — null wenn noch nicht da.
        /// LMU: Track.PlayerOffset* (fertig). rF2: Scoring-Weltposition + Mirror-Flag
        /// (Pipeline spiegelt y wie beim LMU-map-points-Gegenstück).
        /// </summary>
        bool TryGetXY(PluginManager pm, GameData data, out double x, out double y);

        /// <summary>Track-Kurven-Recording zurücksetzen (Track-Wechsel).</summary>
        void ResetTrackRecording();

        /// <summary>
        /// True, wenn LeaderboardBuilder den Livetiming-Quellen-Merge + lokale Kinematik
        /// + Crossing-Position-Schätzung ausführen soll (rF2). LMU pflegt seine
        /// Order aus Telemetry → false.
        /// </summary>
        bool EstimatesPosition { get; }

        /// <summary>
        /// True, wenn die Kursprojektion das Vorzeichen der kinematischen y-Ableitung
        /// tauschen muss (rF2-Weltachse). LMU-Mapmethode → false.
        /// </summary>
        bool MirrorY { get; }

        /// <summary>
        /// Status-Div um führende Größen anreichern, die das Spiel direkt liefert (rF2).
        /// Die packpc-Synthese in StatusPacket bleibt der Fallback bei null.
        /// </summary>
        void EnrichStatus(PluginManager pm, GameData data, StatusPacket status);

        /// <summary>
        /// Telemetrie-Div um Zusatzfelder.&lt;2.0 anreichern, soweit nicht aus der Leaderboard-
        /// Row belegt (LMU: carTelemetry current_lap / current_lap_pit_entry).
        /// </summary>
        void EnrichTelemetry(PluginManager pm, GameData data, TelemetryPacket tel);

        /// <summary>
        /// Leaderboard-Autos zustellen: rohe CarIndex-Indizierung (rF2 m_vehicleInfo:
        /// Array→Player direkt, Spieler bei Index→Array auslassen) oder CarNr-Superset
        /// (LMU). Konsistentes Koordinatensystem Array↔Spieler Pflicht.
        /// </summary>
        void EnrichLeaderboard(PluginManager pm, GameData data, LeaderboardBuilder builder);
    }
}
