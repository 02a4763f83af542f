using System;

namespace FocusFollowedPlayer
{
    /// <summary>
    /// Follow distance gating with hysteresis: once inside, the range plus a
    /// band must be exceeded to leave; once outside, the range minus the band
    /// must be reached to enter, so the state does not flicker at the
    /// boundary. The first observation initializes without hysteresis,
    /// because on it there is no previous state to keep.
    /// </summary>
    public struct RangeGate
    {
        /// <summary>
        /// Being a struct, a copy keeps its own state, so it must be used through the field that
        /// holds it. A default value starts uninitialized.
        /// </summary>
        private bool _hasState;
        private bool _inside;

        public void Reset()
        {
            // _inside is left as is but ignored. The next Evaluate sets it from the distance
            // alone.
            _hasState = false;
        }

        /// <summary>Whether the target is in range after this observation.</summary>
        public bool Evaluate(float distance, float range)
        {
            if (!_hasState)
            {
                _hasState = true;
                _inside = distance <= range;
                return _inside;
            }

            // Band width scales with the range, clamped to 1..5 m.
            float band = Math.Min(5f, Math.Max(1f, range * 0.05f));
            if (_inside)
            {
                if (distance > range + band)
                    _inside = false;
            }
            else if (distance <= range - band)
            {
                _inside = true;
            }

            return _inside;
        }
    }
}
