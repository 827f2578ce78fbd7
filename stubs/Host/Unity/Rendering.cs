// Plain stand-in for the host (Unity engine), written from the mod's call sites; not Unity's code.
// Renderers, meshes, materials and shaders (a small fixed table), textures, sprites, lights, animation and UI bits. Nothing is drawn.
using System.Collections.Generic;
using Il2CppInterop.Runtime.InteropTypes.Arrays;
using UnityEngine.Rendering;

namespace UnityEngine
{
    public class Renderer : Component
    {
        Material[] materialList = System.Array.Empty<Material>();
        Bounds? localBoundsOverride;
        internal MaterialPropertyBlock block = new();
        internal Dictionary<int, MaterialPropertyBlock> materialBlocks = new();

        public bool enabled { get; set; } = true;
        public bool forceRenderingOff { get; set; }
        public ShadowCastingMode shadowCastingMode { get; set; } = ShadowCastingMode.On;
        public bool receiveShadows { get; set; } = true;

        public Material sharedMaterial
        {
            get => materialList.Length > 0 ? materialList[0] : null;
            set
            {
                var list = materialList.Length > 0 ? (Material[])materialList.Clone() : new Material[1];
                list[0] = value;
                materialList = list;
            }
        }
        public Il2CppReferenceArray<Material> sharedMaterials
        {
            get => new(materialList);
            set => materialList = value == null ? System.Array.Empty<Material>() : (Material[])value.Items.Clone();
        }

        public Bounds localBounds { get => localBoundsOverride ?? MeshBounds(); set => localBoundsOverride = value; }
        internal virtual Bounds MeshBounds() => default;
        /// <summary>World-space box around localBounds.</summary>
        public Bounds bounds
        {
            get
            {
                var local = localBounds;
                var t = transform;
                var result = new Bounds(t.TransformPoint(local.center), Vector3.zero);
                for (int i = 0; i < 8; i++)
                    result.Encapsulate(t.TransformPoint(local.center + Vector3.Scale(local.extents,
                        new Vector3((i & 1) == 0 ? -1 : 1, (i & 2) == 0 ? -1 : 1, (i & 4) == 0 ? -1 : 1))));
                return result;
            }
        }

        public void GetPropertyBlock(MaterialPropertyBlock properties) => properties.CopyFrom(block);
        public void GetPropertyBlock(MaterialPropertyBlock properties, int materialIndex) =>
            properties.CopyFrom(materialBlocks.TryGetValue(materialIndex, out var b) ? b : null);
        public void SetPropertyBlock(MaterialPropertyBlock properties) => block.CopyFrom(properties);
        public void SetPropertyBlock(MaterialPropertyBlock properties, int materialIndex)
        {
            if (!materialBlocks.TryGetValue(materialIndex, out var b)) materialBlocks[materialIndex] = b = new MaterialPropertyBlock();
            b.CopyFrom(properties);
        }

        internal override void AfterClone(Object source)
        {
            var s = (Renderer)source;
            block = new MaterialPropertyBlock();
            block.CopyFrom(s.block);
            materialBlocks = new();
            foreach (var pair in s.materialBlocks)
            {
                var b = new MaterialPropertyBlock();
                b.CopyFrom(pair.Value);
                materialBlocks[pair.Key] = b;
            }
        }
    }

    public class MeshRenderer : Renderer
    {
        internal override Bounds MeshBounds()
        {
            var mesh = GetComponent<MeshFilter>()?.sharedMesh;
            return mesh != null ? mesh.bounds : default;
        }
    }

    public class SkinnedMeshRenderer : Renderer
    {
        Transform[] boneList = System.Array.Empty<Transform>();
        public Mesh sharedMesh { get; set; }
        public Il2CppReferenceArray<Transform> bones
        {
            get => new(boneList);
            set => boneList = value == null ? System.Array.Empty<Transform>() : (Transform[])value.Items.Clone();
        }
        internal override Bounds MeshBounds() => sharedMesh != null ? sharedMesh.bounds : default;
    }

    public class MeshFilter : Component
    {
        public Mesh sharedMesh { get; set; }
    }

