// Stand-in for the core mod KydlCore (com.velvemex.KydlCore): the plugin the loader registers, so mods that depend on it load.
using BepInEx;
using KydlCore.Features.Hub.Contracts;

namespace KydlCore
{
    [BepInPlugin(Guid, "KydlCore", "1.2.0")]
    public sealed class KydlCorePlugin : BaseUnityPlugin
    {
        public const string Guid = "com.velvemex.KydlCore";

        private void OnDestroy() { KyHub.Close(); }
    }
}
