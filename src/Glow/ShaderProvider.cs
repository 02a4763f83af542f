/*
 * Loads one Unity asset bundle on first demand and caches it, trying an embedded manifest resource
 * first and then a same-named file in the plugin folder. Get and LoadOptional both go through
 * EnsureBundle, so whichever runs first triggers the single load attempt. Both then use
 * ResolvePath to match a requested path against the bundle's own asset names. All state is static
 * and shared process-wide, and Unload drops the cached bundle, shader and tried flags.
 */
using System;
using System.IO;
using System.Reflection;
using FocusFollowedPlayer.Bootstrap;
using FocusFollowedPlayer.Core;
using KydlCore.Common;
using UnityEngine;

namespace FocusFollowedPlayer.Glow
{
    public static class ShaderProvider
    {
        /// <summary>
        /// ResolvePath lowercases both sides, so the casing here does not have to match the
        /// bundle's stored name.
        /// </summary>
        private const string ShaderAsset = "Assets/FocusFollowedPlayer/FocusFollowedPlayerOutline.shader";
        /// <summary>
        /// Must equal the logical name the resource was embedded under, since
        /// GetManifestResourceStream looks it up by that exact name.
        /// </summary>
        private const string ResourceName = "focusfollowedplayer";
        /// <summary>
        /// Has no extension and is searched for only in the folder that holds the plugin DLL.
        /// </summary>
        private const string BundleFileName = "focusfollowedplayer";

        private static AssetBundle _bundle;
        private static Shader _shader;
        /// <summary>
        /// Both flags are set before their attempt runs, so a failed or throwing attempt is not
        /// repeated by later calls.
        /// </summary>
        private static bool _bundleTried;
        private static bool _shaderTried;

        // ---------------------------------------------------------------- bundle loading
        public static AssetBundle EnsureBundle()
        {
            // After the first attempt, this returns the cached bundle, or null if that attempt
            // failed, without touching disk or resources again.
            if (_bundle != null || _bundleTried)
            {
                if (RuleLog.IsOn() && ModLog.IsDue("ShaderProvider.EnsureBundle:30", 2d))
                    ModLog.Every("ShaderProvider.EnsureBundle:30", 2d, $"ShaderProvider.EnsureBundle: returns {_bundle} (line 30) - when _bundle != null || _bundleTried: _bundle={_bundle}, _bundleTried={_bundleTried}");
                return _bundle;
            }
            // Set before the try, so an exception during loading also counts as the one attempt.
            _bundleTried = true;
            try
            {
                FFLog.Verbose("ShaderProvider: loading asset bundle (embedded resource '" + ResourceName + "')");
                // 1) Embedded resource (normal way).
                byte[] bytes = null;
                // GetManifestResourceStream returns null when no resource has that name, which
                // sends control to the file fallback.
                using (var stream = Assembly.GetExecutingAssembly().GetManifestResourceStream(ResourceName))
                {
                    if (stream != null)
                    {
                        // The buffer is sized to the full stream length and filled in a loop
                        // because Read may return fewer bytes than asked. For example, with 1000
                        // bytes, reads of 600 and then 400 leave off at 1000. A zero read ends the
                        // loop early and leaves the tail of the buffer zeroed.
                        bytes = new byte[stream.Length];
                        int off = 0;
                        while (off < bytes.Length)
                        {
                            int read = stream.Read(bytes, off, bytes.Length - off);
                            if (read <= 0) break;
                            off += read;
                        }
                        FFLog.Verbose("ShaderProvider: embedded resource found, " + off + "/" + bytes.Length + " bytes read");
                    }
                }
                if (bytes != null)
                {
                    // LoadFromMemory signals failure by returning null rather than throwing, so
                    // the null check is the only failure path here.
                    _bundle = AssetBundle.LoadFromMemory(bytes);
                    if (_bundle == null)
                        FFLog.Error("ShaderProvider: AssetBundle.LoadFromMemory returned null (corrupt bundle, wrong Unity version, or a bundle with the same name is already loaded).");
                }
                else
                {
                    // 2) File next to the DLL (handy for dev).
                    FFLog.Warn("ShaderProvider: embedded resource '" + ResourceName + "' not found. Available resources: [" + string.Join(", ", Assembly.GetExecutingAssembly().GetManifestResourceNames()) + "]");
                    // If GetDirectoryName yields null, the empty folder makes the sidecar a bare
                    // file name resolved against the process's current directory.
                    var folder = Path.GetDirectoryName(Plugin.Instance.Info.Location) ?? "";
                    var sidecar = Path.Combine(folder, BundleFileName);
                    if (File.Exists(sidecar))
                    {
                        FFLog.Verbose("ShaderProvider: loading bundle from file " + sidecar);
                        _bundle = AssetBundle.LoadFromFile(sidecar);
                        if (_bundle == null)
                            FFLog.Error("ShaderProvider: AssetBundle.LoadFromFile returned null for " + sidecar);
                    }
                    else
                    {
                        FFLog.Error("ShaderProvider: no bundle found (looked for embedded '" + ResourceName + "' and file '" + sidecar + "').");
                    }
                }

                // The logged names are the same strings ResolvePath later compares against, so
                // this list shows what paths callers can request.
                if (_bundle != null)
                {
                    var names = _bundle.GetAllAssetNames();
                    FFLog.Verbose("ShaderProvider: bundle '" + _bundle.name + "' loaded, " + names.Length + " asset(s):");
                    foreach (var n in names) FFLog.Verbose("ShaderProvider:   asset: " + n);
                }
            }
            catch (Exception ex)
            {
                if (ModLog.IsDue("ShaderProvider.catch:86", 5d))
                    ModLog.Every("ShaderProvider.catch:86", 5d, $"ShaderProvider: caught {ex.GetType().FullName}: {ex.Message} (line 86) - the step is skipped this time and tried again later");
                FFLog.Error("ShaderProvider.EnsureBundle failed", ex);
            }
            // Reached after success, after a load failure, or after a caught exception, so the
            // result may be null.
            if (RuleLog.IsOn() && ModLog.IsDue("ShaderProvider.EnsureBundle:91", 2d))
                ModLog.Every("ShaderProvider.EnsureBundle:91", 2d, $"ShaderProvider.EnsureBundle: returns {_bundle} (line 91)");
            return _bundle;
        }

