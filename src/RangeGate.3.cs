using UnityEngine;

namespace FocusFollowedPlayer
{
    /// Hysteresis to shield off distance jitter:
    ///  * the first evaluation simply compares the distance with "range",
    ///  * afterwards the state only flips once the target is *clearly* on the
    ///    other side (beyond range plus a small margin, or below range minus it),
    ///    so the arrow does not flicker / jump around right at the edge.
    /// Plain struct; each user keeps its own instance.
    public struct RangeGate
    {
        private bool _hasState;
        private bool _inside;

        public void Reset() { _hasState = false; }

        /// True => treat the target as inside "range" (the arrow may disappear).
        public bool Evaluate(float distance, float range)
        {
            // The first call, and the first after Reset, decides without a band so the state is
            // correct immediately.
            if (!_hasState)
            {
                _hasState = true;
                _inside = distance <= range;
                return _inside;
            }
            // Band width = 5 %, clamped to 1..5 m.
            float band = Mathf.Clamp(range * 0.05f, 1f, 5f);
            if (_inside)
            {
                if (distance > range + band) _inside = false;
            }
            else
            {
                if (distance <= range - band) _inside = true;
            }
            return _inside;
        }
    }
}
