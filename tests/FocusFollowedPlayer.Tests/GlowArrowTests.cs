/*
 * Checks the glow on the followed player and the arrow toward a followed player beyond glow range.
 * Glow copies are renderers named with the FFP_ prefix under the player's body, found even when
 * inactive; the arrow is the active object named FFP_Arrow. Tests move players or change settings,
 * run frames, then read the copies, material properties and the arrow's transform and colour.
 */
using System.Linq;
using System.Reflection;
using FocusFollowedPlayer.Configuration;
using FocusFollowedPlayer.Glow;
using UnityEngine;
using Xunit;

namespace FocusFollowedPlayer.Tests
{
    public class GlowArrowTests
    {
        private static Renderer[] Copies(string name) => Player.GetAllPlayers().First(p => p.GetPlayerName() == name)
            .GetComponentsInChildren<Renderer>(true).Where(r => r.name.StartsWith("FFP_")).ToArray();

        /// <summary>
        /// Null while the arrow is hidden.
        /// </summary>
        private static GameObject Arrow() => Engine.Objects.FirstOrDefault(o => o.name == "FFP_Arrow" && o.activeSelf);
        private static Color ArrowColour() => Arrow().GetComponent<MeshRenderer>().sharedMaterial.GetColor("_Color");

        [Fact]
        public void TheFollowedPlayerGlowsWithinRange()
        {
            var world = new World().Start();
            world.Game.AddPlayer("Bob", new Vector3(10, 0, 0));
            world.Game.AddPlayer("Cara", new Vector3(12, 0, 0));
            FollowManager.SetFollowed("Bob");
            Engine.Run(1);
            Renderer[] copies = Copies("Bob");
            // The two mesh parts, the skinned body and the helmet, each get a Clear, a Hull and a
            // Mask copy: six in all.
            Assert.Equal(new[] { "FFP_Clear", "FFP_Clear", "FFP_Hull", "FFP_Hull", "FFP_Mask", "FFP_Mask" }, copies.Select(c => c.name).OrderBy(n => n));
            Assert.All(copies, c => Assert.True(c.enabled));
            // The skinned copy sits under the body and reuses its mesh and bones.
            var skinned = copies.OfType<SkinnedMeshRenderer>().First();
            var body = (SkinnedMeshRenderer)skinned.transform.parent.GetComponent<SkinnedMeshRenderer>();
            Assert.Same(body.sharedMesh, skinned.sharedMesh);
            Assert.Equal(body.bones, skinned.bones);
            Material hull = copies.First(c => c.name == "FFP_Hull").sharedMaterial;
            Assert.Equal(new Color(0f, 0.5f, 0.5f, 1f), hull.GetColor(Shader.PropertyToID("_Color")));
            // _ZTest reads 8 with glow through walls and 4 without; width follows its setting
            // after one frame.
            Assert.Equal(8f, hull.GetFloat("_ZTest"));
            ModSettings.GlowThroughWalls.Value = false;
            ModSettings.GlowWidth.Value = 4f;
            Engine.Frame();
            Assert.Equal(4f, hull.GetFloat("_ZTest"));
            Assert.Equal(4f, hull.GetFloat("_Width"));

            // At 150 m Bob is out of range: the copies stay but are disabled until glow at any
            // distance is allowed.
            world.Game.AddPlayer("Bob", new Vector3(150, 0, 0));
            Engine.Run(1);
            Assert.Equal(6, Copies("Bob").Count(c => !c.enabled));
            ModSettings.AllowGlowAtAnyDistance.Value = true;
            Engine.Run(1);
            Assert.All(Copies("Bob"), c => Assert.True(c.enabled));

            // A new target moves the six copies to Cara; switching glow off removes them.
            FollowManager.SetFollowed("Cara");
            Engine.Run(1);
            Assert.Empty(Copies("Bob"));
            Assert.Equal(6, Copies("Cara").Length);
            ModSettings.GlowEnabled.Value = false;
            Engine.Run(1);
            Assert.Empty(Copies("Cara"));
        }

        [Fact]
        public void WithoutAShaderTheGlowIsOffAndTheRestRuns()
        {
            var world = new World().Start();
            // Marks the bundle as already tried and sets one loaded from these bytes; the test
            // expects no outline shader from it.
            foreach (var (field, value) in new (string, object)[] { ("_bundleTried", true), ("_bundle", AssetBundle.LoadFromMemory(System.Text.Encoding.UTF8.GetBytes("Assets/FocusFollowedPlayer/Other.tss"))) })
                typeof(ShaderProvider).GetField(field, BindingFlags.Static | BindingFlags.NonPublic).SetValue(null, value);
            world.Game.AddPlayer("Bob", new Vector3(10, 0, 0));
            world.Game.AddPlayer("Cara", new Vector3(12, 0, 0));
            FollowManager.SetFollowed("Bob");
            Engine.Run(2);
            // The failure is logged once over two frames and nothing glows, yet Cara's bar is
            // still hidden.
            Assert.Single(World.Log, l => l.Contains("Glow: outline shader unavailable"));
            Assert.Empty(Copies("Bob"));
            Assert.Contains(EnemyHud.instance.m_shown, kv => kv.Key.m_name == "Cara" && !kv.Value);
        }

