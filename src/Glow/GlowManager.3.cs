using System;
using System.Collections.Generic;
using UnityEngine;
using UnityEngine.Rendering;

namespace FocusFollowedPlayer.Glow
{
    /// <summary>
    /// Outline glow for the followed player's body.
    ///
    /// The target's own renderers are never modified. For each eligible renderer three
    /// clone renderers are created as children of the source:
    ///   1. "FFP_Clear": a widened hull that resets the stencil buffer to 0,
    ///   2. "FFP_Mask":  the body silhouette itself, writes stencil = 1 and is otherwise
    ///      invisible (ColorMask 0),
    ///   3. "FFP_Hull":  the body mesh pushed out along its normals, drawn only where
    ///      stencil != 1 (outside the body) in the glow colour.
    /// Skinned clones share the source's mesh and bones, so they follow the animation
    /// the game already drives.
    /// </summary>
    public class GlowManager : MonoBehaviour
    {
        private const float RescanInterval = 0.5f; // pick up attachments (hair/beard) added later
        private const float FindInterval = 0.25f; // throttling of the followed-player scan

        /// <summary>
        /// Property IDs are resolved once; every material write below uses these instead of string
        /// names.
        /// </summary>
        private static readonly int ColorId = Shader.PropertyToID("_Color");
        private static readonly int WidthId = Shader.PropertyToID("_Width");
        private static readonly int ZTestId = Shader.PropertyToID("_ZTest");
        private static readonly int CullId = Shader.PropertyToID("_Cull");
        private static readonly int StencilCompId = Shader.PropertyToID("_StencilComp");
        private static readonly int StencilOpId = Shader.PropertyToID("_StencilOp");
        private static readonly int ColorMaskId = Shader.PropertyToID("_ColorMask");

        /// <summary>One source renderer and its three overlay clone renderers. Clone
        /// renderers are created as real children of their source renderer's GameObject,
        /// so skinned clones can use <see cref="SkinnedMeshRenderer.bones" /> as is (the
        /// skeleton is animated by the game).</summary>
        private class Entry
        {
            public Renderer Source;
            public Renderer Clear;  // stencil hull: clears the stencil where the body is
            public Renderer Mask;   // body mesh: writes stencil=1, draws nothing
            public Renderer Hull;   // pushed-out hull: visible only outside the body
            public Transform[] Bones; // last source bone set a rebind was done with
        }

        private readonly List<Entry> _entries = new List<Entry>();

        private Material _clearMat;
        private Material _maskMat;
        private Material _hullMat;
        private bool _loadFailed;

        /// <summary>
        /// Unity's overloaded == makes a destroyed player compare equal to null, so a despawned
        /// target reads as a target change to null.
        /// </summary>
        private Component _target;
        private float _nextRescan;
        private float _nextFind;
        private float _nextVisCheck;
        private float _nextDiag;
        private bool _diagArmed;
        private int _culledStreak;
        /// <summary>
        /// Starts true so the first out-of-range frame after a target change hides the clones once.
        /// </summary>
        private bool _wasInRange = true;
        private RangeGate _rangeGate;

        private void Update()
        {
            // Nothing in this class clears _loadFailed, so after a shader failure the component
            // stays inert for the rest of the session.
            if (_loadFailed) return;
            try
            {
                // With the plugin inactive or glow switched off, the target becomes null and the
                // change branch below destroys every clone.
                Component target = (Plugin.Active && Plugin.GlowEnabled.Value) ? FindTarget() : null;
                if (target != _target)
                {
                    FFLog.Verbose("Glow: target changed '" + NameOf(_target) + "' -> '" + NameOf(target) + "'");
                    // Old clones hang under the old target's renderers, so they are cleared before
                    // the new target is stored.
                    ClearOutlines();
                    _target = target;
                    _wasInRange = true;
                    _rangeGate.Reset();
                }

                if (_target == null) return;

                // Outside the glow range the clones are hidden once and nothing else runs.
                if (!InGlowRange(_target))
                {
                    // The clones are disabled only on the transition. Rescan does not run while
                    // out of range, so gear added meanwhile is picked up after returning.
                    if (_wasInRange) SetClonesEnabled(false);
                    _wasInRange = false;
                    return;
                }

                _wasInRange = true;
                // Materials are created lazily, only once there is a target within range.
                if (!EnsureMaterials()) return;
                UpdateMaterials();

                // ClearOutlines sets _nextRescan to 0, so a new target is scanned on its first
                // in-range frame.
                if (Time.time >= _nextRescan)
                {
                    _nextRescan = Time.time + RescanInterval;
                    Rescan();
                }

                // This runs after Rescan so fresh clones, and clones hidden while out of range,
                // take the source's current enabled state.
                SyncEnabled();
                CheckVisibility();
            }
            catch (Exception ex)
            {
                // The exception is only logged. The next frame tries again from the top.
                FFLog.ErrorThrottled("Glow.Update", "Glow update failed", ex);
            }
        }

