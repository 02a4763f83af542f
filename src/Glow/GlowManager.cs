/*
 * Keeps a three-pass glowing outline on one chosen remote player, rebuilding it whenever the
 * followed name resolves to a different player object. Each frame, Update resolves the target
 * through a throttled name lookup, hides the outline when the target leaves the allowed distance,
 * and makes sure the shared materials exist before pushing the current settings into them. Every
 * half second Rescan clones the target's eligible renderers three times: a clear pass, a mask pass
 * and a coloured hull pass. It also drops entries whose source renderer was destroyed and
 * refreshes skinned bones. All state lives in the entry list and the three shared materials, which
 * OnDestroy releases.
 */
using System;
using System.Collections.Generic;

using BepInEx;
using UnityEngine;
using HarmonyLib;
using KydlCore.Common;

using FocusFollowedPlayer.Core;
using FocusFollowedPlayer.Configuration;

namespace FocusFollowedPlayer.Glow
{
  public class GlowManager : MonoBehaviour
  {
    /// <summary>
    /// How often Rescan runs while the target is in range and the materials exist; ClearOutlines
    /// sets the next rescan to zero so a new target is outlined on the next eligible frame.
    /// </summary>
    private const float RescanInterval = 0.5f;
    /// <summary>
    /// How long FindTarget may reuse the cached target without walking the player list.
    /// </summary>
    private const float FindInterval   = 0.25f;

    private static readonly int ColorId    = Shader.PropertyToID("_Color");
    private static readonly int WidthId    = Shader.PropertyToID("_Width");
    private static readonly int ZTestId    = Shader.PropertyToID("_ZTest");

    private static readonly int CullId         = Shader.PropertyToID("_Cull");
    private static readonly int StencilCompId  = Shader.PropertyToID("_StencilComp");
    private static readonly int StencilOpId    = Shader.PropertyToID("_StencilOp");
    private static readonly int ColorMaskId    = Shader.PropertyToID("_ColorMask");

    /// <summary>
    /// One source renderer, the three clones made from it, and the bone array captured when it was
    /// last compared, so RefreshBones can tell when the source's skeleton changed.
    /// </summary>
    private class Entry
    {
      public Renderer        Source;
      public Renderer        Clear;
      public Renderer        Mask;
      public Renderer        Hull;
      public Transform[]     Bones;
    }

    private readonly List<Entry> _entries = new List<Entry>();

    private Material _clearMat;
    private Material _maskMat;
    private Material _hullMat;
    /// <summary>
    /// Set only when no shader can be obtained; nothing resets it, so the glow stays off for the
    /// life of this component.
    /// </summary>
    private bool     _loadFailed;

    /// <summary>
    /// Held as a Component but always filled from FindTarget, which only returns a Player.
    /// </summary>
    private Component _target;
    private float     _nextRescan;
    private float     _nextFind;

    private float _nextVisCheck;
    private float _nextDiag;
    private bool  _diagArmed;
    /// <summary>
    /// Counts consecutive two-second visibility checks that found a visible source with an
    /// invisible clone; it returns to zero on any clean check or when no entries exist.
    /// </summary>
    private int   _culledStreak;

    private RangeGate _rangeGate;
    /// <summary>
    /// Starts true so the first out-of-range frame for a new target hides the clones once; later
    /// out-of-range frames skip that work.
    /// </summary>
    private bool      _wasInRange = true;

