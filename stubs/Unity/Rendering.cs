// Stand-in for the Unity engine's rendering types as plain data holders: meshes, shaders, materials,
// textures, sprites, renderers, lights, line and trail renderers, particle systems, cameras, animators
// and colliders. Nothing is drawn; a render texture only holds the pixels Graphics.Blit copies into it,
// for Texture2D.ReadPixels to read back.
using System;
using System.Collections.Generic;
using System.Linq;

namespace UnityEngine.Rendering
{
    public enum ShadowCastingMode { Off, On, TwoSided, ShadowsOnly }
    public enum BlendMode { Zero = 0, One = 1, DstColor = 2, SrcColor = 3, OneMinusDstColor = 4, SrcAlpha = 5, OneMinusSrcColor = 6, DstAlpha = 7, OneMinusDstAlpha = 8, SrcAlphaSaturate = 9, OneMinusSrcAlpha = 10 }
    public enum CompareFunction { Disabled, Never, Less, Equal, LessEqual, Greater, NotEqual, GreaterEqual, Always }
    public enum CullMode { Off, Front, Back }
    public enum RenderQueue { Background = 1000, Geometry = 2000, AlphaTest = 2450, Transparent = 3000, Overlay = 4000 }
}

namespace UnityEngine
{
    using UnityEngine.Rendering;

    public class Mesh : Object
    {
        Vector3[] _vertices = new Vector3[0];
        public Vector3[] vertices { get => (Vector3[])_vertices.Clone(); set => _vertices = (Vector3[])value.Clone(); }
        public Vector3[] normals { get; set; } = new Vector3[0];
        public Vector2[] uv { get; set; } = new Vector2[0];
        public Color[] colors { get; set; } = new Color[0];
        public int[] triangles { get; set; } = new int[0];
        public Matrix4x4[] bindposes { get; set; } = new Matrix4x4[0];
        public Bounds bounds { get; set; }
        public int vertexCount => _vertices.Length;
        public int subMeshCount { get; set; } = 1;
        public void SetVertices(List<Vector3> v) => _vertices = v.ToArray();
        public void SetNormals(List<Vector3> n) => normals = n.ToArray();
        /// <summary>
        /// Only channel 0 is stored and other channels are dropped, unlike Unity, which keeps UVs
        /// for each of its channels.
        /// </summary>
        public void SetUVs(int channel, List<Vector2> uvs) { if (channel == 0) uv = uvs.ToArray(); }
        public void SetColors(List<Color> c) => colors = c.ToArray();
        /// <summary>
        /// The submesh index is ignored and the one triangle array is replaced, unlike Unity, which
        /// sets the indices of the given submesh only.
        /// </summary>
        public void SetTriangles(List<int> t, int submesh) => triangles = t.ToArray();
        public void SetTriangles(int[] t, int submesh) => triangles = (int[])t.Clone();
        public void Clear() { _vertices = new Vector3[0]; normals = new Vector3[0]; uv = new Vector2[0]; triangles = new int[0]; colors = new Color[0]; }
        public void RecalculateNormals()
        {
            var n = new Vector3[_vertices.Length];
            for (int i = 0; i + 2 < triangles.Length; i += 3)
            {
                int a = triangles[i], b = triangles[i + 1], c = triangles[i + 2];
                var f = Vector3.Cross(_vertices[b] - _vertices[a], _vertices[c] - _vertices[a]);
                n[a] += f; n[b] += f; n[c] += f;
            }
            normals = n.Select(v => v.normalized).ToArray();
        }
        public void RecalculateBounds()
        {
            if (_vertices.Length == 0) { bounds = new Bounds(Vector3.zero, Vector3.zero); return; }
            Vector3 min = _vertices[0], max = _vertices[0];
            foreach (var v in _vertices) { min = Vector3.Min(min, v); max = Vector3.Max(max, v); }
            bounds = new Bounds((min + max) / 2, max - min);
        }
        public void RecalculateTangents() { }
        public void MarkDynamic() { }
        /// <summary>
        /// This does nothing, so the mesh stays readable, unlike Unity, where passing true frees
        /// the CPU copy of the mesh data.
        /// </summary>
        public void UploadMeshData(bool markNoLongerReadable) { }
    }