        private bool InGlowRange(Component target)
        {
            Player local = Player.m_localPlayer;
            if (local == null || target == null) return false;
            // Bypassing the distance check resets the gate, so no stale state is left when the
            // limit is turned back on.
            if (Plugin.AllowGlowAtAnyDistance.Value) { _rangeGate.Reset(); return true; }

            // This measures the distance between the two root transforms.
            float distance = Vector3.Distance(local.transform.position, target.transform.position);
            return _rangeGate.Evaluate(distance, Plugin.GlowRange());
        }

        private void SetClonesEnabled(bool on)
        {
            for (int i = 0; i < _entries.Count; i++)
            {
                Entry e = _entries[i];
                if (e.Clear != null) e.Clear.enabled = on;
                if (e.Mask != null) e.Mask.enabled = on;
                if (e.Hull != null) e.Hull.enabled = on;
            }
        }

        private static string NameOf(Component c)
        {
            if (c == null) return "<none>";
            Player p = c as Player;
            return p != null ? p.GetPlayerName() : c.name;
        }

        /// <summary>The followed player (matched by name among all loaded players, the
        /// local player excluded); null if not loaded.</summary>
        private Component FindTarget()
        {
            string name = Plugin.FollowedPlayer.Value;
            if (string.IsNullOrEmpty(name)) return null;

            // Throttle the scan but not the "already found" case.
            Player cached = _target as Player;
            // A cached target is returned without a scan for up to FindInterval, and only while
            // its name still matches. With no cached target, every call scans.
            if (cached != null && Time.time < _nextFind && cached.GetPlayerName() == name) return cached;
            _nextFind = Time.time + FindInterval;

            // Names are compared exactly. If two players share the name, the first one in
            // GetAllPlayers order wins.
            foreach (Player player in Player.GetAllPlayers())
            {
                // The local player is skipped, so naming yourself yields no glow.
                if (player == null || player == Player.m_localPlayer) continue;
                if (player.GetPlayerName() == name) return player;
            }

            if (FFLog.IsVerbose)
                FFLog.Every("glow-notloaded", 15f, "Glow: followed player '" + name + "' is not loaded nearby, no glow");
            return null;
        }

