/*
 * Keeps one floating arrow mesh beside the local player, turned toward the followed player, from
 * LateUpdate every frame. Tick asks TryGetTarget for a target point, eases a smoothed copy toward
 * it, and hides the arrow when the live point is inside the arrow range and the player object is
 * loaded. Otherwise Tick places the arrow at ground level next to the local player and applies the
 * current shape and colour. The material and both meshes are built lazily by EnsureAssets on the
 * first frame that needs them, and the GameObject by EnsureObject after that. Source, smoothing
 * and net-poll fields are shared between TryGetTarget and Tick and are reset together whenever the
 * source changes.
 */
using System.Collections.Generic;
using FocusFollowedPlayer.Configuration;
using FocusFollowedPlayer.Core;
using FocusFollowedPlayer.Glow;
using KydlCore.Common;
using UnityEngine;
using UnityEngine.Rendering;

namespace FocusFollowedPlayer.Arrow
{
    /// <summary>
    /// Draws a small floating arrow next to the local player and keeps it pointing at the
    /// followed player, so they can find the player they are watching.
    ///
    /// The arrow is a brand-new GameObject that is never moved by the physics engine: it only
    /// has a mesh, a renderer and a transform, never a collider or a rigidbody. Vanilla objects
    /// are not touched at all.
    ///
    /// It is drawn with the outline shader and ZTest Always, so walls do not hide it.
    /// </summary>
    public class ArrowManager : MonoBehaviour
    {
        // Arrow footprint in metres. Height is the vertical thickness of the block.
        // The shaft is deliberately narrower than the head.
        private const float Length = 2f;
        /// <summary>
        /// With Length 2 and Width 2 the head spans the whole 2 m width, while the shaft is only
        /// 0.7 m wide, so Outline gives a 1 m head on a 1 m shaft.
        /// </summary>
        private const float Width = 2f;
        private const float Height = 0.5f;
        private const float ShaftWidth = 0.7f;
        /// <summary>
        /// Seconds between scans of the server player list; between scans TryGetTarget reuses the
        /// cached _netPos.
        /// </summary>
        private const float NetPollInterval = 0.5f;
        // thickness of the beams of the see-through shape
        private const float EdgeThickness = 0.03f;

        /// <summary>
        /// Created once by EnsureObject and destroyed only in OnDestroy; Hide just deactivates it.
        /// </summary>
        private GameObject? _go;
        /// <summary>
        /// _mat, _mesh and _edgeMesh are treated as one set: EnsureAssets rebuilds all three if any
        /// one is missing, and FreeAssets destroys all three.
        /// </summary>
        private Material? _mat;
        private Mesh? _mesh;
        private Mesh? _edgeMesh;
        /// <summary>
        /// Property id looked up once and reused by ApplyColor every frame, instead of passing the
        /// string each time.
        /// </summary>
        private static readonly int ColorId = Shader.PropertyToID("_Color");
        // Kept on the object so the mesh can be swapped when the see-through toggle changes.
        private MeshFilter? _filter;
        /// <summary>
        /// Set only when the outline shader cannot be found; after that LateUpdate returns at once
        /// for the life of this component.
        /// </summary>
        private bool _failed;

        // damp state for the slow follow
        private Vector3 _smoothed;
        /// <summary>
        /// False means the next frame snaps _smoothed straight to the target instead of gliding
        /// from a stale spot.
        /// </summary>
        private bool _hasSmoothed;

        // last known network position of the followed player
        private Vector3 _netPos;
        /// <summary>
        /// _netValid is cleared at the start of every poll and set again only when the followed
        /// name is found with a public position.
        /// </summary>
        private bool _netValid;
        private float _nextNetPoll;
        /// <summary>
        /// Name already warned about, so the missing-position warning is written once per name
        /// rather than every poll; cleared when a position arrives or the name is emptied.
        /// </summary>
        private string? _warnedFor;

        // which source the current _smoothed position belongs to - (kind, name). Kind 0 = no
        // source yet. When it changes the arrow snaps to the new position instead of gliding.
        private int _srcKind;            // 0 none, 1 = followed player
        private string? _srcName;

        // true while the player object is loaded: then the exact position is known, and the
        // arrow hides once it is close
        private bool _targetLoaded;
        /// <summary>
        /// Reset together with _hasSmoothed whenever the arrow hides for another reason or the
        /// source changes, so its state starts fresh for the new target.
        /// </summary>
        private RangeGate _rangeGate;

