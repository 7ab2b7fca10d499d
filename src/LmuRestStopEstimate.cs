// LmuRestStopEstimate — the one /rest value that is NOT pass-through.
//
// pit_total_s follows the game's pit-menu estimate while no stop is under way (pit state
// None or Request) and stays latched at that value once the car is in the pit cycle, so
// it does not move while the stop is being served. A stale or missing pit state resets
// the latch.
// A drive-through is recognised when the lane is entered straight from None without a
// request having been seen while the player has at least one penalty.

namespace DorriVio
{
    internal sealed class LmuRestStopEstimate
    {
        /// <summary>
        /// Null means nothing to publish; once the car leaves None and Request this value is no
        /// longer rewritten until the state returns to one of them.
        /// </summary>
        float? _frozenTotalS;
        /// <summary>
        /// Starts as the default enum value until Reset sets Unknown; either way it is not None, so
        /// the drive-through rule cannot fire on the first tick.
        /// </summary>
        LmuPitState _prevState;
        bool _requestSeen;
        bool _driveThrough;

        /// <summary>
        /// Only these four states count as being in the lane; None and Request are outside it.
        /// </summary>
        static bool InLaneState(LmuPitState s)
        {
            return s == LmuPitState.Entering || s == LmuPitState.Setup
                || s == LmuPitState.Stopped || s == LmuPitState.Exiting;
        }

        /// <summary>True once this stop has proved to be a drive-through — latched upon reaching the lane.</summary>
        public bool IsDriveThrough { get { return _driveThrough; } }

        /// <summary>Clear the latch so no estimate lingers.</summary>
        public void Reset()
        {
            _frozenTotalS = null;
            _prevState = LmuPitState.Unknown;
            _requestSeen = false;
            _driveThrough = false;
        }

        /// <summary>
        /// Advance the latch by one tick and return pit_total_s to publish (null = omit).
        /// Reads the samples from the store.
        /// </summary>
        public float? Update(LmuRestStore store, long nowMs, int? playerPenalties = null,
                             bool playerInLane = false)
        {
            return Update(store.GameState, store.Estimate, nowMs, playerPenalties, playerInLane);
        }

        /// <summary>
        /// Core: takes the pit-state and estimate samples explicitly. A null or stale pit-state
        /// sample resets the latch.
        /// </summary>
        /// <param name="playerPenalties">The player's penalty count; null = unknown.</param>
        /// <param name="playerInLane">The player's car is in the pit lane.</param>
        internal float? Update(LmuGameState gameState, LmuPitstopEstimate estimate, long nowMs,
                               int? playerPenalties = null, bool playerInLane = false)
        {
            // Without a fresh pit state the cycle cannot be followed, so all flags and the frozen
            // total are dropped rather than carried into a later stop.
            if (gameState == null || !LmuRestStore.IsFresh(gameState.AtMs, nowMs))
            {
                Reset();
                return null;
            }
            LmuPitState st = gameState.PitState;

            // The pit state reads None while the car is still in the lane after being in a lane
            // state: keep the latched total and leave the state machine untouched.
            if (st == LmuPitState.None && playerInLane && InLaneState(_prevState))
            {
                return _frozenTotalS;
            }

            // Back outside the lane: the request and drive-through flags belong to the finished
            // cycle and are cleared for the next one.
            if (st == LmuPitState.None)
            {
                _requestSeen = false;
                _driveThrough = false;
            }
            else if (st == LmuPitState.Request)
            {
                _requestSeen = true;
            }
            else if ((st == LmuPitState.Setup || st == LmuPitState.Stopped)
                && _driveThrough)
            {
                _driveThrough = false;
            }
            // Entering the lane straight from None without a request, while a penalty is pending.
            else if (st == LmuPitState.Entering
                && _prevState == LmuPitState.None
                && !_requestSeen
                && playerPenalties.HasValue && playerPenalties.Value >= 1)
            {
                _driveThrough = true;
            }
            // Recorded after the transitions above so the drive-through test compares against the
            // state of the previous tick.
            _prevState = st;

            // Live tracking of the game's estimate only before the stop is under way.
            if (gameState.PitState == LmuPitState.None || gameState.PitState == LmuPitState.Request)
                _frozenTotalS = estimate != null && LmuRestStore.IsFresh(estimate.AtMs, nowMs)
                                && estimate.TotalS >= 0f
                                    ? (float?)estimate.TotalS
                                    : null;

            return _frozenTotalS;
        }
    }
}
