// Stand-in for the Unity engine's rendering side (renderers, meshes, materials, shaders, asset bundles, fonts, cameras): keeps what is set, draws nothing.
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text;
using UnityEngine.Rendering;

namespace UnityEngine.Rendering
{
    /// <summary>
    /// Renderers, meshes and materials only hold the values set on them. Shader.Find and
    /// AssetBundle loads build plain objects by name instead of reading real data.
    /// </summary>
    public enum ShadowCastingMode { Off = 0, On = 1, TwoSided = 2, ShadowsOnly = 3 }
    public enum LightProbeUsage { Off = 0, BlendProbes = 1 }
    public enum ReflectionProbeUsage { Off = 0, BlendProbes = 1 }
    public enum CompareFunction { Disabled = 0, Never = 1, Less = 2, Equal = 3, LessEqual = 4, Greater = 5, NotEqual = 6, GreaterEqual = 7, Always = 8 }
    public enum StencilOp { Keep = 0, Zero = 1, Replace = 2 }
    public enum CullMode { Off = 0, Front = 1, Back = 2 }
    [Flags] public enum ColorWriteMask { Alpha = 1, Blue = 2, Green = 4, Red = 8, All = 15 }
    public enum GraphicsDeviceType { Null = 4 }

    public class RenderPipelineAsset : ScriptableObject { }

    public static class GraphicsSettings
    {
        public static RenderPipelineAsset currentRenderPipeline => null;
    }
}

namespace UnityEngine
{
    public enum MotionVectorGenerationMode { Camera = 0, Object = 1, ForceNoMotion = 2 }
    public enum RenderingPath { Forward = 1 }

    public class Renderer : Component
    {
        private Material[] _materials = new Material[0];
        public bool enabled { get; set; } = true;
        public ShadowCastingMode shadowCastingMode { get; set; } = ShadowCastingMode.On;
        public bool receiveShadows { get; set; } = true;
        public LightProbeUsage lightProbeUsage { get; set; } = LightProbeUsage.BlendProbes;
        public ReflectionProbeUsage reflectionProbeUsage { get; set; } = ReflectionProbeUsage.BlendProbes;
        public MotionVectorGenerationMode motionVectorGenerationMode { get; set; }
        public Material[] sharedMaterials { get => (Material[])_materials.Clone(); set => _materials = (Material[])value.Clone(); }
        public Material sharedMaterial { get => _materials.Length > 0 ? _materials[0] : null; set => _materials = new[] { value }; }
        /// <summary>
        /// Returns the shared material itself, not a per-renderer copy as Unity does, so a change
        /// through it reaches every renderer that shares it.
        /// </summary>
        public Material material { get { if (sharedMaterial == null) sharedMaterial = new Material(Shader.Find("Standard")); return sharedMaterial; } }
        /// <summary>Drawn this frame: no camera here, so a renderer counts as visible while it and its object are on.</summary>
        public bool isVisible => enabled && gameObject.activeInHierarchy;
        /// <summary>
        /// Always a one-unit box at the transform's position, while Unity gives the world bounds of
        /// the rendered mesh.
        /// </summary>
        public Bounds bounds => new Bounds(transform.position, Vector3.one);
    }

    public class MeshRenderer : Renderer { }

    public class SkinnedMeshRenderer : Renderer
    {
        public Mesh sharedMesh { get; set; }
        public Transform[] bones { get; set; } = new Transform[0];
        public Transform rootBone { get; set; }
        public bool updateWhenOffscreen { get; set; }
        public Bounds localBounds { get; set; }
    }

    public class MeshFilter : Component
    {
        public Mesh sharedMesh { get; set; }
    }

    public class Mesh : Object
    {
        private Vector3[] _vertices = new Vector3[0];
        private readonly List<int[]> _triangles = new List<int[]> { new int[0] };
        public int vertexCount => _vertices.Length;
        /// <summary>
        /// The setter only grows the list here, while Unity also shrinks it and drops the extra
        /// submeshes.
        /// </summary>
        public int subMeshCount { get => _triangles.Count; set { while (_triangles.Count < value) _triangles.Add(new int[0]); } }
        public Bounds bounds { get; private set; }
        public void SetVertices(List<Vector3> v) { _vertices = v.ToArray(); }
        /// <summary>
        /// Grows subMeshCount and accepts any indices, whereas Unity rejects a submesh index past
        /// subMeshCount and indices that point past the vertices.
        /// </summary>
        public void SetTriangles(List<int> t, int submesh) { subMeshCount = submesh + 1; _triangles[submesh] = t.ToArray(); }
        /// <summary>
        /// Empty here, while Unity computes the vertex normals.
        /// </summary>
        public void RecalculateNormals() { }
        public void RecalculateBounds()
        {
            if (_vertices.Length == 0) { bounds = new Bounds(); return; }
            Vector3 min = _vertices[0], max = _vertices[0];
            foreach (Vector3 v in _vertices)
            {
                min = new Vector3(Math.Min(min.x, v.x), Math.Min(min.y, v.y), Math.Min(min.z, v.z));
                max = new Vector3(Math.Max(max.x, v.x), Math.Max(max.y, v.y), Math.Max(max.z, v.z));
            }
            bounds = new Bounds((min + max) * 0.5f, max - min);
        }
    }

