using System;

namespace DorriVio
{
    /// <summary>
    /// Where the player's pit box is on a lap: the player's pit lap distance
    /// over the session's lap length, both fresh
    /// (see <see cref="LmuRestStore"/>).
    /// </summary>
    internal static class LmuRestPitBox
    {
        /// <returns>The pit box position as a fraction of the lap, or null when there is no fresh, consistent pair to answer with.</returns>
        public static float? Resolve(LmuStandings standings, LmuSessionInfo session, long nowMs)
        {
            // Both snapshots must be fresh on the same clock, so the pit distance is never divided
            // by the lap length of a different session.
            if (standings == null || session == null
                || !LmuRestStore.IsFresh(standings.AtMs, nowMs)
                || !LmuRestStore.IsFresh(session.AtMs, nowMs)
                || standings.PlayerPitLapDistanceM == null || standings.PlayerPitLapDistanceM.Value <= 0
                || session.LapDistanceM <= 0)
            {
                return null;
            }
            double ratio = standings.PlayerPitLapDistanceM.Value / session.LapDistanceM;
            // A distance beyond the lap length is not a position on this lap.
            return Double.IsNaN(ratio) || Double.IsInfinity(ratio) || ratio > 1
                ? null
                : (float?)ratio;
        }

        /// <returns>The pit box position for this tick, or null when the REST source is off.</returns>
        public static float? ForTick(bool restOn, LmuRestStore store, long nowMs)
        {
            // With the REST source off, no position is given even if the store still holds fresh
            // snapshots.
            if (!restOn) return null;
            return Resolve(store.Standings, store.SessionInfo, nowMs);
        }
    }
}
