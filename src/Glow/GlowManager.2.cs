/*
 * Draws an outline around the followed player's character by giving each of its mesh renderers
 * three child clones that share stencil materials. Each frame, Update finds the target player and
 * removes all clones when the target changes. While the player is out of range the clones are
 * hidden; otherwise Update refreshes material settings, matches clones to the current renderers
 * every half second, copies each source's enabled flag and runs verbose-only diagnostics. The
 * three materials must exist before any clone is made, and a missing shader stops all further work
 * for the component's lifetime.
 */
using System;
using System.Collections.Generic;
using FocusFollowedPlayer.Configuration;
using UnityEngine;
using UnityEngine.Rendering;

namespace FocusFollowedPlayer.Glow
{
    /// <summary>
    /// Outlines the renderers of the followed player's character.
    ///
    /// Each source renderer gets three clones attached to it (clear, mask, hull), each driven by
    /// a dedicated stencil material: the clear and mask passes write the stencil without color,
    /// and the hull pass draws the colored, widened outline where the stencil allows it.
    /// </summary>
    public class GlowManager : MonoBehaviour
    {
        /// <summary>
        /// One Entry per outlined source renderer. Rescan adds and prunes entries, HasEntry uses
        /// the list to avoid cloning a renderer twice, and ClearOutlines empties it after
        /// destroying the clones.
        /// </summary>
        private readonly List<Entry> _entries = new List<Entry>();

        /// <summary>
        /// Shared by every clone, so one UpdateMaterials call restyles the whole outline. Created
        /// together in EnsureMaterials and destroyed in OnDestroy.
        /// </summary>
        private Material _clearMat;
        private Material _maskMat;
        private Material _hullMat;
        /// <summary>
        /// Set only when the shader cannot be obtained; Update then returns at once on every later
        /// frame, with no retry.
        /// </summary>
        private bool _loadFailed;

        /// <summary>
        /// Starts true so the first out-of-range frame disables the clones once; later out-of-range
        /// frames skip that loop.
        /// </summary>
        private bool _wasInRange = true;

        private Component _target;
        /// <summary>
        /// Times compared against Time.time, where 0 means due at the next check. ClearOutlines
        /// resets _nextRescan to 0 so a new target is scanned at once.
        /// </summary>
        private float _nextRescan;
        private float _nextFind;
        private float _nextVisCheck;
        private float _nextDiag;
        private bool _diagArmed;
        /// <summary>
        /// Consecutive two-second checks that found a visible source with an invisible clone; a
        /// warning is logged from the third.
        /// </summary>
        private int _culledStreak;
        private RangeGate _rangeGate;

        /// <summary>
        /// Resolved once so the per-frame SetFloat and SetColor calls skip a string lookup; the
        /// names must match properties of the shader from ShaderProvider.
        /// </summary>
        private static readonly int ColorId = Shader.PropertyToID("_Color");
        private static readonly int WidthId = Shader.PropertyToID("_Width");
        private static readonly int ZTestId = Shader.PropertyToID("_ZTest");
        private static readonly int CullId = Shader.PropertyToID("_Cull");
        private static readonly int StencilCompId = Shader.PropertyToID("_StencilComp");
        private static readonly int StencilOpId = Shader.PropertyToID("_StencilOp");
        private static readonly int ColorMaskId = Shader.PropertyToID("_ColorMask");

        /// <summary>
        /// How often to look for new renderers. 0.5s keeps armor swaps visible quickly while
        /// staying far cheaper than any per-frame scan.
        /// </summary>
        private const float RescanInterval = 0.5f;

        /// <summary>
        /// How often to re-look for the followed player. In between, the cached player is reused
        /// as long as its name still matches; the scan over all players only runs on this
        /// interval.
        /// </summary>
        private const float FindInterval = 0.25f;