    private void Update()
    {
      // The RuleLog trace lines throughout are throttled per key to one message every two seconds
      // and do not change control flow.
      if (RuleLog.IsOn() && ModLog.IsDue("Entry.Update", 2.0)) ModLog.Every("Entry.Update", 2.0, string.Format("Entry.Update() - load failed={0}, target={1}, outlines={2}", _loadFailed, _target != null ? _target.name : "<none>", _entries.Count));
      if (_loadFailed) { if (RuleLog.IsOn() && ModLog.IsDue("Entry.Update:58", 2.0)) ModLog.Every("Entry.Update:58", 2.0, string.Format("Entry.Update: returns (line 58) - when _loadFailed: _loadFailed={0}", _loadFailed)); return; }

      try
      {
        // Turning the feature off makes the target null, which falls into the change branch below
        // and destroys every clone.
        Component available = ModSettings.Active && ModSettings.GlowEnabled.Value ? FindTarget() : null;
        if (available != _target)
        {
          FFLog.Verbose("Glow: target changed '" + NameOf(_target) + "' -> '" + NameOf(available) + "'");
          // Clones of the previous target are destroyed before the new one is stored, so entries
          // never mix renderers from two players.
          ClearOutlines();
          _target        = available;
          _wasInRange    = true;
          _rangeGate.Reset();
        }
        if (_target == null) { if (RuleLog.IsOn() && ModLog.IsDue("Entry.Update:73", 2.0)) ModLog.Every("Entry.Update:73", 2.0, string.Format("Entry.Update: returns (line 73) - when _target == null: _target={0}", _target)); return; }

        // Range is checked before materials or rescans, so an out-of-range target costs no clone
        // work at all.
        if (!InGlowRange(_target))
        {
          if (_wasInRange)
            SetClonesEnabled(false);

          _wasInRange = false;
          if (RuleLog.IsOn() && ModLog.IsDue("Entry.Update:80", 2.0)) ModLog.Every("Entry.Update:80", 2.0, string.Format("Entry.Update: returns (line 80) - target out of glow range ({0:0} m), outlines hidden", ModSettings.GlowRange()));
          return;
        }

        // Coming back into range needs no explicit re-enable, because SyncEnabled below copies
        // each source's enabled flag onto its clones.
        _wasInRange = true;

        // Must come before UpdateMaterials and Rescan, which both use the three materials without
        // null checks.
        if (!EnsureMaterials()) { if (RuleLog.IsOn() && ModLog.IsDue("Entry.Update:84", 2.0)) ModLog.Every("Entry.Update:84", 2.0, string.Format("Entry.Update: returns (line 84) - materials missing, load failed={0}", _loadFailed)); return; }

        // Runs every frame, so colour, intensity, width and through-walls changes take effect live
        // on every existing clone.
        UpdateMaterials();

        if (Time.time >= _nextRescan)
        {
          _nextRescan = Time.time + RescanInterval;
          Rescan();
        }

        // Runs after Rescan so clones created this frame immediately match their source's enabled
        // state.
        SyncEnabled();
        CheckVisibility();
      }
      catch (Exception ex)
      {
        // Any exception skips the rest of this frame only; the next Update starts again from the
        // target lookup.
        if (ModLog.IsDue("GlowManager.catch:97", 5.0)) ModLog.Every("GlowManager.catch:97", 5.0, "GlowManager: caught " + ex.GetType().FullName + ": " + ex.Message + " (line 97) - the step is skipped this time and tried again later");
        FFLog.ErrorThrottled("Glow.Update", "Glow update failed", ex, 10f);
      }
    }

    private bool InGlowRange(Component target)
    {
      if (RuleLog.IsOn() && ModLog.IsDue("Entry.InGlowRange", 2.0)) ModLog.Every("Entry.InGlowRange", 2.0, string.Format("Entry.InGlowRange(target={0})", target));
      Player local = Player.m_localPlayer;
      if (local == null || target == null)         { if (RuleLog.IsOn() && ModLog.IsDue("Entry.InGlowRange:107", 2.0)) ModLog.Every("Entry.InGlowRange:107", 2.0, string.Format("Entry.InGlowRange: returns false (line 107) - inputs (target={0})", target)); return false; }

      // With unlimited distance the gate is reset, so switching the option back off starts range
      // evaluation fresh.
      if (ModSettings.AllowGlowAtAnyDistance.Value)
      {
        _rangeGate.Reset();
        if (RuleLog.IsOn() && ModLog.IsDue("Entry.InGlowRange:112", 2.0)) ModLog.Every("Entry.InGlowRange:112", 2.0, string.Format("Entry.InGlowRange: returns true (line 112) - inputs (target={0})", target));
        return true;
      }

      float distance = Vector3.Distance(local.transform.position, target.transform.position);
      // The gate receives both the measured distance and the configured range and alone decides
      // the result.
      bool  inRange  = _rangeGate.Evaluate(distance, ModSettings.GlowRange());
      if (RuleLog.IsOn() && ModLog.IsDue("Entry.InGlowRange:117", 2.0)) ModLog.Every("Entry.InGlowRange:117", 2.0, string.Format("Entry.InGlowRange: returns {0} (line 117)", inRange));
      return inRange;
    }