        /// <summary>
        /// Runs after every Update in the frame, so the player positions read here are the final
        /// ones for that frame.
        /// </summary>
        private void LateUpdate()
        {
            if (RuleLog.IsOn() && ModLog.IsDue("ArrowManager.LateUpdate", 2.0))
            {
                ModLog.Every("ArrowManager.LateUpdate", 2.0, $"ArrowManager.LateUpdate() - failed={this._failed}, shown={(_go != null && _go.activeSelf)}");
            }

            if (this._failed)
            {
                if (RuleLog.IsOn() && ModLog.IsDue("ArrowManager.LateUpdate:49", 2.0))
                {
                    ModLog.Every("ArrowManager.LateUpdate:49", 2.0, $"ArrowManager.LateUpdate: returns (line 49) - when _failed: _failed={this._failed}");
                }
                return;
            }

            // Any exception inside Tick is logged with a throttle and swallowed, so the next frame
            // tries again instead of the component breaking.
            try
            {
                Tick();
            }
            catch (System.Exception ex)
            {
                if (ModLog.IsDue("ArrowManager.catch:55", 5.0))
                {
                    ModLog.Every("ArrowManager.catch:55", 5.0, $"ArrowManager: caught {ex.GetType().FullName}: {ex.Message} (line 55) - the step is skipped this time and tried again later");
                }
                FFLog.ErrorThrottled("Arrow.LateUpdate", "Arrow update failed", ex, 10f);
            }
        }

        private void Tick()
        {
            if (RuleLog.IsOn() && ModLog.IsDue("ArrowManager.Tick", 2.0))
            {
                ModLog.Every("ArrowManager.Tick", 2.0, $"ArrowManager.Tick() - active={ModSettings.Active}, smoothed={this._hasSmoothed}, source={this._srcKind}");
            }

            // When the mod is inactive the smoothing and range state are cleared so that switching
            // back on snaps the arrow to the target. The hide reason tells apart the user switch
            // and the server flag.
            if (!ModSettings.Active)
            {
                this._hasSmoothed = false;
                this._rangeGate.Reset();
                Hide(ModSettings.ModActive
                    ? "mod switched off (General > Enabled)"
                    : "mod disabled by the server");
                if (RuleLog.IsOn() && ModLog.IsDue("ArrowManager.Tick:69", 2.0))
                {
                    ModLog.Every("ArrowManager.Tick:69", 2.0, $"ArrowManager.Tick: returns (line 69) - mod inactive (mine={ModSettings.On}, server={ModSettings.ModActive})");
                }
                return;
            }

            // A failed lookup also clears the smoothing, so a target that reappears far away does
            // not make the arrow sweep across the map.
            if (!TryGetTarget(out Vector3 target))
            {
                this._hasSmoothed = false;
                this._rangeGate.Reset();
                Hide("no target position");
                if (RuleLog.IsOn() && ModLog.IsDue("ArrowManager.Tick:79", 2.0))
                {
                    ModLog.Every("ArrowManager.Tick:79", 2.0, $"ArrowManager.Tick: returns (line 79) - no target position for '{ModSettings.FollowedPlayer.Value}' (arrow on={ModSettings.ArrowEnabled.Value})");
                }
                return;
            }

            if (Player.m_localPlayer == null)
            {
                Hide("no local player");
                if (RuleLog.IsOn() && ModLog.IsDue("ArrowManager.Tick:84", 2.0))
                {
                    ModLog.Every("ArrowManager.Tick:84", 2.0, $"ArrowManager.Tick: returns (line 84) - no local player, target at {target}");
                }
                return;
            }

            Vector3 me = Player.m_localPlayer.transform.position;

            // snap onto a new source, glide on the same one
            this._smoothed = this._hasSmoothed
                ? Vector3.Lerp(this._smoothed, target, 1f - Mathf.Exp(-6f * Time.deltaTime))
                : target;
            this._hasSmoothed = true;

            // measure what we are about to aim at - the glided spot while it catches up
            Vector3 toTarget = this._smoothed - me;
            // Distance to the smoothed point, used for the direction, the near-player check and
            // the log, so the arrow follows the glide.
            float distance = toTarget.magnitude;
            float range = ModSettings.ArrowRange();
            // hide test on the live target point: the glide can sweep past the range line
            // while it is still settling
            float liveDistance = (target - me).magnitude;
            // Evaluate is called every frame, before _targetLoaded is checked, so the gate keeps
            // tracking the distance even while the position comes from the server. Only a loaded
            // target can hide the arrow here; a server position always keeps it shown.
            if (this._rangeGate.Evaluate(liveDistance, range) && this._targetLoaded)
            {
                Hide("target within " + range.ToString("0") + " m (" + liveDistance.ToString("0") + " m)");
                if (RuleLog.IsOn() && ModLog.IsDue("ArrowManager.Tick:107", 2.0))
                {
                    ModLog.Every("ArrowManager.Tick:107", 2.0, $"ArrowManager.Tick: returns (line 107) - target within {range:0} m ({liveDistance:0} m) and loaded: the glow shows it");
                }
                return;
            }

            // Flat direction on the ground plane; the arrow's base offset and the ground probe use
            // this, not the full 3D direction.
            Vector3 dir = new Vector3(toTarget.x, 0f, toTarget.z);

            // Horizontal distance under 1 m (squared length below 1) gives no usable heading, so
            // the player's own facing is used. If the full 3D distance is also below 1 m the
            // target is on top of the player and the arrow hides; a target 5 m straight up keeps
            // it shown.
            if (dir.sqrMagnitude < 1f)
            {
                dir = PlayerForwardFlat();
                if (distance < 1f)
                {
                    Hide("target at player position");
                    if (RuleLog.IsOn() && ModLog.IsDue("ArrowManager.Tick:115", 2.0))
                    {
                        ModLog.Every("ArrowManager.Tick:115", 2.0, $"ArrowManager.Tick: returns (line 115) - when distance < 1f: distance={distance}");
                    }
                    return;
                }
            }
            else
            {
                dir.Normalize();
            }

            // With vertical follow on, the arrow tilts along the full 3D line to the glided point;
            // the 0.01 m guard keeps the division away from a near-zero length. Otherwise it stays
            // level along dir.
            Vector3 aim = ModSettings.ArrowFollowVertical.Value && distance > 0.01f ? toTarget / distance : dir;

            // The object is created only once a target and a direction are known; on failure Tick
            // returns without drawing.
            if (!EnsureObject())
            {
                if (RuleLog.IsOn() && ModLog.IsDue("ArrowManager.Tick:122", 2.0))
                {
                    ModLog.Every("ArrowManager.Tick:122", 2.0, $"ArrowManager.Tick: returns (line 122) - arrow object missing, failed={this._failed}");
                }
                return;
            }

            // base on the ground (not on the target, which may be up in the air)
            Vector3 basePoint = me + dir * ModSettings.ArrowOffset.Value;
            float groundY = me.y;
            ZoneSystem? zones = ZoneSystem.instance;
            if (zones != null)
            {
                // Highest of the player's height, the terrain at the base point and the water
                // level, so the arrow is not buried in a slope and does not sink under water.
                groundY = Mathf.Max(groundY, zones.GetGroundHeight(basePoint), zones.m_waterLevel);
            }
            basePoint.y = groundY + ModSettings.ArrowHeight.Value;

            // LookRotation needs an up vector that is not parallel to the forward one; when the
            // aim is almost straight up or down the flat direction is used instead.
            Vector3 up = Mathf.Abs(aim.y) > 0.99f ? dir : Vector3.up;
            this._go!.transform.SetPositionAndRotation(basePoint, Quaternion.LookRotation(aim, up));
            // Size is clamped to 0.5 to 1, so a setting of 3 draws at full size and 0.1 at half
            // size.
            this._go.transform.localScale = Vector3.one * Mathf.Clamp(ModSettings.ArrowSize.Value, 0.5f, 1f);

            // Shape and colour are reapplied every frame, so config changes show up without
            // rebuilding anything.
            ApplyShape();
            ApplyColor();

            // Logged only on the change from hidden to shown, not on every frame it stays visible.
            if (!this._go.activeSelf)
            {
                FFLog.Verbose("Arrow: shown, target " + distance.ToString("0") + " m away, dir " + aim);
            }

            this._go.SetActive(true);

            if (FFLog.IsVerbose)
            {
                FFLog.Every("arrow-pos", 5f,
                    "Arrow: pos=" + basePoint + " dist=" + distance.ToString("0") + " m");
            }
        }