    public class Shader : Object
    {
        private static readonly Dictionary<string, int> _ids = new Dictionary<string, int>();
        /// <summary>
        /// Always true here, while Unity reports whether the shader runs on the current hardware.
        /// </summary>
        public bool isSupported => true;
        public static int PropertyToID(string name)
        {
            lock (_ids) { if (!_ids.TryGetValue(name, out int id)) _ids[name] = id = _ids.Count + 1; return id; }
        }
        /// <summary>
        /// Makes a new shader for any name and never returns null, while Unity returns null for an
        /// unknown shader and the same object for repeated finds.
        /// </summary>
        public static Shader Find(string name) => new Shader { name = name };
    }

    /// <summary>A material that keeps the floats and colours set on it, by name or by property id alike.</summary>
    public class Material : Object
    {
        private readonly Dictionary<int, float> _floats = new Dictionary<int, float>();
        private readonly Dictionary<int, Color> _colors = new Dictionary<int, Color>();
        public Shader shader { get; }
        public int renderQueue { get; set; } = 2000;
        public Material(Shader shader) { this.shader = shader; name = shader != null ? shader.name : ""; }

        public void SetFloat(string property, float value) { SetFloat(Shader.PropertyToID(property), value); }
        public void SetFloat(int id, float value) { _floats[id] = value; }
        public float GetFloat(string property) => GetFloat(Shader.PropertyToID(property));
        public float GetFloat(int id) => _floats.TryGetValue(id, out float v) ? v : 0f;
        public void SetColor(string property, Color value) { SetColor(Shader.PropertyToID(property), value); }
        public void SetColor(int id, Color value) { _colors[id] = value; }
        public Color GetColor(string property) => GetColor(Shader.PropertyToID(property));
        public Color GetColor(int id) => _colors.TryGetValue(id, out Color c) ? c : new Color(0f, 0f, 0f, 0f);
        public Color color { get => GetColor("_Color"); set => SetColor("_Color", value); }
    }

    public class Texture : Object { }

    public class Texture2D : Texture
    {
        public static Texture2D whiteTexture { get; } = new Texture2D { name = "UnityWhite" };
    }

    public class RenderTexture : Texture
    {
        public int width { get; set; }
        public int height { get; set; }
        public int depth { get; set; }
    }

    public class Font : Object { }

    public class Camera : Behaviour
    {
        /// <summary>No camera is rendering in this stand-in.</summary>
        public static Camera main => null;
        public int cullingMask { get; set; } = -1;
        public bool allowHDR { get; set; }
        public bool allowMSAA { get; set; }
        public RenderingPath actualRenderingPath => RenderingPath.Forward;
        public RenderTexture targetTexture { get; set; }
    }

    public static class SystemInfo
    {
        public static GraphicsDeviceType graphicsDeviceType => GraphicsDeviceType.Null;
    }

    public static class QualitySettings
    {
        public static int antiAliasing { get; set; }
    }

    /// <summary>
    /// An asset bundle. This stand-in's bundle file is plain text, one asset path a line; each
    /// asset is made when loaded, by its extension (.shader a Shader, .otf/.ttf a Font, .tss a theme).
    /// </summary>
    public class AssetBundle : Object
    {
        internal static readonly List<Object> LoadedAssets = new List<Object>();
        private static readonly List<AssetBundle> _open = new List<AssetBundle>();
        private readonly string[] _paths;
        private readonly Dictionary<string, Object> _loaded = new Dictionary<string, Object>();

        private AssetBundle(string name, string[] paths) { this.name = name; _paths = paths; }

        public static AssetBundle LoadFromMemory(byte[] bytes) => Open("memory", bytes);
        public static AssetBundle LoadFromFile(string path) => File.Exists(path) ? Open(Path.GetFileName(path), File.ReadAllBytes(path)) : null;

        /// <summary>Null for data that is not a bundle (not text), or a bundle of the same name already open.</summary>
        private static AssetBundle Open(string source, byte[] bytes)
        {
            if (bytes == null || bytes.Contains((byte)0)) return null;
            string[] lines = Encoding.UTF8.GetString(bytes).Split('\n').Select(l => l.Trim()).Where(l => l.Length > 0 && !l.StartsWith("#")).ToArray();
            string name = lines.Length > 0 ? Path.GetFileNameWithoutExtension(lines[0]).ToLowerInvariant() : source;
            if (_open.Any(b => b.name == name)) return null;
            var bundle = new AssetBundle(name, lines.Select(l => l.Replace('\\', '/').ToLowerInvariant()).ToArray());
            _open.Add(bundle);
            return bundle;
        }

        public string[] GetAllAssetNames() => (string[])_paths.Clone();

        public T LoadAsset<T>(string path) where T : Object
        {
            string key = path.Replace('\\', '/').ToLowerInvariant();
            if (!_paths.Contains(key)) return null;
            if (!_loaded.TryGetValue(key, out Object asset))
            {
                asset = Make(key);
                if (asset == null) return null;
                _loaded[key] = asset;
                LoadedAssets.Add(asset);
            }
            return asset as T;
        }

        public T[] LoadAllAssets<T>() where T : Object => _paths.Select(LoadAsset<T>).Where(a => a != null).ToArray();

        public void Unload(bool unloadAllLoadedObjects)
        {
            _open.Remove(this);
            if (unloadAllLoadedObjects) foreach (Object a in _loaded.Values) { LoadedAssets.Remove(a); Destroy(a); }
        }

        private static Object Make(string path)
        {
            string assetName = Path.GetFileNameWithoutExtension(path);
            switch (Path.GetExtension(path))
            {
                case ".shader": return new Shader { name = assetName };
                case ".otf": case ".ttf": return new Font { name = assetName };
                case ".tss": return new UnityEngine.UIElements.ThemeStyleSheet { name = assetName };
                default: return null;
            }
        }
    }
}
