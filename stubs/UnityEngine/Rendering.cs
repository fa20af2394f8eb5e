// Stand-in for the Unity engine's shaders, materials, textures, meshes and renderers. Shaders
// come from a fixed table with their properties, default queue and tags; the RiversAndLakes
// shaders are unsupported on Vulkan. Materials store what is set and answer property checks from
// their shader.
using System;
using System.Collections.Generic;
using System.Linq;
using UnityEngine.Rendering;

namespace UnityEngine
{
    public enum TextureFormat { RGBA32 = 4 }
    public enum TextureWrapMode { Repeat, Clamp }
    public enum MeshTopology { Triangles = 0, Lines = 3, Points = 5 }

    public sealed class Shader : Object
    {
        private enum Kind { Texture, Color, Float, Vector }

        private static readonly Dictionary<string, int> ids = new();
        private static readonly (string Name, int Queue, string RenderType, string Properties)[] Table =
        {
            ("Standard", 2000, "Opaque", "_MainTex:T _Color:C _Glossiness:F _Metallic:F"),
            ("Legacy Shaders/Transparent/Diffuse", 3000, "Transparent", "_MainTex:T _Color:C"),
            ("Unlit/Transparent", 3000, "Transparent", "_MainTex:T"),
            ("Sprites/Default", 3000, "Transparent", "_MainTex:T _Color:C"),
            ("UI/Default", 3000, "Transparent", "_MainTex:T _Color:C"),
            ("Particles/Standard Unlit", 3000, "Transparent", "_MainTex:T _Color:C"),
            ("Legacy Shaders/Particles/Alpha Blended", 3000, "Transparent", "_MainTex:T _TintColor:C"),
            ("Legacy Shaders/Particles/Additive", 3000, "Transparent", "_MainTex:T _TintColor:C"),
            ("Custom/Water", 3000, "Transparent", "_FoamTex:T _Color:C _WaterTime:F"),
            (ErrorShaderName, 2000, "", ""),
            ("RiversAndLakes/Water", 3000, "Transparent", "_MainTex:T _Color:C _WaterTime:F _WwLookDeep:V _WwLookShallow:V"),
            ("RiversAndLakes/Fall", 3000, "Transparent", "_MainTex:T _Color:C _WwLookDeep:V _WwLookShallow:V"),
            ("RiversAndLakes/Lava", 2000, "Opaque", "_MainTex:T _Color:C"),
        };
        internal const string ErrorShaderName = "Hidden/InternalErrorShader";
        private static bool loaded;
        private Dictionary<int, Kind> properties;

        public int renderQueue { get; private set; }
        internal string renderType;
        /// <summary>
        /// This stub always reports one pass, while Unity counts the passes of the shader's active
        /// subshader.
        /// </summary>
        public int passCount => 1;
        /// <summary>
        /// The answer comes only from the name and the graphics device type: RiversAndLakes shaders
        /// fail on Vulkan and every other shader passes. Unity instead checks whether the shader
        /// has a subshader the current hardware can run.
        /// </summary>
        public bool isSupported => !(name.StartsWith("RiversAndLakes/", StringComparison.Ordinal)
            && SystemInfo.graphicsDeviceType == GraphicsDeviceType.Vulkan);

        public static int PropertyToID(string name)
        {
            lock (ids)
            {
                if (!ids.TryGetValue(name, out var id)) ids.Add(name, id = ids.Count + 1);
                return id;
            }
        }

        internal static void Reset() => loaded = false;

        internal static void EnsureLoaded()
        {
            if (loaded) return;
            loaded = true;
            foreach (var (name, queue, renderType, list) in Table)
                new Shader
                {
                    name = name,
                    renderQueue = queue,
                    renderType = renderType,
                    properties = list.Split(' ', StringSplitOptions.RemoveEmptyEntries).Select(p => p.Split(':'))
                        .ToDictionary(p => PropertyToID(p[0]), p => p[1] switch { "T" => Kind.Texture, "C" => Kind.Color, "F" => Kind.Float, _ => Kind.Vector }),
                };
        }

        public static Shader Find(string name)
        {
            EnsureLoaded();
            return Live.OfType<Shader>().FirstOrDefault(s => s.name == name);
        }