        /// <summary>
        /// Player's facing projected onto the ground plane; when they look straight up or down the
        /// projection is nearly zero, so world forward is used instead of normalizing a tiny
        /// vector.
        /// </summary>
        private static Vector3 PlayerForwardFlat()
        {
            Vector3 fwd = Player.m_localPlayer!.transform.forward;
            fwd.y = 0f;
            Vector3 outcome = fwd.sqrMagnitude < 0.0001f ? Vector3.forward : fwd.normalized;
            if (RuleLog.IsOn() && ModLog.IsDue("ArrowManager.PlayerForwardFlat:148", 2.0))
            {
                ModLog.Every("ArrowManager.PlayerForwardFlat:148", 2.0, $"ArrowManager.PlayerForwardFlat: returns {outcome} (line 148)");
            }
            return outcome;
        }

        /// <summary>
        /// Returns the followed player's position, and as side effects records the source, whether
        /// the object is loaded, and the poll and warning state. It tries the loaded player object
        /// first, then the server's public position.
        /// </summary>
        private bool TryGetTarget(out Vector3 pos)
        {
            if (RuleLog.IsOn() && ModLog.IsDue("ArrowManager.TryGetTarget", 2.0))
            {
                ModLog.Every("ArrowManager.TryGetTarget", 2.0, $"ArrowManager.TryGetTarget() - followed='{ModSettings.FollowedPlayer.Value}', arrow on={ModSettings.ArrowEnabled.Value}");
            }

            pos = default;

            if (!ModSettings.ArrowEnabled.Value)
            {
                if (RuleLog.IsOn() && ModLog.IsDue("ArrowManager.TryGetTarget:158", 2.0))
                {
                    ModLog.Every("ArrowManager.TryGetTarget:158", 2.0, $"ArrowManager.TryGetTarget: returns false (line 158) - when !ModSettings.ArrowEnabled.Value: ModSettings.ArrowEnabled.Value={ModSettings.ArrowEnabled.Value}");
                }
                return false;
            }

            if (Player.m_localPlayer == null)
            {
                if (RuleLog.IsOn() && ModLog.IsDue("ArrowManager.TryGetTarget:159", 2.0))
                {
                    ModLog.Every("ArrowManager.TryGetTarget:159", 2.0, $"ArrowManager.TryGetTarget: returns false (line 159) - when Player.m_localPlayer == null: Player.m_localPlayer={Player.m_localPlayer}");
                }
                return false;
            }

            string name = ModSettings.FollowedPlayer.Value;
            // An empty name clears the source, so choosing any player later counts as a new source
            // and snaps.
            if (string.IsNullOrEmpty(name))
            {
                this._hasSmoothed = false;
                this._srcKind = 0;
                this._warnedFor = null;
                if (RuleLog.IsOn() && ModLog.IsDue("ArrowManager.TryGetTarget:162", 2.0))
                {
                    ModLog.Every("ArrowManager.TryGetTarget:162", 2.0, $"ArrowManager.TryGetTarget: returns false (line 162) - when string.IsNullOrEmpty(name): name={name}");
                }
                return false;
            }

            // the player object is loaded when that player is near: then its position is exact,
            // and the range check decides whether the glow takes over
            foreach (Player p in Player.GetAllPlayers())
            {
                if (p == null || p == Player.m_localPlayer)
                {
                    continue;
                }

                if (p.GetPlayerName() == name)
                {
                    pos = p.transform.position;
                    SetSource(1, name);
                    // A loaded object means an exact position, and only then may Tick hide the
                    // arrow in range.
                    this._targetLoaded = true;
                    if (FFLog.IsVerbose)
                    {
                        FFLog.Every("arrow-src", 10f, "Arrow: target '" + name + "' position from loaded player object");
                    }
                    if (RuleLog.IsOn() && ModLog.IsDue("ArrowManager.TryGetTarget:174", 2.0))
                    {
                        ModLog.Every("ArrowManager.TryGetTarget:174", 2.0, $"ArrowManager.TryGetTarget: returns true (line 174) - '{name}' loaded at {pos}");
                    }
                    return true;
                }
            }

            // Runs at most every 0.5 s; on the frames between, the branch below returns the cached
            // _netPos from the last poll.
            if (Time.time >= this._nextNetPoll)
            {
                this._nextNetPoll = Time.time + NetPollInterval;
                this._netValid = false;
                ZNet? net = ZNet.instance;
                if (net != null)
                {
                    foreach (ZNet.PlayerInfo info in net.GetPlayerList())
                    {
                        // The first entry with the name decides: if that player keeps their map
                        // position private the search stops and no position is used.
                        if (info.m_name == name)
                        {
                            if (!info.m_publicPosition)
                            {
                                break;
                            }

                            this._netPos = info.m_position;
                            this._netValid = true;
                            FFLog.Every("arrow-src", 10f,
                                "Arrow: target '" + name + "' position from server (public position), " + this._netPos);
                            break;
                        }
                    }
                }

                // Warn once per name that is missing or private; a successful poll clears the
                // mark, so losing the position again warns again.
                if (this._netValid)
                {
                    this._warnedFor = null;
                }
                else if (this._warnedFor != name)
                {
                    this._warnedFor = name;
                    FFLog.Warn("No position for '" + name + "'. Player must enable public position (map).");
                }
            }

            // The server position counts as the same kind of source as the loaded object, so
            // passing between the two glides instead of snapping, and _targetLoaded false keeps
            // the arrow shown when close.
            if (this._netValid)
            {
                pos = this._netPos;
                SetSource(1, name);
                this._targetLoaded = false;
                if (RuleLog.IsOn() && ModLog.IsDue("ArrowManager.TryGetTarget:207", 2.0))
                {
                    ModLog.Every("ArrowManager.TryGetTarget:207", 2.0, $"ArrowManager.TryGetTarget: returns true (line 207) - when _netValid: _netValid={this._netValid}");
                }
                return true;
            }

            if (RuleLog.IsOn() && ModLog.IsDue("ArrowManager.TryGetTarget:208", 2.0))
            {
                ModLog.Every("ArrowManager.TryGetTarget:208", 2.0, $"ArrowManager.TryGetTarget: returns false (line 208) - no position for '{name}' (server position valid={this._netValid})");
            }
            return false;
        }

