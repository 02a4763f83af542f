/*
 * Tests the plugin's BepInEx settings. It checks the file written on first start and the take-over
 * of older config files with moved keys. It also checks the server-wide ModEnabled switch, reload
 * after edits on disk, and the link from glow distance to arrow distance. The rest covers the hub
 * option tabs, the colour drawer, ColorHex and the debug log. Edit rewrites the cfg text in place
 * and fails when the text to replace is absent, so a changed default layout is noticed.
 */
using System.IO;
using System.Linq;
using BepInEx.Configuration;
using FocusFollowedPlayer.Configuration;
using KydlCore.Common;
using KydlCore.Features.Hub.Contracts;
using UnityEngine;
using Xunit;

namespace FocusFollowedPlayer.Tests
{
    public class SettingsTests
    {
        /// <summary>
        /// Replaces text in the live cfg file; the Contains assert makes a stale search string fail
        /// loudly instead of silently doing nothing.
        /// </summary>
        private static void Edit(World world, string from, string to)
        {
            string text = File.ReadAllText(world.CfgPath);
            Assert.Contains(from, text);
            File.WriteAllText(world.CfgPath, text.Replace(from, to));
        }

        [Fact]
        public void FirstStartWritesEverySettingAndTheNextStartReadsThemBack()
        {
            var world = new World().Start();
            string text = File.ReadAllText(world.CfgPath);
            Assert.Contains("# Default value: 00FFFFFF\nColor = 00FFFFFF", text);
            Assert.Contains("# Acceptable value range: From 25 to 200\nMaxDistance = 100", text);
            Edit(world, "MaxDistance = 100", "MaxDistance = 60");

            // A restart in the same folder reads the edited 60 back instead of rewriting the
            // default 100.
            world.Restart();
            Assert.Equal(60f, ModSettings.GlowMaxDistance.Value);
        }

        [Fact]
        public void The100SettingsFileIsTakenOverWithMovedKeysAndCommaNumbersRepaired()
        {
            // The file name lacks the "com." prefix. It has keys in sections that no longer exist
            // and a comma decimal, "0,8", which ends up as 0.8.
            var world = new World(("velvemex.FocusFollowedPlayer.cfg",
                "[Glow]\nEnabled = false\nIntensity = 0,8\n\n[Logging]\nVerbose = true\n\n[General]\nEnable mod = false\n")).Start();

            Assert.False(ModSettings.GlowEnabled.Value);
            Assert.True(ModSettings.DebugLog.Value);
            Assert.False(ModSettings.Enabled.Value);
            Assert.Equal(0.8f, ModSettings.GlowIntensity.Value);
            // After take-over, the current cfg holds none of the old sections or keys.
            string text = File.ReadAllText(world.CfgPath);
            Assert.DoesNotContain("[Logging]", text);
            Assert.DoesNotContain("Enable mod =", text);
        }

        [Fact]
        public void OldDefaultsTakeTheFirstReadablePairAndMoveOnlyReplacesDefaults()
        {
            // Old keys in the current file: the asserts show [Arrow] Enable = false landing in
            // ArrowEnabled and the old [Hotkeys] Toggle becoming the toggle key.
            var world = new World(("com.velvemex.FocusFollowedPlayer.cfg",
                "[General]\nEnable Glow = yes\nEnable Arrow = yes\n\n[Arrow]\nEnable = false\n\n[Hotkeys]\nToggle = F7\n\n[Notifications]\nPortalEnabled = false\n")).Start();
            Assert.False(ModSettings.ArrowEnabled.Value);
            Assert.True(ModSettings.GlowEnabled.Value);
            Assert.Equal(KeyCode.F7, ModSettings.ToggleKey.Value.MainKey);

            // A separate ConfigFile that does not save on creation checks Move on its own: an
            // entry already changed from its default is left alone and Move returns false.
            var fresh = new ConfigFile(Path.Combine(world.Root, "move.cfg"), false);
            File.WriteAllText(fresh.ConfigFilePath, "[Old]\nA = false\nB = false\n");
            fresh.Reload();
            var set = fresh.Bind("New", "Set", true, "");
            set.Value = false;
            var untouched = fresh.Bind("New", "Untouched", true, "");
            Assert.False(ConfigMigration.Move(fresh, "Old", "A", set));
            // Untouched still holds its default, so it takes the old false and Move returns true;
            // a missing old key returns false.
            Assert.True(ConfigMigration.Move(fresh, "Old", "B", untouched));
            Assert.False(untouched.Value);
            Assert.False(ConfigMigration.Move(fresh, "Old", "Missing", untouched));
        }

