/*
 * Places and turns a small 3D arrow next to the local player each frame so that it points at the
 * player named in the FollowedPlayer setting. LateUpdate runs Tick. Tick gets the target position
 * from a loaded player object, or else from the server player list, which it polls every half
 * second. It then smooths that position and hides the arrow when the mod or the arrow is off, when
 * no position is known, or when a loaded target is within range. The GameObject, material and both
 * meshes are created on first show from the outline shader, and if the shader cannot be had the
 * component stops updating.
 */
using System;
using System.Collections.Generic;
using FocusFollowedPlayer.Configuration;
using FocusFollowedPlayer.Glow;
using UnityEngine;
using UnityEngine.Rendering;

namespace FocusFollowedPlayer.Arrow
{
    // Directional arrow floating near the local player and pointing towards the
    // followed player. It is drawn with the outline shader and coloured with the
    // glow colour or its own colour. In See-through mode only its edges are drawn.
    public class ArrowManager : MonoBehaviour
    {
        /// <summary>
        /// Arrow dimensions in mesh units before scaling: Length runs along local +Z with the tip
        /// forward, Width spans X at the wings, Height is the slab thickness along Y, and
        /// ShaftWidth is the width of the tail.
        /// </summary>
        private const float Length = 2f;
        private const float Width = 2f;
        private const float Height = 0.5f;
        private const float ShaftWidth = 0.7f;
        /// <summary>
        /// Seconds between reads of the server player list when the target is not loaded nearby;
        /// between polls the last result in _netPos and _netValid is reused.
        /// </summary>
        private const float NetPollInterval = 0.5f;

        private GameObject _go;
        private Material _mat;
        private Mesh _mesh;
        private Mesh _edgeMesh;
        private MeshFilter _filter;
        /// <summary>
        /// Set only when the outline shader cannot be obtained; LateUpdate then does nothing for
        /// the rest of this component's life.
        /// </summary>
        private bool _failed;
        /// <summary>
        /// Smoothed target position; while _hasSmoothed is false the next frame copies the raw
        /// position instead of easing towards it, so a new target snaps into place instead of
        /// sweeping.
        /// </summary>
        private Vector3 _smoothed;
        private bool _hasSmoothed;
        private Vector3 _netPos;
        private bool _netValid;
        private float _nextNetPoll;
        /// <summary>
        /// Name of the followed player already warned about having no public position, so the
        /// warning appears once per name until a position is found again.
        /// </summary>
        private string _warnedFor;
        /// <summary>
        /// Last position source and name, compared in SetSource to detect a change of target.
        /// </summary>
        private int _srcKind;
        private string _srcName;
        /// <summary>
        /// True when the position came from a loaded player object; only then may the range gate
        /// hide the arrow.
        /// </summary>
        private bool _targetLoaded;
        private RangeGate _rangeGate;
        private static readonly int ColorId = Shader.PropertyToID("_Color");
        private const float EdgeThickness = 0.03f;

        /// <summary>
        /// Exceptions from Tick are caught and logged, so one bad frame does not stop later
        /// updates; LateUpdate runs after every Update call of the frame.
        /// </summary>
        private void LateUpdate()
        {
            if (_failed)
            {
                return;
            }
            try
            {
                Tick();
            }
            catch (Exception e)
            {
                FFLog.ErrorThrottled("Arrow.LateUpdate", "Arrow update failed", e, 10f);
            }
        }

