/*
 * Drives the follow feature through a small party: picking a player in the hub's players tab, the
 * F8 key and pad combo that switch the mod, the rule for hiding other players' health bars, and
 * each player's status text. Bars are read only after a frame runs, because the HUD rebuilds its
 * shown map in LateUpdate.
 */
using System.IO;
using System.Linq;
using FocusFollowedPlayer.Configuration;
using KydlCore.Features.Hub.Contracts;
using UnityEngine;
using Xunit;

namespace FocusFollowedPlayer.Tests
{
    public class FollowTests
    {
        private const string Off = "TopLeft: FocusFollowedPlayer is switched off (General > Enabled), cannot follow";

        /// <summary>
        /// Viking at the origin, Bob at 10 m and Cara at 30 m with bodies loaded, and Dan only on
        /// the server list at 400 m with a public position. The creature stands about 7.2 m away,
        /// inside the 100 m bar range, so every bar starts shown.
        /// </summary>
        private static World Party()
        {
            var world = new World().Start();
            world.Game.AddPlayer("Bob", new Vector3(10, 0, 0));
            world.Game.AddPlayer("Cara", new Vector3(30, 0, 0));
            world.Game.AddRemote("Dan", new Vector3(400, 0, 0), true);
            return world;
        }

        /// <summary>
        /// Sorted by name so the string is stable, for example "Bob=True, Cara=False,
        /// Greyling=True, Viking=True".
        /// </summary>
        private static string Bars() => string.Join(", ", EnemyHud.instance.m_shown.OrderBy(kv => kv.Key.m_name).Select(kv => kv.Key.m_name + "=" + kv.Value));
        private static string[] Lines() => KyHub.Render().ToArray();

        [Fact]
        public void FollowFromThePlayersTabHidesTheOtherPlayersBars()
        {
            var world = Party();
            Assert.True(KyHub.Open(World.Guid, "players"));
            Assert.Contains("  Followed player: Nobody", Lines());
            // Dan has no body here, so his distance comes from the server list.
            Assert.Contains("  3. Dan | map - 400 m |  | <Follow>", Lines());

            Assert.True(KyHub.Click("Follow", 1));
            Assert.Contains("  Followed player: Bob  (nearby - 10 m)", Lines());
            Assert.Contains("  1. Bob | nearby - 10 m |  | <Unfollow>", Lines());
            Assert.Contains("FollowedPlayer = Bob", File.ReadAllText(world.CfgPath));
            KyHub.Close();
            // After a frame only Cara, the unfollowed other player, loses her bar.
            Engine.Run(1);
            Assert.Equal("Bob=True, Cara=False, Greyling=True, Viking=True", Bars());

            KyHub.Open(World.Guid, "players");
            Assert.True(KyHub.Click("Stop following"));
            Engine.Run(1);
            Assert.Equal("", ModSettings.FollowedPlayer.Value);
            Assert.Equal("Bob=True, Cara=True, Greyling=True, Viking=True", Bars());
        }