    public struct Bounds
    {
        public Vector3 center, size;
        public Bounds(Vector3 center, Vector3 size) { this.center = center; this.size = size; }
        public Vector3 extents => size / 2;
        public Vector3 min => center - extents;
        public Vector3 max => center + extents;
        public void Encapsulate(Vector3 p) { var mn = Vector3.Min(min, p); var mx = Vector3.Max(max, p); center = (mn + mx) / 2; size = mx - mn; }
    }

    public class Shader : Object
    {
        static readonly Dictionary<string, Shader> Known = new Dictionary<string, Shader>();
        static readonly List<string> Ids = new List<string>();

        /// <summary>The properties the shader declares (Material.HasProperty reads them).</summary>
        public readonly HashSet<string> Properties = new HashSet<string> { "_Color", "_MainTex", "_EmissionColor", "_TintColor", "_Glossiness", "_Metallic", "_Cutoff", "_SrcBlend", "_DstBlend", "_ZWrite", "_Mode", "_InvFade", "_BaseColor", "_BaseMap" };

        public static Shader Find(string name)
        {
            // Any name gives a shader, made and cached on first use, unlike Unity, which returns
            // null for a shader it cannot find.
            if (!Known.TryGetValue(name, out var s)) Known[name] = s = new Shader { name = name, hideFlags = HideFlags.DontUnloadUnusedAsset };
            return s;
        }
        public static int PropertyToID(string name)
        {
            int i = Ids.IndexOf(name);
            if (i < 0) { Ids.Add(name); i = Ids.Count - 1; }
            return i;
        }
        internal static string NameOf(int id) => id >= 0 && id < Ids.Count ? Ids[id] : "#" + id;
        public int renderQueue { get; set; } = 2000;
    }

    public class Material : Object
    {
        internal readonly Dictionary<string, object> values = new Dictionary<string, object>();
        readonly HashSet<string> _keywords = new HashSet<string>();

        public Material(Shader shader) { this.shader = shader; name = shader != null ? shader.name : ""; }
        public Material(Material source)
        {
            shader = source.shader; name = source.name; renderQueue = source.renderQueue;
            foreach (var kv in source.values) values[kv.Key] = kv.Value;
            foreach (var k in source._keywords) _keywords.Add(k);
        }
        internal Material() { }

        public Shader shader { get; set; }
        public int renderQueue { get; set; } = -1;
        public Color color { get => GetColor("_Color"); set => SetColor("_Color", value); }
        public Texture mainTexture { get => GetTexture("_MainTex"); set => SetTexture("_MainTex", value); }
        public Vector2 mainTextureScale { get; set; } = Vector2.one;
        public Vector2 mainTextureOffset { get; set; }
        public bool enableInstancing { get; set; }
        public string[] shaderKeywords { get => _keywords.ToArray(); set { _keywords.Clear(); foreach (var k in value) _keywords.Add(k); } }

        public bool HasProperty(string n) => values.ContainsKey(n) || (shader != null && shader.Properties.Contains(n));
        public bool HasProperty(int id) => HasProperty(Shader.NameOf(id));
        public void SetColor(string n, Color c) => values[n] = c;
        public void SetColor(int id, Color c) => SetColor(Shader.NameOf(id), c);
        public Color GetColor(string n) => values.TryGetValue(n, out var v) && v is Color c ? c : Color.white;
        public Color GetColor(int id) => GetColor(Shader.NameOf(id));
        public void SetFloat(string n, float f) => values[n] = f;
        public void SetFloat(int id, float f) => SetFloat(Shader.NameOf(id), f);
        public float GetFloat(string n) => values.TryGetValue(n, out var v) && v is float f ? f : 0f;
        public float GetFloat(int id) => GetFloat(Shader.NameOf(id));
        public void SetInt(string n, int i) => values[n] = (float)i;
        public void SetInt(int id, int i) => SetInt(Shader.NameOf(id), i);
        public int GetInt(string n) => (int)GetFloat(n);
        public void SetTexture(string n, Texture t) => values[n] = t;
        public void SetTexture(int id, Texture t) => SetTexture(Shader.NameOf(id), t);
        public Texture GetTexture(string n) => values.TryGetValue(n, out var v) ? v as Texture : null;
        public Texture GetTexture(int id) => GetTexture(Shader.NameOf(id));
        public void SetVector(string n, Vector4 v) => values[n] = v;
        public void SetVector(int id, Vector4 v) => SetVector(Shader.NameOf(id), v);
        public void SetTextureScale(string n, Vector2 s) { if (n == "_MainTex") mainTextureScale = s; }
        public void SetTextureOffset(string n, Vector2 o) { if (n == "_MainTex") mainTextureOffset = o; }
        public void EnableKeyword(string k) => _keywords.Add(k);
        public void DisableKeyword(string k) => _keywords.Remove(k);
        public bool IsKeywordEnabled(string k) => _keywords.Contains(k);
        /// <summary>
        /// The tag is ignored, unlike Unity, which stores the override tag on the material.
        /// </summary>
        public void SetOverrideTag(string tag, string value) { }
    }