        /// <summary>
        /// A change of kind or name resets the smoothing and the range state, so the next Tick
        /// snaps onto the new target.
        /// </summary>
        private void SetSource(int kind, string name)
        {
            if (RuleLog.IsOn() && ModLog.IsDue("ArrowManager.SetSource", 2.0))
            {
                ModLog.Every("ArrowManager.SetSource", 2.0, $"ArrowManager.SetSource(kind={kind}, name={name})");
            }

            if (kind != this._srcKind || !string.Equals(name, this._srcName))
            {
                this._srcKind = kind;
                this._srcName = name;
                this._hasSmoothed = false;
                this._rangeGate.Reset();
            }
        }

        /// <summary>
        /// Creates the arrow GameObject the first time it is needed and returns true when it
        /// exists. Returns false only when the assets cannot be built.
        /// </summary>
        private bool EnsureObject()
        {
            if (RuleLog.IsOn() && ModLog.IsDue("ArrowManager.EnsureObject", 2.0))
            {
                ModLog.Every("ArrowManager.EnsureObject", 2.0, $"ArrowManager.EnsureObject() - exists={_go != null}, failed={this._failed}");
            }

            if (this._go != null)
            {
                if (RuleLog.IsOn() && ModLog.IsDue("ArrowManager.EnsureObject:233", 2.0))
                {
                    ModLog.Every("ArrowManager.EnsureObject:233", 2.0, $"ArrowManager.EnsureObject: returns true (line 233) - when _go != null: _go={this._go}");
                }
                return true;
            }

            // Assets come first because the filter and renderer below need the mesh and material.
            if (!EnsureAssets())
            {
                if (RuleLog.IsOn() && ModLog.IsDue("ArrowManager.EnsureObject:234", 2.0))
                {
                    ModLog.Every("ArrowManager.EnsureObject:234", 2.0, $"ArrowManager.EnsureObject: returns false (line 234) - assets missing, failed={this._failed}");
                }
                return false;
            }

            // no collider, never a rigidbody: the transform is only ever set from script
            this._go = new GameObject("FFP_Arrow");
            this._filter = this._go.AddComponent<MeshFilter>();
            this._filter.sharedMesh = this._mesh;

            // Shadows, probes and motion vectors are off, so the renderer only draws the mesh in
            // the material's colour.
            MeshRenderer renderer = this._go.AddComponent<MeshRenderer>();
            renderer.sharedMaterial = this._mat;
            renderer.shadowCastingMode = ShadowCastingMode.Off;
            renderer.receiveShadows = false;
            renderer.lightProbeUsage = LightProbeUsage.Off;
            renderer.reflectionProbeUsage = ReflectionProbeUsage.Off;
            renderer.motionVectorGenerationMode = MotionVectorGenerationMode.ForceNoMotion;

            // Created hidden; Tick places and colours it before calling SetActive(true) later in
            // the same frame.
            this._go.SetActive(false);

            FFLog.Verbose("Arrow: object created");
            if (RuleLog.IsOn() && ModLog.IsDue("ArrowManager.EnsureObject:248", 2.0))
            {
                ModLog.Every("ArrowManager.EnsureObject:248", 2.0, $"ArrowManager.EnsureObject: returns true (line 248) - '{this._go.name}' made");
            }
            return true;
        }