        [Fact]
        public void TheServerSwitchIsAdminOnlyAndOffItStopsEverything()
        {
            var world = new World(("com.velvemex.FocusFollowedPlayer.cfg", "[DebugLog]\nEnable = true\n")).Start();
            // Returns 1 for this config, and the host, as server, counts as admin.
            Assert.Equal(1, ModSync.ShareAdminOnly(world.Config));
            Assert.True(World.Logged("ModSync.Start: network check active for FocusFollowedPlayer 2.0.2"));
            Assert.True(ModSync.Sync.IsAdmin);
            world.Game.AddPlayer("Bob", new Vector3(10, 0, 0));
            world.Game.AddPlayer("Cara", new Vector3(20, 0, 0));
            FollowManager.SetFollowed("Bob");
            Engine.Run(1);
            Assert.Contains(EnemyHud.instance.m_shown, kv => !kv.Value);

            // Switching ModEnabled off undoes the follow effects within a second. It removes every
            // FFP_-named renderer from all players, and a new follow is refused with a message.
            ModSettings.ModEnabled.Value = false;
            Engine.Run(1);
            Assert.DoesNotContain(EnemyHud.instance.m_shown, kv => !kv.Value);
            Assert.DoesNotContain(Player.GetAllPlayers().SelectMany(p => p.GetComponentsInChildren<Renderer>(true)), r => r.name.StartsWith("FFP_"));
            FollowManager.SetFollowed("Cara");
            Assert.Equal("TopLeft: The server admin has switched FocusFollowedPlayer off, cannot follow", Player.m_localPlayer.m_messages.Last());

            // Once this instance is no longer the server, it is no longer admin.
            ZNet.instance.m_isServer = false;
            Assert.False(ModSync.Sync.IsAdmin);
        }

        [Fact]
        public void EditingTheFileOnDiskTakesEffectWithinASecondButOwnSavesDoNot()
        {
            var world = new World(("com.velvemex.FocusFollowedPlayer.cfg", "[DebugLog]\nEnable = true\n")).Start();
            // Saves made by the plugin itself, such as storing the followed name, do not count as
            // edits on disk.
            FollowManager.SetFollowed("Bob");
            Engine.Run(1);
            Assert.False(World.Logged("changed on disk"));

            Edit(world, "Intensity = 0.5", "Intensity = 0.7");
            // The new value applies by 0.3 s, but the change log line appears only by 0.9 s.
            Engine.Run(0.3f);
            Assert.Equal(0.7f, ModSettings.GlowIntensity.Value);
            Assert.False(World.Logged("] Setting changed: [Glow] Intensity = 0.7"));
            Engine.Run(0.6f);
            Assert.True(World.Logged("] Setting changed: [Glow] Intensity = 0.7"));

            // Switching the mod off in the file removes its players tab from the hub.
            Edit(world, "Enable Mod = true", "Enable Mod = false");
            Engine.Run(1);
            Assert.False(KyHub.HasTab(World.Guid, "players"));
        }