    /// <summary>
    /// Only toggles the clones' enabled flags; entries and clones are kept for when the target
    /// returns.
    /// </summary>
    private void SetClonesEnabled(bool on)
    {
      if (RuleLog.IsOn() && ModLog.IsDue("Entry.SetClonesEnabled", 2.0)) ModLog.Every("Entry.SetClonesEnabled", 2.0, string.Format("Entry.SetClonesEnabled(on={0})", on));
      for (int i = 0; i < _entries.Count; i++)
      {
        Entry entry = _entries[i];
        if (entry.Clear != null) entry.Clear.enabled = on;
        if (entry.Mask  != null) entry.Mask.enabled  = on;
        if (entry.Hull  != null) entry.Hull.enabled  = on;
      }
    }

    private static string NameOf(Component c)
    {
      if (RuleLog.IsOn() && ModLog.IsDue("Entry.NameOf", 2.0)) ModLog.Every("Entry.NameOf", 2.0, string.Format("Entry.NameOf(c={0})", c));
      if (c == null)   { if (RuleLog.IsOn() && ModLog.IsDue("Entry.NameOf:135", 2.0)) ModLog.Every("Entry.NameOf:135", 2.0, string.Format("Entry.NameOf: returns \"<none>\" (line 135) - inputs (c={0})", c)); return "<none>"; }
      var  player = c as Player;
      // Falls back to the Unity object name for components that are not players.
      var  name = player != null ? player.GetPlayerName() : c.name;
      if (RuleLog.IsOn() && ModLog.IsDue("Entry.NameOf:137", 2.0)) ModLog.Every("Entry.NameOf:137", 2.0, "Entry.NameOf: returns " + name + " (line 137)");
      return name;
    }

    private Component FindTarget()
    {
      string name = ModSettings.FollowedPlayer.Value;
      if (string.IsNullOrEmpty(name))                    { if (RuleLog.IsOn() && ModLog.IsDue("Entry.FindTarget:146", 2.0)) ModLog.Every("Entry.FindTarget:146", 2.0, "Entry.FindTarget: returns null (line 146) - when string.IsNullOrEmpty(name): name=" + name); return null; }

      Player cached = _target as Player;
      // Reuses the cached player for up to FindInterval seconds, but only while its name still
      // equals the setting, so a renamed setting is picked up on the next frame.
      if (cached != null && Time.time < _nextFind
          && cached.GetPlayerName() == name)
      {
        if (RuleLog.IsOn() && ModLog.IsDue("Entry.FindTarget:150", 2.0)) ModLog.Every("Entry.FindTarget:150", 2.0, string.Format("Entry.FindTarget: returns {0} (line 150) - when cached != null && Time.time < _nextFind && cached.GetPlayerName() == name: cached={1}, Time.time={2}, _nextFind={3}, name={4}", cached, cached, Time.time, _nextFind, name));
        return cached;
      }

      // The timer is advanced before the scan, so even a failed lookup starts a new quarter-second
      // caching window.
      _nextFind = Time.time + FindInterval;

      foreach (Player p in Player.GetAllPlayers())
      {
        // The local player is skipped so you cannot follow yourself; if several players share the
        // name, the first one returned wins.
        if (p == null || p == Player.m_localPlayer) continue;
        if (p.GetPlayerName() == name)
        {
          if (RuleLog.IsOn() && ModLog.IsDue("Entry.FindTarget:156", 2.0)) ModLog.Every("Entry.FindTarget:156", 2.0, string.Format("Entry.FindTarget: returns {0} (line 156) - when p.GetPlayerName() == name: name={1}", p, name));
          return p;
        }
      }

      if (FFLog.IsVerbose)
        FFLog.Every("glow-notloaded", 15f, "Glow: followed player '" + name + "' is not loaded nearby, no glow");
      if (RuleLog.IsOn() && ModLog.IsDue("Entry.FindTarget:160", 2.0)) ModLog.Every("Entry.FindTarget:160", 2.0, string.Format("Entry.FindTarget: returns null (line 160) - '{0}' not loaded nearby ({1} player(s) loaded)", name, Player.GetAllPlayers().Count));
      return null;
    }