        /// <summary>
        /// Builds the material and both meshes, returning true when all three exist. A partial set
        /// is destroyed and rebuilt from scratch rather than patched.
        /// </summary>
        private bool EnsureAssets()
        {
            if (RuleLog.IsOn() && ModLog.IsDue("ArrowManager.EnsureAssets", 2.0))
            {
                ModLog.Every("ArrowManager.EnsureAssets", 2.0, $"ArrowManager.EnsureAssets() - mat={this._mat != null}, mesh={this._mesh != null}, edges={this._edgeMesh != null}");
            }

            if (this._mat != null && this._mesh != null && this._edgeMesh != null)
            {
                if (RuleLog.IsOn() && ModLog.IsDue("ArrowManager.EnsureAssets:254", 2.0))
                {
                    ModLog.Every("ArrowManager.EnsureAssets:254", 2.0, $"ArrowManager.EnsureAssets: returns true (line 254) - when _mat != null && _mesh != null && _edgeMesh != null: _mat={this._mat}, _mesh={this._mesh}, _edgeMesh={this._edgeMesh}");
                }
                return true;
            }

            FreeAssets();

            Shader? shader = ShaderProvider.Get();
            // Without the shader the arrow cannot be drawn at all, so _failed stops all further
            // work instead of retrying each frame.
            if (shader == null)
            {
                this._failed = true;
                FFLog.Error("Arrow: outline shader unavailable, arrow disabled until restart");
                if (RuleLog.IsOn() && ModLog.IsDue("ArrowManager.EnsureAssets:263", 2.0))
                {
                    ModLog.Every("ArrowManager.EnsureAssets:263", 2.0, $"ArrowManager.EnsureAssets: returns false (line 263) - outline shader missing, failed={this._failed}");
                }
                return false;
            }

            this._mat = new Material(shader)
            {
                name = "FFP_ArrowMat",
                renderQueue = 3102
            };
            // drawn like the player outline: no wall test, always on top
            this._mat.SetFloat("_Cull", (float)CullMode.Off);
            this._mat.SetFloat("_ZTest", (float)CompareFunction.Always);
            this._mat.SetFloat("_StencilComp", (float)CompareFunction.Always);
            this._mat.SetFloat("_StencilOp", (float)StencilOp.Keep);
            this._mat.SetFloat("_ColorMask", (float)ColorWriteMask.All);
            this._mat.SetFloat("_Width", 0f);

            // Both meshes are built up front; ApplyShape only switches between them.
            this._mesh = BuildMesh();
            this._edgeMesh = BuildEdgeMesh();

            FFLog.Verbose("Arrow: material + meshes created from shader '" + shader.name + "'");
            if (RuleLog.IsOn() && ModLog.IsDue("ArrowManager.EnsureAssets:277", 2.0))
            {
                ModLog.Every("ArrowManager.EnsureAssets:277", 2.0, $"ArrowManager.EnsureAssets: returns true (line 277) - shader '{shader.name}', {this._mesh.vertexCount} + {this._edgeMesh.vertexCount} vertices");
            }
            return true;
        }

