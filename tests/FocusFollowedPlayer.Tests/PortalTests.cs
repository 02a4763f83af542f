/*
 * Tests portal notifications. Walking into a portal sends its cleaned name to everybody once
 * through PortalUsed. An incoming PortalUsed from the followed player shows a notification box
 * that fades out. The hub players tab shows each player's last portal. Lines reads what is on
 * screen by walking the UI Toolkit trees of every UIDocument, so the asserts check visible boxes
 * and their opacity.
 */
using System.Collections.Generic;
using System.Linq;
using FocusFollowedPlayer.Configuration;
using FocusFollowedPlayer.Gui;
using FocusFollowedPlayer.Portals;
using KydlCore.Features.Hub.Contracts;
using UnityEngine;
using UnityEngine.UIElements;
using Xunit;

namespace FocusFollowedPlayer.Tests
{
    public class PortalTests
    {
        private const string PortalUsed = "FocusFollowedPlayer_PortalUsed";

        /// <summary>The notification boxes on screen: their text (bold part in stars) and opacity.</summary>
        private static List<(string text, float opacity)> Lines()
        {
            var lines = new List<(string, float)>();
            void Walk(VisualElement e)
            {
                // A hidden element hides its whole subtree, so nothing under it is counted.
                if (e.style.display.value == DisplayStyle.None) return;
                var labels = e.Children().SelectMany(c => c.Children()).OfType<Label>().ToList();
                // An element whose grandchildren include exactly two labels is one box. For
                // example, labels "Followed player Bob used portal " and " Home" give "Followed
                // player Bob used portal * Home*".
                if (labels.Count == 2) lines.Add((labels[0].text + "*" + labels[1].text + "*", e.style.opacity.value));
                else foreach (var c in e.Children()) Walk(c);
            }
            foreach (var doc in Engine.FindObjectsOfType<UIDocument>()) if (doc.rootVisualElement != null) Walk(doc.rootVisualElement);
            return lines;
        }

        /// <summary>
        /// Sets up Bob at 10 m and Cara at 20 m, with Bob followed.
        /// </summary>
        private static World Party()
        {
            var world = new World().Start();
            world.Game.AddPlayer("Bob", new Vector3(10, 0, 0));
            world.Game.AddPlayer("Cara", new Vector3(20, 0, 0));
            FollowManager.SetFollowed("Bob");
            return world;
        }

        [Fact]
        public void TheFollowedPlayersPortalShowsALineThatFadesOut()
        {
            var world = Party();
            ZRoutedRpc.instance.Handle(world.Game.UserId("Bob"), PortalUsed, "Home");
            // Cara is not followed, so only Bob's portal shows a line, yet the players tab below
            // lists both portals.
            ZRoutedRpc.instance.Handle(world.Game.UserId("Cara"), PortalUsed, "Swamp");
            Engine.Run(1);
            Assert.Equal(new[] { ("Followed player Bob used portal * Home*", 1f) }, Lines());
            KyHub.Open(World.Guid, "players");
            Assert.Contains("  1. Bob | nearby - 10 m | Portal:  Home | <Unfollow>", KyHub.Render());
            Assert.Contains("  2. Cara | nearby - 20 m | Portal:  Swamp | <Follow>", KyHub.Render());
            KyHub.Close();

            // By 9.5 s the box has faded to about half opacity, and by 10.5 s it is gone.
            Engine.Run(8.5f);
            Assert.InRange(Lines().Single().opacity, 0.4f, 0.6f);
            Engine.Run(1);
            Assert.Empty(Lines());
        }

        [Fact]
        public void YourPortalIsSentToEverybodyOnceWhileSharingIsAllowed()
        {
            var world = Party();
            Assert.True(ZRoutedRpc.instance.IsRegistered(PortalUsed));
            // The colour tags are stripped and the same name a second time is not sent again, so
            // exactly one call goes out, with target 0.
            world.Game.WalkIntoPortal("<color=red>Meadow</color>");
            world.Game.WalkIntoPortal("Meadow");
            Assert.Equal(new[] { (0L, PortalUsed, "Meadow") }, ZRoutedRpc.instance.m_sent.Select(s => (s.target, s.method, (string)s.args[0])));
            Engine.Run(1);
            // Your own portal is sent but shows no line on your screen.
            Assert.Empty(Lines());

            Engine.Run(2);
            // With sharing disallowed, a further portal sends nothing, so only the first call
            // remains.
            ModSettings.AllowFollowAndShare.Value = false;
            world.Game.WalkIntoPortal("Meadow");
            Assert.Single(ZRoutedRpc.instance.m_sent, s => s.method == PortalUsed);
        }

        [Fact]
        public void TheAlertsTabShowsAPreviewLineWhileItIsOnScreen()
        {
            new World().Start();
            KyHub.Open(World.Guid, "alerts");
            Engine.Frame();
            // The alerts tab shows a preview box at 0.6 opacity; switching to another tab or
            // closing the hub removes it.
            Assert.Equal(new[] { ("Followed player Example used portal *Example Portal*", 0.6f) }, Lines());
            KyHub.Open(World.Guid, "glow");
            Engine.Frame();
            Assert.Empty(Lines());
            KyHub.Open(World.Guid, "alerts");
            KyHub.Close();
            Engine.Frame();
            Assert.Empty(Lines());
        }

        [Fact]
        public void PortalNamesAreCleanedAndAtMostFiveLinesAreKept()
        {
            // Sanitize maps null to "", drops tags and control characters, trims whitespace and
            // cuts to 64 characters. Display adds a leading space and names an empty portal.
            Assert.Equal("", PortalTracker.Sanitize(null));
            Assert.Equal("Home Base", PortalTracker.Sanitize("  <b>Home</b>\u0007 Base\n "));
            Assert.Equal(new string('x', 64), PortalTracker.Sanitize(new string('x', 300)));
            Assert.Equal(" (unnamed portal) ", PortalTracker.Display(""));
            Assert.Equal(" Home", PortalTracker.Display("Home"));

            new World().Start();
            // Seven lines are shown and only the newest five, 3 to 7, remain; they are sorted
            // because on-screen order is not asserted.
            for (int i = 1; i <= 7; i++) NotificationHud.Show("line ", i.ToString());
            Engine.Frame();
            Assert.Equal(new[] { "line *3*", "line *4*", "line *5*", "line *6*", "line *7*" }, Lines().Select(l => l.text).OrderBy(t => t));
        }
    }
}