        internal bool Has(int id) => properties.ContainsKey(id);
        internal bool HasTexture(int id) => properties.TryGetValue(id, out var k) && k == Kind.Texture;
        internal bool HasColor(int id) => properties.TryGetValue(id, out var k) && k == Kind.Color;
        internal bool HasFloat(int id) => properties.TryGetValue(id, out var k) && k == Kind.Float;
    }

    public sealed class Material : Object
    {
        private readonly Dictionary<int, object> values = new();
        private readonly Dictionary<int, (Vector2 Offset, Vector2 Scale)> placements = new();
        private readonly HashSet<string> keywords = new();
        private int customQueue = -1;

        public Material(Shader shader) => this.shader = shader;

        public Material(Material source)
        {
            shader = source.shader;
            name = source.name;
            values = new(source.values);
            placements = new(source.placements);
            keywords = new(source.keywords);
            customQueue = source.customQueue;
        }

        public Shader shader { get; set; }

        /// <summary>-1 stands for the shader's own queue, which is what is then read.</summary>
        public int renderQueue
        {
            get => customQueue >= 0 || !shader ? customQueue : shader.renderQueue;
            set => customQueue = Math.Clamp(value, -1, 5000);
        }

        public int passCount => shader ? shader.passCount : 0;
        public string[] shaderKeywords => keywords.ToArray();
        public void EnableKeyword(string keyword) => keywords.Add(keyword);
        public bool IsKeywordEnabled(string keyword) => keywords.Contains(keyword);
        /// <summary>
        /// Only RenderType is answered and searchFallbacks is ignored, so any other tag gives an
        /// empty string here. Unity reads whatever tags the shader declares.
        /// </summary>
        public string GetTag(string tag, bool searchFallbacks) => tag == "RenderType" && shader ? shader.renderType : "";

        public bool HasProperty(string name) => shader && shader.Has(Shader.PropertyToID(name));
        public bool HasTexture(string name) => shader && shader.HasTexture(Shader.PropertyToID(name));
        public bool HasColor(string name) => HasColor(Shader.PropertyToID(name));
        public bool HasColor(int id) => shader && shader.HasColor(id);
        public bool HasFloat(int id) => shader && shader.HasFloat(id);

        public Texture GetTexture(string name) => values.GetValueOrDefault(Shader.PropertyToID(name)) as Texture;
        public void SetTexture(string name, Texture texture) => values[Shader.PropertyToID(name)] = texture;
        public Vector2 GetTextureOffset(string name) => Placement(name).Offset;
        public Vector2 GetTextureScale(string name) => Placement(name).Scale;
        public void SetTextureOffset(string name, Vector2 offset) => placements[Shader.PropertyToID(name)] = (offset, Placement(name).Scale);
        public void SetTextureScale(string name, Vector2 scale) => placements[Shader.PropertyToID(name)] = (Placement(name).Offset, scale);
        private (Vector2 Offset, Vector2 Scale) Placement(string name) =>
            placements.TryGetValue(Shader.PropertyToID(name), out var p) ? p : (new Vector2(0, 0), new Vector2(1, 1));

        public Color GetColor(string name) => values.TryGetValue(Shader.PropertyToID(name), out var c) ? (Color)c : Color.white;
        public void SetColor(string name, Color color) => values[Shader.PropertyToID(name)] = color;
        public float GetFloat(int id) => values.TryGetValue(id, out var f) ? (float)f : 0f;
        public void SetFloat(int id, float value) => values[id] = value;
        public void SetFloat(string name, float value) => SetFloat(Shader.PropertyToID(name), value);
    }

    public class Texture : Object
    {
        public TextureWrapMode wrapModeU { get; set; }
        public TextureWrapMode wrapModeV { get; set; }
        public TextureWrapMode wrapMode
        {
            get => wrapModeU;
            set => wrapModeU = wrapModeV = value;
        }
    }

    /// <summary>A real pixel store; readable until Apply is told to drop the CPU copy.</summary>
    public sealed class Texture2D : Texture
    {
        private Color32[] pixels;