        /// <summary>
        /// Safe on a partial set: each asset is destroyed only if present, and all three fields end
        /// null so EnsureAssets sees them as missing.
        /// </summary>
        private void FreeAssets()
        {
            if (RuleLog.IsOn() && ModLog.IsDue("ArrowManager.FreeAssets", 2.0))
            {
                ModLog.Every("ArrowManager.FreeAssets", 2.0, $"ArrowManager.FreeAssets() - mat={this._mat != null}, mesh={this._mesh != null}, edges={this._edgeMesh != null}");
            }

            if (this._mat != null)
            {
                Object.Destroy(this._mat);
            }

            if (this._mesh != null)
            {
                Object.Destroy(this._mesh);
            }

            if (this._edgeMesh != null)
            {
                Object.Destroy(this._edgeMesh);
            }

            this._mat = null;
            this._mesh = null;
            this._edgeMesh = null;
        }

        /// <summary>
        /// Picks the edge mesh when see-through is on and the solid mesh otherwise; the filter is
        /// set only when the choice changes.
        /// </summary>
        private void ApplyShape()
        {
            if (RuleLog.IsOn() && ModLog.IsDue("ArrowManager.ApplyShape", 2.0))
            {
                ModLog.Every("ArrowManager.ApplyShape", 2.0, $"ArrowManager.ApplyShape() - see-through={ModSettings.ArrowSeeThrough.Value}");
            }

            // see-through = thin beams along the edges instead of a filled block
            Mesh want = ModSettings.ArrowSeeThrough.Value ? this._edgeMesh! : this._mesh!;
            if (this._filter!.sharedMesh != want)
            {
                this._filter.sharedMesh = want;
            }
        }

        /// <summary>
        /// Uses the glow colour when ArrowFollowGlowColor is on and the arrow colour otherwise,
        /// with RGB times the glow intensity and alpha forced to 1. E.g. colour (1, 0.5, 0) at
        /// intensity 2 gives (2, 1, 0, 1); any alpha in the setting is ignored.
        /// </summary>
        private void ApplyColor()
        {
            if (RuleLog.IsOn() && ModLog.IsDue("ArrowManager.ApplyColor", 2.0))
            {
                ModLog.Every("ArrowManager.ApplyColor", 2.0, $"ArrowManager.ApplyColor() - glow colour={ModSettings.ArrowFollowGlowColor.Value}, intensity {ModSettings.GetGlowIntensity():0.00}");
            }

            // optional glow colour, scaled by the glow intensity
            Color col = ModSettings.ArrowFollowGlowColor.Value ? ModSettings.GlowColor.Value : ModSettings.ArrowColor.Value;
            float intensity = ModSettings.GetGlowIntensity();
            this._mat!.SetColor(ArrowManager.ColorId, new Color(col.r * intensity, col.g * intensity, col.b * intensity, 1f));
        }

