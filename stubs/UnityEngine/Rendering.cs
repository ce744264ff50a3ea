// Stand-in for the engine's rendering objects (Material, Shader, Renderer, Mesh, Sprite, Texture2D, LODGroup): they hold their values, nothing is drawn.
using System;
using System.Collections.Generic;
using UnityEngine.Rendering;

namespace UnityEngine
{
    public class Shader : Object
    {
        private static readonly Dictionary<string, Shader> Shaders = new Dictionary<string, Shader>();
        private static readonly Dictionary<string, int> Ids = new Dictionary<string, int>();
        /// <summary>
        /// Unity's Shader.Find returns null for a name it does not know; this stub makes and keeps
        /// a shader for any name, so a lookup never fails.
        /// </summary>
        public static Shader Find(string name) { if (!Shaders.TryGetValue(name, out var s)) Shaders[name] = s = new Shader { name = name }; return s; }
        public static int PropertyToID(string name) { if (!Ids.TryGetValue(name, out var id)) Ids[name] = id = Ids.Count + 1; return id; }
        internal static string NameOf(int id) { foreach (var p in Ids) if (p.Value == id) return p.Key; return "#" + id; }
        // The properties the shader declares, in order; none unless a test declares them.
        internal readonly List<KeyValuePair<string, Rendering.ShaderPropertyType>> m_declared = new List<KeyValuePair<string, Rendering.ShaderPropertyType>>();
        /// <summary>
        /// Always true here, while Unity reports false for a shader the current graphics device
        /// cannot run.
        /// </summary>
        public bool isSupported => true;
        public Rendering.LocalKeywordSpace keywordSpace => new Rendering.LocalKeywordSpace(this);
        public int GetPropertyCount() => m_declared.Count;
        public int GetPropertyNameId(int index) => PropertyToID(m_declared[index].Key);
        public Rendering.ShaderPropertyType GetPropertyType(int index) => m_declared[index].Value;
    }

    // Nothing is drawn, so the graphics device is the null device unless the host sets the one a game client has.
    public static class SystemInfo
    {
        public static Rendering.GraphicsDeviceType graphicsDeviceType { get; set; } = Rendering.GraphicsDeviceType.Null;
    }

    // Property values held by name; shared by Material and MaterialPropertyBlock.
    public class PropertyValues
    {
        internal readonly Dictionary<string, object> m_values = new Dictionary<string, object>();
        internal T Get<T>(string n, T fallback) => m_values.TryGetValue(n, out var v) && v is T t ? t : fallback;
        public void SetColor(string n, Color v) => m_values[n] = v;
        public void SetColor(int id, Color v) => SetColor(Shader.NameOf(id), v);
        public Color GetColor(string n) => Get(n, Color.clear);
        public Color GetColor(int id) => GetColor(Shader.NameOf(id));
        public void SetFloat(string n, float v) => m_values[n] = v;
        public void SetFloat(int id, float v) => SetFloat(Shader.NameOf(id), v);
        public float GetFloat(string n) => Get(n, 0f);
        public float GetFloat(int id) => GetFloat(Shader.NameOf(id));
        public void SetInt(string n, int v) => m_values[n] = (float)v;
        public int GetInt(string n) => (int)Get(n, 0f);
        public void SetVector(string n, Vector4 v) => m_values[n] = v;
        public void SetVector(int id, Vector4 v) => SetVector(Shader.NameOf(id), v);
        public Vector4 GetVector(string n) => Get(n, Vector4.zero);
        public Vector4 GetVector(int id) => GetVector(Shader.NameOf(id));
        public void SetInteger(int id, int v) => m_values[Shader.NameOf(id)] = v;
        public int GetInteger(int id) => Get(Shader.NameOf(id), 0);
        public void SetTexture(string n, Texture v) => m_values[n] = v;
        public void SetTexture(int id, Texture v) => SetTexture(Shader.NameOf(id), v);
        public Texture GetTexture(string n) => Get<Texture>(n, null);
        public Texture GetTexture(int id) => GetTexture(Shader.NameOf(id));
    }