        /// <summary>
        /// Each early return skips everything after it, so an out-of-range frame, or one without
        /// materials, does no clone work.
        /// </summary>
        private void Update()
        {
            if (_loadFailed) return;
            try
            {
                // A null target while the mod is inactive or glow is off goes through the change
                // branch below, which removes all outlines.
                Component target = ModSettings.Active && ModSettings.GlowEnabled.Value
                    ? FindTarget() : null;
                // Both sides are Components, so Unity's overloaded equality applies and a
                // destroyed player compares equal to null.
                if (target != _target)
                {
                    FFLog.Verbose($"Glow: target changed '{NameOf(_target)}' -> '{NameOf(target)}'");
                    // The clones hang under the old player's renderers, so they are destroyed
                    // before the switch, and the range state is reset so the new target starts as
                    // in range.
                    ClearOutlines();
                    _target = target;
                    _wasInRange = true;
                    _rangeGate.Reset();
                }
                if (_target == null) return;

                bool inRange = InGlowRange(_target);
                // Out of range, the clones stay attached but disabled and no rescan runs, so
                // renderers added meanwhile are picked up only after returning to range.
                if (!inRange)
                {
                    // Out of range: hide the clones once.
                    if (_wasInRange) SetClonesEnabled(false);
                    _wasInRange = false;
                    return;
                }
                // No explicit re-enable is needed: SyncEnabled below restores each clone to its
                // source's enabled flag on this same frame.
                _wasInRange = true;

                // Materials must exist before Rescan, because CreateClone assigns them to new
                // clones.
                if (!EnsureMaterials()) return;
                // Runs every in-range frame so changes to color, intensity, width or the
                // through-walls option apply without rebuilding clones.
                UpdateMaterials();

                if (Time.time >= _nextRescan)
                {
                    // A rescan at t=10.0 schedules the next for t=10.5.
                    _nextRescan = Time.time + RescanInterval;
                    Rescan();
                }
                SyncEnabled();
                CheckVisibility();
            }
            catch (Exception e)
            {
                // One failing frame does not affect later ones; the error goes to the throttled
                // logger under the Glow.Update key.
                FFLog.ErrorThrottled("Glow.Update", "Glow update failed", e, 10f);
            }
        }

        /// <summary>
        /// Whether the followed player is close enough for its outline to show. Infinite mode
        /// means always.
        /// </summary>
        private bool InGlowRange(Component target)
        {
            var local = Player.m_localPlayer;
            if (local == null || target == null) return false;
            if (ModSettings.AllowGlowAtAnyDistance.Value)
            {
                // Resetting the gate while any-distance mode is on means switching it off starts
                // range evaluation fresh.
                _rangeGate.Reset();
                return true;
            }
            // Straight-line world distance, e.g. positions (0,0,0) and (3,0,4) give 5, which the
            // gate weighs against the configured glow range.
            float distance = Vector3.Distance(local.transform.position, target.transform.position);
            return _rangeGate.Evaluate(distance, ModSettings.GlowRange());
        }

        private void SetClonesEnabled(bool on)
        {
            for (int i = 0; i < _entries.Count; i++)
            {
                var e = _entries[i];
                if (e.Clear != null) e.Clear.enabled = on;
                if (e.Mask != null) e.Mask.enabled = on;
                if (e.Hull != null) e.Hull.enabled = on;
            }
        }

        /// <summary>For logs: a gameObject name says nothing about WHICH player this is.</summary>
        private static string NameOf(Component c)
        {
            if (c == null) return "<none>";
            var p = c as Player;
            return p != null ? p.GetPlayerName() : c.name;
        }

