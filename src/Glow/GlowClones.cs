/*
 * Decides which renderers of a player get a glow copy, builds each copy as a child object that
 * shares the source mesh and draws every submesh with one glow material, then keeps skinned copies
 * in step with their source. Eligible filters first, and CreateClone returns null when the source
 * has no mesh. Apply takes a bonesChanged flag, which SameBones can supply by comparing the
 * clone's and the source's bone arrays. Nothing is stored here; all state lives on the Unity
 * objects passed in.
 */
using System;
using KydlCore.Common;
using FocusFollowedPlayer.Bootstrap;
using FocusFollowedPlayer.Core;
using UnityEngine;
using UnityEngine.Rendering;

namespace FocusFollowedPlayer.Glow;

/// <summary>Creation/update of the glow clone of one part. Shadows and lighting off.</summary>
internal static class GlowClones
{
  /// <summary>The parts we copy: skinned meshes and statically attached parts.
  /// Skip our own clones and shadow-only parts.</summary>
  internal static bool Eligible(Renderer r)
  {
    // Trace logging runs only when RuleLog is on and ModLog says the key is due.
    if (RuleLog.IsOn() && ModLog.IsDue("Entry.Eligible", 2)) ModLog.Every("Entry.Eligible", 2, $"Entry.Eligible(r={r})");
    // Only skinned and plain mesh renderers pass; particle, line, trail and other renderer kinds
    // return false.
    if (r is not SkinnedMeshRenderer and not MeshRenderer)
    {
      if (RuleLog.IsOn() && ModLog.IsDue("Entry.Eligible:278", 2)) ModLog.Every("Entry.Eligible:278", 2, $"Entry.Eligible: returns false (line 278) - inputs (r={r})");
      return false;
    }
    // Names starting with FFP_ are skipped, so a clone given such a name is not copied again on a
    // later scan; the comparison is ordinal.
    if (r.name.StartsWith(Plugin.ObjPrefix, StringComparison.Ordinal))
    {
      if (RuleLog.IsOn() && ModLog.IsDue("Entry.Eligible:279", 2)) ModLog.Every("Entry.Eligible:279", 2, $"Entry.Eligible: returns false (line 279) - inputs (r={r})");
      return false;
    }
    // Shadow-only parts are not drawn in the normal pass, so a glow copy would show geometry the
    // player never sees.
    if (r.shadowCastingMode == ShadowCastingMode.ShadowsOnly)
    {
      if (RuleLog.IsOn() && ModLog.IsDue("Entry.Eligible:280", 2)) ModLog.Every("Entry.Eligible:280", 2, $"Entry.Eligible: returns false (line 280) - inputs (r={r})");
      return false;
    }
    if (RuleLog.IsOn() && ModLog.IsDue("Entry.Eligible:281", 2)) ModLog.Every("Entry.Eligible:281", 2, $"Entry.Eligible: returns true (line 281) - inputs (r={r})");
    return true;
  }

  /// <summary>Builds a glow clone: a child object under src, mirroring the mesh
  /// (shared!, not a copy) and getting the glow material.</summary>
  internal static Renderer? CreateClone(Renderer src, Material mat, string name)
  {
    if (RuleLog.IsOn() && ModLog.IsDue("Entry.CreateClone", 2)) ModLog.Every("Entry.CreateClone", 2, $"Entry.CreateClone(src={src}, mat={mat}, name={name})");
    GameObject go = new(name);
    // With worldPositionStays false the child sits at zero local offset, so a static clone lies
    // exactly on the source and moves with it.
    go.transform.SetParent(src.transform, false);
    // The layer is copied so camera culling masks treat the clone like its source.
    go.layer = src.gameObject.layer;
    Renderer r;
    int subMeshes;
    if (src is SkinnedMeshRenderer s)
    {
      // With no mesh there is nothing to draw; the half-built object is destroyed and null
      // returned, so callers must handle null.
      if (s.sharedMesh == null)
      {
        UnityEngine.Object.Destroy(go);
        if (RuleLog.IsOn() && ModLog.IsDue("Entry.CreateClone:297", 2)) ModLog.Every("Entry.CreateClone:297", 2, $"Entry.CreateClone: returns null (line 297) - inputs (src={src}, mat={mat}, name={name})");
        return null;
      }
      SkinnedMeshRenderer c = go.AddComponent<SkinnedMeshRenderer>();
      c.sharedMesh = s.sharedMesh;
      c.bones = s.bones;
      c.rootBone = s.rootBone;
      c.updateWhenOffscreen = s.updateWhenOffscreen;
      // The bounds are copied so the clone is culled together with the source.
      c.localBounds = s.localBounds;
      r = c;
      subMeshes = s.sharedMesh.subMeshCount;
    }
    else
    {
      // A MeshRenderer takes its mesh from a MeshFilter on the same object.
      MeshFilter mf = src.GetComponent<MeshFilter>();
      if (mf == null || mf.sharedMesh == null)
      {
        UnityEngine.Object.Destroy(go);
        if (RuleLog.IsOn() && ModLog.IsDue("Entry.CreateClone:310", 2)) ModLog.Every("Entry.CreateClone:310", 2, $"Entry.CreateClone: returns null (line 310) - inputs (src={src}, mat={mat}, name={name})");
        return null;
      }
      MeshFilter cmf = go.AddComponent<MeshFilter>();
      cmf.sharedMesh = mf.sharedMesh;
      r = go.AddComponent<MeshRenderer>();
      subMeshes = mf.sharedMesh.subMeshCount;
    }
    // Same material for all submeshes.
    Material[] mats = new Material[subMeshes];
    for (int i = 0; i < subMeshes; i++) mats[i] = mat;
    r.sharedMaterials = mats;
    // The whole point: no shadows. No lighting/probes either, no motion vectors.
    r.shadowCastingMode = ShadowCastingMode.Off;
    r.receiveShadows = false;
    r.lightProbeUsage = LightProbeUsage.Off;
    r.reflectionProbeUsage = ReflectionProbeUsage.Off;
    r.motionVectorGenerationMode = MotionVectorGenerationMode.ForceNoMotion;
    // The enabled state is copied only here; Apply does not update it.
    r.enabled = src.enabled;
    if (RuleLog.IsOn() && ModLog.IsDue("Entry.CreateClone:326", 2)) ModLog.Every("Entry.CreateClone:326", 2, $"Entry.CreateClone: returns {r} (line 326)");
    return r;
  }