    private bool EnsureMaterials()
    {
      if (RuleLog.IsOn() && ModLog.IsDue("Entry.EnsureMaterials", 2.0)) ModLog.Every("Entry.EnsureMaterials", 2.0, string.Format("Entry.EnsureMaterials() - hull={0}, mask={1}, clear={2}", _hullMat != null, _maskMat != null, _clearMat != null));
      // All three materials are created together, so checking them all only guards against one
      // being destroyed externally.
      if (_hullMat != null && _maskMat != null && _clearMat != null) { if (RuleLog.IsOn() && ModLog.IsDue("Entry.EnsureMaterials:168", 2.0)) ModLog.Every("Entry.EnsureMaterials:168", 2.0, string.Format("Entry.EnsureMaterials: returns true (line 168) - when _hullMat != null && _maskMat != null && _clearMat != null: _hullMat={0}, _maskMat={1}, _clearMat={2}", _hullMat, _maskMat, _clearMat)); return true; }

      Shader shader = ShaderProvider.Get();
      if (shader == null)
      {
        _loadFailed = true;
        FFLog.Error("Glow: outline shader unavailable, glow disabled until restart");
        if (RuleLog.IsOn() && ModLog.IsDue("Entry.EnsureMaterials:175", 2.0)) ModLog.Every("Entry.EnsureMaterials:175", 2.0, string.Format("Entry.EnsureMaterials: returns false (line 175) - outline shader missing, load failed={0}", _loadFailed));
        return false;
      }

      // Render queues 3099, 3100 and 3101 order the passes for each body: clear, then mask, then
      // hull. The clear pass writes no colour, culls nothing and sets the stencil to zero.
      _clearMat = new Material(shader) { name = "FFP_ClearMat", renderQueue = 3099 };
      _clearMat.SetFloat(CullId, (float)UnityEngine.Rendering.CullMode.Off);
      _clearMat.SetFloat(StencilCompId, (float)UnityEngine.Rendering.CompareFunction.Always);
      _clearMat.SetFloat(StencilOpId, (float)UnityEngine.Rendering.StencilOp.Zero);
      _clearMat.SetFloat(ColorMaskId, 0f);

      // The mask pass uses width zero so it covers only the body's own silhouette, writes no
      // colour, and replaces the stencil there.
      _maskMat = new Material(shader) { name = "FFP_MaskMat", renderQueue = 3100 };
      _maskMat.SetFloat(CullId, (float)UnityEngine.Rendering.CullMode.Back);
      _maskMat.SetFloat(StencilCompId, (float)UnityEngine.Rendering.CompareFunction.Always);
      _maskMat.SetFloat(StencilOpId, (float)UnityEngine.Rendering.StencilOp.Replace);
      _maskMat.SetFloat(ColorMaskId, 0f);
      _maskMat.SetFloat(WidthId, 0f);

      // The hull culls front faces and draws colour only where the stencil differs from what the
      // mask wrote, so the colour shows outside the body's silhouette.
      _hullMat = new Material(shader) { name = "FFP_HullMat", renderQueue = 3101 };
      _hullMat.SetFloat(CullId, (float)UnityEngine.Rendering.CullMode.Front);
      _hullMat.SetFloat(StencilCompId, (float)UnityEngine.Rendering.CompareFunction.NotEqual);
      _hullMat.SetFloat(StencilOpId, (float)UnityEngine.Rendering.StencilOp.Keep);
      _hullMat.SetFloat(ColorMaskId, (float)UnityEngine.Rendering.ColorWriteMask.All);

      FFLog.Verbose("Glow: clear + mask + hull materials created from shader '" + shader.name + "'");
      if (RuleLog.IsOn() && ModLog.IsDue("Entry.EnsureMaterials:199", 2.0)) ModLog.Every("Entry.EnsureMaterials:199", 2.0, "Entry.EnsureMaterials: returns true (line 199) - 3 materials from shader '" + shader.name + "'");
      return true;
    }

