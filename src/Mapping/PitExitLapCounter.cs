using System;

namespace DorriVio.Mapping
{
    /// <summary>
    /// Reconstructs a monotonic "laps" value for each car in the relayed standings, keyed by
    /// the car's positional index. The raw game lap counts are not trusted directly. A backward
    /// jump in the game's count is treated as a new session, and the count is rebased onto the
    /// game value. Teleports, reconnects and garage visits are realigned to the field's median
    /// offset.
    /// </summary>
    internal sealed class PitExitLapCounter
    {
        /// <summary>
        /// Valid car indices are 0 to 255.
        /// </summary>
        private const int MaxIdx = 256;
        public const double TeleportLaps = 0.25;
        public const int AbsentMaxTicks = 20;

        private readonly bool[] _has = new bool[MaxIdx];
        private readonly int[] _laps = new int[MaxIdx];
        private readonly float[] _prevTp = new float[MaxIdx];
        private readonly int[] _lastGame = new int[MaxIdx];
        private readonly bool[] _provisional = new bool[MaxIdx];
        private readonly int[] _resetGame = new int[MaxIdx];
        private readonly int[] _seenTick = new int[MaxIdx];
        private readonly int[] _scratch = new int[MaxIdx];
        private int _tick;
        private bool _fieldEmpty = true;
        private int _fieldOffset;

        /// <summary>
        /// After this, every car is rebased on its next Observe.
        /// </summary>
        public void Reset()
        {
            for (int i = 0; i < MaxIdx; i++)
            {
                _has[i] = false;
                _provisional[i] = false;
            }
            _fieldOffset = 0;
            _fieldEmpty = true;
        }

        internal int LapsOf(int idx) => _laps[idx];
        internal int FieldOffset => _fieldOffset;
        internal bool IsProvisional(int idx) => _provisional[idx];

        /// <summary>
        /// Called once per tick, before that tick's Observe() calls. Computes the field-level
        /// rebase offset. This is the median of (laps - gameLaps) over the non-provisional cars
        /// seen in the previous tick. The median is kept by ordered insertion into a fixed
        /// scratch array.
        /// </summary>
        public void BeginTick()
        {
            int n = 0;
            for (int i = 0; i < MaxIdx; i++)
            {
                // Only cars stamped in the previous tick count, because Observe stamps with the
                // tick value that this method then increments.
                if (!_has[i] || _provisional[i] || _seenTick[i] != _tick) continue;
                int o = _laps[i] - _lastGame[i];
                int j = n - 1;
                while (j >= 0 && _scratch[j] > o)
                {
                    _scratch[j + 1] = _scratch[j];
                    j--;
                }
                _scratch[j + 1] = o;
                n++;
            }
            _fieldEmpty = n == 0;
            // For an even count the lower middle is taken: offsets {0, 1, 2, 5} give n = 4 and
            // index 1, so the offset is 1.
            _fieldOffset = n == 0 ? 0 : _scratch[(n - 1) / 2];
            _tick++;
        }

        /// <summary>
        /// Updates the lap count for one car and returns its distance (laps plus track
        /// position). It returns false when no track position is available.
        /// connected: whether the car's slot is live. garage: whether the car is in the garage.
        /// A car that is new, absent too long, disconnected, in the garage or teleported is
        /// rebased from its game lap count. Outside the garage, the field offset is added, and
        /// the car stays provisional until it crosses the line again.
        /// </summary>
        public bool Observe(int idx, int gameLaps, float? trackPos, bool connected, bool garage, out double distance)
        {
            if (!trackPos.HasValue)
            {
                // Dropping the history makes the next valid position rebase the car.
                _has[idx] = false;
                _provisional[idx] = false;
                distance = 0.0;
                return false;
            }

            float tp = trackPos.Value;

            // A car missing for more than AbsentMaxTicks ticks loses its history and is rebased.
            if (_has[idx] && _tick - _seenTick[idx] > AbsentMaxTicks) _has[idx] = false;

            // A backward step in the game count is a new session, so the count is rebased without
            // the field offset.
            bool newSession = _has[idx] && gameLaps < _lastGame[idx];
            bool derive = (!_has[idx] || !connected) || garage;

            if (newSession)
            {
                _laps[idx] = gameLaps;
                _provisional[idx] = false;
                _resetGame[idx] = gameLaps;
            }
            else if (!derive)
            {
                double prev = _prevTp[idx];
                double d = tp - prev;
                // A jump of more than a quarter lap is a teleport and forces a rebase. Smaller
                // jumps past half a lap are line crossings: 0.95 to 0.02 gives d = -0.93 and adds
                // a lap.
                if (Math.Abs(PitExitPredictor.CircularOffset(tp, prev)) > TeleportLaps) derive = true;
                else if (d < -0.5) _laps[idx]++;
                else if (d > 0.5) _laps[idx]--;
            }

            // Rebase from the game count plus the field offset (none in the garage).
            if (derive && !newSession)
            {
                _laps[idx] = gameLaps + (garage ? 0 : _fieldOffset);
                // With no reference field the game count is taken as final, so the car is not
                // marked provisional.
                _provisional[idx] = !_fieldEmpty;
                _resetGame[idx] = gameLaps;
            }
            else if (_provisional[idx] && gameLaps > _resetGame[idx] && tp < 0.5f)
            {
                // The game's own count has advanced since the rebase. Realign to the field
                // level and leave the provisional state.
                if (!_fieldEmpty) _laps[idx] = gameLaps + _fieldOffset;
                _provisional[idx] = false;
            }
            else
            {
                // A car in the second half of the lap is credited with one lap less. With gameLaps
                // 5 and tp 0.7 this gives 4, so the distance is 4.7.
                int newLaps = tp >= 0.5f ? gameLaps - 1 : gameLaps;
                // Only ever raise the count towards the game's value, never lower it.
                if (newLaps > _laps[idx]) _laps[idx] = newLaps;
            }

            // A disconnected car keeps no history, so its next observation is rebased again.
            _has[idx] = connected;
            _prevTp[idx] = tp;
            _lastGame[idx] = gameLaps;
            _seenTick[idx] = _tick;
            distance = _laps[idx] + (double)tp;
            return true;
        }
    }
}