        /// <summary>
        /// The format and mipChain arguments are ignored here. Unity allocates the texture in the
        /// given format, with or without mipmaps.
        /// </summary>
        public Texture2D(int width, int height, TextureFormat format, bool mipChain)
        {
            this.width = width;
            this.height = height;
            pixels = new Color32[width * height];
        }

        public int width { get; }
        public int height { get; }
        public bool isReadable => pixels is not null;

        public void SetPixels32(Color32[] colors)
        {
            // Unity throws UnityException for an unreadable texture, but this stub throws
            // InvalidOperationException, so a catch written for one type will not see the other.
            if (!isReadable) throw new InvalidOperationException($"Texture '{name}' is not readable.");
            if (colors.Length != pixels.Length) throw new ArgumentException("Array size must match the texture size.");
            colors.CopyTo(pixels, 0);
        }

        public Color32[] GetPixels32() =>
            isReadable ? (Color32[])pixels.Clone() : throw new InvalidOperationException($"Texture '{name}' is not readable.");

        public void Apply(bool updateMipmaps, bool makeNoLongerReadable)
        {
            // Apply only drops the CPU copy when asked. updateMipmaps is ignored and nothing is
            // uploaded, whereas Unity copies the pixels to the GPU.
            if (makeNoLongerReadable) pixels = null;
        }
    }

    public sealed class Mesh : Object
    {
        private Vector3[] positions = Array.Empty<Vector3>();
        private Vector3[] vertexNormals = Array.Empty<Vector3>();
        private Color32[] vertexColors = Array.Empty<Color32>();
        private readonly Dictionary<int, List<Vector4>> channels = new();
        private readonly List<(int[] Indices, MeshTopology Topology)> subMeshes = new();

        public IndexFormat indexFormat { get; set; }
        public bool isReadable { get; private set; } = true;
        public Bounds bounds { get; set; }
        public int vertexCount => positions.Length;
        public Vector3[] vertices { get => (Vector3[])positions.Clone(); set => positions = (Vector3[])value.Clone(); }
        public Vector3[] normals { get => (Vector3[])vertexNormals.Clone(); set => vertexNormals = (Vector3[])value.Clone(); }
        public Color32[] colors32 { get => (Color32[])vertexColors.Clone(); set => vertexColors = (Color32[])value.Clone(); }
        public Vector2[] uv
        {
            get => channels.TryGetValue(0, out var c) ? c.Select(v => new Vector2(v.x, v.y)).ToArray() : Array.Empty<Vector2>();
            set => channels[0] = value.Select(v => new Vector4(v.x, v.y, 0, 0)).ToList();
        }

        public int[] triangles
        {
            get => subMeshes.SelectMany(s => s.Indices).ToArray();
            set
            {
                subMeshCount = 1;
                SetIndices(value, MeshTopology.Triangles, 0);
            }
        }

        public int subMeshCount
        {
            get => subMeshes.Count;
            set
            {
                while (subMeshes.Count > value) subMeshes.RemoveAt(subMeshes.Count - 1);
                while (subMeshes.Count < value) subMeshes.Add((Array.Empty<int>(), MeshTopology.Triangles));
            }
        }

        /// <summary>Rejects indices outside the current vertices, as Unity does.</summary>
        public void SetIndices(int[] indices, MeshTopology topology, int subMesh)
        {
            if (indices.Any(i => i < 0 || i >= positions.Length))
                throw new ArgumentException("Mesh indices reference out of bounds vertices.");
            // Bounds are left unchanged here. Unity's SetIndices and its triangles setter
            // recalculate bounds by default, but in this stub only RecalculateBounds sets them, so
            // a mesh read before that call reports default bounds.
            subMeshes[subMesh] = ((int[])indices.Clone(), topology);
        }

        public MeshTopology GetTopology(int subMesh) => subMeshes[subMesh].Topology;
        public uint GetIndexCount(int subMesh) => (uint)subMeshes[subMesh].Indices.Length;

        public int[] GetTriangles(int subMesh) => subMeshes[subMesh].Topology == MeshTopology.Triangles
            ? (int[])subMeshes[subMesh].Indices.Clone()
            : Array.Empty<int>();

        public void SetUVs(int channel, List<Vector4> uvs) => channels[channel] = new List<Vector4>(uvs);

