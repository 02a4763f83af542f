using KydlCore.Core;
using UnityEngine;

namespace FocusFollowedPlayer.Integrations.Valheim
{
    // IClock backed by Unity's game time (Time.time).
    internal sealed class GameClock : IClock
    {
        /// <summary>
        /// Scaled game time: it stops while timeScale is 0, unlike the unscaled time the alerts
        /// use.
        /// </summary>
        public float Now { get { return Time.time; } }
    }
}
