/*
 * Loads the outline shader once from an AssetBundle, read from an embedded resource in this
 * assembly or, if that is absent, from a file beside the plugin DLL, and caches both bundle and
 * shader in static fields. Get and LoadOptional both go through EnsureBundle and then through
 * ResolvePath, which matches asset names by full path or else by file name. Failed attempts are
 * remembered, so later calls return null without retrying or logging again until Unload clears the
 * caches and flags.
 */
using System;
using System.IO;
using System.Reflection;
using FocusFollowedPlayer.Bootstrap;
using UnityEngine;

namespace FocusFollowedPlayer.Glow
{
    // Loads the outline shader from the AssetBundle embedded in the DLL,
    // or from a bundle file next to it.
    public static class ShaderProvider
    {
        // Path of the shader inside the bundle.
        private const string ShaderAsset = "Assets/FocusFollowedPlayer/FocusFollowedPlayerOutline.shader";
        /// <summary>
        /// Name of the manifest resource that holds the bundle bytes, with the name of the fallback
        /// file in the plugin's folder below it.
        /// </summary>
        private const string ResourceName = "focusfollowedplayer";
        private const string BundleFileName = "focusfollowedplayer";

        private static AssetBundle _bundle;
        private static Shader _shader;
        /// <summary>
        /// The tried flags make each load run at most once until Unload. A failed attempt is not
        /// retried, so later callers get null without new log lines.
        /// </summary>
        private static bool _bundleTried;
        private static bool _shaderTried;

        /// <summary>
        /// Returns the cached bundle, or null after a failed first attempt; an exception is logged
        /// and leaves whatever _bundle already holds.
        /// </summary>
        public static AssetBundle EnsureBundle()
        {
            if (_bundle != null || _bundleTried)
            {
                return _bundle;
            }
            _bundleTried = true;
            try
            {
                FFLog.Verbose("ShaderProvider: loading asset bundle (embedded resource '" + ResourceName + "')");
                byte[] bytes = null;
                using (Stream stream = Assembly.GetExecutingAssembly().GetManifestResourceStream(ResourceName))
                {
                    if (stream != null)
                    {
                        // Read may return fewer bytes than asked for, so it loops until the buffer
                        // is full or the stream ends; a short read shows only in the logged
                        // read/length counts.
                        bytes = new byte[stream.Length];
                        int read = 0;
                        while (read < bytes.Length)
                        {
                            int n = stream.Read(bytes, read, bytes.Length - read);
                            if (n <= 0)
                            {
                                break;
                            }
                            read += n;
                        }
                        FFLog.Verbose("ShaderProvider: embedded resource found, " + read + "/" + bytes.Length + " bytes read");
                    }
                }
                if (bytes != null)
                {
                    _bundle = AssetBundle.LoadFromMemory(bytes);
                    if (_bundle == null)
                    {
                        FFLog.Error("ShaderProvider: AssetBundle.LoadFromMemory returned null (corrupt bundle, wrong Unity version, or a bundle with the same name is already loaded).");
                    }
                }
                else
                {
                    FFLog.Warn("ShaderProvider: embedded resource '" + ResourceName + "' not found. Available resources: [" +
                        string.Join(", ", Assembly.GetExecutingAssembly().GetManifestResourceNames()) + "]");
                    // The fallback looks in the directory of the plugin's own DLL; an empty
                    // directory string leaves a bare file name.
                    string dir = Path.GetDirectoryName(Plugin.Instance.Info.Location) ?? "";
                    string path = Path.Combine(dir, BundleFileName);
                    if (File.Exists(path))
                    {
                        FFLog.Verbose("ShaderProvider: loading bundle from file " + path);
                        _bundle = AssetBundle.LoadFromFile(path);
                        if (_bundle == null)
                        {
                            FFLog.Error("ShaderProvider: AssetBundle.LoadFromFile returned null for " + path);
                        }
                    }
                    else
                    {
                        FFLog.Error("ShaderProvider: no bundle found (looked for embedded '" + ResourceName + "' and file '" + path + "').");
                    }
                }
                // Lists every asset name at Verbose level, which shows what ResolvePath has to
                // match against.
                if (_bundle != null)
                {
                    string[] names = _bundle.GetAllAssetNames();
                    FFLog.Verbose("ShaderProvider: bundle '" + _bundle.name + "' loaded, " + names.Length + " asset(s):");
                    foreach (string n in names)
                    {
                        FFLog.Verbose("ShaderProvider:   asset: " + n);
                    }
                }
            }
            catch (Exception e)
            {
                FFLog.Error("ShaderProvider.EnsureBundle failed", e);
            }
            return _bundle;
        }

