/*
 * Loads an asset bundle at most once per load cycle, first from a resource embedded in the plugin
 * assembly and otherwise from a file beside the plugin DLL, then resolves and caches the outline
 * shader from it. Both Get and LoadOptional go through EnsureBundle, so whichever runs first makes
 * the load attempt. ResolvePath maps a requested asset path to a name the bundle really contains.
 * The static fields are shared state: the bundle and shader caches plus two flags that stop
 * further attempts after a failure. Unload clears all four, so the next call starts over.
 */
using System;
using System.IO;
using System.Linq;
using UnityEngine;

namespace FocusFollowedPlayer.Glow
{
    /// <summary>
    /// Hosts the asset bundle with the outline shader. The bundle is embedded into the
    /// plugin DLL as a resource; a bundle file next to the DLL is used as a fallback.
    /// </summary>
    public static class ShaderProvider
    {
        // asset path of the outline shader inside the bundle
        private const string ShaderAsset = "Assets/FocusFollowedPlayer/FocusFollowedPlayerOutline.shader";
        private const string ResourceName = "FocusFollowedPlayer.focusfollowedplayer";
        private const string BundleFileName = "focusfollowedplayer";

        private static AssetBundle _bundle;
        private static Shader _shader;
        /// <summary>
        /// Unload resets these flags, so after Unload both EnsureBundle and Get load again.
        /// </summary>
        private static bool _bundleTried;
        private static bool _shaderTried;

        public static AssetBundle EnsureBundle()
        {
            // Only one load attempt is made until Unload; a failure is not retried.
            if (_bundle != null || _bundleTried) return _bundle;
            // The flag is set before the try block, so a load that throws also counts as the
            // single attempt and is not repeated on later calls.
            _bundleTried = true;

            try
            {
                FFLog.Verbose("ShaderProvider: loading asset bundle (embedded resource '" + ResourceName + "')");
                byte[] data = null;
                using (Stream stream = System.Reflection.Assembly.GetExecutingAssembly().GetManifestResourceStream(ResourceName))
                {
                    if (stream != null)
                    {
                        data = new byte[stream.Length];
                        int read = 0;
                        // Stream.Read may return fewer bytes than requested, so the loop keeps
                        // reading until the buffer is full or Read returns 0; the logged
                        // read/length pair shows whether the whole resource arrived.
                        while (read < data.Length)
                        {
                            int r = stream.Read(data, read, data.Length - read);
                            if (r <= 0) break;
                            read += r;
                        }
                        FFLog.Verbose("ShaderProvider: embedded resource found, " + read + "/" + data.Length + " bytes read");
                    }
                }

                if (data != null)
                {
                    _bundle = AssetBundle.LoadFromMemory(data);
                    if (_bundle == null)
                        FFLog.Error("ShaderProvider: AssetBundle.LoadFromMemory returned null (corrupt bundle, wrong Unity version, or a bundle with the same name is already loaded).");
                }
                else
                {
                    FFLog.Warn("ShaderProvider: embedded resource '" + ResourceName + "' not found. Available resources: [" + string.Join(", ", System.Reflection.Assembly.GetExecutingAssembly().GetManifestResourceNames()) + "]");
                    // fallback: file next to the DLL
                    string dir = Path.GetDirectoryName(Plugin.Instance.Info.Location) ?? "";
                    string path = Path.Combine(dir, BundleFileName);
                    if (File.Exists(path))
                    {
                        FFLog.Verbose("ShaderProvider: loading bundle from file " + path);
                        _bundle = AssetBundle.LoadFromFile(path);
                        if (_bundle == null) FFLog.Error("ShaderProvider: AssetBundle.LoadFromFile returned null for " + path);
                    }
                    else
                    {
                        FFLog.Error("ShaderProvider: no bundle found (looked for embedded '" + ResourceName + "' and file '" + path + "').");
                    }
                }

                // Listing every asset name makes a path mismatch visible when ResolvePath later
                // fails to find the shader.
                if (_bundle != null)
                {
                    string[] assetNames = _bundle.GetAllAssetNames();
                    FFLog.Verbose("ShaderProvider: bundle '" + _bundle.name + "' loaded, " + assetNames.Length + " asset(s):");
                    foreach (string a in assetNames) FFLog.Verbose("ShaderProvider:   asset: " + a);
                }
            }
            catch (Exception ex)
            {
                FFLog.Error("ShaderProvider.EnsureBundle failed", ex);
            }

            return _bundle;
        }

