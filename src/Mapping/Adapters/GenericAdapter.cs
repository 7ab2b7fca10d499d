using DorriVio.Packets;
using GameReaderCommon;
using SimHub.Plugins;

namespace DorriVio.Mapping.Adapters
{
    /// <summary>
    /// Adaptador padrão para jogos sem adaptador próprio: não enriquece os pacotes e usa
    /// as coordenadas genéricas do <see cref="GameDataMapper"/>.
    /// </summary>
    internal sealed class GenericAdapter : IGameAdapter
    {
        /// <summary>
        /// Leaves status, telemetry and leaderboard exactly as the shared mapper built them.
        /// </summary>
        public void EnrichStatus(PluginManager pm, GameData data, StatusPacket status) { }
        public void EnrichTelemetry(PluginManager pm, GameData data, TelemetryPacket tel) { }
        public void EnrichLeaderboard(PluginManager pm, GameData data, LeaderboardBuilder builder) { }
        /// <summary>
        /// Position always comes from the standard car coordinates; MirrorY is false, so Y is not
        /// flipped.
        /// </summary>
        public bool TryGetXY(PluginManager pm, GameData data, out double x, out double y)
            => GameDataMapper.TryGetCarCoordinatesXY(data, out x, out y);
        public void ResetTrackRecording() { }

        public bool EstimatesPosition => false;
        public bool CountsPitStops => false;
        public bool MirrorY => false;
    }
}