    private void UpdateMaterials()
    {
      if (RuleLog.IsOn() && ModLog.IsDue("Entry.UpdateMaterials", 2.0)) ModLog.Every("Entry.UpdateMaterials", 2.0, string.Format("Entry.UpdateMaterials() - colour {0}, intensity {1:0.00}", ModSettings.GlowColor.Value, ModSettings.GetGlowIntensity()));
      Color  colour = ModSettings.GlowColor.Value;
      float  glow   = ModSettings.GetGlowIntensity();
      float  width  = ModSettings.GlowWidth.Value;
      // Intensity scales only the RGB channels, with alpha fixed at one; for example colour (1,
      // 0.5, 0) at intensity 2 gives (2, 1, 0, 1).
      _hullMat.SetColor(ColorId, new Color(colour.r * glow, colour.g * glow, colour.b * glow, 1f));
      _hullMat.SetFloat(WidthId, width);
      // The clear pass is two units wider than the hull so its stencil reset covers the whole area
      // the hull can reach.
      _clearMat.SetFloat(WidthId, width + 2f);

      // All three passes share one depth test so mask and hull agree on which pixels exist; Always
      // draws the outline through walls, while LessEqual respects occluders.
      var  zTest = ModSettings.GlowThroughWalls.Value ? (float)UnityEngine.Rendering.CompareFunction.Always : (float)UnityEngine.Rendering.CompareFunction.LessEqual;
      _hullMat.SetFloat(ZTestId, zTest);
      _maskMat.SetFloat(ZTestId, zTest);
      _clearMat.SetFloat(ZTestId, zTest);
    }

    private void Rescan()
    {
      if (RuleLog.IsOn() && ModLog.IsDue("Entry.Rescan", 2.0)) ModLog.Every("Entry.Rescan", 2.0, string.Format("Entry.Rescan() - outlines before={0}, target={1}", _entries.Count, _target != null ? _target.name : "<none>"));
      int removed = 0;
      int added   = 0;
      int failed  = 0;

      // Walks backwards so RemoveAt does not skip the entry that moves into the freed slot.
      for (int i = _entries.Count - 1; i >= 0; i--)
      {
        var entry = _entries[i];
        // A destroyed Unity renderer compares equal to null, so its clones are destroyed and the
        // entry is dropped.
        if (entry.Source == null)
        {
          if (entry.Clear != null) UnityEngine.Object.Destroy(entry.Clear.gameObject);
          if (entry.Mask  != null) UnityEngine.Object.Destroy(entry.Mask.gameObject);
          if (entry.Hull  != null) UnityEngine.Object.Destroy(entry.Hull.gameObject);
          _entries.RemoveAt(i);
          removed++;
          continue;
        }
        RefreshBones(entry);
      }

      // Includes inactive children, so renderers on disabled objects are outlined too and show
      // when their object is activated.
      Renderer[] renderers = _target.GetComponentsInChildren<Renderer>(true);
      foreach (Renderer r in renderers)
      {
        if (!GlowClones.Eligible(r) || HasEntry(r)) continue;

        var  clearClone = GlowClones.CreateClone(r, _clearMat, "FFP_Clear");
        var  maskClone  = GlowClones.CreateClone(r, _maskMat,  "FFP_Mask");
        var  hullClone  = GlowClones.CreateClone(r, _hullMat,  "FFP_Hull");

        // An entry needs all three clones; partial sets are destroyed, and because no entry is
        // recorded the renderer is tried again on the next rescan.
        if (clearClone == null || maskClone == null || hullClone == null)
        {
          if (clearClone != null) UnityEngine.Object.Destroy(clearClone.gameObject);
          if (maskClone  != null) UnityEngine.Object.Destroy(maskClone.gameObject);
          if (hullClone  != null) UnityEngine.Object.Destroy(hullClone.gameObject);
          failed++;
          FFLog.Verbose("Glow: could not clone renderer '" + r.name + "' (" + r.GetType().Name + ")");
          continue;
        }

        // The bone array is captured now so the first RefreshBones can compare against it.
        SkinnedMeshRenderer skinned = r as SkinnedMeshRenderer;
        _entries.Add(new Entry
        {
          Source = r,
          Clear  = clearClone,
          Mask   = maskClone,
          Hull   = hullClone,
          Bones  = skinned != null ? skinned.bones : null
        });
        added++;
        FFLog.Verbose("Glow: outlined renderer '" + r.name + "' (" + r.GetType().Name + ")");
      }

      if (added > 0 || removed > 0 || failed > 0)
        FFLog.Verbose("Glow: rescan of '" + NameOf(_target) + "': +" + added + " -" + removed + " failed=" + failed + " total=" + _entries.Count);
    }

