/*
 * Tests the follow request exchange carried over the routed RPC stub. The follower keeps sending a
 * Follow call with a bool to the followed player. The followed player turns public map position on
 * while requests arrive and off once they stop. A refusal comes back as a FollowDenied call. Each
 * test builds a fresh World, adds a remote player and advances simulated time with Engine.Run; the
 * asserts read the recorded m_sent calls, the local player's messages and ZNet's public-position
 * flag.
 */
using System.Linq;
using FocusFollowedPlayer.Configuration;
using KydlCore.Features.Hub.Contracts;
using UnityEngine;
using Xunit;

namespace FocusFollowedPlayer.Tests
{
    public class MapSharingTests
    {
        private const string Follow = "FocusFollowedPlayer_Follow";
        private const string Denied = "FocusFollowedPlayer_FollowDenied";
        /// <summary>
        /// The messages are compared verbatim, prefix included, against the last entry in the local
        /// player's message list.
        /// </summary>
        private const string On = "TopLeft: FocusFollowedPlayer: map position sharing turned ON (requested)";
        private const string Off = "TopLeft: FocusFollowedPlayer: map position sharing turned OFF again (nobody follows you)";

        /// <summary>
        /// Returns the bool first argument of every Follow call sent to the named player, in send
        /// order, so a test can count the requests and read the latest one.
        /// </summary>
        private static bool[] FollowCallsTo(World world, string name) => ZRoutedRpc.instance.m_sent
            .Where(s => s.method == Follow && s.target == world.Game.UserId(name)).Select(s => (bool)s.args[0]).ToArray();

        /// <summary>
        /// Simulates an incoming Follow request from the named player; the argument is passed as
        /// the string "true".
        /// </summary>
        private static void Ask(World world, string from) { ZRoutedRpc.instance.Handle(world.Game.UserId(from), Follow, "true"); }
        private static bool Sharing => ZNet.instance.IsReferencePositionPublic();

        [Fact]
        public void TheFollowerAsksTheFollowedPlayerEveryFiveSeconds()
        {
            var world = new World().Start();
            world.Game.AddRemote("Dan", new Vector3(400, 0, 0), false);
            // With nobody followed, six seconds pass and nothing at all is sent.
            Engine.Run(6);
            Assert.Empty(ZRoutedRpc.instance.m_sent);

            FollowManager.SetFollowed("Dan");
            Engine.Run(11);
            // Eleven seconds at a five-second interval give two or three calls, depending on where
            // the first tick falls.
            Assert.InRange(FollowCallsTo(world, "Dan").Length, 2, 3);
            Assert.All(FollowCallsTo(world, "Dan"), Assert.True);

            // Once ForcePublicPosition is off, the next request carries false instead of true.
            ModSettings.ForcePublicPosition.Value = false;
            Engine.Run(5);
            Assert.False(FollowCallsTo(world, "Dan").Last());
            // With the mod disabled, sending stops entirely: the count stays the same over six
            // more seconds.
            ModSettings.Enabled.Value = false;
            int sent = ZRoutedRpc.instance.m_sent.Count;
            Engine.Run(6);
            Assert.Equal(sent, ZRoutedRpc.instance.m_sent.Count);
        }

        [Fact]
        public void ARequestTurnsSharingOnUntilTwentySecondsAfterTheLastOne()
        {
            var world = new World().Start();
            world.Game.AddRemote("Eve", new Vector3(300, 0, 0), false);
            // Trace: a request at 0 s and another at 15 s; at 30 s, 15 s after the last, sharing
            // is still on; at 36 s, 21 s after the last, it is off.
            Ask(world, "Eve");
            Assert.True(Sharing);
            Assert.Equal(On, Player.m_localPlayer.m_messages.Last());
            Engine.Run(15);
            Ask(world, "Eve");
            Engine.Run(15);
            Assert.True(Sharing);
            Engine.Run(6);
            Assert.False(Sharing);
            Assert.Equal(Off, Player.m_localPlayer.m_messages.Last());

            Ask(world, "Eve");
            // Disallowing follow-and-share turns sharing off again within one frame, even right
            // after a request.
            ModSettings.AllowFollowAndShare.Value = false;
            Engine.Frame();
            Assert.False(Sharing);

            ModSettings.AllowFollowAndShare.Value = true;
            // Sharing that was already on before the request is left on after 25 seconds.
            ZNet.instance.SetPublicReferencePosition(true);
            Ask(world, "Eve");
            Engine.Run(25);
            Assert.True(Sharing);
        }

        [Fact]
        public void ARequestIsRefusedWhileSharingOrTheModIsOff()
        {
            var world = new World().Start();
            world.Game.AddRemote("Eve", new Vector3(300, 0, 0), false);
            ModSettings.AllowFollowAndShare.Value = false;
            Ask(world, "Eve");
            ModSettings.AllowFollowAndShare.Value = true;
            ModSettings.Enabled.Value = false;
            Ask(world, "Eve");
            // Each of the two refusals, one for each switched-off setting, answers the asker with
            // a FollowDenied call, and sharing stays off.
            Assert.Equal(2, ZRoutedRpc.instance.m_sent.Count(s => s.method == Denied && s.target == world.Game.UserId("Eve")));
            Assert.False(Sharing);
        }

        [Fact]
        public void ARefusalClearsTheFollowAndIsRememberedForAMinute()
        {
            var world = new World().Start();
            world.Game.AddRemote("Dan", new Vector3(400, 0, 0), false);
            FollowManager.SetFollowed("Dan");
            // A FollowDenied from the followed player shows a message and clears the stored
            // FollowedPlayer setting.
            ZRoutedRpc.instance.Handle(world.Game.UserId("Dan"), Denied);
            Assert.Equal("TopLeft: Dan does not allow being followed", Player.m_localPlayer.m_messages.Last());
            Assert.Equal("", ModSettings.FollowedPlayer.Value);
            KyHub.Open(World.Guid, "players");
            Assert.Contains("  1. Dan | does not allow following |  | <Follow>", KyHub.Render());
            // The refusal is remembered: it is still there at 59 s, gone at 61 s, and then the
            // players tab shows the ordinary status again.
            Engine.Run(59);
            Assert.True(FollowManager.IsDenied("Dan"));
            Engine.Run(2);
            Assert.False(FollowManager.IsDenied("Dan"));
            Assert.Contains("  1. Dan | position hidden |  | <Follow>", KyHub.Render());
        }
    }
}