        private Component FindTarget()
        {
            var name = ModSettings.FollowedPlayer.Value;
            if (string.IsNullOrEmpty(name)) return null;
            // The cached player is reused only before the find interval elapses and while its name
            // still matches; a destroyed player fails the null check, and a changed followed name
            // forces a search at once.
            var cached = _target as Player;
            if (cached != null && Time.time < _nextFind && cached.GetPlayerName() == name)
                return cached;

            _nextFind = Time.time + FindInterval;
            // The first name match wins, and the local player is skipped, so following your own
            // name yields no target.
            foreach (var p in Player.GetAllPlayers())
            {
                if (p == null || p == Player.m_localPlayer) continue;
                if (p.GetPlayerName() != name) continue;
                return p;
            }
            if (FFLog.IsVerbose)
                FFLog.Every("glow-notloaded", 15f, $"Glow: followed player '{name}' is not loaded nearby, no glow");
            return null;
        }

        private bool EnsureMaterials()
        {
            // The three are only usable as a set; on the first in-range frame all are null and are
            // created together.
            if (_hullMat != null && _maskMat != null && _clearMat != null) return true;

            var shader = ShaderProvider.Get();
            if (shader == null)
            {
                _loadFailed = true;
                FFLog.Error("Glow: outline shader unavailable, glow disabled until restart");
                return false;
            }

            // Clear pass, queue 3099, drawn first: culling off and stencil op Zero reset the
            // stencil over the widened shape, with color mask 0 so nothing visible is written.
            _clearMat = new Material(shader) { name = "FFP_ClearMat", renderQueue = 3099 };
            _clearMat.SetFloat(CullId, (float)CullMode.Off);
            _clearMat.SetFloat(StencilCompId, (float)CompareFunction.Always);
            _clearMat.SetFloat(StencilOpId, (float)StencilOp.Zero);
            _clearMat.SetFloat(ColorMaskId, 0f);

            // Mask pass, queue 3100: width 0 and back-face culling cover the actual silhouette,
            // where Replace writes the shader's stencil reference, again without color.
            _maskMat = new Material(shader) { name = "FFP_MaskMat", renderQueue = 3100 };
            _maskMat.SetFloat(CullId, (float)CullMode.Back);
            _maskMat.SetFloat(StencilCompId, (float)CompareFunction.Always);
            _maskMat.SetFloat(StencilOpId, (float)StencilOp.Replace);
            _maskMat.SetFloat(ColorMaskId, 0f);
            _maskMat.SetFloat(WidthId, 0f);

            // Hull pass, queue 3101: front-face culling of the widened mesh plus the NotEqual
            // stencil test draw color only where the mask did not mark, outside the silhouette.
            // Color mask 15 enables all four RGBA channels.
            _hullMat = new Material(shader) { name = "FFP_HullMat", renderQueue = 3101 };
            _hullMat.SetFloat(CullId, (float)CullMode.Front);
            _hullMat.SetFloat(StencilCompId, (float)CompareFunction.NotEqual);
            _hullMat.SetFloat(StencilOpId, (float)StencilOp.Keep);
            _hullMat.SetFloat(ColorMaskId, 15f);

            FFLog.Verbose($"Glow: clear + mask + hull materials created from shader '{shader.name}'");
            return true;
        }

        private void UpdateMaterials()
        {
            Color c = ModSettings.GlowColor.Value;
            float intensity = ModSettings.GetGlowIntensity();
            float width = ModSettings.GlowWidth.Value;

            // Intensity scales RGB while alpha stays 1, so channels can exceed 1: color (1, 0.5,
            // 0) at intensity 2 becomes (2, 1, 0, 1).
            _hullMat.SetColor(ColorId, new Color(c.r * intensity, c.g * intensity, c.b * intensity, 1f));
            _hullMat.SetFloat(WidthId, width);
            // The clear pass is two units wider than the hull, e.g. 3 when the hull uses 1, so the
            // stencil is zeroed over the hull's full area before the mask writes.
            _clearMat.SetFloat(WidthId, width + 2f);

            // Always ignores depth so the outline shows through walls; LessEqual is the normal
            // depth test. All three passes share it so stencil marks and colored hull agree on
            // occlusion.
            float zTest = ModSettings.GlowThroughWalls.Value
                ? (float)CompareFunction.Always
                : (float)CompareFunction.LessEqual;
            _hullMat.SetFloat(ZTestId, zTest);
            _maskMat.SetFloat(ZTestId, zTest);
            _clearMat.SetFloat(ZTestId, zTest);
        }