    public class Mesh : Object
    {
        Vector3[] vertexList = System.Array.Empty<Vector3>();
        Vector3[] normalList = System.Array.Empty<Vector3>();
        Vector2[] uvList = System.Array.Empty<Vector2>();
        Matrix4x4[] bindposeList = System.Array.Empty<Matrix4x4>();
        List<int[]> subMeshes = new() { System.Array.Empty<int>() };

        public IndexFormat indexFormat { get; set; } = IndexFormat.UInt16;
        /// <summary>
        /// This is always true here. In Unity, a mesh imported without read/write access reports
        /// false, and its vertex data cannot be read from script.
        /// </summary>
        public bool isReadable => true;
        public int vertexCount => vertexList.Length;
        public Bounds bounds { get; set; }

        public Il2CppStructArray<Vector3> vertices { get => new(vertexList); set { vertexList = Copy(value); RecalculateBounds(); } }
        /// <summary>
        /// An array of any length is kept. Unity rejects a normals array whose length differs from
        /// vertexCount with an error, and it does the same for uv on the next line.
        /// </summary>
        public Il2CppStructArray<Vector3> normals { get => new(normalList); set => normalList = Copy(value); }
        public Il2CppStructArray<Vector2> uv { get => new(uvList); set => uvList = Copy(value); }
        public Il2CppStructArray<Matrix4x4> bindposes { get => new(bindposeList); set => bindposeList = Copy(value); }
        /// <summary>
        /// Index values are kept without any check. Unity refuses triangles that reference vertices
        /// beyond vertexCount, or whose count is not a multiple of three.
        /// </summary>
        public Il2CppStructArray<int> triangles { set => subMeshes = new() { Copy(value) }; }
        static T[] Copy<T>(Il2CppStructArray<T> a) where T : struct => a == null ? System.Array.Empty<T>() : (T[])a.Items.Clone();

        public int subMeshCount => subMeshes.Count;

        public void RecalculateBounds()
        {
            if (vertexList.Length == 0) { bounds = default; return; }
            var b = new Bounds(vertexList[0], Vector3.zero);
            foreach (var v in vertexList) b.Encapsulate(v);
            bounds = b;
        }

        /// <summary>Concatenates the instances' sub-meshes (moved by their matrices when useMatrices), into one sub-mesh when mergeSubMeshes.</summary>
        public void CombineMeshes(Il2CppStructArray<CombineInstance> combine, bool mergeSubMeshes = true, bool useMatrices = true, bool hasLightmapData = false)
        {
            var verts = new List<Vector3>(); var norms = new List<Vector3>(); var uvs = new List<Vector2>();
            var subs = new List<int[]>(); var merged = new List<int>();
            bool anyNormals = false, anyUv = false;
            foreach (var ci in combine)
                if (ci.mesh is { } m) { anyNormals |= m.normalList.Length > 0; anyUv |= m.uvList.Length > 0; }
            foreach (var ci in combine)
            {
                var m = ci.mesh;
                if (m == null) continue;
                int offset = verts.Count;
                var matrix = useMatrices ? ci.m_Transform : Matrix4x4.identity;
                for (int i = 0; i < m.vertexList.Length; i++)
                {
                    verts.Add(matrix.MultiplyPoint3x4(m.vertexList[i]));
                    if (anyNormals) norms.Add(i < m.normalList.Length ? matrix.MultiplyVector(m.normalList[i]).normalized : Vector3.zero);
                    if (anyUv) uvs.Add(i < m.uvList.Length ? m.uvList[i] : Vector2.zero);
                }
                var source = ci.m_SubMeshIndex >= 0 && ci.m_SubMeshIndex < m.subMeshes.Count ? m.subMeshes[ci.m_SubMeshIndex] : System.Array.Empty<int>();
                var indices = new int[source.Length];
                for (int i = 0; i < source.Length; i++) indices[i] = source[i] + offset;
                if (mergeSubMeshes) merged.AddRange(indices); else subs.Add(indices);
            }
            vertexList = verts.ToArray(); normalList = norms.ToArray(); uvList = uvs.ToArray();
            subMeshes = mergeSubMeshes ? new() { merged.ToArray() } : subs.Count > 0 ? subs : new() { System.Array.Empty<int>() };
            if (vertexList.Length > 65535) indexFormat = IndexFormat.UInt32;
            RecalculateBounds();
        }

        // ---- built-in primitive meshes ----
        static readonly Dictionary<PrimitiveType, Mesh> primitives = new();