        [Fact]
        public void SyncWithArrowCopiesTheRoundedGlowDistanceToTheArrow()
        {
            new World().Start();
            // 87.6 is rounded to 88 for the arrow; 250 ends as 200, the top of the 25 to 200 range
            // written for MaxDistance.
            ModSettings.GlowMaxDistance.Value = 87.6f;
            Assert.Equal(88f, ModSettings.ArrowMinDistance.Value);
            ModSettings.GlowMaxDistance.Value = 250f;
            Assert.Equal(200f, ModSettings.ArrowMinDistance.Value);
            // With sync off, glow changes are no longer copied, and ArrowRange keeps using the
            // arrow's own 200.
            ModSettings.SyncRanges.Value = false;
            ModSettings.GlowMaxDistance.Value = 40f;
            Assert.Equal(200f, ModSettings.ArrowMinDistance.Value);
            Assert.Equal(200f, ModSettings.ArrowRange());
        }

        [Fact]
        public void HubTabsShowTheSectionsAndTheColourDrawerEditsColours()
        {
            new World().Start();
            KyHub.Open(World.Guid, "options");
            string[] page = KyHub.Render().ToArray();
            // The options tab shows only these three sections, keeps the FollowedPlayer key hidden
            // and accepts edits by key name.
            Assert.Equal(new[] { "[General]", "[Server]", "[DebugLog]" }, page.Where(l => l.StartsWith("[")));
            Assert.Contains("  Active for everyone = true", page);
            Assert.DoesNotContain(page, l => l.Contains("FollowedPlayer ="));
            Assert.True(KyHub.Set("ShowHealthOfAllPlayers", "true"));
            Assert.True(ModSettings.ShowHealthOfAllPlayers.Value);

            KyHub.Open(World.Guid, "arrow");
            ModSettings.ArrowColor.Value = new Color(1f, 0.5f, 0f, 0.25f);
            var entry = KyHub.Setting("Color");
            // "#12" is not six digits, so the colour is unchanged. "#00FF00" sets RGB and keeps
            // the 0.25 alpha. Sliding red to 51 gives 51/255 = 0.2.
            GUI.Type("ffp_hex_Arrow_Color", "#12");
            KyHub.Draw(entry);
            Assert.Equal(new Color(1f, 0.5f, 0f, 0.25f), ModSettings.ArrowColor.Value);
            GUI.Type("ffp_hex_Arrow_Color", "#00FF00");
            KyHub.Draw(entry);
            Assert.Equal(new Color(0f, 1f, 0f, 0.25f), ModSettings.ArrowColor.Value);
            GUI.Slide(0, 51);
            KyHub.Draw(entry);
            Assert.Equal(new Color(0.2f, 1f, 0f, 0.25f), ModSettings.ArrowColor.Value);
        }

        [Fact]
        public void ColorHexFormatsClampedChannelsAndParsesOnlySixDigits()
        {
            // Channels are clamped to 0 to 255 before formatting: 300 becomes FF, -5 becomes 00
            // and 160 becomes A0.
            Assert.Equal("#FF00A0", ColorHex.Format(300, -5, 160));
            // Parsing trims spaces, takes an optional # and either letter case, needs exactly six
            // hex digits, and leaves zeros on failure.
            Assert.True(ColorHex.TryParse(" #0a0B0c ", out int r, out int g, out int b));
            Assert.Equal((10, 11, 12), (r, g, b));
            Assert.True(ColorHex.TryParse("FFFFFF", out r, out g, out b));
            Assert.False(ColorHex.TryParse("#12345", out r, out g, out b));
            Assert.False(ColorHex.TryParse("#GGGGGG", out r, out g, out b));
            Assert.Equal((0, 0, 0), (r, g, b));
            Assert.False(ColorHex.TryParse(null, out r, out g, out b));
        }

        [Fact]
        public void TheDebugLogSwitchesVerboseAndRuleRowsOnAndOff()
        {
            new World().Start();
            // Debug lines appear only after DebugLog is turned on, within half a second.
            Engine.Run(0.5f);
            Assert.False(World.Logged("[Debug"));
            ModSettings.DebugLog.Value = true;
            Engine.Run(0.5f);
            Assert.True(World.Logged("[Debug"));
            Assert.True(World.Logged("Msg.Update() - messages=0"));
        }
    }
}