        /// <summary>
        /// Reconciles the outline clones against the target's current renderers, so the outline
        /// follows armor swaps. Dead sources are cleaned up and replaced by the next scan.
        /// </summary>
        private void Rescan()
        {
            // The counters only feed the summary log. The removal loop runs backward so RemoveAt
            // does not shift entries not yet visited.
            int removed = 0, added = 0, failed = 0;

            // Drop entries whose source is gone (armor swapped, object destroyed).
            for (int i = _entries.Count - 1; i >= 0; i--)
            {
                var e = _entries[i];
                // A destroyed source tests as null through Unity's overloaded operator; its clones
                // may be gone with it, hence the per-clone checks.
                if (e.Source == null)
                {
                    if (e.Clear != null) Destroy(e.Clear.gameObject);
                    if (e.Mask != null) Destroy(e.Mask.gameObject);
                    if (e.Hull != null) Destroy(e.Hull.gameObject);
                    _entries.RemoveAt(i);
                    removed++;
                    continue;
                }
                // Survivors are resynced each rescan, so an armor swap that changes bones or mesh
                // on the same renderer still reaches the clones.
                RefreshBones(e);
            }

            // Add entries for new renderers.
            foreach (var r in _target.GetComponentsInChildren<Renderer>(true))
            {
                // Inactive renderers are included, so hidden pieces get clones in advance. The
                // FFP_ clones are children of these renderers too, and Eligible's name check keeps
                // them from being cloned again.
                if (!Eligible(r) || HasEntry(r)) continue;
                var clear = CreateClone(r, _clearMat, "FFP_Clear");
                var mask = CreateClone(r, _maskMat, "FFP_Mask");
                var hull = CreateClone(r, _hullMat, "FFP_Hull");
                // All three clones or none: a partial set is destroyed and no entry is added, so
                // the renderer is retried on the next rescan, for example once its mesh is
                // assigned.
                if (clear == null || mask == null || hull == null)
                {
                    if (clear != null) Destroy(clear.gameObject);
                    if (mask != null) Destroy(mask.gameObject);
                    if (hull != null) Destroy(hull.gameObject);
                    failed++;
                    FFLog.Verbose($"Glow: could not clone renderer '{r.name}' ({r.GetType().Name})");
                    continue;
                }
                var skinned = r as SkinnedMeshRenderer;
                _entries.Add(new Entry
                {
                    Source = r,
                    Clear = clear,
                    Mask = mask,
                    Hull = hull,
                    Bones = skinned != null ? skinned.bones : null
                });
                added++;
                FFLog.Verbose($"Glow: outlined renderer '{r.name}' ({r.GetType().Name})");
            }

            if (added > 0 || removed > 0 || failed > 0)
                FFLog.Verbose($"Glow: rescan of '{NameOf(_target)}': +{added} -{removed} failed={failed} total={_entries.Count}");
        }

        private bool HasEntry(Renderer r)
        {
            for (int i = 0; i < _entries.Count; i++)
                if (_entries[i].Source == r) return true;
            return false;
        }

        private static bool Eligible(Renderer r)
        {
            // Only the two renderer types CreateClone can copy are accepted.
            if (!(r is SkinnedMeshRenderer) && !(r is MeshRenderer)) return false;
            // Excludes the manager's own clones, whose GameObjects get FFP_ names in CreateClone.
            if (r.name.StartsWith("FFP_", StringComparison.Ordinal)) return false;

            // Shadow-only renderers are never seen: skip.
            if (r.shadowCastingMode == ShadowCastingMode.ShadowsOnly) return false;
            return true;
        }