    private bool HasEntry(Renderer r)
    {
      if (RuleLog.IsOn() && ModLog.IsDue("Entry.HasEntry", 2.0)) ModLog.Every("Entry.HasEntry", 2.0, string.Format("Entry.HasEntry(r={0})", r));
      for (int i = 0; i < _entries.Count; i++)
      {
        if (_entries[i].Source == r) { if (RuleLog.IsOn() && ModLog.IsDue("Entry.HasEntry:271", 2.0)) ModLog.Every("Entry.HasEntry:271", 2.0, string.Format("Entry.HasEntry: returns true (line 271) - inputs (r={0})", r)); return true; }
      }
      if (RuleLog.IsOn() && ModLog.IsDue("Entry.HasEntry:272", 2.0)) ModLog.Every("Entry.HasEntry:272", 2.0, string.Format("Entry.HasEntry: returns false (line 272) - inputs (r={0})", r));
      return false;
    }

    private static void RefreshBones(Entry e)
    {
      if (RuleLog.IsOn() && ModLog.IsDue("Entry.RefreshBones", 2.0)) ModLog.Every("Entry.RefreshBones", 2.0, string.Format("Entry.RefreshBones(e={0})", e));
      SkinnedMeshRenderer src = e.Source as SkinnedMeshRenderer;
      if (src == null) { if (RuleLog.IsOn() && ModLog.IsDue("Entry.RefreshBones:333", 2.0)) ModLog.Every("Entry.RefreshBones:333", 2.0, string.Format("Entry.RefreshBones: returns (line 333) - inputs (e={0})", e)); return; }

      // The current bones are handed to every clone each rescan, and the changed flag tells
      // GlowClones.Apply whether the skeleton differs from the stored snapshot.
      Transform[] bones = src.bones;
      // The snapshot is replaced only on change, so later comparisons run against the most recent
      // skeleton.
      bool changed = !GlowClones.SameBones(e.Bones, bones);
      if (changed) e.Bones = bones;

      GlowClones.Apply(e.Clear as SkinnedMeshRenderer, src, bones, changed);
      GlowClones.Apply(e.Mask  as SkinnedMeshRenderer, src, bones, changed);
      GlowClones.Apply(e.Hull  as SkinnedMeshRenderer, src, bones, changed);
    }

    private void SyncEnabled()
    {
      if (RuleLog.IsOn() && ModLog.IsDue("Entry.SyncEnabled", 2.0)) ModLog.Every("Entry.SyncEnabled", 2.0, string.Format("Entry.SyncEnabled() - outlines={0}, in range={1}", _entries.Count, _wasInRange));
      for (int i = 0; i < _entries.Count; i++)
      {
        Entry e = _entries[i];
        if (e.Source == null) continue;

        // Clones mirror their source every in-range frame, so a hidden body part also hides its
        // outline.
        bool on = e.Source.enabled;
        if (e.Clear != null) e.Clear.enabled = on;
        if (e.Mask  != null) e.Mask.enabled  = on;
        if (e.Hull  != null) e.Hull.enabled  = on;
      }
    }