    public sealed class MaterialPropertyBlock
    {
        internal readonly Dictionary<string, object> values = new Dictionary<string, object>();
        public void SetColor(string n, Color c) => values[n] = c;
        public void SetColor(int id, Color c) => SetColor(Shader.NameOf(id), c);
        public void SetFloat(string n, float f) => values[n] = f;
        public void SetFloat(int id, float f) => SetFloat(Shader.NameOf(id), f);
        public void SetTexture(string n, Texture t) => values[n] = t;
        public void SetTexture(int id, Texture t) => SetTexture(Shader.NameOf(id), t);
        public void SetVector(int id, Vector4 v) => values[Shader.NameOf(id)] = v;
        public Color GetColor(int id) => values.TryGetValue(Shader.NameOf(id), out var v) && v is Color c ? c : default;
        public Texture GetTexture(int id) => values.TryGetValue(Shader.NameOf(id), out var v) ? v as Texture : null;
        public void Clear() => values.Clear();
        public bool isEmpty => values.Count == 0;
    }

    public enum TextureFormat { Alpha8 = 1, RGB24 = 3, RGBA32 = 4, ARGB32 = 5 }
    public enum TextureWrapMode { Repeat, Clamp, Mirror, MirrorOnce }
    public enum FilterMode { Point, Bilinear, Trilinear }

    public class Texture : Object
    {
        public virtual int width { get; set; }
        public virtual int height { get; set; }
        public TextureWrapMode wrapMode { get; set; }
        public FilterMode filterMode { get; set; } = FilterMode.Bilinear;
        public int anisoLevel { get; set; }
    }

    public class Texture2D : Texture
    {
        Color[] _pixels;
        public Texture2D(int width, int height) : this(width, height, TextureFormat.RGBA32, true) { }
        public Texture2D(int width, int height, TextureFormat format, bool mipChain) : this(width, height, format, mipChain, false) { }
        public Texture2D(int width, int height, TextureFormat format, bool mipChain, bool linear)
        {
            this.width = width; this.height = height; this.format = format;
            _pixels = new Color[width * height];
        }
        public TextureFormat format { get; }
        public bool isReadable { get; internal set; } = true;
        /// <summary>
        /// Coordinates are always clamped to the edge, whatever wrapMode is set, unlike Unity,
        /// where a Repeat texture wraps them.
        /// </summary>
        public Color GetPixel(int x, int y) => _pixels[Mathf.Clamp(y, 0, height - 1) * width + Mathf.Clamp(x, 0, width - 1)];
        /// <summary>
        /// This samples the nearest pixel without filtering between neighbours, unlike Unity, which
        /// blends the four surrounding pixels.
        /// </summary>
        public Color GetPixelBilinear(float u, float v) => GetPixel(Mathf.FloorToInt(u * width), Mathf.FloorToInt(v * height));
        public void SetPixel(int x, int y, Color c) { if (x >= 0 && y >= 0 && x < width && y < height) _pixels[y * width + x] = c; }
        public Color[] GetPixels() => (Color[])_pixels.Clone();
        public Color32[] GetPixels32() => _pixels.Select(c => (Color32)c).ToArray();
        public void SetPixels(Color[] colors) => _pixels = (Color[])colors.Clone();
        public void SetPixels32(Color32[] colors) => _pixels = colors.Select(c => (Color)c).ToArray();
        public void Apply() { }
        public void Apply(bool updateMipmaps, bool makeNoLongerReadable = false) { if (makeNoLongerReadable) isReadable = false; }
        /// <summary>
        /// This always fails and leaves the texture unchanged, unlike Unity, which decodes PNG or
        /// JPG bytes into the texture and returns true.
        /// </summary>
        public bool LoadImage(byte[] data) => false;
        /// <summary>Copies a block of RenderTexture.active's pixels into this texture.</summary>
        public void ReadPixels(Rect source, int destX, int destY)
        {
            var rt = RenderTexture.active;
            if (rt == null) return;
            for (int y = 0; y < (int)source.height; y++)
                for (int x = 0; x < (int)source.width; x++)
                    SetPixel(destX + x, destY + y, rt.pixels[Mathf.Clamp((int)source.y + y, 0, rt.height - 1) * rt.width + Mathf.Clamp((int)source.x + x, 0, rt.width - 1)]);
        }
    }