        /// <summary>
        /// Acts only on a visible arrow, so the hide reason is logged once per change and not every
        /// frame; before the object exists it does nothing.
        /// </summary>
        private void Hide(string reason)
        {
            if (RuleLog.IsOn() && ModLog.IsDue("ArrowManager.Hide", 2.0))
            {
                ModLog.Every("ArrowManager.Hide", 2.0, $"ArrowManager.Hide(reason={reason})");
            }

            if (this._go != null && this._go.activeSelf)
            {
                this._go.SetActive(false);
                FFLog.Verbose("Arrow: hidden (" + reason + ")");
            }
        }

        // Arrow outline in the XZ plane, nose at +Z: 2 m long, 2 m wide head, 0.7 m wide shaft.
        private static Vector2[] Outline()
        {
            // Points in XZ as (x, z): nose (0, 1), head corners (plus and minus 1, 0), shaft from
            // z 0 down to z -1 at x plus and minus 0.35. The seven points go round the outline in
            // order, which the side walls and beams rely on.
            if (RuleLog.IsOn() && ModLog.IsDue("ArrowManager.Outline", 2.0))
            {
                ModLog.Every("ArrowManager.Outline", 2.0, $"ArrowManager.Outline() - {Length} x {Width} m, shaft {ShaftWidth} m");
            }

            float half = Length * 0.5f;
            float headHalf = Width * 0.5f;
            float shaftHalf = ShaftWidth * 0.5f;
            return new[]
            {
                new Vector2(0f, half),
                new Vector2(headHalf, 0f),
                new Vector2(shaftHalf, 0f),
                new Vector2(shaftHalf, -half),
                new Vector2(-shaftHalf, -half),
                new Vector2(-shaftHalf, 0f),
                new Vector2(-headHalf, 0f)
            };
        }

        // Triangulated prism of the outline above, in local space, pointing +Z at rotation zero.
        private static Mesh BuildMesh()
        {
            // Half height 0.25, so the prism runs from y -0.25 to y 0.25.
            float top = Height * 0.5f;
            Vector2[] o = Outline();
            List<Vector3> v = new List<Vector3>();
            List<int> t = new List<int>();

            // Each triangle gets its own three vertices, none shared, so RecalculateNormals later
            // gives flat faces with hard edges.
            void Tri(Vector3 a, Vector3 b, Vector3 c)
            {
                if (RuleLog.IsOn() && ModLog.IsDue("ArrowManager.Tri", 2.0))
                {
                    ModLog.Every("ArrowManager.Tri", 2.0, $"ArrowManager.Tri(a={a}, b={b}, c={c})");
                }
                int i = v.Count; v.Add(a); v.Add(b); v.Add(c); t.Add(i); t.Add(i + 1); t.Add(i + 2);
            }

            Vector3 P(int idx, float y)
            {
                Vector3 outcome = new Vector3(o[idx].x, y, o[idx].y);
                if (RuleLog.IsOn() && ModLog.IsDue("ArrowManager.BuildMesh:350", 2.0))
                {
                    ModLog.Every("ArrowManager.BuildMesh:350", 2.0, $"ArrowManager.BuildMesh: returns {outcome} (line 350)");
                }
                return outcome;
            }

            // Three triangles per cap: one for the head (nose and both head corners) and two for
            // the shaft rectangle. Both caps use the same winding; the material's Cull Off draws
            // them from either side.
            foreach (float y in new[] { top, -top })
            {
                Tri(P(0, y), P(1, y), P(6, y));   // head
                Tri(P(5, y), P(2, y), P(3, y));   // shaft
                Tri(P(5, y), P(3, y), P(4, y));
            }

            // One wall of two triangles per outline edge; the modulo closes the loop from point 6
            // back to the nose. That gives 7 walls, 20 triangles in all and 60 vertices.
            for (int i = 0; i < o.Length; i++)
            {
                int j = (i + 1) % o.Length;
                Tri(P(i, top), P(j, top), P(j, -top));
                Tri(P(i, top), P(j, -top), P(i, -top));
            }

            Mesh mesh = new Mesh
            {
                name = "FFP_ArrowMesh"
            };
            mesh.SetVertices(v);
            mesh.SetTriangles(t, 0);
            mesh.RecalculateNormals();
            mesh.RecalculateBounds();
            if (RuleLog.IsOn() && ModLog.IsDue("ArrowManager.BuildMesh:371", 2.0))
            {
                ModLog.Every("ArrowManager.BuildMesh:371", 2.0, $"ArrowManager.BuildMesh: returns {mesh} (line 371)");
            }
            return mesh;
        }