        private bool EnsureMaterials()
        {
            if (_hullMat != null && _maskMat != null && _clearMat != null) return true;

            Shader shader = ShaderProvider.Get();
            if (shader == null)
            {
                // ShaderProvider does not retry either, so this is final for the session.
                _loadFailed = true;
                FFLog.Error("Glow: outline shader unavailable, glow disabled until restart");
                return false;
            }

            // Pass 1 (clear): widened hull, zeroes the stencil, draws no colour.
            _clearMat = new Material(shader);
            _clearMat.name = "FFP_ClearMat";
            // Queues 3099, 3100 and 3101 fix the order as clear, then mask, then hull. The hull's
            // stencil test must see the stencil that was zeroed and then set by this body.
            _clearMat.renderQueue = 3099;
            _clearMat.SetFloat(CullId, (float)CullMode.Off);
            _clearMat.SetFloat(StencilCompId, (float)CompareFunction.Always);
            _clearMat.SetFloat(StencilOpId, (float)StencilOp.Zero);
            _clearMat.SetFloat(ColorMaskId, 0f); // compose nothing, stencil write still happens

            // Pass 2 (mask): the body itself with zero width, stencil = 1 where it is,
            // ColorMask 0, back faces culled.
            _maskMat = new Material(shader);
            _maskMat.name = "FFP_MaskMat";
            _maskMat.renderQueue = 3100;
            _maskMat.SetFloat(CullId, (float)CullMode.Back);
            _maskMat.SetFloat(StencilCompId, (float)CompareFunction.Always);
            _maskMat.SetFloat(StencilOpId, (float)StencilOp.Replace);
            _maskMat.SetFloat(ColorMaskId, 0f);
            // Zero width keeps the mask exactly on the body surface, so the hull can only show
            // past the silhouette.
            _maskMat.SetFloat(WidthId, 0f);

            // Pass 3 (hull): the pushed-out hull, drawn only outside the body; front
            // faces culled so only the shell behind the body outline shows.
            _hullMat = new Material(shader);
            _hullMat.name = "FFP_HullMat";
            _hullMat.renderQueue = 3101;
            _hullMat.SetFloat(CullId, (float)CullMode.Front);
            _hullMat.SetFloat(StencilCompId, (float)CompareFunction.NotEqual);
            _hullMat.SetFloat(StencilOpId, (float)StencilOp.Keep);
            _hullMat.SetFloat(ColorMaskId, (float)ColorWriteMask.All);

            FFLog.Verbose("Glow: clear + mask + hull materials created from shader '" + shader.name + "'");
            return true;
        }

        private void UpdateMaterials()
        {
            Color c = Plugin.GlowColor.Value;
            float intensity = Plugin.GetGlowIntensity();
            float width = Plugin.GlowWidth.Value;

            // Intensity scales RGB and alpha stays 1. For example, colour (1, 0.5, 0) at intensity
            // 2 gives (2, 1, 0, 1).
            _hullMat.SetColor(ColorId, new Color(c.r * intensity, c.g * intensity, c.b * intensity, 1f));
            _hullMat.SetFloat(WidthId, width);
            // the clear hull runs wider than the hull so it fully covers it
            _clearMat.SetFloat(WidthId, width + 2f);

            // All three passes share one ZTest. Otherwise the mask and the hull would disagree
            // about what a wall hides.
            float zTest = Plugin.GlowThroughWalls.Value ? (float)CompareFunction.Always : (float)CompareFunction.LessEqual;
            _hullMat.SetFloat(ZTestId, zTest);
            _maskMat.SetFloat(ZTestId, zTest);
            _clearMat.SetFloat(ZTestId, zTest);
        }

        private void Rescan()
        {
            int added = 0;
            int failed = 0;
            int removed = 0;

            // drop entries whose source is gone (armor swap, gear change), destroy clones
            for (int i = _entries.Count - 1; i >= 0; i--)
            {
                Entry e = _entries[i];
                // A destroyed source reads as null here. Its child clones may already be gone,
                // hence the null guards.
                if (e.Source == null)
                {
                    if (e.Clear != null) Destroy(e.Clear.gameObject);
                    if (e.Mask != null) Destroy(e.Mask.gameObject);
                    if (e.Hull != null) Destroy(e.Hull.gameObject);
                    _entries.RemoveAt(i);
                    removed++;
                }
                else
                    RefreshBones(e); // equipment swap can change the source's bone Transform[]
            }

            // Inactive renderers are included so they already have clones when they are enabled.
            // Existing clones are also returned here, and Eligible filters them out.
            Renderer[] renderers = _target.GetComponentsInChildren<Renderer>(true);
            for (int i = 0; i < renderers.Length; i++)
            {
                Renderer r = renderers[i];
                if (!Eligible(r) || HasEntry(r)) continue;

                Renderer clear = CreateClone(r, _clearMat, "FFP_Clear");
                Renderer mask = CreateClone(r, _maskMat, "FFP_Mask");
                Renderer hull = CreateClone(r, _hullMat, "FFP_Hull");
                // Clones are kept all three or none. A failed renderer gets no entry, so it is
                // retried and logged again on every rescan.
                if (clear == null || mask == null || hull == null)
                {
                    if (clear != null) Destroy(clear.gameObject);
                    if (mask != null) Destroy(mask.gameObject);
                    if (hull != null) Destroy(hull.gameObject);
                    failed++;
                    FFLog.Verbose("Glow: could not clone renderer '" + r.name + "' (" + r.GetType().Name + ")");
                    continue;
                }

                SkinnedMeshRenderer sr = r as SkinnedMeshRenderer;
                // The bone table is stored so RefreshBones can detect a later change.
                _entries.Add(new Entry { Source = r, Clear = clear, Mask = mask, Hull = hull, Bones = sr != null ? sr.bones : null });
                added++;
                FFLog.Verbose("Glow: outlined renderer '" + r.name + "' (" + r.GetType().Name + ")");
            }

            if (added > 0 || removed > 0 || failed > 0)
                FFLog.Verbose("Glow: rescan of '" + NameOf(_target) + "': +" + added + " -" + removed + " failed=" + failed + " total=" + _entries.Count);
        }