    private void CheckVisibility()
    {
      if (RuleLog.IsOn() && ModLog.IsDue("Entry.CheckVisibility", 2.0)) ModLog.Every("Entry.CheckVisibility", 2.0, string.Format("Entry.CheckVisibility() - outlines={0}, culled streak={1}", _entries.Count, _culledStreak));
      // With no entries, the diagnostic timers are disarmed so a later target gets a fresh
      // 1.5-second delay before its first dump.
      if (_entries.Count == 0) { _diagArmed = false; _culledStreak = 0; if (RuleLog.IsOn() && ModLog.IsDue("Entry.CheckVisibility:389", 2.0)) ModLog.Every("Entry.CheckVisibility:389", 2.0, string.Format("Entry.CheckVisibility: returns (line 389) - when _entries.Count == 0: _entries.Count={0}", _entries.Count)); return; }

      if (!FFLog.IsVerbose) { if (RuleLog.IsOn() && ModLog.IsDue("Entry.CheckVisibility:390", 2.0)) ModLog.Every("Entry.CheckVisibility:390", 2.0, string.Format("Entry.CheckVisibility: returns (line 390) - when !FFLog.IsVerbose: FFLog.IsVerbose={0}", FFLog.IsVerbose)); return; }

      if (Time.time >= _nextVisCheck)
      {
        _nextVisCheck = Time.time + 2f;

        bool  culled = false;
        string who   = null;

        for (int i = 0; i < _entries.Count; i++)
        {
          Entry e = _entries[i];
          // Only sources the engine reports as visible are checked, so an invisible clone here
          // means the clone alone was culled.
          if (e.Source == null || !e.Source.enabled || !e.Source.isVisible) continue;

          if ((e.Hull != null && !e.Hull.isVisible) || (e.Mask != null && !e.Mask.isVisible))
          {
            culled = true;
            who    = e.Source.name;
            break;
          }
        }

        // Three culled checks two seconds apart, for example at 0, 2 and 4 seconds, give a streak
        // of 3 and the warning. That warning is itself throttled to once every 30 seconds.
        _culledStreak = culled ? _culledStreak + 1 : 0;

        if (_culledStreak >= 3)
          FFLog.Every("glow-culled", 30f, "Glow: renderer '" + who + "' is visible but its outline clone is not (culled? layer/bounds/camera mask)");
      }

      // The first call with entries only arms the timer, so the first dump comes 1.5 seconds later
      // and then every 10 seconds after.
      if (!_diagArmed)
      {
        _diagArmed = true;
        _nextDiag  = Time.time + 1.5f;
        if (RuleLog.IsOn() && ModLog.IsDue("Entry.CheckVisibility:416", 2.0)) ModLog.Every("Entry.CheckVisibility:416", 2.0, string.Format("Entry.CheckVisibility: returns (line 416) - when !_diagArmed: _diagArmed={0}", _diagArmed));
        return;
      }

      if (Time.time < _nextDiag) { if (RuleLog.IsOn() && ModLog.IsDue("Entry.CheckVisibility:417", 2.0)) ModLog.Every("Entry.CheckVisibility:417", 2.0, string.Format("Entry.CheckVisibility: returns (line 417) - when Time.time < _nextDiag: Time.time={0}, _nextDiag={1}", Time.time, _nextDiag)); return; }
      _nextDiag = Time.time + 10f;
      DumpState();
    }