        public void GetUVs(int channel, List<Vector4> uvs)
        {
            uvs.Clear();
            if (channels.TryGetValue(channel, out var values)) uvs.AddRange(values);
        }

        public void RecalculateBounds()
        {
            if (positions.Length == 0)
            {
                bounds = default;
                return;
            }
            var min = positions.Aggregate(Vector3.Min);
            var max = positions.Aggregate(Vector3.Max);
            bounds = new Bounds((min + max) * 0.5f, max - min);
        }

        public void UploadMeshData(bool markNoLongerReadable) => isReadable &= !markNoLongerReadable;
    }

    public sealed class MaterialPropertyBlock
    {
        internal readonly Dictionary<int, Vector4> values = new();
        public bool isEmpty => values.Count == 0;
        public void Clear() => values.Clear();
        public void SetColor(int id, Color color) => values[id] = color;
        public void SetVector(string name, Vector4 value) => values[Shader.PropertyToID(name)] = value;
        public Vector4 GetVector(int id) => values.GetValueOrDefault(id);
    }

    public class Renderer : Component
    {
        private Material[] materials = Array.Empty<Material>();
        private readonly Dictionary<int, MaterialPropertyBlock> blocks = new();

        public bool enabled { get; set; } = true;
        public ShadowCastingMode shadowCastingMode { get; set; } = ShadowCastingMode.On;
        public bool receiveShadows { get; set; } = true;
        public ReflectionProbeUsage reflectionProbeUsage { get; set; } = ReflectionProbeUsage.BlendProbes;
        public LightProbeUsage lightProbeUsage { get; set; } = LightProbeUsage.BlendProbes;

        /// <summary>A renderer is seen while it is enabled on an active object.</summary>
        public bool isVisible => enabled && gameObject.activeInHierarchy;

        /// <summary>
        /// Base renderers report a fixed one-unit box at the object's position, unlike Unity, which
        /// gives the world bounds of what the renderer draws.
        /// </summary>
        public virtual Bounds bounds => new(transform.position, new Vector3(1, 1, 1));

        public Material sharedMaterial
        {
            get => materials.Length > 0 ? materials[0] : null;
            set => materials = new[] { value };
        }

        public Material[] sharedMaterials
        {
            get => (Material[])materials.Clone();
            set => materials = (Material[])value.Clone();
        }

        public void GetSharedMaterials(List<Material> result)
        {
            result.Clear();
            result.AddRange(materials);
        }

        public void SetSharedMaterials(List<Material> list) => materials = list.ToArray();

        public void GetPropertyBlock(MaterialPropertyBlock block) => GetPropertyBlock(block, -1);

        public void GetPropertyBlock(MaterialPropertyBlock block, int materialIndex)
        {
            block.Clear();
            // SetPropertyBlock stores the block under index -1 only, so asking with a material
            // index of zero or more always gives an empty block here. Unity also has a
            // per-material SetPropertyBlock that fills those slots.
            if (blocks.TryGetValue(materialIndex, out var stored))
                foreach (var pair in stored.values) block.values[pair.Key] = pair.Value;
        }

        public void SetPropertyBlock(MaterialPropertyBlock block)
        {
            var copy = new MaterialPropertyBlock();
            foreach (var pair in block.values) copy.values[pair.Key] = pair.Value;
            blocks[-1] = copy;
        }
    }

    public sealed class MeshFilter : Component
    {
        public Mesh sharedMesh { get; set; }
    }

    public sealed class MeshRenderer : Renderer
    {
        /// <summary>The mesh's bounds moved to the object's world position.</summary>
        public override Bounds bounds
        {
            get
            {
                var filter = GetComponent<MeshFilter>();
                if (!filter || !filter.sharedMesh) return new Bounds(transform.position, Vector3.zero);
                var local = filter.sharedMesh.bounds;
                // Only the position moves the bounds here. Unity also applies the object's
                // rotation and scale when it turns mesh bounds into world bounds.
                return new Bounds(local.center + transform.position, local.size);
            }
        }
    }

    public sealed class TrailRenderer : Renderer { }

    public enum ParticleSystemRenderMode { Billboard, HorizontalBillboard }
    public enum ParticleSystemSimulationSpace { Local, World }
    public enum ParticleSystemShapeType { Cone, SingleSidedEdge }