        [Fact]
        public void RangeGateLeavesAboveTheBandAndComesBackBelowIt()
        {
            // At range 40 an off gate turns on at 38 or below (38.5 stays off), and an on gate
            // stays on up to 42 and turns off at 42.1. After Reset the first call turns on at the
            // range itself. State carries across range changes: on at range 10 it holds to 11; off
            // at range 200 it turns on at 195, not 196.
            var gate = new RangeGate();
            Assert.False(gate.Evaluate(41f, 40f));
            Assert.False(gate.Evaluate(38.5f, 40f));
            Assert.True(gate.Evaluate(38f, 40f));
            Assert.True(gate.Evaluate(42f, 40f));
            Assert.False(gate.Evaluate(42.1f, 40f));
            gate.Reset();
            Assert.True(gate.Evaluate(40f, 40f));
            Assert.True(gate.Evaluate(11f, 10f));
            Assert.False(gate.Evaluate(11.1f, 10f));
            Assert.False(gate.Evaluate(196f, 200f));
            Assert.True(gate.Evaluate(195f, 200f));
        }

        [Fact]
        public void TheArrowPointsAtAFarTargetInTheGlowColour()
        {
            var world = new World().Start();
            world.Game.AddPlayer("Bob", new Vector3(10, 0, 0));
            FollowManager.SetFollowed("Bob");
            Engine.Run(1);
            // Within glow range no arrow is shown.
            Assert.Null(Arrow());

            world.Game.AddPlayer("Bob", new Vector3(150, 0, 0));
            // The arrow sits 5 m toward Bob along x and 3 m above the local player at the origin,
            // facing him.
            Engine.Run(2);
            Transform t = Arrow().transform;
            Assert.True(Vector3.Distance(new Vector3(5, 3, 0), t.position) < 0.01f);
            Assert.True(Vector3.Distance(Vector3.right, t.rotation * Vector3.forward) < 0.01f);
            Assert.Equal(new Color(0f, 0.5f, 0.5f, 1f), ArrowColour());
            // Its own colour is (0.5, 0.25, 0, 1); see-through swaps in the edge mesh; size sets
            // the scale.
            ModSettings.ArrowFollowGlowColor.Value = false;
            ModSettings.ArrowSeeThrough.Value = true;
            ModSettings.ArrowSize.Value = 0.5f;
            Engine.Frame();
            Assert.Equal(new Color(0.5f, 0.25f, 0f, 1f), ArrowColour());
            Assert.Equal("FFP_ArrowEdgeMesh", Arrow().GetComponent<MeshFilter>().sharedMesh.name);
            Assert.Equal(0.5f, Arrow().transform.localScale.x);
        }

        [Fact]
        public void TheArrowUsesAPublicServerPositionHidesWithoutOneAndWhenSwitchedOff()
        {
            var world = new World().Start();
            // No bodies are loaded, so the arrow uses Dan's public server-list position, 400 m
            // along z, and faces forward.
            world.Game.AddRemote("Dan", new Vector3(0, 0, 400), true);
            world.Game.AddRemote("Eve", new Vector3(0, 0, 400), false);
            FollowManager.SetFollowed("Dan");
            Engine.Run(1);
            Assert.True(Vector3.Distance(Vector3.forward, Arrow().transform.rotation * Vector3.forward) < 0.01f);
            // At 20 m the arrow still shows.
            world.Game.AddRemote("Dan", new Vector3(0, 0, 20), true);
            Engine.Run(1);
            Assert.NotNull(Arrow());

            // Arrow off, mod off, or nobody followed each hides it within one frame.
            ModSettings.ArrowEnabled.Value = false;
            Engine.Frame();
            Assert.Null(Arrow());
            ModSettings.ArrowEnabled.Value = true;
            ModSettings.Enabled.Value = false;
            Engine.Frame();
            Assert.Null(Arrow());
            ModSettings.Enabled.Value = true;
            FollowManager.SetFollowed("");
            Engine.Frame();
            Assert.Null(Arrow());

            // Eve's position is hidden: no arrow, and one log line across two frames.
            FollowManager.SetFollowed("Eve");
            Engine.Run(2);
            Assert.Null(Arrow());
            Assert.Single(World.Log, l => l.Contains("No position for 'Eve'. Player must enable public position (map)."));
        }
    }
}