        private void Tick()
        {
            // Leaving the active state clears smoothing and the range gate, so a later
            // reactivation starts from the raw position; the reason text tells the local switch
            // apart from a server-side disable.
            if (!ModSettings.Active)
            {
                _hasSmoothed = false;
                _rangeGate.Reset();
                Hide(ModSettings.ModActive ? "mod switched off (General > Enabled)" : "mod disabled by the server");
                return;
            }
            // TryGetTarget also checks the arrow switch and the followed name, so all of those
            // cases land here.
            if (!TryGetTarget(out Vector3 targetPos))
            {
                _hasSmoothed = false;
                _rangeGate.Reset();
                Hide("no target position");
                return;
            }
            if (Player.m_localPlayer == null)
            {
                Hide("no local player");
                return;
            }

            Vector3 localPos = Player.m_localPlayer.transform.position;

            // Exponential smoothing with factor 1 - e^(-6·dt) is independent of frame rate: at 60
            // fps dt ≈ 0.0167 moves the position about 0.095 of the remaining gap per frame, and
            // two half-length frames give the same result as one full frame.
            _smoothed = _hasSmoothed
                ? Vector3.Lerp(_smoothed, targetPos, 1f - Mathf.Exp(-6f * Time.deltaTime))
                : targetPos;
            _hasSmoothed = true;

            Vector3 toTarget = _smoothed - localPos;
            float dist = toTarget.magnitude;
            // Hidden while a loaded target is within the arrow range.
            float arrowRange = ModSettings.ArrowRange();
            // The range test uses the raw target, not the smoothed one, so hiding reacts at once;
            // Evaluate is the first operand of the &&, so the gate is updated every frame even for
            // a server-list target.
            float distToTarget = (targetPos - localPos).magnitude;
            if (_rangeGate.Evaluate(distToTarget, arrowRange) && _targetLoaded)
            {
                Hide("target within " + arrowRange.ToString("0") + " m (" + distToTarget.ToString("0") + " m)");
                return;
            }
            // The horizontal direction decides where the arrow sits and its heading. Under 1 m
            // horizontally the player's facing is used instead, and the arrow is hidden only if
            // the full 3D distance is also under 1 m, so a target straight above or below is still
            // shown.
            Vector3 flat = new Vector3(toTarget.x, 0f, toTarget.z);
            if (flat.sqrMagnitude < 1f)
            {
                flat = PlayerForwardFlat();
                if (dist < 1f)
                {
                    Hide("target at player position");
                    return;
                }
            }
            else
            {
                flat.Normalize();
            }
            // tilts towards the target only when vertical following is on
            Vector3 dir = ModSettings.ArrowFollowVertical.Value && dist > 0.01f ? toTarget / dist : flat;

            // Objects are created only here, once a shown arrow is needed; a false return means
            // the shader is missing and _failed is already set.
            if (!EnsureObject())
            {
                return;
            }

            // The arrow is placed ArrowOffset metres from the player along the flat direction,
            // then lifted ArrowHeight above the highest of the player's feet, the terrain at that
            // spot and the water level; feet at 30, terrain 32 and water 28 give 32 + ArrowHeight.
            Vector3 pos = localPos + flat * ModSettings.ArrowOffset.Value;
            float ground = localPos.y;
            ZoneSystem zs = ZoneSystem.instance;
            if (zs != null)
            {
                ground = Mathf.Max(ground, zs.GetGroundHeight(pos), zs.m_waterLevel);
            }
            pos.y = ground + ModSettings.ArrowHeight.Value;

            // LookRotation points local +Z, the arrow tip, along dir; when dir is almost vertical,
            // world up would be nearly parallel to it, so the flat direction serves as up instead.
            Vector3 up = Mathf.Abs(dir.y) > 0.99f ? flat : Vector3.up;
            _go.transform.SetPositionAndRotation(pos, Quaternion.LookRotation(dir, up));
            // The size setting is clamped to 0.5–1 before it is used as a uniform scale.
            _go.transform.localScale = Vector3.one * Mathf.Clamp(ModSettings.ArrowSize.Value, 0.5f, 1f);

            // Mesh and colour are re-read every shown frame, so setting changes appear without
            // recreating anything.
            ApplyShape();
            ApplyColor();
            // Logged only on the change from hidden to shown.
            if (!_go.activeSelf)
            {
                FFLog.Verbose("Arrow: shown, target " + dist.ToString("0") + " m away, dir " + dir);
            }
            _go.SetActive(true);
            if (FFLog.IsVerbose)
            {
                // throttled so a long session does not flood the log
                FFLog.Every("arrow-pos", 5f, "Arrow: pos=" + pos + " dist=" + dist.ToString("0") + " m");
            }
        }

        // The local player's facing, flattened onto the horizontal plane.
        // Falls back to world forward when the facing has no horizontal part.
        private static Vector3 PlayerForwardFlat()
        {
            Vector3 f = Player.m_localPlayer.transform.forward;
            f.y = 0f;
            return f.sqrMagnitude < 0.0001f ? Vector3.forward : f.normalized;
        }

