/*
 * Decides whether a distance counts as within range, remembering its previous answer so a distance
 * that wobbles around the edge does not flip the result every call. The first Evaluate after
 * creation or Reset compares plainly; after that, leaving and entering use thresholds shifted by
 * the tolerance. As a struct it must be kept in a mutable field and called there, since each copy
 * keeps its own memory.
 */
using System;
using KydlCore.Common;
using FocusFollowedPlayer.Core;

namespace FocusFollowedPlayer
{
    /// <summary>
    /// Range check with memory: leaving takes the range plus a tolerance, entering the range
    /// minus it. The tolerance is 5 percent of the range, at least 1 and at most 5, against
    /// edge jitter.
    /// </summary>
    public struct RangeGate
    {
        private bool _hasState;
        private bool _inside;

        public void Reset()
        {
            if (RuleLog.IsOn()) { RuleLog.Every("RangeGate.Reset", 2.0, "RangeGate.Reset() - was inside=" + _inside); }
            // Only the has-state flag is cleared. The old _inside is overwritten by the next
            // Evaluate, which then compares plainly again.
            _hasState = false;
        }

        /// <summary>True when the given distance is within range, with memory of the previous answer.</summary>
        public bool Evaluate(float distance, float range)
        {
            if (RuleLog.IsOn()) { RuleLog.Every("RangeGate.Evaluate", 2.0, "RangeGate.Evaluate(distance=" + distance + ", range=" + range + ")"); }
            if (!_hasState)
            {
                _hasState = true;
                _inside = distance <= range;
                if (RuleLog.IsOn()) { RuleLog.Every("RangeGate.Evaluate:34", 2.0, "RangeGate.Evaluate: returns " + _inside + " (line 34)"); }
                return _inside;
            }

            // Example: range 40 gives 5% = 2, so the result goes outside above 42 and back inside
            // at 38 or less. Range 10 gives 0.5, raised to 1. Range 200 gives 10, capped at 5.
            float tolerance = Math.Min(5f, Math.Max(1f, range * 0.05f));
            if (_inside)
            {
                if (distance > range + tolerance) { _inside = false; }
            }
            else
            {
                if (distance <= range - tolerance) { _inside = true; }
            }
            if (RuleLog.IsOn()) { RuleLog.Every("RangeGate.Evaluate:46", 2.0, "RangeGate.Evaluate: returns " + _inside + " (line 46)"); }
            return _inside;
        }
    }
}