        // Finds an asset by path; if it is not exactly where expected,
        // takes the first asset with the same file name.
        private static string ResolvePath(AssetBundle b, string expected)
        {
            // Expected "Assets/FocusFollowedPlayer/FocusFollowedPlayerOutline.shader" is
            // lowercased and matched exactly first; a bundle holding only
            // "assets/other/focusfollowedplayeroutline.shader" matches in the second loop by file
            // name, with a warning.
            string[] names = b.GetAllAssetNames();
            string exp = expected.Replace('\\', '/').ToLowerInvariant();
            foreach (string n in names)
            {
                if (n.ToLowerInvariant() == exp)
                {
                    return n;
                }
            }
            // When several folders hold a file of that name, only the first one found is taken.
            string file = Path.GetFileName(exp);
            foreach (string n in names)
            {
                if (Path.GetFileName(n.ToLowerInvariant()) == file)
                {
                    FFLog.Warn("ShaderProvider: asset '" + expected + "' not at expected path, using '" + n + "'. Rename/move it in the Unity project (see README) and rebuild the bundle.");
                    return n;
                }
            }
            return null; // the asset is not in the bundle
        }

        // Like LoadAsset, but a missing asset only produces a Verbose line
        // (it is used for fallbacks, an absence is expected there).
        public static T LoadOptional<T>(string path) where T : UnityEngine.Object
        {
            // Unlike Get, nothing is cached here, so each call loads the asset from the bundle
            // again.
            try
            {
                AssetBundle b = EnsureBundle();
                if (b == null)
                {
                    return null;
                }
                string resolved = ResolvePath(b, path);
                if (resolved == null)
                {
                    FFLog.Verbose("ShaderProvider: optional asset '" + path + "' (" + typeof(T).Name + ") is not in the bundle");
                    return null;
                }
                T result = b.LoadAsset<T>(resolved);
                FFLog.Verbose("ShaderProvider: optional asset '" + resolved + "' (" + typeof(T).Name + ") -> " + (result != null ? "loaded" : "FAILED to load"));
                return result;
            }
            catch (Exception e)
            {
                FFLog.Error("ShaderProvider.LoadOptional('" + path + "') failed", e);
                return null;
            }
        }

        /// <summary>
        /// Returns the cached shader; after one failed attempt it returns null at once, even if the
        /// bundle becomes available later, until Unload.
        /// </summary>
        public static Shader Get()
        {
            if (_shader != null)
            {
                return _shader;
            }
            if (_shaderTried)
            {
                return null;
            }
            _shaderTried = true;
            try
            {
                AssetBundle b = EnsureBundle();
                if (b != null)
                {
                    string resolved = ResolvePath(b, ShaderAsset);
                    if (resolved != null)
                    {
                        _shader = b.LoadAsset<Shader>(resolved);
                    }
                    // If the expected path is absent or loads nothing, the first shader of any
                    // name in the bundle is used.
                    if (_shader == null)
                    {
                        // try the first shader from the bundle
                        Shader[] shaders = b.LoadAllAssets<Shader>();
                        FFLog.Warn("ShaderProvider: shader '" + ShaderAsset + "' not found by path; shaders in bundle: " + shaders.Length);
                        if (shaders.Length > 0)
                        {
                            _shader = shaders[0];
                        }
                    }
                }
                if (_shader == null)
                {
                    FFLog.Error("Outline shader not found. Build the Unity asset bundle (see README) and rebuild the plugin.");
                }
                else
                {
                    // An unsupported shader is still returned; isSupported is only logged.
                    FFLog.Verbose("ShaderProvider: shader ready: '" + _shader.name + "' (supported=" + _shader.isSupported + ")");
                }
            }
            catch (Exception e)
            {
                FFLog.Error("ShaderProvider.Get failed", e);
            }
            return _shader;
        }

        /// <summary>
        /// Unload(false) frees the bundle but leaves assets already loaded from it alive; resetting
        /// the tried flags lets the next Get or EnsureBundle load again.
        /// </summary>
        public static void Unload()
        {
            FFLog.Verbose("ShaderProvider: unloading bundle");
            if (_bundle != null)
            {
                _bundle.Unload(false);
            }
            _bundle = null;
            _shader = null;
            _bundleTried = false;
            _shaderTried = false;
        }
    }
}