        private bool HasEntry(Renderer r)
        {
            for (int i = 0; i < _entries.Count; i++)
                if (_entries[i].Source == r) return true;
            return false;
        }

        /// <summary>SkinnedMesh and Mesh renderers only, never our own clones and never
        /// shadow-only renderers.</summary>
        private static bool Eligible(Renderer r)
        {
            if (!(r is SkinnedMeshRenderer) && !(r is MeshRenderer)) return false;
            // Any game renderer whose name starts with "FFP_" is skipped as well.
            if (r.name.StartsWith("FFP_", StringComparison.Ordinal)) return false; // never clone our own clones
            if (r.shadowCastingMode == ShadowCastingMode.ShadowsOnly) return false; // depth-only passes can't carry an outline
            return true;
        }

        /// <summary>
        /// Creates an outline clone: a new child GameObject sharing the mesh of
        /// <paramref name="src" /> (skinned clones get the source's bones, root bone,
        /// offscreen flag and bounds). mat is used in every slot of the clone.
        /// </summary>
        private static Renderer CreateClone(Renderer src, Material mat, String name)
        {
            GameObject go = new GameObject(name);
            // worldPositionStays false gives the clone an identity local transform, so it sits
            // exactly on the source and moves with it.
            go.transform.SetParent(src.transform, false);
            // The clone uses the source's layer so a camera's layer mask treats both alike.
            go.layer = src.gameObject.layer;

            Renderer clone;
            int slotCount;
            SkinnedMeshRenderer ssr = src as SkinnedMeshRenderer;
            if (ssr != null)
            {
                // Returning null tells Rescan to discard the sibling clones.
                if (ssr.sharedMesh == null) { GameObject.Destroy(go); return null; }
                SkinnedMeshRenderer smr = go.AddComponent<SkinnedMeshRenderer>();
                smr.sharedMesh = ssr.sharedMesh; // shared ref, never modified
                smr.bones = ssr.bones;           // shared ref: the game's own skeleton
                smr.rootBone = ssr.rootBone;
                smr.updateWhenOffscreen = ssr.updateWhenOffscreen;
                // Copying the bounds makes the clone cull like the source.
                smr.localBounds = ssr.localBounds;
                clone = smr;
                // There is one slot per submesh; a mesh with 3 submeshes gets 3 slots.
                slotCount = ssr.sharedMesh.subMeshCount;
            }
            else
            {
                MeshFilter mf = src.GetComponent<MeshFilter>();
                if (mf == null || mf.sharedMesh == null) { GameObject.Destroy(go); return null; }
                MeshFilter cmf = go.AddComponent<MeshFilter>();
                cmf.sharedMesh = mf.sharedMesh;
                clone = go.AddComponent<MeshRenderer>();
                slotCount = mf.sharedMesh.subMeshCount;
            }

            // same material in every slot so all submeshes get outlined, not only the first
            Material[] mats = new Material[slotCount];
            for (int i = 0; i < slotCount; i++) mats[i] = mat;
            clone.sharedMaterials = mats;

            // The overlay must not cast shadows, take lighting probes or write motion vectors.
            clone.shadowCastingMode = ShadowCastingMode.Off;
            clone.receiveShadows = false;
            clone.lightProbeUsage = LightProbeUsage.Off;
            clone.reflectionProbeUsage = ReflectionProbeUsage.Off;
            clone.motionVectorGenerationMode = MotionVectorGenerationMode.ForceNoMotion;
            clone.enabled = src.enabled;
            return clone;
        }