        /// <summary>
        /// Prefers a loaded player object whose name matches exactly (case-sensitive string
        /// compare) over the server player list; an empty followed name resets smoothing, source
        /// and warning state before returning false.
        /// </summary>
        private bool TryGetTarget(out Vector3 pos)
        {
            pos = default(Vector3);
            if (!ModSettings.ArrowEnabled.Value)
            {
                return false;
            }
            if (Player.m_localPlayer == null)
            {
                return false;
            }
            string followed = ModSettings.FollowedPlayer.Value;
            if (string.IsNullOrEmpty(followed))
            {
                _hasSmoothed = false;
                _srcKind = 0;
                _warnedFor = null;
                return false;
            }
            // the followed player is already loaded nearby - accurate position
            foreach (Player p in Player.GetAllPlayers())
            {
                if (p == null || p == Player.m_localPlayer)
                {
                    continue;
                }
                // The first loaded player with that name wins; the local player is skipped, so
                // following oneself finds no loaded match.
                if (p.GetPlayerName() == followed)
                {
                    pos = p.transform.position;
                    SetSource(1, followed);
                    _targetLoaded = true;
                    if (FFLog.IsVerbose)
                    {
                        FFLog.Every("arrow-src", 10f, "Arrow: target '" + followed + "' position from loaded player object");
                    }
                    return true;
                }
            }
            // otherwise - position from the server's player list, polled
            if (Time.time >= _nextNetPoll)
            {
                // The list is re-read at most every NetPollInterval seconds; _netValid is cleared
                // first, so a player who left or hid their position is dropped at the next poll.
                _nextNetPoll = Time.time + NetPollInterval;
                _netValid = false;
                ZNet zn = ZNet.instance;
                if (zn != null)
                {
                    foreach (ZNet.PlayerInfo pi in zn.GetPlayerList())
                    {
                        if (pi.m_name != followed)
                        {
                            continue;
                        }
                        // A matching entry without a public position ends the search with no
                        // position.
                        if (!pi.m_publicPosition)
                        {
                            break;
                        }
                        _netPos = pi.m_position;
                        _netValid = true;
                        FFLog.Every("arrow-src", 10f, "Arrow: target '" + followed + "' position from server (public position), " + _netPos);
                        break;
                    }
                }
                // A valid result re-arms the warning; otherwise the warning is logged once per
                // followed name.
                if (_netValid)
                {
                    _warnedFor = null;
                }
                else if (_warnedFor != followed)
                {
                    _warnedFor = followed;
                    FFLog.Warn("No position for '" + followed + "'. Player must enable public position (map).");
                }
            }
            // Between polls the cached result of the last poll is returned.
            if (!_netValid)
            {
                return false;
            }
            pos = _netPos;
            SetSource(1, followed);
            _targetLoaded = false;
            return true;
        }

        /// <summary>
        /// Resets smoothing and the range gate only when the kind or name differs from the last
        /// call, so a new target starts from its own raw position.
        /// </summary>
        private void SetSource(int kind, string name)
        {
            if (kind != _srcKind || !string.Equals(name, _srcName))
            {
                _srcKind = kind;
                _srcName = name;
                _hasSmoothed = false;
                _rangeGate.Reset();
            }
        }

        /// <summary>
        /// Builds the arrow object once, hidden, with the shared material and the solid mesh;
        /// shadows, light and reflection probes and motion vectors are switched off on its
        /// renderer.
        /// </summary>
        private bool EnsureObject()
        {
            if (_go != null)
            {
                return true;
            }
            if (!EnsureAssets())
            {
                return false;
            }
            _go = new GameObject("FFP_Arrow");
            _filter = _go.AddComponent<MeshFilter>();
            _filter.sharedMesh = _mesh;
            MeshRenderer mr = _go.AddComponent<MeshRenderer>();
            mr.sharedMaterial = _mat;
            mr.shadowCastingMode = ShadowCastingMode.Off;
            mr.receiveShadows = false;
            mr.lightProbeUsage = LightProbeUsage.Off;
            mr.reflectionProbeUsage = ReflectionProbeUsage.Off;
            mr.motionVectorGenerationMode = MotionVectorGenerationMode.ForceNoMotion;
            _go.SetActive(false);
            FFLog.Verbose("Arrow: object created");
            return true;
        }