    public sealed class RenderTexture : Texture
    {
        internal readonly Color[] pixels;
        public RenderTexture(int width, int height, int depth) { this.width = width; this.height = height; pixels = new Color[width * height]; }
        public static RenderTexture active { get; set; }
        public static RenderTexture GetTemporary(int width, int height, int depthBuffer = 0) => new RenderTexture(width, height, depthBuffer);
        public static void ReleaseTemporary(RenderTexture temp) => DestroyImmediate(temp);
    }

    public static class Graphics
    {
        /// <summary>Draws a texture into a render texture, stretched to its size (nearest pixel).</summary>
        public static void Blit(Texture source, RenderTexture dest)
        {
            // Only Texture2D sources are copied, with no shader pass, unlike Unity, which blits
            // any texture through a material.
            if (!(source is Texture2D src) || dest == null) return;
            for (int y = 0; y < dest.height; y++)
                for (int x = 0; x < dest.width; x++)
                    dest.pixels[y * dest.width + x] = src.GetPixel(x * src.width / dest.width, y * src.height / dest.height);
        }
    }

    public struct Rect
    {
        public float x, y, width, height;
        public Rect(float x, float y, float width, float height) { this.x = x; this.y = y; this.width = width; this.height = height; }
        public Vector2 size => new Vector2(width, height);
        public Vector2 position => new Vector2(x, y);
    }

    public sealed class Sprite : Object
    {
        public Texture2D texture { get; private set; }
        public Rect rect { get; private set; }
        public Rect textureRect => rect;
        public Vector2 pivot { get; private set; }
        public float pixelsPerUnit { get; private set; } = 100f;
        public static Sprite Create(Texture2D texture, Rect rect, Vector2 pivot) => Create(texture, rect, pivot, 100f);
        public static Sprite Create(Texture2D texture, Rect rect, Vector2 pivot, float pixelsPerUnit) =>
            new Sprite { texture = texture, rect = rect, pivot = pivot, pixelsPerUnit = pixelsPerUnit, name = texture != null ? texture.name : "" };
    }

    public class Renderer : Component
    {
        Material[] _materials = new Material[0];
        MaterialPropertyBlock _block;
        public bool enabled { get; set; } = true;
        public bool forceRenderingOff { get; set; }
        public bool isVisible => enabled && !forceRenderingOff && gameObject.activeInHierarchy;
        public ShadowCastingMode shadowCastingMode { get; set; } = ShadowCastingMode.On;
        public bool receiveShadows { get; set; } = true;
        public int sortingOrder { get; set; }
        public Bounds bounds { get; set; }
        public Material sharedMaterial { get => _materials.Length > 0 ? _materials[0] : null; set => _materials = new[] { value }; }
        public Material[] sharedMaterials { get => (Material[])_materials.Clone(); set => _materials = (Material[])value.Clone(); }
        // Unity hands out per-renderer copies on first access of .material.
        public Material material
        {
            get
            {
                if (_materials.Length == 0 || _materials[0] == null) return null;
                if (!_owned.Contains(_materials[0])) { _materials[0] = new Material(_materials[0]) { name = _materials[0].name + " (Instance)" }; _owned.Add(_materials[0]); }
                return _materials[0];
            }
            set => sharedMaterial = value;
        }
        public Material[] materials
        {
            get
            {
                for (int i = 0; i < _materials.Length; i++)
                    if (_materials[i] != null && !_owned.Contains(_materials[i])) { _materials[i] = new Material(_materials[i]) { name = _materials[i].name + " (Instance)" }; _owned.Add(_materials[i]); }
                return (Material[])_materials.Clone();
            }
            set => sharedMaterials = value;
        }
        readonly HashSet<Material> _owned = new HashSet<Material>();
        public void SetPropertyBlock(MaterialPropertyBlock block)
        {
            _block = new MaterialPropertyBlock();
            if (block != null) foreach (var kv in block.values) _block.values[kv.Key] = kv.Value;
        }
        public void GetPropertyBlock(MaterialPropertyBlock block)
        {
            block.values.Clear();
            if (_block != null) foreach (var kv in _block.values) block.values[kv.Key] = kv.Value;
        }
        public bool HasPropertyBlock() => _block != null && !_block.isEmpty;
    }