    public sealed class MaterialPropertyBlock : PropertyValues
    {
        public bool isEmpty => m_values.Count == 0;
        public void Clear() => m_values.Clear();
        public bool HasProperty(string n) => m_values.ContainsKey(n);
        public bool HasProperty(int id) => HasProperty(Shader.NameOf(id));
        public bool HasColor(int id) => m_values.TryGetValue(Shader.NameOf(id), out var v) && v is Color;
        public bool HasFloat(int id) => m_values.TryGetValue(Shader.NameOf(id), out var v) && v is float;
        internal void CopyTo(MaterialPropertyBlock other) { other.m_values.Clear(); foreach (var p in m_values) other.m_values[p.Key] = p.Value; }
    }

    public class Material : Object
    {
        private readonly PropertyValues m_props = new PropertyValues();
        private readonly HashSet<string> m_keywords = new HashSet<string>();
        public Material(Shader shader) { this.shader = shader; name = shader?.name ?? ""; }
        public Material(Material source)
        {
            shader = source.shader; name = source.name; renderQueue = source.renderQueue;
            foreach (var p in source.m_props.m_values) m_props.m_values[p.Key] = p.Value;
            m_keywords.UnionWith(source.m_keywords);
        }
        public Shader shader { get; set; }
        public int renderQueue { get; set; } = 2000;
        // A material answers for properties once they are set, or for the common ones every shader here has.
        public bool HasProperty(string n) => m_props.m_values.ContainsKey(n) || n == "_Color" || n == "_MainTex";
        public bool HasProperty(int id) => HasProperty(Shader.NameOf(id));
        public Color color { get => GetColor("_Color"); set => SetColor("_Color", value); }
        public Texture mainTexture { get => GetTexture("_MainTex"); set => SetTexture("_MainTex", value); }
        public void SetColor(string n, Color v) => m_props.SetColor(n, v);
        public void SetColor(int id, Color v) => m_props.SetColor(id, v);
        public Color GetColor(string n) => m_props.Get(n, n == "_Color" ? Color.white : Color.clear);
        public Color GetColor(int id) => GetColor(Shader.NameOf(id));
        public void SetFloat(string n, float v) => m_props.SetFloat(n, v);
        public void SetFloat(int id, float v) => m_props.SetFloat(id, v);
        public float GetFloat(string n) => m_props.GetFloat(n);
        public float GetFloat(int id) => m_props.GetFloat(id);
        public void SetInt(string n, int v) => m_props.SetInt(n, v);
        public int GetInt(string n) => m_props.GetInt(n);
        public void SetVector(string n, Vector4 v) => m_props.SetVector(n, v);
        public void SetVector(int id, Vector4 v) => m_props.SetVector(id, v);
        public Vector4 GetVector(string n) => m_props.GetVector(n);
        public void SetTexture(string n, Texture v) => m_props.SetTexture(n, v);
        public void SetTexture(int id, Texture v) => m_props.SetTexture(id, v);
        public Texture GetTexture(string n) => m_props.GetTexture(n);
        public Texture GetTexture(int id) => m_props.GetTexture(id);
        public void EnableKeyword(string k) => m_keywords.Add(k);
        public void EnableKeyword(in Rendering.LocalKeyword keyword) => m_keywords.Add(keyword.name);
        public void DisableKeyword(string k) => m_keywords.Remove(k);
        public bool IsKeywordEnabled(string k) => m_keywords.Contains(k);
    }

    public class Texture : Object
    {
        public int width { get; set; }
        public int height { get; set; }
    }