        /// <summary>
        /// If any of the material or the two meshes is missing, all three are freed and rebuilt
        /// together so that they stay a matching set.
        /// </summary>
        private bool EnsureAssets()
        {
            if (_mat != null && _mesh != null && _edgeMesh != null)
            {
                return true;
            }
            FreeAssets();
            Shader shader = ShaderProvider.Get();
            if (shader == null)
            {
                // A missing shader is final here: _failed stops LateUpdate, and ShaderProvider.Get
                // returns null on later calls anyway until it is unloaded.
                _failed = true;
                FFLog.Error("Arrow: outline shader unavailable, arrow disabled until restart");
                return false;
            }
            _mat = new Material(shader)
            {
                name = "FFP_ArrowMat",
                renderQueue = 3102
            };
            // Sets the shader's properties: culling off, depth test and stencil comparison Always,
            // stencil operation Keep, and _Width 0.
            _mat.SetFloat("_Cull", (float)CullMode.Off);
            _mat.SetFloat("_ZTest", (float)CompareFunction.Always);
            _mat.SetFloat("_StencilComp", (float)CompareFunction.Always);
            _mat.SetFloat("_StencilOp", (float)StencilOp.Keep);
            _mat.SetFloat("_ColorMask", 15f);
            _mat.SetFloat("_Width", 0f);
            _mesh = BuildMesh();
            _edgeMesh = BuildEdgeMesh();
            FFLog.Verbose("Arrow: material + meshes created from shader '" + shader.name + "'");
            return true;
        }

        /// <summary>
        /// Destroys the material and both meshes and clears the references, leaving EnsureAssets to
        /// rebuild them; the GameObject is not touched here.
        /// </summary>
        private void FreeAssets()
        {
            if (_mat != null)
            {
                Destroy(_mat);
            }
            if (_mesh != null)
            {
                Destroy(_mesh);
            }
            if (_edgeMesh != null)
            {
                Destroy(_edgeMesh);
            }
            _mat = null;
            _mesh = null;
            _edgeMesh = null;
        }

        private void ApplyShape()
        {
            // See-through mode swaps in the edge-beam mesh on the same renderer and material.
            Mesh wanted = ModSettings.ArrowSeeThrough.Value ? _edgeMesh : _mesh;
            if (_filter.sharedMesh != wanted)
            {
                _filter.sharedMesh = wanted;
            }
        }

        private void ApplyColor()
        {
            // The glow colour or the arrow's own colour, scaled by the glow intensity.
            Color c = ModSettings.ArrowFollowGlowColor.Value ? ModSettings.GlowColor.Value : ModSettings.ArrowColor.Value;
            float hdr = ModSettings.GetGlowIntensity();
            // RGB is multiplied by the intensity and alpha forced to 1; colour (1, 0.5, 0) at
            // intensity 2 becomes (2, 1, 0, 1).
            _mat.SetColor(ColorId, new Color(c.r * hdr, c.g * hdr, c.b * hdr, 1f));
        }

        private void Hide(string reason)
        {
            // Deactivates and logs only when the arrow is currently shown, so repeated calls on
            // every frame stay silent.
            if (_go != null && _go.activeSelf)
            {
                _go.SetActive(false);
                FFLog.Verbose("Arrow: hidden (" + reason + ")");
            }
        }

        // Arrow outline in the horizontal plane: tip, two wings and a shaft.
        private static Vector2[] Outline()
        {
            // The points go round the outline with x across and y forward: tip (0, 1), right wing
            // (1, 0), right shaft start (0.35, 0), right tail (0.35, -1), left tail, left shaft
            // start, left wing.
            float halfLength = Length / 2f;
            float halfWidth = Width / 2f;
            float halfShaft = ShaftWidth / 2f;
            return new Vector2[]
            {
                new Vector2(0f, halfLength),
                new Vector2(halfWidth, 0f),
                new Vector2(halfShaft, 0f),
                new Vector2(halfShaft, -halfLength),
                new Vector2(-halfShaft, -halfLength),
                new Vector2(-halfShaft, 0f),
                new Vector2(-halfWidth, 0f)
            };
        }

