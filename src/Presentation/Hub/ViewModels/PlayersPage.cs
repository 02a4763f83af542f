/*
 * Builds a fresh hub page on each call from the current follow settings, player list and pending
 * portal trips. The page has a "Following" section with the followed player's status, an optional
 * portal, and a stop button. It also has a table of the other online players with follow or
 * unfollow buttons, and a `State` string made from the followed name and the player names.
 */
using System.Collections.Generic;
using KydlCore.Common;
using KydlCore.Features.Hub.Contracts;
using FocusFollowedPlayer.Configuration;
using FocusFollowedPlayer.Core;
using FocusFollowedPlayer.Portals;

namespace FocusFollowedPlayer.Presentation.Hub.ViewModels
{
    internal static class PlayersPage
    {
        internal static KyPage Build()
        {
            // "" means nobody is followed.
            string followed = ModSettings.FollowedPlayer.Value ?? "";
            // Copied into a list so it can be counted and joined into `State` later.
            List<string> others = new List<string>(FollowManager.GetOtherPlayerNames());

            KyPage p = new KyPage();

            KySection following = p.Section("Following");
            string pendingPortal;
            // `TryGetPending` is only called when someone is followed and `ModSettings.Active` is
            // true; otherwise the portal part is empty.
            string portalPart = followed.Length > 0 && ModSettings.Active
                && PortalTracker.TryGetPending(followed, out pendingPortal)
                    ? "  |  Portal: " + PortalTracker.Display(pendingPortal) : "";
            following.Value("Followed player",
                followed.Length == 0 ? "Nobody"
                    : followed + "  (" + FollowManager.GetStatus(followed).Describe() + ")" + portalPart);
            // Wired native widget — owns the click.
            if (followed.Length > 0) following.Button("Stop following", () => FollowManager.SetFollowed(""));

            KySection playersSection = p.Section("Players online");
            if (others.Count == 0)
            {
                playersSection.Note("No other players online.");
            }
            else
            {
                List<IList<KyCell>> rows = new List<IList<KyCell>>();
                foreach (string name in others)
                {
                    // The button's lambda captures `name` and `isFollowed` from this pass of the
                    // loop. Clicking the followed player's row calls `SetFollowed("")` to
                    // unfollow; any other row switches the follow to that name.
                    bool isFollowed = name == followed;
                    string portal;
                    string pendingCell = ModSettings.Active && PortalTracker.TryGetPending(name, out portal)
                        ? "Portal: " + PortalTracker.Display(portal) : "";
                    // Real widget per name — owns its click.
                    rows.Add(new List<KyCell> {
                        KyCell.Label(name),
                        KyCell.Label(FollowManager.GetStatus(name).Describe()),
                        KyCell.Label(pendingCell),
                        KyCell.Button(isFollowed ? "Unfollow" : "Follow",
                            () => FollowManager.SetFollowed(isFollowed ? "" : name))
                    });
                }
                // Four headers for the four cells per row; the button column has an empty header.
                playersSection.Table(new[] { "Player", "Status", "Portal", "" }, rows);
            }

            playersSection.Note("Follow a player to hide the other health bars and get the glow and arrow on them. "
                + "Follow again to stop.");

            // For example, following "Alpha" with "Alpha" and "Beta" online gives
            // "Alpha|Alpha,Beta". Status and portal text are not part of the string.
            p.State = followed + "|" + string.Join(",", others.ToArray());
            if (RuleLog.IsOn()) ModLog.Verbose($"PlayersPage.Build: returns {p} (line 60)"); return p;
        }
    }
}