    public sealed class Texture2D : Texture
    {
        private Color[] m_pixels;
        public Texture2D(int width, int height) { this.width = width; this.height = height; m_pixels = new Color[width * height]; }
        /// <summary>
        /// The format and mipChain arguments are dropped; this stub keeps only the size and the
        /// pixels.
        /// </summary>
        public Texture2D(int width, int height, TextureFormat format, bool mipChain) : this(width, height) { }
        public void SetPixel(int x, int y, Color c) => m_pixels[y * width + x] = c;
        /// <summary>
        /// Unity clamps or repeats out-of-range coordinates according to the wrap mode; this stub
        /// indexes the array directly, so an x equal to the width reads the first pixel of the next
        /// row, and any index outside the array throws.
        /// </summary>
        public Color GetPixel(int x, int y) => m_pixels[y * width + x];
        public void SetPixels(Color[] colors) => m_pixels = (Color[])colors.Clone();
        public Color[] GetPixels() => (Color[])m_pixels.Clone();
        /// <summary>
        /// Unity uploads the pixels to the GPU here; this stub does nothing, since GetPixel already
        /// reads what SetPixel wrote.
        /// </summary>
        public void Apply() { }
        public FilterMode filterMode { get; set; }
        public TextureWrapMode wrapMode { get; set; }
    }
    public enum TextureFormat { RGBA32 = 4, ARGB32 = 5 }
    public enum FilterMode { Point, Bilinear, Trilinear }
    public enum TextureWrapMode { Repeat, Clamp }

    public sealed class Sprite : Object
    {
        public Texture2D texture { get; private set; }
        public Rect rect { get; private set; }
        public float pixelsPerUnit { get; private set; } = 100f;
        /// <summary>
        /// The pivot is ignored, while Unity's Sprite keeps it.
        /// </summary>
        public static Sprite Create(Texture2D texture, Rect rect, Vector2 pivot) => new Sprite { texture = texture, rect = rect, name = texture?.name ?? "" };
        public static Sprite Create(Texture2D texture, Rect rect, Vector2 pivot, float pixelsPerUnit) => new Sprite { texture = texture, rect = rect, pixelsPerUnit = pixelsPerUnit, name = texture?.name ?? "" };
    }

    public sealed class Mesh : Object
    {
        private Vector3[] m_vertices = new Vector3[0];
        /// <summary>
        /// Setting vertices recalculates the bounds in this stub, while Unity does that when
        /// triangles are assigned, so here the bounds follow the vertices in cases where Unity's
        /// would not.
        /// </summary>
        public Vector3[] vertices { get => (Vector3[])m_vertices.Clone(); set { m_vertices = (Vector3[])value.Clone(); RecalculateBounds(); } }
        public int[] triangles { get; set; } = new int[0];
        public Vector3[] normals { get; set; } = new Vector3[0];
        public Vector2[] uv { get; set; } = new Vector2[0];
        public int vertexCount => m_vertices.Length;
        public Bounds bounds { get; set; }
        public bool isReadable => true;
        public void RecalculateBounds()
        {
            if (m_vertices.Length == 0) { bounds = new Bounds(); return; }
            var b = new Bounds(m_vertices[0], Vector3.zero);
            foreach (var v in m_vertices) b.Encapsulate(v);
            bounds = b;
        }
        /// <summary>
        /// Empty here, so the normals stay as they were set; Unity computes them from the
        /// triangles.
        /// </summary>
        public void RecalculateNormals() { }
        public void Clear() { m_vertices = new Vector3[0]; triangles = new int[0]; normals = new Vector3[0]; uv = new Vector2[0]; bounds = new Bounds(); }
    }