        /// <summary>
        /// Creates one outline clone of a renderer, parented to the original so it follows its
        /// animation, driven by the manager's materials. Returns null if the renderer has no
        /// usable mesh right now.
        /// </summary>
        private static Renderer CreateClone(Renderer src, Material mat, string name)
        {
            var go = new GameObject(name);
            // worldPositionStays false gives the clone an identity local transform, so it sits on
            // the source and moves with it; the copied layer puts it under the same camera culling
            // mask.
            go.transform.SetParent(src.transform, false);
            go.layer = src.gameObject.layer;

            Renderer outline;
            int subMeshCount;
            if (src is SkinnedMeshRenderer skinnedSrc)
            {
                if (skinnedSrc.sharedMesh == null)
                {
                    UnityEngine.Object.Destroy(go);
                    return null;
                }
                var skinned = go.AddComponent<SkinnedMeshRenderer>();
                skinned.sharedMesh = skinnedSrc.sharedMesh;
                // Sharing bones and root bone makes the clone deform with the source's skeleton,
                // and the copied localBounds keeps its culling box equal to the source's.
                skinned.bones = skinnedSrc.bones;
                skinned.rootBone = skinnedSrc.rootBone;
                skinned.updateWhenOffscreen = skinnedSrc.updateWhenOffscreen;
                skinned.localBounds = skinnedSrc.localBounds;
                outline = skinned;
                subMeshCount = skinnedSrc.sharedMesh.subMeshCount;
            }
            else
            {
                var meshFilter = src.GetComponent<MeshFilter>();
                if (meshFilter == null || meshFilter.sharedMesh == null)
                {
                    UnityEngine.Object.Destroy(go);
                    return null;
                }
                var add = go.AddComponent<MeshFilter>();
                add.sharedMesh = meshFilter.sharedMesh;
                outline = go.AddComponent<MeshRenderer>();
                subMeshCount = meshFilter.sharedMesh.subMeshCount;
            }

            // Every submesh slot gets the pass material, e.g. 3 submeshes give [mat, mat, mat], so
            // every part of the mesh is outlined.
            var mats = new Material[subMeshCount];
            for (int i = 0; i < subMeshCount; i++) mats[i] = mat;
            outline.sharedMaterials = mats;
            // Shadows, probes and motion vectors are off because the clones only add stencil marks
            // and outline color.
            outline.shadowCastingMode = ShadowCastingMode.Off;
            outline.receiveShadows = false;
            outline.lightProbeUsage = LightProbeUsage.Off;
            outline.reflectionProbeUsage = ReflectionProbeUsage.Off;
            outline.motionVectorGenerationMode = MotionVectorGenerationMode.ForceNoMotion;
            outline.enabled = src.enabled;
            return outline;
        }

        /// <summary>
        /// Keeps a skinned outline clone tracking its source after armor swaps: bones, sharedMesh,
        /// rootBone, updateWhenOffscreen and bounds.
        /// </summary>
        private static void RefreshBones(Entry e)
        {
            var src = e.Source as SkinnedMeshRenderer;
            if (src == null) return;
            var sb = src.bones;
            // Compared with the array stored at the previous check, which is replaced when it
            // differs.
            bool bonesChanged = !SameBones(e.Bones, sb);
            if (bonesChanged) e.Bones = sb;
            Apply(e.Clear as SkinnedMeshRenderer);
            Apply(e.Mask as SkinnedMeshRenderer);
            Apply(e.Hull as SkinnedMeshRenderer);

            void Apply(SkinnedMeshRenderer c)
            {
                if (c == null) return;
                // Bones are reassigned when the bone list, root bone or mesh changed, so a new
                // mesh always gets its bone array set again. Each setter runs only on a
                // difference, keeping the half-second resync cheap.
                bool rebind = bonesChanged;
                if (c.rootBone != src.rootBone) { c.rootBone = src.rootBone; rebind = true; }
                if (c.sharedMesh != src.sharedMesh) { c.sharedMesh = src.sharedMesh; rebind = true; }
                if (rebind) c.bones = sb;
                if (c.updateWhenOffscreen != src.updateWhenOffscreen) c.updateWhenOffscreen = src.updateWhenOffscreen;
                if (c.localBounds != src.localBounds) c.localBounds = src.localBounds;
            }
        }