        /// <summary>
        /// Re-binds the clones of a skinned entry if the source's bone table changed
        /// and keeps the skinned-clone mesh/flags/bounds in step with the source.
        /// Every write is guarded, so the call is cheap while nothing changed.
        /// </summary>
        private static void RefreshBones(Entry e)
        {
            SkinnedMeshRenderer s = e.Source as SkinnedMeshRenderer;
            if (s == null) return;
            Transform[] sb = s.bones;
            // Bones are compared element-wise, so a newly returned array holding the same bones
            // does not count as a change.
            bool bonesChanged = !SameBones(e.Bones, sb);
            if (bonesChanged) e.Bones = sb;
            Apply(e.Clear as SkinnedMeshRenderer, s, sb, bonesChanged);
            Apply(e.Mask as SkinnedMeshRenderer, s, sb, bonesChanged);
            Apply(e.Hull as SkinnedMeshRenderer, s, sb, bonesChanged);
        }

        private static void Apply(SkinnedMeshRenderer c, SkinnedMeshRenderer s, Transform[] sb, bool bonesChanged)
        {
            if (c == null) return;
            bool rebind = bonesChanged;
            if (c.rootBone != s.rootBone) { c.rootBone = s.rootBone; rebind = true; }
            // After a root-bone or mesh change, the bone table is reassigned so it stays paired
            // with the current mesh.
            if (c.sharedMesh != s.sharedMesh) { c.sharedMesh = s.sharedMesh; rebind = true; }
            if (rebind) c.bones = sb;
            if (c.updateWhenOffscreen != s.updateWhenOffscreen) c.updateWhenOffscreen = s.updateWhenOffscreen;
            if (c.localBounds != s.localBounds) c.localBounds = s.localBounds;
        }

        /// <summary>Element-wise reference compare of two bone tables.</summary>
        private static bool SameBones(Transform[] a, Transform[] b)
        {
            // This also covers both tables being null.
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
                Entry e = _entries[i];
                if (e.Source == null) continue;
                // Only the enabled flag is mirrored. An inactive source GameObject already hides
                // its child clones.
                bool en = e.Source.enabled; // mirror the source's visibility
                if (e.Clear != null) e.Clear.enabled = en;
                if (e.Mask != null) e.Mask.enabled = en;
                if (e.Hull != null) e.Hull.enabled = en;
            }
        }

        #region Visibility check / diagnostics (VERBOSE only at runtime)

        /// <summary>
        /// Cheap "culled?" canary: warns (throttled) when some source renderer is visible
        /// while one of its overlay clones is not, and periodically dumps the render state.
        /// </summary>
        private void CheckVisibility()
        {
            // Resetting here means a later set of entries starts with a fresh 1.5 s delay before
            // its first dump.
            if (_entries.Count == 0) { _diagArmed = false; _culledStreak = 0; return; }
            // Without verbose logging, none of the checks below run.
            if (!FFLog.IsVerbose) return;

            if (Time.time >= _nextVisCheck)
            {
                _nextVisCheck = Time.time + 2f;
                bool suspicious = false;
                String which = null;
                for (int i = 0; i < _entries.Count; i++)
                {
                    Entry e = _entries[i];
                    if (e.Source == null || !e.Source.enabled) continue;
                    if (!e.Source.isVisible) continue;
                    // The Clear clone is not tested, only Mask and Hull.
                    bool cloneHidden = (e.Hull != null && !e.Hull.isVisible) || (e.Mask != null && !e.Mask.isVisible);
                    if (cloneHidden) { suspicious = true; which = e.Source.name; break; }
                }
                // A warning needs 3 suspicious checks in a row, 2 s apart, and then appears at
                // most once every 30 s.
                _culledStreak = suspicious ? _culledStreak + 1 : 0;
                if (_culledStreak >= 3)
                    FFLog.Every("glow-culled", 30f, "Glow: renderer '" + which + "' is visible but its outline clone is not (culled? layer/bounds/camera mask)");
            }

            // state dump: which camera/pipeline/renderer stats are involved
            if (!_diagArmed) { _diagArmed = true; _nextDiag = Time.time + 1.5f; return; }
            if (Time.time < _nextDiag) return;
            _nextDiag = Time.time + 10f;
            DumpState();
        }