        private static Mesh BuildMesh()
        {
            // Solid slab 0.5 thick; each triangle gets its own three vertices, so
            // RecalculateNormals yields flat, unsmoothed faces.
            float halfHeight = Height / 2f;
            Vector2[] outline = Outline();
            List<Vector3> verts = new List<Vector3>();
            List<int> tris = new List<int>();

            void Tri(Vector3 a, Vector3 b, Vector3 c)
            {
                int i = verts.Count;
                verts.Add(a);
                verts.Add(b);
                verts.Add(c);
                tris.Add(i);
                tris.Add(i + 1);
                tris.Add(i + 2);
            }

            // Lifts outline point idx to height y; the outline's y maps to mesh Z, so the tip lies
            // on +Z.
            Vector3 P(int idx, float y)
            {
                return new Vector3(outline[idx].x, y, outline[idx].y);
            }

            // Top and bottom caps: the head as one triangle from the tip and both wings, and the
            // shaft as two triangles.
            foreach (float y in new float[] { halfHeight, -halfHeight })
            {
                Tri(P(0, y), P(1, y), P(6, y));
                Tri(P(5, y), P(2, y), P(3, y));
                Tri(P(5, y), P(3, y), P(4, y));
            }
            // Side walls: each outline edge, wrapping from the last point back to the tip, becomes
            // a quad of two triangles; 7 edges give 14 triangles, 20 in total with the caps.
            for (int i = 0; i < outline.Length; i++)
            {
                int j = (i + 1) % outline.Length;
                Tri(P(i, halfHeight), P(j, halfHeight), P(j, -halfHeight));
                Tri(P(i, halfHeight), P(j, -halfHeight), P(i, -halfHeight));
            }

            Mesh mesh = new Mesh { name = "FFP_ArrowMesh" };
            mesh.SetVertices(verts);
            mesh.SetTriangles(tris, 0);
            mesh.RecalculateNormals();
            mesh.RecalculateBounds();
            return mesh;
        }

        // Edge-only shape: a thin beam along every edge of the arrow.
        private static Mesh BuildEdgeMesh()
        {
            float halfHeight = Height / 2f;
            Vector2[] outline = Outline();
            List<Vector3> verts = new List<Vector3>();
            List<int> tris = new List<int>();

            void Quad(Vector3 a, Vector3 b, Vector3 c, Vector3 d)
            {
                int i = verts.Count;
                verts.Add(a);
                verts.Add(b);
                verts.Add(c);
                verts.Add(d);
                tris.Add(i);
                tris.Add(i + 1);
                tris.Add(i + 2);
                tris.Add(i);
                tris.Add(i + 2);
                tris.Add(i + 3);
            }

            // A thin square beam along the segment a->b, EdgeThickness wide.
            void Beam(Vector3 a, Vector3 b)
            {
                // lift is half the thickness, so the u and v offsets give a square cross-section
                // 0.03 wide; both ends are pushed out by the same amount.
                float lift = EdgeThickness / 2f;
                Vector3 dir = (b - a).normalized;
                a -= dir * lift; // slight overlap so adjacent beams line up
                b += dir * lift;
                // A cross product with a vector parallel to dir would be zero; the vertical side
                // edges have dir.y = ±1, so they cross with right instead of up.
                Vector3 sideways = Mathf.Abs(dir.y) > 0.9f ? Vector3.right : Vector3.up;
                Vector3 u = Vector3.Cross(dir, sideways).normalized * lift;
                Vector3 v = Vector3.Cross(dir, u).normalized * lift;
                Vector3 a1 = a + u + v, a2 = a - u + v, a3 = a - u - v, a4 = a + u - v;
                Vector3 b1 = b + u + v, b2 = b - u + v, b3 = b - u - v, b4 = b + u - v;
                // Four side quads around the beam, then the two end caps.
                Quad(a1, a2, b2, b1);
                Quad(a2, a3, b3, b2);
                Quad(a3, a4, b4, b3);
                Quad(a4, a1, b1, b4);
                Quad(a1, a4, a3, a2);
                Quad(b1, b2, b3, b4);
            }

            Vector3 P(int idx, float y)
            {
                return new Vector3(outline[idx].x, y, outline[idx].y);
            }

            // Three beams per outline point: its top and bottom edges to the next point and the
            // vertical edge at the point, which makes 21 beams of 24 vertices, 504 vertices in
            // all.
            for (int i = 0; i < outline.Length; i++)
            {
                int j = (i + 1) % outline.Length;
                Beam(P(i, halfHeight), P(j, halfHeight));   // top face border
                Beam(P(i, -halfHeight), P(j, -halfHeight)); // bottom face border
                Beam(P(i, halfHeight), P(i, -halfHeight));  // side edge
            }

            Mesh mesh = new Mesh { name = "FFP_ArrowEdgeMesh" };
            mesh.SetVertices(verts);
            mesh.SetTriangles(tris, 0);
            mesh.RecalculateNormals();
            mesh.RecalculateBounds();
            return mesh;
        }

        /// <summary>
        /// Destroys the arrow object and its material and meshes; the shader bundle held by
        /// ShaderProvider stays loaded.
        /// </summary>
        private void OnDestroy()
        {
            FFLog.Verbose("Arrow: OnDestroy");
            if (_go != null)
            {
                Destroy(_go);
            }
            FreeAssets();
        }
    }
}
