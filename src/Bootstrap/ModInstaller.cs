/*
 * Builds the mod's features and drives them as one unit. The constructor creates a dependency
 * registry and a feature registry that shares its trace. Install registers the settings-hub page,
 * adds the follow, glow, arrow and notification features, and reconciles them. Refresh reconciles
 * them again whenever settings change, and Uninstall stops them and removes the page. Install must
 * run first so the other two have features to act on.
 */
using KydlCore.Common;
using KydlCore.Core;
using FocusFollowedPlayer.Core;
using BepInEx.Configuration;
using FocusFollowedPlayer.Features.Arrow.Infrastructure;
using FocusFollowedPlayer.Features.Follow.Infrastructure;
using FocusFollowedPlayer.Features.Glow.Infrastructure;
using FocusFollowedPlayer.Features.Notifications.Infrastructure;
using FocusFollowedPlayer.Presentation.Hub.Registration;

namespace FocusFollowedPlayer.Bootstrap
{
    // The KydlCore module conductor. It resolves the shared ports (DependencyRegistry) and joins the
    // mod's features into the shared FeatureRegistry, then starts/uninstalls them as one. The
    // settings-hub page is registered from the ConfigFile the plugin hands over on construction.
    /// <summary>
    /// The module conductor: owns the shared dependency registry (the KydlCore ports), the feature
    /// registry, and the settings-hub page, and starts or stops every feature as one.
    /// </summary>
    internal sealed class ModInstaller
    {
        private readonly ConfigFile _config;
        /// <summary>
        /// Set by Install and cleared by Uninstall only if it still refers to this instance, so
        /// tearing down an older installer cannot unset a newer one.
        /// </summary>
        internal static ModInstaller Current { get; private set; }

        internal DependencyRegistry Deps { get; }
        internal FeatureRegistry Features { get; }

        internal ModInstaller(ConfigFile config)
        {
            if (RuleLog.IsOn()) ModLog.Verbose($"ModInstaller.ModInstaller(config={config})");
            _config = config;
            Deps = new DependencyRegistry();
            // The feature registry takes the dependency registry's trace, so it has to be built
            // after Deps.
            Features = new FeatureRegistry(Deps.Trace);
        }

        internal bool Install()
        {
            Current = this;
            var page = HubTabs.RegisterModPage(_config);
            Add(new FollowFeature());
            Add(new GlowFeature());
            Add(new ArrowFeature());
            Add(new NotificationsFeature());
            // All four features are added before the first reconcile, so they start together; a
            // feature whose Add failed is only logged and left out.
            var started = Refresh();
            ModLog.Verbose("ModInstaller: installed " + Features.Count + " feature(s), hub page " + page + ", started " + started);
            // True only if both the hub page and the start succeeded; a failed page still leaves
            // the started features running.
            return page && started;
        }

        /// <summary>
        /// Reconcile every feature with the current state. The path the config's SettingChanged
        /// takes (the toggle key too, through it).
        /// </summary>
        internal bool Refresh()
        {
            var reconciled = Features.Refresh();
            if (reconciled.Status == ResponseStatus.Failed) ModLog.Warn("ModInstaller: " + reconciled.Reason);
            else ModLog.Verbose("ModInstaller: refresh - " + reconciled);
            // A Failed status logs a warning and any other status is logged verbosely; the caller
            // sees only IsSuccess.
            return reconciled.IsSuccess;
        }

        internal bool Uninstall()
        {
            var stopped = Features.StopAll();
            if (!stopped.IsSuccess) ModLog.Warn("ModInstaller: " + stopped.Reason);
            // The page is removed even when stopping the features failed, so teardown always runs
            // both steps.
            var page = HubTabs.UnregisterModPage();
            if (ReferenceEquals(Current, this)) Current = null;
            var ok = stopped.IsSuccess && page;
            if (RuleLog.IsOn()) ModLog.Verbose(string.Format("ModInstaller.Uninstall: returns {0} (line 65)", ok));
            return ok;
        }

        private void Add(IFeature feature)
        {
            var added = Features.Add(feature);
            if (!added.IsSuccess) ModLog.Error("ModInstaller: feature not added - " + added.Reason);
        }
    }
}