    public sealed class ParticleSystemRenderer : Renderer
    {
        public ParticleSystemRenderMode renderMode { get; set; }
        public Material trailMaterial { get; set; }
    }

    public sealed class AnimationCurve
    {
        public (float Time, float Value)[] keys;
        public static AnimationCurve Linear(float timeStart, float valueStart, float timeEnd, float valueEnd) =>
            new() { keys = new[] { (timeStart, valueStart), (timeEnd, valueEnd) } };
    }

    public struct GradientColorKey
    {
        public Color color;
        public float time;
        public GradientColorKey(Color color, float time) { this.color = color; this.time = time; }
    }

    public struct GradientAlphaKey
    {
        public float alpha, time;
        public GradientAlphaKey(float alpha, float time) { this.alpha = alpha; this.time = time; }
    }

    public sealed class Gradient
    {
        public GradientColorKey[] colorKeys { get; private set; }
        public GradientAlphaKey[] alphaKeys { get; private set; }
        public void SetKeys(GradientColorKey[] colors, GradientAlphaKey[] alphas) => (colorKeys, alphaKeys) = (colors, alphas);
    }

    /// <summary>Its modules are plain stored values: what is set can be read back.</summary>
    public sealed class ParticleSystem : Component
    {
        public struct MinMaxCurve
        {
            public float constantMin, constantMax, curveMultiplier;
            public AnimationCurve curve;
            public MinMaxCurve(float constant) : this(constant, constant) { }
            public MinMaxCurve(float min, float max) { constantMin = min; constantMax = max; curveMultiplier = 1; curve = null; }
            public MinMaxCurve(float multiplier, AnimationCurve curve) { constantMin = constantMax = curveMultiplier = multiplier; this.curve = curve; }
            public static implicit operator MinMaxCurve(float constant) => new(constant);
        }

        public struct MinMaxGradient
        {
            public Gradient gradient;
            public MinMaxGradient(Gradient gradient) => this.gradient = gradient;
        }

        public sealed class MainModule
        {
            public bool playOnAwake { get; set; } = true;
            public bool loop { get; set; } = true;
            public ParticleSystemSimulationSpace simulationSpace { get; set; }
            public MinMaxCurve gravityModifier { get; set; }
            public int maxParticles { get; set; } = 1000;
            public MinMaxCurve startLifetime { get; set; } = 5f;
            public MinMaxCurve startSpeed { get; set; } = 5f;
            public bool startSize3D { get; set; }
            public MinMaxCurve startSizeX { get; set; } = 1f;
            public MinMaxCurve startSizeY { get; set; } = 1f;
            public MinMaxCurve startSizeZ { get; set; } = 1f;
        }

        public sealed class EmissionModule
        {
            public bool enabled { get; set; } = true;
            public MinMaxCurve rateOverTime { get; set; } = 10f;
        }

        public sealed class ShapeModule
        {
            public bool enabled { get; set; } = true;
            public ParticleSystemShapeType shapeType { get; set; }
            public float radius { get; set; } = 1f;
            public float randomDirectionAmount { get; set; }
        }

        public sealed class SizeOverLifetimeModule
        {
            public bool enabled { get; set; }
            public MinMaxCurve size { get; set; } = 1f;
        }

        public sealed class ColorOverLifetimeModule
        {
            public bool enabled { get; set; }
            public MinMaxGradient color { get; set; }
        }

        public sealed class ToggleModule
        {
            public bool enabled { get; set; }
        }

        public MainModule main { get; } = new();
        public EmissionModule emission { get; } = new();
        public ShapeModule shape { get; } = new();
        public SizeOverLifetimeModule sizeOverLifetime { get; } = new();
        public ColorOverLifetimeModule colorOverLifetime { get; } = new();
        public ToggleModule lights { get; } = new();
        public ToggleModule collision { get; } = new();
        public bool isPlaying { get; private set; }

        /// <summary>
        /// withChildren is ignored and no particles are simulated. Unity also plays the child
        /// particle systems.
        /// </summary>
        public void Play(bool withChildren) => isPlaying = true;
        public void Stop() => isPlaying = false;
    }
}