    private void DumpState()
    {
      if (RuleLog.IsOn() && ModLog.IsDue("Entry.DumpState", 2.0)) ModLog.Every("Entry.DumpState", 2.0, string.Format("Entry.DumpState() - outlines={0}, target={1}", _entries.Count, _target != null ? _target.name : "<none>"));
      try
      {
        var pipeline = UnityEngine.Rendering.GraphicsSettings.currentRenderPipeline;
        FFLog.Verbose(
            "GlowDiag: pipeline=" + (pipeline == null ? "Built-in" : pipeline.name)
          + ", gfx=" + SystemInfo.graphicsDeviceType
          + ", MSAA=" + QualitySettings.antiAliasing
          + ", color=" + ModSettings.GlowColor.Value
          + ", intensity=" + ModSettings.GetGlowIntensity()
          + ", width=" + ModSettings.GlowWidth.Value
          + ", throughWalls=" + ModSettings.GlowThroughWalls.Value);

        var cam = Camera.main;
        if (cam == null)
        {
          FFLog.Verbose("GlowDiag: Camera.main is null");
        }
        else
        {
          FFLog.Verbose(
              "GlowDiag: camera '" + cam.name + "' cullingMask=" + cam.cullingMask
            + ", HDR=" + cam.allowHDR + ", MSAA=" + cam.allowMSAA
            + ", path=" + cam.actualRenderingPath
            + ", targetTexture=" + (cam.targetTexture != null ? cam.targetTexture.width + "x" + cam.targetTexture.height + " depth=" + cam.targetTexture.depth : "none"));
        }

        for (int i = 0; i < _entries.Count; i++)
        {
          Entry e = _entries[i];
          if (e.Source == null) continue;

          FFLog.Verbose(
              "GlowDiag: '" + e.Source.name + "' " + e.Source.GetType().Name
            + " layer=" + e.Source.gameObject.layer + (cam != null ? " (camera sees layer: " + (((cam.cullingMask >> e.Source.gameObject.layer) & 1) == 1) + ")" : "")
            + " enabled=" + e.Source.enabled + " visible=" + e.Source.isVisible);

          // The tags are padded to equal width so the three clone lines align in the log.
          DumpClone("clear", e.Clear);
          DumpClone("mask ", e.Mask);
          DumpClone("hull ", e.Hull);
        }
      }
      catch (Exception ex)
      {
        if (ModLog.IsDue("GlowManager.catch:451", 5.0)) ModLog.Every("GlowManager.catch:451", 5.0, "GlowManager: caught " + ex.GetType().FullName + ": " + ex.Message + " (line 451) - the step is skipped this time and tried again later");
        FFLog.ErrorThrottled("Glow.Diag", "Glow diagnostics failed", ex, 10f);
      }
    }

    private static void DumpClone(string tag, Renderer r)
    {
      if (RuleLog.IsOn() && ModLog.IsDue("Entry.DumpClone", 2.0)) ModLog.Every("Entry.DumpClone", 2.0, string.Format("Entry.DumpClone(tag={0}, r={1})", tag, r));
      if (r == null) { FFLog.Verbose("GlowDiag:    " + tag + " <missing>"); if (RuleLog.IsOn() && ModLog.IsDue("Entry.DumpClone:460", 2.0)) ModLog.Every("Entry.DumpClone:460", 2.0, string.Format("Entry.DumpClone: returns (line 460) - inputs (tag={0}, r={1})", tag, r)); return; }

      Material m = r.sharedMaterial;
      FFLog.Verbose(
          "GlowDiag:    " + tag
        + " activeInHierarchy=" + r.gameObject.activeInHierarchy
        + " enabled=" + r.enabled + " visible=" + r.isVisible
        + " layer=" + r.gameObject.layer
        + " queue=" + (m != null ? m.renderQueue.ToString() : "?")
        + " bounds(center=" + r.bounds.center + ", size=" + r.bounds.size + ")");
    }

    private void ClearOutlines()
    {
      if (RuleLog.IsOn() && ModLog.IsDue("Entry.ClearOutlines", 2.0)) ModLog.Every("Entry.ClearOutlines", 2.0, string.Format("Entry.ClearOutlines() - outlines={0}", _entries.Count));
      if (_entries.Count > 0)
        FFLog.Verbose("Glow: clearing " + _entries.Count + " outline entries");

      foreach (Entry e in _entries)
      {
        if (e.Clear != null) UnityEngine.Object.Destroy(e.Clear.gameObject);
        if (e.Mask  != null) UnityEngine.Object.Destroy(e.Mask.gameObject);
        if (e.Hull  != null) UnityEngine.Object.Destroy(e.Hull.gameObject);
      }
      _entries.Clear();
      // Forces a rescan as soon as Update next gets past the range and material checks.
      _nextRescan = 0f;
    }

    private void OnDestroy()
    {
      if (RuleLog.IsOn()) ModLog.Verbose(string.Format("Entry.OnDestroy() - outlines={0}, materials={1}", _entries.Count, _hullMat != null));
      FFLog.Verbose("Glow: OnDestroy");
      // Clones are destroyed before the shared materials they render with.
      ClearOutlines();

      if (_clearMat != null) UnityEngine.Object.Destroy(_clearMat);
      if (_maskMat  != null) UnityEngine.Object.Destroy(_maskMat);
      if (_hullMat  != null) UnityEngine.Object.Destroy(_hullMat);
    }
  }
}