        internal static Mesh Primitive(PrimitiveType type)
        {
            if (primitives.TryGetValue(type, out var cached) && cached != null) return cached;
            var b = new Builder();
            switch (type)
            {
                case PrimitiveType.Cube:
                    foreach (var n in new[] { Vector3.right, Vector3.left, Vector3.up, Vector3.down, Vector3.forward, Vector3.back })
                    {
                        var u = System.MathF.Abs(n.y) > 0.5f ? Vector3.right : Vector3.up;
                        var v = Vector3.Cross(n, u);
                        b.Quad(n * 0.5f, u * 0.5f, v * 0.5f, n);
                    }
                    break;
                case PrimitiveType.Sphere: b.Sphere(0.5f, 12, 8); break;
                // Every other type, Capsule, Plane and Quad included, gets a capped cylinder of
                // radius 0.5 and height 2. Unity instead builds a capsule with rounded ends, a
                // flat 10 by 10 plane and a flat unit quad.
                default: b.Cylinder(0.5f, 2f, 16); break;
            }
            var mesh = new Mesh { name = type.ToString(), vertices = b.V.ToArray(), normals = b.N.ToArray(), uv = b.U.ToArray(), triangles = b.T.ToArray() };
            return primitives[type] = mesh;
        }

        sealed class Builder
        {
            public readonly List<Vector3> V = new(), N = new();
            public readonly List<Vector2> U = new();
            public readonly List<int> T = new();
            int Add(Vector3 p, Vector3 n, Vector2 uv) { V.Add(p); N.Add(n); U.Add(uv); return V.Count - 1; }
            public void Quad(Vector3 c, Vector3 u, Vector3 v, Vector3 n)
            {
                int a = Add(c - u - v, n, new(0, 0)), b = Add(c + u - v, n, new(1, 0)), d = Add(c + u + v, n, new(1, 1)), e = Add(c - u + v, n, new(0, 1));
                T.AddRange(new[] { a, d, b, a, e, d });
            }
            public void Sphere(float r, int segments, int rings)
            {
                int start = V.Count;
                for (int i = 0; i <= rings; i++)
                    for (int j = 0; j <= segments; j++)
                    {
                        float th = Mathf.PI * i / rings, ph = 2 * Mathf.PI * j / segments;
                        var n = new Vector3(System.MathF.Sin(th) * System.MathF.Cos(ph), System.MathF.Cos(th), System.MathF.Sin(th) * System.MathF.Sin(ph));
                        Add(n * r, n, new((float)j / segments, 1 - (float)i / rings));
                    }
                for (int i = 0; i < rings; i++)
                    for (int j = 0; j < segments; j++)
                    {
                        int a = start + i * (segments + 1) + j, c = a + segments + 1;
                        T.AddRange(new[] { a, a + 1, c, a + 1, c + 1, c });
                    }
            }
            public void Cylinder(float r, float h, int segments)
            {
                int start = V.Count;
                for (int j = 0; j <= segments; j++)
                {
                    float ph = 2 * Mathf.PI * j / segments;
                    var n = new Vector3(System.MathF.Cos(ph), 0, System.MathF.Sin(ph));
                    Add(n * r + Vector3.down * (h / 2), n, new((float)j / segments, 0));
                    Add(n * r + Vector3.up * (h / 2), n, new((float)j / segments, 1));
                }
                for (int j = 0; j < segments; j++)
                {
                    int a = start + j * 2;
                    T.AddRange(new[] { a, a + 1, a + 2, a + 1, a + 3, a + 2 });
                }
                foreach (var side in new[] { 1f, -1f })
                {
                    var n = Vector3.up * side;
                    int center = Add(n * (h / 2), n, new(0.5f, 0.5f)), first = V.Count;
                    for (int j = 0; j <= segments; j++)
                    {
                        float ph = 2 * Mathf.PI * j / segments;
                        Add(new Vector3(System.MathF.Cos(ph) * r, side * h / 2, System.MathF.Sin(ph) * r), n, new(0.5f + System.MathF.Cos(ph) / 2, 0.5f + System.MathF.Sin(ph) / 2));
                    }
                    for (int j = 0; j < segments; j++)
                        T.AddRange(side > 0 ? new[] { center, first + j + 1, first + j } : new[] { center, first + j, first + j + 1 });
                }
            }
        }
    }

