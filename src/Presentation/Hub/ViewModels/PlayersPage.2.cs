/*
 * Builds the hub's Players page from current state on each call. It has a Following section with
 * the followed player's status and pending portal, and a table of the other online players, each
 * with a Follow or Unfollow button. The buttons only call FollowManager.SetFollowed with a name or
 * an empty string.
 */
using System.Collections.Generic;
using FocusFollowedPlayer.Configuration;
using FocusFollowedPlayer.Portals;
using KydlCore.Features.Hub.Contracts;

namespace FocusFollowedPlayer.Presentation.Hub.ViewModels
{
    // Hub page with the followed player and the online players with Follow and Unfollow buttons
    internal static class PlayersPage
    {
        internal static KyPage Build()
        {
            string followed = ModSettings.FollowedPlayer.Value ?? "";
            List<string> names = new List<string>(FollowManager.GetOtherPlayerNames());

            KyPage page = new KyPage();
            KySection following = page.Section("Following");
            string pendingPortal;
            // The portal note needs a followed player, ModSettings.Active and a pending portal for
            // that name; otherwise it is empty.
            string portalNote = followed.Length > 0 && ModSettings.Active && PortalTracker.TryGetPending(followed, out pendingPortal)
                ? "  |  Portal: " + PortalTracker.Display(pendingPortal)
                : "";
            following.Value("Followed player", followed.Length == 0 ? "Nobody" : followed + "  (" + FollowManager.GetStatus(followed).Describe() + ")" + portalNote, "");
            if (followed.Length > 0)
            {
                following.Button("Stop following", delegate { FollowManager.SetFollowed(""); });
            }

            KySection players = page.Section("Players online");
            if (names.Count == 0)
            {
                players.Note("No other players online.");
            }
            else
            {
                List<IList<KyCell>> rows = new List<IList<KyCell>>();
                foreach (string item in names)
                {
                    // Each row's button delegate captures its own name and isFollowed, so clicking
                    // on the followed row sets an empty name, which stops following.
                    string name = item;
                    bool isFollowed = name == followed;
                    string pending;
                    string portal = ModSettings.Active && PortalTracker.TryGetPending(name, out pending) ? "Portal: " + PortalTracker.Display(pending) : "";
                    rows.Add(new List<KyCell>
                    {
                        KyCell.Label(name),
                        KyCell.Label(FollowManager.GetStatus(name).Describe()),
                        KyCell.Label(portal),
                        KyCell.Button(isFollowed ? "Unfollow" : "Follow", delegate { FollowManager.SetFollowed(isFollowed ? "" : name); })
                    });
                }
                players.Table(new string[] { "Player", "Status", "Portal", "" }, rows);
            }
            players.Note("Follow a player to hide the other health bars and get the glow and arrow on them. Follow again to stop.");
            // State joins the followed name and the player list, e.g. followed "A" with players A
            // and B gives "A|A,B"; it changes whenever either of them changes.
            page.State = followed + "|" + string.Join(",", names.ToArray());
            return page;
        }
    }
}