        private void DumpState()
        {
            try
            {
                RenderPipelineAsset pipe = GraphicsSettings.currentRenderPipeline;
                FFLog.Verbose("GlowDiag: pipeline=" + (pipe == null ? "Built-in" : pipe.name) + ", gfx=" + SystemInfo.graphicsDeviceType + ", MSAA=" + QualitySettings.antiAliasing + ", color=" + Plugin.GlowColor.Value + ", intensity=" + Plugin.GetGlowIntensity() + ", width=" + Plugin.GlowWidth.Value + ", throughWalls=" + Plugin.GlowThroughWalls.Value);
                Camera cam = Camera.main;
                if (cam == null) FFLog.Verbose("GlowDiag: Camera.main is null");
                else FFLog.Verbose("GlowDiag: camera '" + cam.name + "' cullingMask=" + cam.cullingMask
                    + ", HDR=" + cam.allowHDR + ", MSAA=" + cam.allowMSAA + ", path=" + cam.actualRenderingPath
                    + ", targetTexture=" + (cam.targetTexture != null ? cam.targetTexture.width + "x" + cam.targetTexture.height + " depth=" + cam.targetTexture.depth : "none"));
                for (int i = 0; i < _entries.Count; i++)
                {
                    Entry e = _entries[i];
                    if (e.Source == null) continue;
                    FFLog.Verbose("GlowDiag: '" + e.Source.name + "' " + e.Source.GetType().Name + " layer=" + e.Source.gameObject.layer
                        + (cam != null ? " (camera sees layer: " + ((cam.cullingMask & (1 << e.Source.gameObject.layer)) != 0) + ")" : "")
                        + " enabled=" + e.Source.enabled + " visible=" + e.Source.isVisible);
                    DumpClone("clear", e.Clear);
                    DumpClone("mask ", e.Mask);
                    DumpClone("hull ", e.Hull);
                }
            }
            catch (Exception ex)
            {
                FFLog.ErrorThrottled("Glow.Diag", "Glow diagnostics failed", ex);
            }
        }

        private static void DumpClone(String tag, Renderer r)
        {
            if (r == null) { FFLog.Verbose("GlowDiag:    " + tag + " <missing>"); return; }
            // Every slot holds the same material, so the first slot stands for all of them.
            Material m = r.sharedMaterial;
            FFLog.Verbose("GlowDiag:    " + tag + " activeInHierarchy=" + r.gameObject.activeInHierarchy + " enabled=" + r.enabled
                + " visible=" + r.isVisible + " layer=" + r.gameObject.layer + " queue=" + (m != null ? m.renderQueue.ToString() : "?")
                + " bounds(center=" + r.bounds.center + ", size=" + r.bounds.size + ")");
        }

        #endregion

        #region Component lifecycle

        /// <summary>Destroys every clone and schedules a prompt rescan.</summary>
        private void ClearOutlines()
        {
            if (_entries.Count > 0)
                FFLog.Verbose("Glow: clearing " + _entries.Count + " outline entries");
            // Destroy is deferred to the end of the frame, but the list is emptied at once.
            foreach (Entry e in _entries)
            {
                if (e.Clear != null) Destroy(e.Clear.gameObject);
                if (e.Mask != null) Destroy(e.Mask.gameObject);
                if (e.Hull != null) Destroy(e.Hull.gameObject);
            }
            _entries.Clear();
            _nextRescan = 0f; // rescan promptly if there is a new target
        }

        private void OnDestroy()
        {
            FFLog.Verbose("Glow: OnDestroy");
            ClearOutlines();
            // The three materials belong to this component and are freed here. The shader stays
            // with ShaderProvider.
            if (_clearMat != null) Destroy(_clearMat);
            if (_maskMat != null) Destroy(_maskMat);
            if (_hullMat != null) Destroy(_hullMat);
        }

        #endregion
    }
}