    public class Shader : Object
    {
        // The shaders the mod and the scene ask Shader.Find for, with the properties of each that they ask about.
        static readonly Dictionary<string, string[]> table = new()
        {
            ["Universal Render Pipeline/Lit"] = new[] { "_BaseColor", "_EmissionColor", "_Metallic", "_Smoothness", "_Surface", "_SrcBlend", "_DstBlend", "_ZWrite", "_Cull" },
            ["Standard"] = new[] { "_Color", "_EmissionColor", "_Metallic", "_Glossiness", "_Mode", "_SrcBlend", "_DstBlend", "_ZWrite" },
            ["Unlit/Color"] = new[] { "_Color" },
            ["Sprites/Default"] = new[] { "_Color" },
            ["TextMeshPro/Distance Field"] = System.Array.Empty<string>(),
        };
        static readonly Dictionary<string, Shader> loaded = new();
        static readonly Dictionary<string, int> ids = new();

        string[] properties;
        Shader() { }

        /// <summary>The shader of that name, or null when the table has none.</summary>
        public static Shader Find(string name)
        {
            if (name == null || !table.TryGetValue(name, out var properties)) return null;
            if (loaded.TryGetValue(name, out var s) && s != null) return s;
            return loaded[name] = new Shader { name = name, properties = properties, hideFlags = HideFlags.DontUnloadUnusedAsset };
        }

        public static int PropertyToID(string name)
        {
            if (!ids.TryGetValue(name, out var id)) ids[name] = id = ids.Count + 1;
            return id;
        }
        internal static string NameOf(int id) { foreach (var p in ids) if (p.Value == id) return p.Key; return null; }

        internal bool Has(int id) => NameOf(id) is { } n && System.Array.IndexOf(properties, n) >= 0;
    }

    public class Material : Object
    {
        Dictionary<int, Color> colors = new();
        Dictionary<int, float> floats = new();
        List<string> keywords = new();

        public Material(Shader shader)
        {
            if (shader is null) throw new System.ArgumentNullException(nameof(shader), "Value cannot be null.");
            this.shader = shader;
        }

        static Material defaultMaterial;
        internal static Material DefaultMaterial =>
            defaultMaterial != null ? defaultMaterial : defaultMaterial = new Material(Shader.Find("Universal Render Pipeline/Lit")) { name = "Lit" };

        public Shader shader { get; set; }
        public int renderQueue { get; set; }

        public bool HasProperty(string name) => HasProperty(Shader.PropertyToID(name));
        public bool HasProperty(int nameID) => shader != null && shader.Has(nameID);

        public void SetColor(string name, Color value) => SetColor(Shader.PropertyToID(name), value);
        public void SetColor(int nameID, Color value) => colors[nameID] = value;

        public void SetFloat(string name, float value) => SetFloat(Shader.PropertyToID(name), value);
        public void SetFloat(int nameID, float value) => floats[nameID] = value;

        public void EnableKeyword(string keyword) { if (!keywords.Contains(keyword)) keywords.Add(keyword); }
    }

    /// <summary>Per-renderer property overrides (colours); a Renderer keeps a copy of the block it is given.</summary>
    public class MaterialPropertyBlock : Il2CppSystem.Object
    {
        readonly Dictionary<int, Color> colors = new();

        public void Clear() => colors.Clear();
        public void SetColor(int nameID, Color value) => colors[nameID] = value;
        public void SetColor(string name, Color value) => SetColor(Shader.PropertyToID(name), value);
        public Color GetColor(int nameID) => colors.TryGetValue(nameID, out var c) ? c : default;
        public Color GetColor(string name) => GetColor(Shader.PropertyToID(name));

        internal void CopyFrom(MaterialPropertyBlock other)
        {
            Clear();
            if (other == null) return;
            foreach (var p in other.colors) colors[p.Key] = p.Value;
        }
    }

    public class Texture : Object
    {
        public FilterMode filterMode { get; set; } = FilterMode.Bilinear;
        public TextureWrapMode wrapMode { get; set; } = TextureWrapMode.Repeat;
    }