        /// <summary>
        /// Resolves the bundle path for an asset: exact path first (case-insensitive),
        /// then a match on the file name alone, with a warning.
        /// </summary>
        private static string ResolvePath(AssetBundle b, string expected)
        {
            string[] names = b.GetAllAssetNames();
            // The comparison is case-insensitive and slash-agnostic: for example,
            // "Assets\Foo\Bar.shader" becomes "assets/foo/bar.shader" before it is matched against
            // each bundle name.
            string exp = expected.Replace('\\', '/').ToLowerInvariant();
            foreach (string n in names)
                if (n.ToLowerInvariant() == exp) return n;
            // This is the fallback match on the file name alone, and the first bundle entry with
            // that name wins. For example, "assets/other/focusfollowedplayeroutline.shader" would
            // satisfy the expected shader path here.
            string name = Path.GetFileName(exp);
            foreach (string n in names)
                if (Path.GetFileName(n.ToLowerInvariant()) == name)
                {
                    FFLog.Warn("ShaderProvider: asset '" + expected + "' not at expected path, using '" + n + "'. Rename/move it in the Unity project (see README) and rebuild the bundle.");
                    return n;
                }
            return null;
        }

        /// <summary>
        /// Returns null, never throws, when the bundle is missing, the path does not resolve or
        /// loading raises an exception. A resolved path whose LoadAsset returns null is logged as
        /// FAILED and also yields null.
        /// </summary>
        public static T LoadOptional<T>(string path) where T : UnityEngine.Object
        {
            try
            {
                AssetBundle b = EnsureBundle();
                if (b == null) return null;
                string real = ResolvePath(b, path);
                if (real == null)
                {
                    FFLog.Verbose("ShaderProvider: optional asset '" + path + "' (" + typeof(T).Name + ") is not in the bundle");
                    return null;
                }
                T res = b.LoadAsset<T>(real);
                FFLog.Verbose("ShaderProvider: optional asset '" + real + "' (" + typeof(T).Name + ") -> " + (res != null ? "loaded" : "FAILED to load"));
                return res;
            }
            catch (Exception ex)
            {
                FFLog.Error("ShaderProvider.LoadOptional('" + path + "') failed", ex);
                return null;
            }
        }

        /// <summary>Returns the outline shader, or null if it could not be loaded.</summary>
        public static Shader Get()
        {
            if (_shader != null) return _shader;
            // After one failed lookup, Get keeps returning null without another try until Unload
            // resets _shaderTried.
            if (_shaderTried) return null;
            _shaderTried = true;

            try
            {
                AssetBundle b = EnsureBundle();
                if (b != null)
                {
                    string real = ResolvePath(b, ShaderAsset);
                    if (real != null) _shader = b.LoadAsset<Shader>(real);
                    if (_shader == null)
                    {
                        // When the path lookup fails, the first shader in LoadAllAssets order is
                        // used. A bundle holding several shaders may therefore give a different
                        // one than intended, and the warning reports how many were found.
                        Shader[] all = b.LoadAllAssets<Shader>();
                        FFLog.Warn("ShaderProvider: shader '" + ShaderAsset + "' not found by path; shaders in bundle: " + all.Length);
                        if (all.Length > 0) _shader = all[0];
                    }
                }
                if (_shader == null)
                    FFLog.Error("Outline shader not found. Build the Unity asset bundle (see README) and rebuild the plugin.");
                else
                    FFLog.Verbose("ShaderProvider: shader ready: '" + _shader.name + "' (supported=" + _shader.isSupported + ")");
            }
            catch (Exception ex)
            {
                FFLog.Error("ShaderProvider.Get failed", ex);
            }

            return _shader;
        }

        public static void Unload()
        {
            FFLog.Verbose("ShaderProvider: unloading bundle");
            // Unload(false) frees the bundle's own data but keeps already loaded objects alive.
            // Dropping the _shader reference and both flags makes the next Get or EnsureBundle
            // load everything afresh.
            if (_bundle != null) _bundle.Unload(false);
            _bundle = null;
            _shader = null;
            _bundleTried = false;
            _shaderTried = false;
        }
    }
}
