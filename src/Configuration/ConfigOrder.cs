using KydlCore.Common;
using BepInEx.Configuration;

namespace FocusFollowedPlayer.Configuration
{
    // Descriptions that pin an entry to the top or bottom of its section
    // in the configuration manager through the "Order" attribute.
    internal static class ConfigOrder
    {
        /// <summary>
        /// In the configuration manager a higher Order sorts earlier, so 1000 goes above entries
        /// with the default order and -1000 below them.
        /// </summary>
        public const int FirstOrder = 1000;
        public const int LastOrder = -1000;

        public static ConfigDescription First(string description)
        {
            return new ConfigDescription(description, null, new ConfigurationManagerAttributes { Order = FirstOrder });
        }

        public static ConfigDescription Last(string description)
        {
            return new ConfigDescription(description, null, new ConfigurationManagerAttributes { Order = LastOrder });
        }
    }
}