        [Fact]
        public void F8AndThePadComboToggleTheModUnlessSomethingHasTheInput()
        {
            var world = Party();
            FollowManager.SetFollowed("Bob");
            // F8 switches the mod off within one frame and saves it under Enable Mod.
            Input.Press(KeyCode.F8);
            Engine.Frame();
            Assert.False(ModSettings.Enabled.Value);
            Assert.Contains("Enable Mod = false", File.ReadAllText(world.CfgPath));
            Assert.Contains("TopLeft: FocusFollowedPlayer: OFF", Player.m_localPlayer.m_messages);
            Assert.False(KyHub.HasTab(World.Guid, "players"));
            Engine.Run(1);
            Assert.DoesNotContain("False", Bars());

            // While the mod is off, a follow is refused with the Off message and Bob stays saved.
            FollowManager.SetFollowed("Cara");
            Assert.Equal(Off, Player.m_localPlayer.m_messages.Last());
            Assert.Equal("Bob", ModSettings.FollowedPlayer.Value);

            // All three buttons are newly held in this frame, so they count as one press; ZInput
            // clears that at frame end.
            ZInput.Hold("JoyLTrigger", "JoyLBumper", "JoyButtonX");
            Engine.Frame();
            Assert.True(ModSettings.Enabled.Value);
            Assert.True(KyHub.HasTab(World.Guid, "players"));
            Assert.Equal("TopLeft: FocusFollowedPlayer: ON", Player.m_localPlayer.m_messages.Last());

            // F8 is ignored while the hub is open and while chat has focus, so the mod stays on
            // after both presses.
            KyHub.Open(World.Guid, "options");
            Input.Press(KeyCode.F8);
            Engine.Frame();
            KyHub.Close();
            Chat.instance.m_focused = true;
            Input.Press(KeyCode.F8);
            Engine.Frame();
            Assert.True(ModSettings.Enabled.Value);
        }

        [Fact]
        public void ShouldHideKeepsBarsUnlessAnOnlinePlayerIsFollowedAndAllIsOn()
        {
            var world = Party();
            Player bob = Player.GetAllPlayers().First(p => p.GetPlayerName() == "Bob");
            Player cara = Player.GetAllPlayers().First(p => p.GetPlayerName() == "Cara");
            Character greyling = Character.GetAllCharacters().First(c => c.m_name == "Greyling");
            Assert.False(FollowManager.ShouldHide(cara));
            FollowManager.SetFollowed("Bob");
            // Only Cara is hidden: the followed player, the local player and the creature are not.
            Assert.True(FollowManager.ShouldHide(cara));
            Assert.False(FollowManager.ShouldHide(bob));
            Assert.False(FollowManager.ShouldHide(Player.m_localPlayer));
            Assert.False(FollowManager.ShouldHide(greyling));
            // Showing all players' health, switching the mod off, or following a name that is not
            // online each lifts the hiding.
            ModSettings.ShowHealthOfAllPlayers.Value = true;
            Assert.False(FollowManager.ShouldHide(cara));
            ModSettings.ShowHealthOfAllPlayers.Value = false;
            ModSettings.ModEnabled.Value = false;
            Assert.False(FollowManager.ShouldHide(cara));
            ModSettings.ModEnabled.Value = true;
            FollowManager.SetFollowed("Zed");
            Assert.False(FollowManager.ShouldHide(cara));
        }

        [Fact]
        public void DescribeTellsWhereAPlayerIsAndOtherNamesComeFromTheServerList()
        {
            var world = Party();
            world.Game.AddRemote("Eve", new Vector3(0, 0, 200), false);
            // Cara's text uses her body's distance, Dan's the server-list position, Eve's her
            // hidden flag, and an unknown name reads offline.
            Assert.Equal("nearby - 30 m", FollowManager.GetStatus("Cara").Describe());
            Assert.Equal("map - 400 m", FollowManager.GetStatus("Dan").Describe());
            Assert.Equal("position hidden", FollowManager.GetStatus("Eve").Describe());
            Assert.Equal("offline", FollowManager.GetStatus("Zed").Describe());
            Assert.Equal("map", new FollowManager.PlayerStatus { Online = true, Source = FollowManager.PositionSource.Map }.Describe());
            // A denial replaces the position text.
            FollowManager.MarkDenied("Dan");
            Assert.Equal("does not allow following", FollowManager.GetStatus("Dan").Describe());
            Assert.Equal(new[] { "Bob", "Cara", "Dan", "Eve" }, FollowManager.GetOtherPlayerNames());

            // With the server list emptied, the loaded players still supply names, and the local
            // player is left out.
            ZNet.instance.m_peers.Clear();
            Assert.Equal(new[] { "Bob", "Cara" }, FollowManager.GetOtherPlayerNames());
        }
    }
}