  /// <summary>Clone follows the original's pose and mesh settings.</summary>
  internal static void Apply(
    SkinnedMeshRenderer clone, SkinnedMeshRenderer source, Transform[] bones, bool bonesChanged)
  {
    if (RuleLog.IsOn() && ModLog.IsDue("Entry.Apply", 2)) ModLog.Every("Entry.Apply", 2, $"Entry.Apply(clone={clone}, source={source}, bones={bones}, bonesChanged={bonesChanged})");
    // A missing or destroyed clone is skipped; source is not checked.
    if (clone == null)
    {
      if (RuleLog.IsOn() && ModLog.IsDue("Entry.Apply:348", 2)) ModLog.Every("Entry.Apply:348", 2, $"Entry.Apply: returns (line 348) - inputs (clone={clone}, source={source}, bones={bones}, bonesChanged={bonesChanged})");
      return;
    }
    // A new root bone or mesh also hands bones to the clone, keeping mesh and bone list matched.
    // Example: same bones and root but a new mesh sets changed, so clone.bones = bones.
    bool changed = bonesChanged;
    if (clone.rootBone != source.rootBone)
    {
      clone.rootBone = source.rootBone;
      changed = true;
    }
    if (clone.sharedMesh != source.sharedMesh)
    {
      clone.sharedMesh = source.sharedMesh;
      changed = true;
    }
    if (changed) clone.bones = bones;
    // Values are compared first so unchanged settings are not written on every call.
    if (clone.updateWhenOffscreen != source.updateWhenOffscreen) clone.updateWhenOffscreen = source.updateWhenOffscreen;
    if (clone.localBounds != source.localBounds) clone.localBounds = source.localBounds;
  }

  /// <summary>Same bone list? Only then does it pay off to copy the full arrays.</summary>
  internal static bool SameBones(Transform[] a, Transform[] b)
  {
    if (RuleLog.IsOn() && ModLog.IsDue("Entry.SameBones", 2)) ModLog.Every("Entry.SameBones", 2, $"Entry.SameBones(a={a}, b={b})");
    // Reference equality covers the same array and both null.
    if (a == b)
    {
      if (RuleLog.IsOn() && ModLog.IsDue("Entry.SameBones:363", 2)) ModLog.Every("Entry.SameBones:363", 2, $"Entry.SameBones: returns true (line 363) - inputs (a={a}, b={b})");
      return true;
    }
    // One null or a length mismatch means the lists differ.
    if (a == null || b == null || a.Length != b.Length)
    {
      if (RuleLog.IsOn() && ModLog.IsDue("Entry.SameBones:364", 2)) ModLog.Every("Entry.SameBones:364", 2, $"Entry.SameBones: returns false (line 364) - inputs (a={a}, b={b})");
      return false;
    }
    for (int i = 0; i < a.Length; i++)
    {
      // Elements are compared by Unity equality, in order.
      if (a[i] != b[i])
      {
        if (RuleLog.IsOn() && ModLog.IsDue("Entry.SameBones:366", 2)) ModLog.Every("Entry.SameBones:366", 2, $"Entry.SameBones: returns false (line 366) - inputs (a={a}, b={b})");
        return false;
      }
    }
    if (RuleLog.IsOn() && ModLog.IsDue("Entry.SameBones:367", 2)) ModLog.Every("Entry.SameBones:367", 2, $"Entry.SameBones: returns true (line 367) - inputs (a={a}, b={b})");
    return true;
  }

}