    public class Renderer : Component
    {
        private MaterialPropertyBlock m_block = new MaterialPropertyBlock();
        private Material[] m_materials = new Material[0];
        public bool enabled { get; set; } = true;
        /// <summary>
        /// In Unity, isVisible means some camera sees the renderer; here it only checks that the
        /// renderer is enabled and its object is active.
        /// </summary>
        public bool isVisible => enabled && gameObject != null && gameObject.activeInHierarchy;
        public ShadowCastingMode shadowCastingMode { get; set; } = ShadowCastingMode.On;
        public bool receiveShadows { get; set; } = true;
        public Material sharedMaterial { get => m_materials.Length > 0 ? m_materials[0] : null; set => m_materials = value == null ? new Material[0] : new[] { value }; }
        public Material[] sharedMaterials { get => (Material[])m_materials.Clone(); set => m_materials = (Material[])value.Clone(); }
        public Material material
        {
            // Unity copies the shared material once and returns that same copy on later reads;
            // this stub makes a new copy on every read, so two reads give two different materials.
            get { if (m_materials.Length == 0) return null; return m_materials[0] = new Material(m_materials[0]); }
            set => sharedMaterial = value;
        }
        public Material[] materials
        {
            // As with material, each read copies every non-null slot again.
            get { for (int i = 0; i < m_materials.Length; i++) if (m_materials[i] != null) m_materials[i] = new Material(m_materials[i]); return (Material[])m_materials.Clone(); }
            set => sharedMaterials = value;
        }
        public void GetSharedMaterials(List<Material> result) { result.Clear(); result.AddRange(m_materials); }
        public void GetPropertyBlock(MaterialPropertyBlock properties) => m_block.CopyTo(properties);
        public void SetPropertyBlock(MaterialPropertyBlock properties) { if (properties == null) m_block.Clear(); else properties.CopyTo(m_block); }
        // One block per material slot.
        private Dictionary<int, MaterialPropertyBlock> m_slotBlocks = new Dictionary<int, MaterialPropertyBlock>();
        // A copy gets its own material list and blocks, copied from the original's.
        internal override Component CloneAlone()
        {
            var copy = (Renderer)base.CloneAlone();
            copy.m_materials = (Material[])m_materials.Clone();
            copy.m_block = new MaterialPropertyBlock(); m_block.CopyTo(copy.m_block);
            copy.m_slotBlocks = new Dictionary<int, MaterialPropertyBlock>();
            foreach (var p in m_slotBlocks) { var b = new MaterialPropertyBlock(); p.Value.CopyTo(b); copy.m_slotBlocks[p.Key] = b; }
            return copy;
        }
        public void GetPropertyBlock(MaterialPropertyBlock properties, int materialIndex) { if (m_slotBlocks.TryGetValue(materialIndex, out var b)) b.CopyTo(properties); else properties.Clear(); }
        public void SetPropertyBlock(MaterialPropertyBlock properties, int materialIndex)
        {
            if (properties == null) { m_slotBlocks.Remove(materialIndex); return; }
            if (!m_slotBlocks.TryGetValue(materialIndex, out var b)) m_slotBlocks[materialIndex] = b = new MaterialPropertyBlock();
            properties.CopyTo(b);
        }
        /// <summary>
        /// Unity gives the world box around the drawn geometry; this stub gives a zero-size box at
        /// the transform's position, or at the origin when there is no transform.
        /// </summary>
        public virtual Bounds bounds => new Bounds(transform != null ? transform.position : Vector3.zero, Vector3.zero);
        public Bounds localBounds { get; set; }
    }

    public class MeshFilter : Component
    {
        public Mesh sharedMesh { get; set; }
        public Mesh mesh { get => sharedMesh; set => sharedMesh = value; }
    }

    public class MeshRenderer : Renderer
    {
        public override Bounds bounds
        {
            get
            {
                var mesh = GetComponent<MeshFilter>()?.sharedMesh;
                if (mesh == null) return base.bounds;
                var b = mesh.bounds;
                var world = new Bounds(transform.TransformPoint(b.center), Vector3.zero);
                for (int i = 0; i < 8; i++)
                    world.Encapsulate(transform.TransformPoint(b.center + Vector3.Scale(b.extents, new Vector3((i & 1) == 0 ? -1 : 1, (i & 2) == 0 ? -1 : 1, (i & 4) == 0 ? -1 : 1))));
                return world;
            }
        }
    }

    public class SkinnedMeshRenderer : Renderer
    {
        public Mesh sharedMesh { get; set; }
        public Transform[] bones { get; set; } = new Transform[0];
        public Transform rootBone { get; set; }
        public bool updateWhenOffscreen { get; set; }
        private readonly Dictionary<int, float> m_blendWeights = new Dictionary<int, float>();
        public void SetBlendShapeWeight(int index, float value) => m_blendWeights[index] = value;
        /// <summary>
        /// Copies the unposed shared mesh, ignoring bones and blend shape weights, whereas Unity
        /// bakes the current pose.
        /// </summary>
        public void BakeMesh(Mesh mesh)
        {
            mesh.Clear();
            if (sharedMesh != null) { mesh.vertices = sharedMesh.vertices; mesh.triangles = sharedMesh.triangles; mesh.normals = sharedMesh.normals; mesh.uv = sharedMesh.uv; }
        }
    }