    public sealed class MeshFilter : Component
    {
        Mesh _mesh;
        public Mesh sharedMesh { get => _mesh; set => _mesh = value; }
        /// <summary>
        /// This returns the same shared mesh, unlike Unity, which gives each filter its own copy of
        /// the mesh the first time this is read.
        /// </summary>
        public Mesh mesh { get => _mesh; set => _mesh = value; }
    }

    public sealed class MeshRenderer : Renderer { }

    public sealed class SkinnedMeshRenderer : Renderer
    {
        public Mesh sharedMesh { get; set; }
        public Transform[] bones { get; set; } = new Transform[0];
        public Transform rootBone { get; set; }
        public bool updateWhenOffscreen { get; set; }
    }

    public enum LineAlignment { View, TransformZ }
    public enum LineTextureMode { Stretch, Tile, DistributePerSegment, RepeatPerSegment }

    public sealed class LineRenderer : Renderer
    {
        Vector3[] _points = new Vector3[2];
        public int positionCount { get => _points.Length; set => Array.Resize(ref _points, Math.Max(0, value)); }
        public bool useWorldSpace { get; set; } = true;
        public bool loop { get; set; }
        public float widthMultiplier { get; set; } = 1f;
        public float startWidth { get; set; } = 1f;
        public float endWidth { get; set; } = 1f;
        public AnimationCurve widthCurve { get; set; } = new AnimationCurve();
        public Color startColor { get; set; } = Color.white;
        public Color endColor { get; set; } = Color.white;
        public Gradient colorGradient { get; set; } = new Gradient();
        public int numCapVertices { get; set; }
        public int numCornerVertices { get; set; }
        public LineAlignment alignment { get; set; }
        public LineTextureMode textureMode { get; set; }
        public void SetPosition(int i, Vector3 p) => _points[i] = p;
        public Vector3 GetPosition(int i) => _points[i];
        public void SetPositions(Vector3[] ps) { positionCount = ps.Length; Array.Copy(ps, _points, ps.Length); }
    }

    public sealed class TrailRenderer : Renderer
    {
        public bool emitting { get; set; } = true;
        public float time { get; set; } = 5f;
        public float widthMultiplier { get; set; } = 1f;
        public float startWidth { get; set; } = 1f;
        public float endWidth { get; set; }
        public Color startColor { get; set; } = Color.white;
        public Color endColor { get; set; } = Color.white;
        public float minVertexDistance { get; set; } = 0.1f;
        public void Clear() { }
    }

    public sealed class AnimationCurve
    {
        public Keyframe[] keys { get; set; } = new Keyframe[0];
        public AnimationCurve(params Keyframe[] keys) { this.keys = keys; }
        public static AnimationCurve Linear(float t0, float v0, float t1, float v1) => new AnimationCurve(new Keyframe(t0, v0), new Keyframe(t1, v1));
        public static AnimationCurve Constant(float t0, float t1, float v) => new AnimationCurve(new Keyframe(t0, v), new Keyframe(t1, v));
        public float Evaluate(float t)
        {
            if (keys.Length == 0) return 0f;
            if (t <= keys[0].time) return keys[0].value;
            for (int i = 1; i < keys.Length; i++)
                if (t <= keys[i].time) return Mathf.Lerp(keys[i - 1].value, keys[i].value, Mathf.InverseLerp(keys[i - 1].time, keys[i].time, t));
            return keys[keys.Length - 1].value;
        }
        public int AddKey(float t, float v) { keys = keys.Concat(new[] { new Keyframe(t, v) }).OrderBy(k => k.time).ToArray(); return Array.FindIndex(keys, k => k.time == t); }
    }

    public struct Keyframe
    {
        public float time, value;
        public Keyframe(float time, float value) { this.time = time; this.value = value; }
    }

