/*
 * Remembers the last session id, track id and car id and tells the caller on each call whether any
 * of them differ from the previous call.
 */
using System;
using GameReaderCommon;

namespace DorriVio.Mapping
{
    // Reports when the session, track or car identity changes between ticks.
    internal struct SessionKeyTracker
    {
        private bool _initialized;
        private Guid _lastSessionId;
        private string _lastTrackId;
        private string _lastCarId;

        /// <summary>
        /// Mutates this struct, so it must be called on a stored field rather than a copy, or the
        /// remembered ids are lost.
        /// </summary>
        public bool Changed(GameData data, StatusDataBase nd)
        {
            // Missing data reads as an empty id and null names, so two calls without data in a row
            // count as unchanged.
            Guid sessionId = data != null ? data.SessionId : Guid.Empty;
            string trackId = nd != null ? nd.TrackId : null;
            string carId = nd != null ? nd.CarId : null;

            // The first call always reports a change.
            bool changed = !_initialized
                || sessionId != _lastSessionId
                || !string.Equals(trackId, _lastTrackId, StringComparison.Ordinal)
                || !string.Equals(carId, _lastCarId, StringComparison.Ordinal);

            _initialized = true;
            _lastSessionId = sessionId;
            _lastTrackId = trackId;
            _lastCarId = carId;
            return changed;
        }
    }
}