    public class Texture2D : Texture
    {
        readonly int pixelCount;
        public Texture2D(int width, int height, TextureFormat textureFormat, bool mipChain) => pixelCount = width * height;
        /// <summary>
        /// The colours are only counted, never stored, and Apply below does nothing. In Unity,
        /// SetPixels32 fills the texture's pixels and Apply uploads them to the GPU.
        /// </summary>
        public void SetPixels32(Il2CppStructArray<Color32> colors)
        {
            if (colors == null || colors.Length != pixelCount) throw new System.ArgumentException("SetPixels32: wrong number of pixels.");
        }
        public void Apply(bool updateMipmaps = true, bool makeNoLongerReadable = false) { }
    }

    public class Sprite : Object
    {
        Sprite() { }
        /// <summary>
        /// Every argument is ignored, so the sprite keeps no texture, rect, pivot or
        /// pixels-per-unit. A Unity sprite holds all of these.
        /// </summary>
        public static Sprite Create(Texture2D texture, Rect rect, Vector2 pivot, float pixelsPerUnit = 100f) => new();
    }

    public class Light : Behaviour
    {
        public float intensity { get; set; } = 1f;
        public float range { get; set; } = 10f;
        public Color color { get; set; } = Color.white;
    }

    public class LODGroup : Component
    {
        public bool enabled { get; set; } = true;
    }

    public class ParticleSystem : Component
    {
        public void Stop() { }
    }

    public class AudioSource : Behaviour
    {
        public void Stop() { }
    }

    public class RuntimeAnimatorController : Object { }

    public class Animator : Behaviour
    {
        public RuntimeAnimatorController runtimeAnimatorController { get; set; }
        public bool applyRootMotion { get; set; }
        /// <summary>True once the animator has a controller on an active object.</summary>
        public bool isInitialized => runtimeAnimatorController != null && gameObject != null && gameObject.activeInHierarchy;
    }

    public class Camera : Behaviour
    {
        public float fieldOfView { get; set; } = 60f;


        /// <summary>Perspective projection to pixels (origin bottom-left); z is the depth in front of the camera.</summary>
        public Vector3 WorldToScreenPoint(Vector3 position)
        {
            var p = transform.InverseTransformDirection(position - transform.position);
            float f = Screen.height * 0.5f / System.MathF.Tan(fieldOfView * 0.5f * Mathf.Deg2Rad);
            if (System.MathF.Abs(p.z) < 1e-6f) return new(float.NaN, float.NaN, p.z);
            return new(Screen.width * 0.5f + p.x * f / p.z, Screen.height * 0.5f + p.y * f / p.z, p.z);
        }
    }

    public class Canvas : Behaviour
    {
        public RenderMode renderMode { get; set; } = RenderMode.ScreenSpaceOverlay;
        public Camera worldCamera { get; set; }
        internal override void OnAttached() => gameObject.AddComponent<RectTransform>();
    }

    public class CanvasGroup : Behaviour
    {
        public float alpha { get; set; } = 1f;
        public bool ignoreParentGroups { get; set; }
    }

    public class CanvasRenderer : Component
    {
        float alpha = 1f;
        public bool cull { get; set; }
        /// <summary>
        /// This always returns 1, since nothing here changes alpha. Unity's CanvasRenderer returns
        /// the value last set through SetAlpha, as Graphic.CrossFadeAlpha does.
        /// </summary>
        public float GetAlpha() => alpha;
    }
}

namespace UnityEngine.UI
{
    public class Graphic : Behaviour
    {
        public Color color { get; set; } = Color.white;
        /// <summary>The nearest Canvas on this object or a parent.</summary>
        public Canvas canvas => GetComponentInParent<Canvas>(true);
        public CanvasRenderer canvasRenderer => GetComponent<CanvasRenderer>();
        public RectTransform rectTransform => transform as RectTransform;
        internal override void OnAttached()
        {
            gameObject.AddComponent<RectTransform>();
            if (GetComponent<CanvasRenderer>() == null) gameObject.AddComponent<CanvasRenderer>();
        }
    }

    public class Image : Graphic
    {
        Sprite overrideValue;
        public Sprite sprite { get; set; }
        public Sprite overrideSprite { get => overrideValue != null ? overrideValue : sprite; set => overrideValue = value; }
    }

    public class RawImage : Graphic
    {
        public Texture texture { get; set; }
    }
}