        // Thin beams along the edges of the prism: the top outline, the bottom outline and one
        // per upright corner. Each beam is a closed box.
        private static Mesh BuildEdgeMesh()
        {
            // Same outline and height as the solid mesh, so switching meshes keeps the arrow's
            // size and position.
            float top = Height * 0.5f;
            Vector2[] o = Outline();
            List<Vector3> v = new List<Vector3>();
            List<int> tr = new List<int>();

            void Quad(Vector3 a, Vector3 b, Vector3 c, Vector3 d)
            {
                // two triangles over four corners in loop order
                if (RuleLog.IsOn() && ModLog.IsDue("ArrowManager.Quad", 2.0))
                {
                    ModLog.Every("ArrowManager.Quad", 2.0, $"ArrowManager.Quad(a={a}, b={b}, c={c}, d={d})");
                }

                int i = v.Count;
                v.Add(a); v.Add(b); v.Add(c); v.Add(d);
                tr.Add(i); tr.Add(i + 1); tr.Add(i + 2);
                tr.Add(i); tr.Add(i + 2); tr.Add(i + 3);
            }

            // The rod is EdgeThickness (0.03 m) square: e is 0.015, and each end is pushed out by
            // e so rods meeting at a corner overlap and leave no gap.
            void Beam(Vector3 a, Vector3 b)
            {
                // a square rod from a to b, lengthened a little at both ends so corners close
                if (RuleLog.IsOn() && ModLog.IsDue("ArrowManager.Beam", 2.0))
                {
                    ModLog.Every("ArrowManager.Beam", 2.0, $"ArrowManager.Beam(a={a}, b={b})");
                }

                float e = EdgeThickness * 0.5f;
                Vector3 along = (b - a).normalized;
                a -= along * e;
                b += along * e;
                // The helper axis must not be parallel to the rod; upright rods (|along.y| above
                // 0.9) use world right, the rest use world up.
                Vector3 side = Mathf.Abs(along.y) > 0.9f ? Vector3.right : Vector3.up;
                Vector3 dirA = Vector3.Cross(along, side).normalized * e;
                // dirA and dirB are perpendicular to the rod and to each other, each e long, so a0
                // to a3 are the four corners of the square end.
                Vector3 dirB = Vector3.Cross(along, dirA).normalized * e;
                Vector3 a0 = a + dirA + dirB, a1 = a - dirA + dirB, a2 = a - dirA - dirB, a3 = a + dirA - dirB;
                Vector3 b0 = b + dirA + dirB, b1 = b - dirA + dirB, b2 = b - dirA - dirB, b3 = b + dirA - dirB;
                // Four side faces plus two end caps make each rod a closed box of 24 vertices.
                Quad(a0, a1, b1, b0);
                Quad(a1, a2, b2, b1);
                Quad(a2, a3, b3, b2);
                Quad(a3, a0, b0, b3);
                Quad(a0, a3, a2, a1);
                Quad(b0, b1, b2, b3);
            }

            Vector3 P(int idx, float y)
            {
                Vector3 outcome = new Vector3(o[idx].x, y, o[idx].y);
                if (RuleLog.IsOn() && ModLog.IsDue("ArrowManager.BuildEdgeMesh:420", 2.0))
                {
                    ModLog.Every("ArrowManager.BuildEdgeMesh:420", 2.0, $"ArrowManager.BuildEdgeMesh: returns {outcome} (line 420)");
                }
                return outcome;
            }

            // Three rods per outline point: the top edge to the next point, the bottom edge, and
            // the upright at that point. 7 points give 21 rods and 504 vertices.
            for (int i = 0; i < o.Length; i++)
            {
                int j = (i + 1) % o.Length;
                Beam(P(i, top), P(j, top));
                Beam(P(i, -top), P(j, -top));
                Beam(P(i, top), P(i, -top));
            }

            Mesh mesh = new Mesh
            {
                name = "FFP_ArrowEdgeMesh"
            };
            mesh.SetVertices(v);
            mesh.SetTriangles(tr, 0);
            mesh.RecalculateNormals();
            mesh.RecalculateBounds();
            if (RuleLog.IsOn() && ModLog.IsDue("ArrowManager.BuildEdgeMesh:435", 2.0))
            {
                ModLog.Every("ArrowManager.BuildEdgeMesh:435", 2.0, $"ArrowManager.BuildEdgeMesh: returns {mesh} (line 435)");
            }
            return mesh;
        }

        /// <summary>
        /// Destroys the arrow object and the shared assets together, so nothing made by this
        /// component outlives it.
        /// </summary>
        private void OnDestroy()
        {
            if (RuleLog.IsOn())
            {
                ModLog.Verbose($"ArrowManager.OnDestroy() - object={_go != null}");
            }
            FFLog.Verbose("Arrow: OnDestroy");

            if (this._go != null)
            {
                Object.Destroy(this._go);
            }

            FreeAssets();
        }
    }
}