        /// <summary>Resolve the real bundle path for an asset, tolerating case/extension differences.</summary>
        static string ResolvePath(AssetBundle b, string expected)
        {
            // Matches in two passes, first by the full normalized path and then by file name
            // alone. The first matching name in GetAllAssetNames order is returned.
            if (RuleLog.IsOn() && ModLog.IsDue("ShaderProvider.ResolvePath", 2d))
                ModLog.Every("ShaderProvider.ResolvePath", 2d, $"ShaderProvider.ResolvePath(b={b}, expected={expected})");
            var names = b.GetAllAssetNames();
            // Normalizes separators and case, so "Assets\\FFP\\Outline.Shader" becomes
            // "assets/ffp/outline.shader".
            var want = expected.Replace('\\', '/').ToLowerInvariant();
            foreach (var n in names)
            {
                if (n.ToLowerInvariant() == want)
                {
                    if (RuleLog.IsOn() && ModLog.IsDue("ShaderProvider.ResolvePath:105", 2d))
                        ModLog.Every("ShaderProvider.ResolvePath:105", 2d, $"ShaderProvider.ResolvePath: returns {n} (line 105) - when n.ToLowerInvariant() == want: want={want}");
                    return n;
                }
            }
            // Maybe the asset was stored under a different extension or path.
            var fileOnly = Path.GetFileName(want);
            // The fallback compares only the last path segment, extension included. For example,
            // "focusfollowedplayeroutline.shader" matches
            // "assets/other/focusfollowedplayeroutline.shader", and a warning is logged because
            // the asset sits away from the expected path.
            foreach (var n in names)
            {
                if (Path.GetFileName(n.ToLowerInvariant()) == fileOnly)
                {
                    FFLog.Warn("ShaderProvider: asset '" + expected + "' not at expected path, using '" + n + "'. Rename/move it in the Unity project (see README) and rebuild the bundle.");
                    if (RuleLog.IsOn() && ModLog.IsDue("ShaderProvider.ResolvePath:113", 2d))
                        ModLog.Every("ShaderProvider.ResolvePath:113", 2d, $"ShaderProvider.ResolvePath: returns {n} (line 113)");
                    return n;
                }
            }
            if (RuleLog.IsOn() && ModLog.IsDue("ShaderProvider.ResolvePath:115", 2d))
                ModLog.Every("ShaderProvider.ResolvePath:115", 2d, $"ShaderProvider.ResolvePath: returns null (line 115) - inputs (b={b}, expected={expected})");
            // Null means neither pass matched, and callers treat that as the asset being absent.
            return null;
        }