        /// <summary>Reference compare first, then element by element.</summary>
        private static bool SameBones(Transform[] a, Transform[] b)
        {
            // Same reference, including both null, is equal. Lengths 2 and 3 return false at once;
            // a new array holding the same transforms in the same order counts as unchanged.
            if (a == b) return true;
            if (a == null || b == null || a.Length != b.Length) return false;
            for (int i = 0; i < a.Length; i++)
                if (a[i] != b[i]) return false;
            return true;
        }

        private void SyncEnabled()
        {
            for (int i = 0; i < _entries.Count; i++)
            {
                var e = _entries[i];
                // Dead sources are left for Rescan to prune; live ones hand their enabled flag to
                // all three clones each frame.
                if (e.Source == null) continue;
                bool on = e.Source.enabled;
                if (e.Clear != null) e.Clear.enabled = on;
                if (e.Mask != null) e.Mask.enabled = on;
                if (e.Hull != null) e.Hull.enabled = on;
            }
        }

        /// <summary>
        /// Verbose-only, rate-limited, and the streak must hold 3 checks in a row: a renderer
        /// that is visible but whose clone is not, for multiple seconds, is a genuine cull.
        /// </summary>
        private void CheckVisibility()
        {
            // An empty list clears the streak and disarms the dump, so the next outlines get a
            // fresh 1.5 second delay.
            if (_entries.Count == 0) { _diagArmed = false; _culledStreak = 0; return; }
            if (!FFLog.IsVerbose) return;

            if (Time.time >= _nextVisCheck)
            {
                _nextVisCheck = Time.time + 2f;
                bool anyCulled = false;
                string which = null;
                for (int i = 0; i < _entries.Count; i++)
                {
                    var e = _entries[i];
                    if (e.Source == null) continue;
                    if (!e.Source.enabled || !e.Source.isVisible) continue;
                    // && binds tighter than ||, so this is true when an existing hull or an
                    // existing mask clone is invisible; only the first such renderer is named.
                    if (e.Hull != null && !e.Hull.isVisible || e.Mask != null && !e.Mask.isVisible)
                    {
                        anyCulled = true;
                        which = e.Source.name;
                        break;
                    }
                }
                // Checks run every two seconds: culled results at t=0, 2 and 4 reach 3 at t=4 and
                // log; any clean check resets to 0.
                _culledStreak = anyCulled ? _culledStreak + 1 : 0;
                if (_culledStreak >= 3)
                    FFLog.Every("glow-culled", 30f, $"Glow: renderer '{which}' is visible but its outline clone is not (culled? layer/bounds/camera mask)");
            }

            // Camera/renderer dump 1.5s after the outlines appear.
            if (!_diagArmed) { _diagArmed = true; _nextDiag = Time.time + 1.5f; return; }
            // The first call only arms; the dump runs 1.5 seconds later, then every 10 seconds
            // while outlines and verbose mode remain.
            if (Time.time < _nextDiag) return;
            _nextDiag = Time.time + 10f;   // re-arm so changed armor is caught within 10s
            DumpState();
        }