    public sealed class Gradient
    {
        public GradientColorKey[] colorKeys { get; set; } = { new GradientColorKey(Color.white, 0), new GradientColorKey(Color.white, 1) };
        public GradientAlphaKey[] alphaKeys { get; set; } = { new GradientAlphaKey(1, 0), new GradientAlphaKey(1, 1) };
        public void SetKeys(GradientColorKey[] c, GradientAlphaKey[] a) { colorKeys = c; alphaKeys = a; }
        public Color Evaluate(float t)
        {
            Color c = colorKeys.Length > 0 ? colorKeys[0].color : Color.white;
            for (int i = 1; i < colorKeys.Length; i++)
                if (t >= colorKeys[i - 1].time) c = Color.Lerp(colorKeys[i - 1].color, colorKeys[i].color, Mathf.InverseLerp(colorKeys[i - 1].time, colorKeys[i].time, t));
            float a = alphaKeys.Length > 0 ? alphaKeys[0].alpha : 1f;
            for (int i = 1; i < alphaKeys.Length; i++)
                if (t >= alphaKeys[i - 1].time) a = Mathf.Lerp(alphaKeys[i - 1].alpha, alphaKeys[i].alpha, Mathf.InverseLerp(alphaKeys[i - 1].time, alphaKeys[i].time, t));
            c.a = a;
            return c;
        }
    }
    public struct GradientColorKey { public Color color; public float time; public GradientColorKey(Color c, float t) { color = c; time = t; } }
    public struct GradientAlphaKey { public float alpha, time; public GradientAlphaKey(float a, float t) { alpha = a; time = t; } }

    public enum LightType { Spot, Directional, Point, Area }
    public enum LightShadows { None, Hard, Soft }
    public enum LightRenderMode { Auto, ForcePixel, ForceVertex }

    public sealed class Light : Behaviour
    {
        public LightType type { get; set; } = LightType.Point;
        public Color color { get; set; } = Color.white;
        public float intensity { get; set; } = 1f;
        public float range { get; set; } = 10f;
        public float spotAngle { get; set; } = 30f;
        public LightShadows shadows { get; set; }
        public LightRenderMode renderMode { get; set; }
        public float bounceIntensity { get; set; } = 1f;
        public int cullingMask { get; set; } = -1;
    }

    public sealed class Camera : Behaviour
    {
        public static Camera main => FindObjectsOfType<Camera>().FirstOrDefault(c => c.CompareTag("MainCamera"));
        public float fieldOfView { get; set; } = 60f;
        public bool orthographic { get; set; }
        public float orthographicSize { get; set; } = 5f;
        public int cullingMask { get; set; } = -1;
        /// <summary>
        /// Points are returned unchanged with no projection, unlike Unity, which maps world space
        /// to pixel or viewport coordinates through the camera.
        /// </summary>
        public Vector3 WorldToScreenPoint(Vector3 p) => p;
        public Vector3 WorldToViewportPoint(Vector3 p) => p;
    }

    public sealed class Animator : Behaviour
    {
        public float speed { get; set; } = 1f;
        /// <summary>
        /// These animator calls do nothing and bone lookup always gives null, unlike Unity, which
        /// drives the state machine and returns the bone of a humanoid rig.
        /// </summary>
        public void SetTrigger(string name) { }
        public void SetBool(string name, bool v) { }
        public void SetFloat(string name, float v) { }
        public void Play(string state) { }
        public Transform GetBoneTransform(HumanBodyBones bone) => null;
    }
    public enum HumanBodyBones { Hips, Spine, Chest, Neck, Head, LeftHand, RightHand }

    public class Collider : Component
    {
        public bool enabled { get; set; } = true;
        public bool isTrigger { get; set; }
    }
    public sealed class BoxCollider : Collider { public Vector3 size { get; set; } = Vector3.one; public Vector3 center { get; set; } }
    public sealed class SphereCollider : Collider { public float radius { get; set; } = 0.5f; }
    public sealed class CapsuleCollider : Collider { }
    public sealed class MeshCollider : Collider { public Mesh sharedMesh { get; set; } }
    public sealed class Rigidbody : Component { public bool isKinematic { get; set; } public bool useGravity { get; set; } = true; public Vector3 velocity { get; set; } }
}