    public struct LOD
    {
        public float screenRelativeTransitionHeight;
        public Renderer[] renderers;
        public LOD(float screenRelativeTransitionHeight, Renderer[] renderers) { this.screenRelativeTransitionHeight = screenRelativeTransitionHeight; this.renderers = renderers; }
    }

    public class LODGroup : Component
    {
        private LOD[] m_lods = new LOD[0];
        public bool enabled { get; set; } = true;
        public int lodCount => m_lods.Length;
        public LOD[] GetLODs() => (LOD[])m_lods.Clone();
        public void SetLODs(LOD[] lods) => m_lods = (LOD[])lods.Clone();
        public void RecalculateBounds() { }
    }

    public class Light : Behaviour
    {
        public Color color { get; set; } = Color.white;
        public float intensity { get; set; } = 1f;
        public float range { get; set; } = 10f;
    }

    public class Camera : Behaviour
    {
        public static Camera main { get; set; }
        public float fieldOfView { get; set; } = 60f;
        public Vector3 WorldToScreenPoint(Vector3 p)
        {
            var local = transform.InverseTransformPoint(p);
            float f = Screen.height * 0.5f / (float)Math.Tan(fieldOfView * Math.PI / 360.0);
            // A point on or behind the camera plane gives (-1, -1, z) here, unlike Unity, which
            // still projects it.
            return local.z <= 0f ? new Vector3(-1f, -1f, local.z) : new Vector3(Screen.width * 0.5f + local.x / local.z * f, Screen.height * 0.5f + local.y / local.z * f, local.z);
        }
        public Vector3 WorldToViewportPoint(Vector3 p) { var s = WorldToScreenPoint(p); return new Vector3(s.x / Screen.width, s.y / Screen.height, s.z); }
    }

    public class GradientColorKey { public Color color; public float time; public GradientColorKey(Color color, float time) { this.color = color; this.time = time; } }
    public class GradientAlphaKey { public float alpha, time; public GradientAlphaKey(float alpha, float time) { this.alpha = alpha; this.time = time; } }
    public class Gradient
    {
        public GradientColorKey[] colorKeys { get; private set; } = new GradientColorKey[0];
        public GradientAlphaKey[] alphaKeys { get; private set; } = new GradientAlphaKey[0];
        public void SetKeys(GradientColorKey[] colorKeys, GradientAlphaKey[] alphaKeys) { this.colorKeys = colorKeys; this.alphaKeys = alphaKeys; }
    }
    public struct Keyframe { public float time, value; public Keyframe(float time, float value) { this.time = time; this.value = value; } }
    public class AnimationCurve
    {
        public Keyframe[] keys { get; set; }
        public AnimationCurve(params Keyframe[] keys) { this.keys = keys; }
    }
}

namespace UnityEngine.Rendering
{
    public enum ShadowCastingMode { Off, On, TwoSided, ShadowsOnly }
}

namespace UnityEngine.Rendering
{
    public enum ShaderPropertyType { Color, Vector, Float, Range, Texture, Int }

    // Every keyword name is taken as declared by the shader.
    public readonly struct LocalKeywordSpace
    {
        private readonly Shader m_shader;
        public LocalKeywordSpace(Shader shader) { m_shader = shader; }
        public LocalKeyword FindKeyword(string name) => new LocalKeyword(m_shader, name);
    }

    public readonly struct LocalKeyword
    {
        public LocalKeyword(Shader shader, string name) { this.name = name; isValid = shader != null && !string.IsNullOrEmpty(name); }
        public string name { get; }
        public bool isValid { get; }
    }
    public enum GraphicsDeviceType { Null = 4, Direct3D11 = 2, OpenGLCore = 17, Vulkan = 21, Metal = 16 }
}