        /// <summary>
        /// Glow state + camera dump (verbose mode only, via CheckVisibility): pipeline, camera and
        /// per-clone state are the first things needed when glow does not show. Logs only,
        /// changes nothing.
        /// </summary>
        private void DumpState()
        {
            try
            {
                var pipe = GraphicsSettings.currentRenderPipeline;
                FFLog.Verbose($"GlowDiag: pipeline={(pipe == null ? "Built-in" : pipe.name)}, gfx={SystemInfo.graphicsDeviceType}, MSAA={QualitySettings.antiAliasing}, color={ModSettings.GlowColor.Value}, intensity={ModSettings.GetGlowIntensity()}, width={ModSettings.GlowWidth.Value}, throughWalls={ModSettings.GlowThroughWalls.Value}");
                var cam = Camera.main;
                if (cam == null) FFLog.Verbose("GlowDiag: Camera.main is null");
                else FFLog.Verbose($"GlowDiag: camera '{cam.name}' cullingMask={cam.cullingMask}, HDR={cam.allowHDR}, MSAA={cam.allowMSAA}, path={cam.actualRenderingPath}, targetTexture={(cam.targetTexture != null ? cam.targetTexture.width + "x" + cam.targetTexture.height + " depth=" + cam.targetTexture.depth : "none")}");
                for (int i = 0; i < _entries.Count; i++)
                {
                    var e = _entries[i];
                    if (e.Source == null) continue;
                    // Shifting the culling mask by the layer and testing bit 0 tells whether the
                    // camera draws that layer, e.g. layer 9 is seen when bit 9 is set.
                    FFLog.Verbose($"GlowDiag: '{e.Source.name}' {e.Source.GetType().Name} layer={e.Source.gameObject.layer}{(cam != null ? $" (camera sees layer: {((cam.cullingMask >> e.Source.gameObject.layer) & 1) == 1})" : "")} enabled={e.Source.enabled} visible={e.Source.isVisible}");
                    DumpClone("clear", e.Clear);
                    DumpClone("mask ", e.Mask);
                    DumpClone("hull ", e.Hull);
                }
            }
            catch (Exception e)
            {
                FFLog.ErrorThrottled("Glow.Diag", "Glow diagnostics failed", e, 10f);
            }
        }

        private static void DumpClone(string tag, Renderer r)
        {
            if (r == null) { FFLog.Verbose($"GlowDiag:    {tag} <missing>"); return; }
            // Only the first slot is read, and CreateClone fills every slot with the same
            // material.
            var m = r.sharedMaterial;
            FFLog.Verbose($"GlowDiag:    {tag} activeInHierarchy={r.gameObject.activeInHierarchy} enabled={r.enabled} visible={r.isVisible} layer={r.gameObject.layer} queue={(m != null ? m.renderQueue.ToString() : "?")} bounds(center={r.bounds.center}, size={r.bounds.size})");
        }

        /// <summary>
        /// Destroys clones but keeps the shared materials for the next target; resetting
        /// _nextRescan makes the next in-range frame rescan at once.
        /// </summary>
        private void ClearOutlines()
        {
            if (_entries.Count > 0) FFLog.Verbose($"Glow: clearing {_entries.Count} outline entries");
            foreach (var e in _entries)
            {
                if (e.Clear != null) Destroy(e.Clear.gameObject);
                if (e.Mask != null) Destroy(e.Mask.gameObject);
                if (e.Hull != null) Destroy(e.Hull.gameObject);
            }
            _entries.Clear();
            _nextRescan = 0f;
        }

        private void OnDestroy()
        {
            FFLog.Verbose("Glow: OnDestroy");
            ClearOutlines();
            // The materials were made with new Material, so they are destroyed here, after the
            // clones that use them.
            if (_clearMat != null) Destroy(_clearMat);
            if (_maskMat != null) Destroy(_maskMat);
            if (_hullMat != null) Destroy(_hullMat);
        }

        /// <summary>
        /// Bones holds the source's bone array as last seen, for RefreshBones to detect changes; it
        /// is null for mesh renderers.
        /// </summary>
        private class Entry
        {
            public Renderer Source;
            public Renderer Clear;
            public Renderer Mask;
            public Renderer Hull;
            public Transform[] Bones;
        }
    }
}