        /// <summary>Load any optional asset by explicit bundle path. Returns null if the asset is absent.</summary>
        public static T LoadOptional<T>(string path) where T : UnityEngine.Object
        {
            // Never throws. It returns null when the bundle is unavailable, the path is not found,
            // the load fails, or an exception occurs.
            if (RuleLog.IsOn()) ModLog.Verbose($"ShaderProvider.LoadOptional(path={path})");
            try
            {
                var b = EnsureBundle();
                if (b == null)
                {
                    if (RuleLog.IsOn()) ModLog.Verbose($"ShaderProvider.LoadOptional: returns null (line 125) - inputs (path={path})");
                    return null;
                }
                var real = ResolvePath(b, path);
                if (real == null)
                {
                    FFLog.Verbose("ShaderProvider: optional asset '" + path + "' (" + typeof(T).Name + ") is not in the bundle");
                    if (RuleLog.IsOn()) ModLog.Verbose($"ShaderProvider.LoadOptional: returns null (line 131) - inputs (path={path})");
                    return null;
                }
                // LoadAsset returns null when the named asset exists but cannot be loaded as T,
                // and the log then reports FAILED.
                var loaded = b.LoadAsset<T>(real);
                FFLog.Verbose("ShaderProvider: optional asset '" + real + "' (" + typeof(T).Name + ") -> " + (loaded != null ? "loaded" : "FAILED to load"));
                if (RuleLog.IsOn()) ModLog.Verbose($"ShaderProvider.LoadOptional: returns {loaded} (line 136)");
                return loaded;
            }
            catch (Exception ex)
            {
                if (ModLog.IsDue("ShaderProvider.catch:138", 5d))
                    ModLog.Every("ShaderProvider.catch:138", 5d, $"ShaderProvider: caught {ex.GetType().FullName}: {ex.Message} (line 138) - the step is skipped this time and tried again later");
                FFLog.Error("ShaderProvider.LoadOptional('" + path + "') failed", ex);
                if (RuleLog.IsOn()) ModLog.Verbose($"ShaderProvider.LoadOptional: returns null (line 141) - inputs (path={path})");
                return null;
            }
        }

        public static Shader Get()
        {
            // The loaded shader is cached, so the bundle is searched at most once per shader.
            if (_shader != null)
            {
                if (RuleLog.IsOn() && ModLog.IsDue("ShaderProvider.Get:148", 2d))
                    ModLog.Every("ShaderProvider.Get:148", 2d, $"ShaderProvider.Get: returns {_shader} (line 148) - when _shader != null: _shader={_shader}");
                return _shader;
            }
            // Once an attempt has been made and no shader was found, later calls return null
            // immediately without searching again.
            if (_shaderTried)
            {
                if (RuleLog.IsOn() && ModLog.IsDue("ShaderProvider.Get:149", 2d))
                    ModLog.Every("ShaderProvider.Get:149", 2d, $"ShaderProvider.Get: returns null (line 149) - when _shaderTried: _shaderTried={_shaderTried}");
                return null;
            }
            _shaderTried = true;
            try
            {
                var b = EnsureBundle();
                if (b != null)
                {
                    // The explicit path is tried first, with the case and folder tolerance
                    // ResolvePath gives.
                    var real = ResolvePath(b, ShaderAsset);
                    if (real != null)
                        _shader = b.LoadAsset<Shader>(real);
                    // If the path lookup finds nothing, the code falls back to any shader in the
                    // bundle, taking the first one in the order LoadAllAssets returns. This picks
                    // the wrong asset if the bundle holds several shaders and the named one is
                    // missing.
                    if (_shader == null)
                    {
                        // Last resort: take the first shader in the bundle.
                        var all = b.LoadAllAssets<Shader>();
                        FFLog.Warn("ShaderProvider: shader '" + ShaderAsset + "' not found by path; shaders in bundle: " + all.Length);
                        if (all.Length > 0) _shader = all[0];
                    }
                }
                if (_shader == null)
                {
                    FFLog.Error("Outline shader not found. Build the Unity asset bundle (see README) and rebuild the plugin.");
                }
                else
                {
                    // isSupported reports whether the shader can run on the current graphics
                    // device, which helps when the outline does not show.
                    FFLog.Verbose("ShaderProvider: shader ready: '" + _shader.name + "' (supported=" + _shader.isSupported + ")");
                }
            }
            catch (Exception ex)
            {
                if (ModLog.IsDue("ShaderProvider.catch:173", 5d))
                    ModLog.Every("ShaderProvider.catch:173", 5d, $"ShaderProvider: caught {ex.GetType().FullName}: {ex.Message} (line 173) - the step is skipped this time and tried again later");
                FFLog.Error("ShaderProvider.Get failed", ex);
            }
            if (RuleLog.IsOn() && ModLog.IsDue("ShaderProvider.Get:177", 2d))
                ModLog.Every("ShaderProvider.Get:177", 2d, $"ShaderProvider.Get: returns {_shader} (line 177)");
            return _shader;
        }

        public static void Unload()
        {
            // Logs only whether the bundle and shader are present, not their contents.
            if (RuleLog.IsOn()) ModLog.Verbose($"ShaderProvider.Unload() - bundle={_bundle != null}, shader={_shader != null}");
            FFLog.Verbose("ShaderProvider: unloading bundle");
            if (_bundle != null)
            {
                // Passing false releases the bundle's own data but keeps assets already loaded
                // from it, such as the shader, so materials using them stay valid.
                _bundle.Unload(false);
            }
            // Clears both cached references and the tried flags, so the next EnsureBundle and Get
            // load the bundle and the shader again.
            _bundle = null;
            _shader = null;
            _bundleTried = false;
            _shaderTried = false;
        }
    }
}
