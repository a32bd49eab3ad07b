/*
 * Stand-in for the visual part of the UnityEngine assemblies (CoreModule, AnimationModule,
 * ImageConversionModule): materials, shaders, textures, sprites, meshes, renderers, lights,
 * line and trail renderers, cameras and legacy animation. It holds only what the mod calls.
 * Nothing renders: every part keeps what is set on it and returns it. Real work is done only
 * where a caller reads a result back: PNG decoding (handed to StbImageSharp), pixels, mesh
 * normals and bounds, skinning in BakeMesh, and sampling legacy clips onto transforms.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using UnityEngine.Rendering;

namespace UnityEngine
{
    public enum TextureFormat { RGBA32 = 4 }
    public enum FilterMode { Point, Bilinear, Trilinear }
    public enum TextureWrapMode { Repeat, Clamp }
    public enum WrapMode { Default = 0, Loop = 2, ClampForever = 8 }
    public enum LightType { Point = 2 }
    public enum LightShadows { None }
    public enum SkinQuality { Auto = 0, Bone2 = 2 }
    public enum LineTextureMode { Stretch, Tile }
    public enum LineAlignment { View }
    public enum AnimationCullingType { AlwaysAnimate }

    /// <summary>A shader known by name only. It declares each property the first time a material
    /// using it sets one, so property queries answer from what was really set.</summary>
    public class Shader : Object
    {
        static readonly Dictionary<string, Shader> byName = new Dictionary<string, Shader>();
        static readonly Dictionary<string, int> ids = new Dictionary<string, int>();
        static readonly List<string> idNames = new List<string>();
        readonly List<string> props = new List<string>();
        readonly List<ShaderPropertyType> types = new List<ShaderPropertyType>();

        /// <summary>The stand-in engine holds every shader by name; one object per name.</summary>
        public static Shader Find(string name)
        {
            if (string.IsNullOrEmpty(name)) return null;
            if (!byName.TryGetValue(name, out var s) || s == null) byName[name] = s = new Shader { name = name };
            return s;
        }

        public static int PropertyToID(string name)
        {
            if (!ids.TryGetValue(name, out int id)) { ids[name] = id = idNames.Count; idNames.Add(name); }
            return id;
        }

        internal static string NameOf(int id) => id >= 0 && id < idNames.Count ? idNames[id] : "";

        internal void Declare(string name, ShaderPropertyType type)
        {
            if (!props.Contains(name)) { props.Add(name); types.Add(type); }
        }

        internal bool Declares(string name) => props.Contains(name);
        public int GetPropertyCount() => props.Count;
        public string GetPropertyName(int index) => props[index];
        public ShaderPropertyType GetPropertyType(int index) => types[index];
    }

    /// <summary>Keeps every property, keyword and queue set on it.</summary>
    public class Material : Object
    {
        Shader shaderRef;
        readonly Dictionary<string, object> values = new Dictionary<string, object>();
        readonly HashSet<string> keywords = new HashSet<string>();

        public Material(Shader shader) { shaderRef = shader; }

        public Material(Material source)
        {
            shaderRef = source.shaderRef; name = source.name; renderQueue = source.renderQueue;
            foreach (var kv in source.values) values[kv.Key] = kv.Value;
            keywords.UnionWith(source.keywords);
        }

        public Shader shader { get => shaderRef; set => shaderRef = value; }
        public int renderQueue { get; set; } = 2000;
        public Color color { get => GetColor("_Color"); set => SetColor("_Color", value); }
        public Texture mainTexture { get => GetTexture("_MainTex"); set => SetTexture("_MainTex", value); }
        public Vector2 mainTextureScale { get { var st = ST("_MainTex"); return new Vector2(st.x, st.y); } set => SetTextureScale("_MainTex", value); }
        public Vector2 mainTextureOffset { get { var st = ST("_MainTex"); return new Vector2(st.z, st.w); } set { var st = ST("_MainTex"); st.z = value.x; st.w = value.y; values["_MainTex_ST"] = st; } }

        void Set(string prop, object value, ShaderPropertyType type)
        {
            values[prop] = value;
            if (shaderRef) shaderRef.Declare(prop, type);
        }

        T Get<T>(string prop, T fallback) => values.TryGetValue(prop, out var v) && v is T t ? t : fallback;

        public bool HasProperty(string prop) => values.ContainsKey(prop) || (shaderRef && shaderRef.Declares(prop));
        public void SetFloat(string prop, float value) => Set(prop, value, ShaderPropertyType.Float);
        public float GetFloat(string prop) => Get(prop, 0f);
        public void SetInt(string prop, int value) => Set(prop, (float)value, ShaderPropertyType.Int);
        public void SetColor(string prop, Color value) => Set(prop, value, ShaderPropertyType.Color);
        public Color GetColor(string prop) => Get(prop, default(Color));
        public void SetVector(string prop, Vector4 value) => Set(prop, value, ShaderPropertyType.Vector);
        public void SetTexture(string prop, Texture value) => Set(prop, value, ShaderPropertyType.Texture);
        public Texture GetTexture(string prop) => Get<Texture>(prop, null);

        /// <summary>Scale and offset live together in the texture's "_ST" vector, as in the engine.</summary>
        Vector4 ST(string prop) => Get(prop + "_ST", new Vector4(1f, 1f, 0f, 0f));
        public void SetTextureScale(string prop, Vector2 scale) { var st = ST(prop); st.x = scale.x; st.y = scale.y; values[prop + "_ST"] = st; }

        public void EnableKeyword(string keyword) => keywords.Add(keyword);
        public void DisableKeyword(string keyword) => keywords.Remove(keyword);
    }

    /// <summary>Per-renderer property overrides, kept as set.</summary>
    public class MaterialPropertyBlock
    {
        internal readonly Dictionary<string, object> values = new Dictionary<string, object>();
        public void SetFloat(int id, float value) => values[Shader.NameOf(id)] = value;
    }

    public class Texture : Object
    {
        internal int w, h;
        TextureWrapMode wrapU, wrapV;
        public int width => w;
        public int height => h;
        public TextureWrapMode wrapMode { get => wrapU; set { wrapU = value; wrapV = value; } }
        public TextureWrapMode wrapModeU { get => wrapU; set => wrapU = value; }
        public TextureWrapMode wrapModeV { get => wrapV; set => wrapV = value; }
        public FilterMode filterMode { get; set; } = FilterMode.Bilinear;
        public int anisoLevel { get; set; } = 1;
        public float mipMapBias { get; set; }
    }

    /// <summary>A texture whose pixels are really held: bottom row first, as in the engine.</summary>
    public class Texture2D : Texture
    {
        internal Color[] pixels;
        static Texture2D white;

        public Texture2D(int width, int height) : this(width, height, TextureFormat.RGBA32, true) { }
        public Texture2D(int width, int height, TextureFormat textureFormat, bool mipChain) : this(width, height, textureFormat, mipChain, false) { }
        public Texture2D(int width, int height, TextureFormat textureFormat, bool mipChain, bool linear)
        {
            w = width; h = height;
            pixels = new Color[width * height];
        }

        /// <summary>4x4 white, made once, as the engine's built-in.</summary>
        public static Texture2D whiteTexture
        {
            get
            {
                if (!white)
                {
                    white = new Texture2D(4, 4) { name = "UnityWhite" };
                    for (int i = 0; i < white.pixels.Length; i++) white.pixels[i] = Color.white;
                }
                return white;
            }
        }

        internal void Load(int width, int height, Color[] px) { w = width; h = height; pixels = px; }

        int Wrap(int i, int n, TextureWrapMode mode)
        {
            if (mode == TextureWrapMode.Repeat) return ((i % n) + n) % n;
            return i < 0 ? 0 : i >= n ? n - 1 : i;
        }

        public void SetPixel(int x, int y, Color color) => pixels[Wrap(y, h, wrapModeV) * w + Wrap(x, w, wrapModeU)] = color;
        public Color GetPixel(int x, int y) => pixels[Wrap(y, h, wrapModeV) * w + Wrap(x, w, wrapModeU)];
        public void SetPixels(Color[] colors) => Array.Copy(colors, pixels, pixels.Length);
        public Color[] GetPixels() => (Color[])pixels.Clone();

        /// <summary>Nothing to upload: the pixels are already where GetPixels reads them.</summary>
        public void Apply() { }
        public void Apply(bool updateMipmaps) { }
        public void Apply(bool updateMipmaps, bool makeNoLongerReadable) { }
    }

    /// <summary>PNG (and the other formats stb decodes) into a texture's pixels, through the
    /// served StbImageSharp package.</summary>
    public static class ImageConversion
    {
        public static bool LoadImage(this Texture2D tex, byte[] data) => LoadImage(tex, data, false);

        public static bool LoadImage(this Texture2D tex, byte[] data, bool markNonReadable)
        {
            if (tex == null || data == null || data.Length == 0) return false;
            StbImageSharp.ImageResult img;
            try { img = StbImageSharp.ImageResult.FromMemory(data, StbImageSharp.ColorComponents.RedGreenBlueAlpha); }
            catch (Exception) { return false; }
            // stb gives the top row first; the engine's textures start at the bottom row.
            var px = new Color[img.Width * img.Height];
            for (int y = 0; y < img.Height; y++)
                for (int x = 0; x < img.Width; x++)
                {
                    int s = ((img.Height - 1 - y) * img.Width + x) * 4;
                    px[y * img.Width + x] = new Color(img.Data[s] / 255f, img.Data[s + 1] / 255f, img.Data[s + 2] / 255f, img.Data[s + 3] / 255f);
                }
            tex.Load(img.Width, img.Height, px);
            return true;
        }
    }

    public class Sprite : Object
    {
        public Texture2D texture { get; private set; }

        /// <summary>Only the texture is kept: nothing draws the sprite's rectangle.</summary>
        public static Sprite Create(Texture2D texture, Rect rect, Vector2 pivot) => new Sprite { texture = texture };
    }

    public struct BoneWeight
    {
        public int boneIndex0, boneIndex1, boneIndex2, boneIndex3;
        public float weight0, weight1, weight2, weight3;
    }

    /// <summary>Mesh data; every array property hands out a copy, as the engine does.</summary>
    public class Mesh : Object
    {
        Vector3[] verts = new Vector3[0], norms = new Vector3[0];
        Vector2[] uvs = new Vector2[0];
        Color[] cols = new Color[0];
        BoneWeight[] weights = new BoneWeight[0];
        Matrix4x4[] binds = new Matrix4x4[0];
        internal int[][] subs = { new int[0] };

        public IndexFormat indexFormat { get; set; }
        public Bounds bounds { get; set; }
        public int vertexCount => verts.Length;

        public Vector3[] vertices { get => (Vector3[])verts.Clone(); set => verts = (Vector3[])value.Clone(); }
        public Vector3[] normals { get => (Vector3[])norms.Clone(); set => norms = (Vector3[])value.Clone(); }
        public Vector2[] uv { get => (Vector2[])uvs.Clone(); set => uvs = (Vector2[])value.Clone(); }
        public Color[] colors { get => (Color[])cols.Clone(); set => cols = (Color[])value.Clone(); }
        public BoneWeight[] boneWeights { get => (BoneWeight[])weights.Clone(); set => weights = (BoneWeight[])value.Clone(); }
        public Matrix4x4[] bindposes { get => (Matrix4x4[])binds.Clone(); set => binds = (Matrix4x4[])value.Clone(); }

        /// <summary>All sub-meshes' indices in order; setting it leaves one sub-mesh.</summary>
        public int[] triangles
        {
            get { var all = new List<int>(); foreach (var s in subs) all.AddRange(s); return all.ToArray(); }
            set => subs = new[] { (int[])value.Clone() };
        }

        public int subMeshCount
        {
            get => subs.Length;
            set { var n = new int[Math.Max(1, value)][]; for (int i = 0; i < n.Length; i++) n[i] = i < subs.Length ? subs[i] : new int[0]; subs = n; }
        }

        public void Clear()
        {
            verts = new Vector3[0]; norms = new Vector3[0]; uvs = new Vector2[0]; cols = new Color[0];
            weights = new BoneWeight[0]; binds = new Matrix4x4[0]; subs = new int[subs.Length][];
            for (int i = 0; i < subs.Length; i++) subs[i] = new int[0];
        }

        public void MarkDynamic() { }
        public void SetVertices(List<Vector3> v) => verts = v.ToArray();
        public void SetUVs(int channel, List<Vector2> v) { if (channel == 0) uvs = v.ToArray(); }
        public void SetColors(List<Color> v) => cols = v.ToArray();
        public void SetTriangles(List<int> t, int submesh) => SetTriangles(t.ToArray(), submesh);

        public void SetTriangles(int[] t, int submesh)
        {
            if (submesh >= subs.Length) subMeshCount = submesh + 1;
            subs[submesh] = (int[])t.Clone();
        }

        /// <summary>Area-weighted face normals summed at each corner, then normalized.</summary>
        public void RecalculateNormals()
        {
            var n = new Vector3[verts.Length];
            foreach (var s in subs)
                for (int i = 0; i + 2 < s.Length; i += 3)
                {
                    Vector3 f = Vector3.Cross(verts[s[i + 1]] - verts[s[i]], verts[s[i + 2]] - verts[s[i]]);
                    n[s[i]] += f; n[s[i + 1]] += f; n[s[i + 2]] += f;
                }
            for (int i = 0; i < n.Length; i++) n[i] = n[i].normalized;
            norms = n;
        }

        public void RecalculateBounds()
        {
            var b = new Bounds(verts.Length > 0 ? verts[0] : Vector3.zero, Vector3.zero);
            foreach (var v in verts) b.Encapsulate(v);
            bounds = b;
        }
    }

    public class MeshFilter : Component
    {
        public Mesh sharedMesh { get; set; }
    }

    /// <summary>Keeps its materials and flags; nothing draws, so it is never visible.</summary>
    public class Renderer : Component
    {
        Material[] mats = new Material[0];
        MaterialPropertyBlock block;
        bool ownsFirst;

        public bool enabled { get; set; } = true;
        public bool isVisible => false;
        public ShadowCastingMode shadowCastingMode { get; set; } = ShadowCastingMode.On;
        public bool receiveShadows { get; set; } = true;
        public Material[] sharedMaterials { get => (Material[])mats.Clone(); set { mats = (Material[])value.Clone(); ownsFirst = false; } }
        public Material sharedMaterial { get => mats.Length > 0 ? mats[0] : null; set => sharedMaterials = new[] { value }; }

        /// <summary>As in the engine: the first read gives this renderer its own copy.</summary>
        public Material material
        {
            get
            {
                if (!ownsFirst && mats.Length > 0 && mats[0])
                {
                    var copy = (Material[])mats.Clone();
                    copy[0] = new Material(mats[0]) { name = mats[0].name + " (Instance)" };
                    mats = copy; ownsFirst = true;
                }
                return sharedMaterial;
            }
            set => sharedMaterial = value;
        }

        public void SetPropertyBlock(MaterialPropertyBlock properties)
        {
            block = new MaterialPropertyBlock();
            foreach (var kv in properties.values) block.values[kv.Key] = kv.Value;
        }

        /// <summary>World-space box: the local box of the drawn mesh carried through the transform.</summary>
        public Bounds bounds => WorldBounds(LocalBounds(), BoundsSpace().localToWorldMatrix);
        internal virtual Bounds LocalBounds() => new Bounds(Vector3.zero, Vector3.zero);
        internal virtual Transform BoundsSpace() => transform;

        internal static Bounds WorldBounds(Bounds local, Matrix4x4 m)
        {
            Vector3 lo = local.min, hi = local.max;
            var b = new Bounds(m.MultiplyPoint3x4(lo), Vector3.zero);
            for (int i = 1; i < 8; i++)
                b.Encapsulate(m.MultiplyPoint3x4(new Vector3((i & 1) != 0 ? hi.x : lo.x, (i & 2) != 0 ? hi.y : lo.y, (i & 4) != 0 ? hi.z : lo.z)));
            return b;
        }
    }

    public class MeshRenderer : Renderer
    {
        internal override Bounds LocalBounds()
        {
            var f = GetComponent<MeshFilter>();
            return f && f.sharedMesh ? f.sharedMesh.bounds : base.LocalBounds();
        }
    }

    public class SkinnedMeshRenderer : Renderer
    {
        Transform[] boneList = new Transform[0];

        public Mesh sharedMesh { get; set; }
        public Transform[] bones { get => (Transform[])boneList.Clone(); set => boneList = (Transform[])value.Clone(); }
        public Transform rootBone { get; set; }
        public Bounds localBounds { get; set; }
        public bool updateWhenOffscreen { get; set; }
        public SkinQuality quality { get; set; }
        internal override Bounds LocalBounds() => localBounds;
        internal override Transform BoundsSpace() => rootBone ? rootBone : transform;

        /// <summary>Skins the shared mesh with the bones' current matrices and bind poses into
        /// this renderer's space without its scale, as the engine's bake does; a mesh without
        /// weights or bones is copied as it is.</summary>
        public void BakeMesh(Mesh mesh)
        {
            var src = sharedMesh;
            if (!src) return;
            var v = src.vertices;
            var n = src.normals;
            var bw = src.boneWeights;
            var bp = src.bindposes;
            if (bw.Length == v.Length && bp.Length > 0 && boneList.Length >= bp.Length)
            {
                var toLocal = Matrix4x4.TRS(transform.position, transform.rotation, Vector3.one).inverse;
                var skin = new Matrix4x4[bp.Length];
                for (int b = 0; b < bp.Length; b++) skin[b] = boneList[b] ? toLocal * boneList[b].localToWorldMatrix * bp[b] : Matrix4x4.identity;
                for (int i = 0; i < v.Length; i++)
                {
                    Vector3 p = Vector3.zero, q = Vector3.zero, pv = v[i], nv = i < n.Length ? n[i] : Vector3.zero;
                    void Add(int bone, float weight)
                    {
                        if (weight <= 0f) return;
                        p += skin[bone].MultiplyPoint3x4(pv) * weight;
                        q += skin[bone].MultiplyVector(nv) * weight;
                    }
                    Add(bw[i].boneIndex0, bw[i].weight0); Add(bw[i].boneIndex1, bw[i].weight1);
                    Add(bw[i].boneIndex2, bw[i].weight2); Add(bw[i].boneIndex3, bw[i].weight3);
                    v[i] = p;
                    if (i < n.Length) n[i] = q.normalized;
                }
            }
            mesh.Clear();
            mesh.subMeshCount = src.subMeshCount;
            mesh.vertices = v; mesh.normals = n; mesh.uv = src.uv; mesh.colors = src.colors;
            for (int s = 0; s < src.subMeshCount; s++) mesh.SetTriangles(src.subs[s], s);
            mesh.RecalculateBounds();
        }
    }

    public class LineRenderer : Renderer
    {
        Vector3[] points = new Vector3[0];
        public int positionCount { get => points.Length; set => Array.Resize(ref points, value); }
        public void SetPosition(int index, Vector3 position) => points[index] = position;
        public bool useWorldSpace { get; set; } = true;
        public float widthMultiplier { get; set; } = 1f;
        public AnimationCurve widthCurve { get; set; }
        public Gradient colorGradient { get; set; }
        public int numCapVertices { get; set; }
        public LineTextureMode textureMode { get; set; }
        public LineAlignment alignment { get; set; }
    }

    public class TrailRenderer : Renderer
    {
        public float time { get; set; } = 5f;
        public float widthMultiplier { get; set; } = 1f;
        public AnimationCurve widthCurve { get; set; }
        public float minVertexDistance { get; set; } = 0.1f;
        public Color startColor { get; set; } = Color.white;
        public Color endColor { get; set; } = Color.white;
        public bool emitting { get; set; } = true;
    }

    public class Light : Behaviour
    {
        public LightType type { get; set; } = LightType.Point;
        public Color color { get; set; } = Color.white;
        public float range { get; set; } = 10f;
        public float intensity { get; set; } = 1f;
        public LightShadows shadows { get; set; }
    }

    public class Camera : Behaviour
    {
        /// <summary>The first enabled camera on an active object (the stand-in's scene has no
        /// tags, so the game rig's camera is the one found); null when there is none.</summary>
        public static Camera main
        {
            get
            {
                foreach (var c in FindObjectsOfType<Camera>()) if (c.isActiveAndEnabled) return c;
                return null;
            }
        }
    }

    /// <summary>A runtime controller asset, only ever assigned or cleared by the mod.</summary>
    public class RuntimeAnimatorController : Object { }

    public class Animator : Behaviour
    {
        public RuntimeAnimatorController runtimeAnimatorController { get; set; }
    }

    /// <summary>Legacy clip: keeps its curves, and SampleAnimation really poses the transforms
    /// that its curve paths name.</summary>
    public class AnimationClip : Object
    {
        readonly List<(string path, string prop, AnimationCurve curve)> curves = new List<(string, string, AnimationCurve)>();

        public bool legacy { get; set; }
        public float frameRate { get; set; } = 60f;
        public WrapMode wrapMode { get; set; }

        /// <summary>The last key time over all curves.</summary>
        public float length
        {
            get
            {
                float l = 0f;
                foreach (var c in curves) { var k = c.curve.keys; if (k.Length > 0) l = Mathf.Max(l, k[k.Length - 1].time); }
                return l;
            }
        }

        public void SetCurve(string relativePath, Type type, string propertyName, AnimationCurve curve)
        {
            curves.RemoveAll(c => c.path == relativePath && c.prop == propertyName);
            if (curve != null) curves.Add((relativePath, propertyName, curve));
        }

        AnimationCurve Curve(string path, string prop)
        {
            foreach (var c in curves) if (c.path == path && c.prop == prop) return c.curve;
            return null;
        }

        /// <summary>Flips the sign of each rotation key that points away from the key before it,
        /// so interpolation takes the short way round; done where a bone's four rotation curves
        /// share their keys (a channel kept flat with fewer keys cannot change sign).</summary>
        public void EnsureQuaternionContinuity()
        {
            var paths = new HashSet<string>();
            foreach (var c in curves) if (c.prop.StartsWith("localRotation.")) paths.Add(c.path);
            foreach (var p in paths)
            {
                var q = new AnimationCurve[4];
                for (int i = 0; i < 4; i++) q[i] = Curve(p, "localRotation." + "xyzw"[i]);
                if (Array.IndexOf(q, null) >= 0) continue;
                var k = new Keyframe[4][];
                for (int i = 0; i < 4; i++) k[i] = q[i].keys;
                int n = k[0].Length;
                if (k[1].Length != n || k[2].Length != n || k[3].Length != n) continue;
                for (int f = 1; f < n; f++)
                {
                    float dot = 0f;
                    for (int i = 0; i < 4; i++) dot += k[i][f].value * k[i][f - 1].value;
                    if (dot >= 0f) continue;
                    for (int i = 0; i < 4; i++) { k[i][f].value = -k[i][f].value; k[i][f].inTangent = -k[i][f].inTangent; k[i][f].outTangent = -k[i][f].outTangent; }
                }
                for (int i = 0; i < 4; i++) q[i].keys = k[i];
            }
        }

        /// <summary>Sets every animated transform under go to its value at time.</summary>
        public void SampleAnimation(GameObject go, float time)
        {
            var done = new HashSet<string>();
            foreach (var c in curves)
            {
                if (!done.Add(c.path)) continue;
                var t = c.path.Length == 0 ? go.transform : go.transform.Find(c.path);
                if (!t) continue;
                Vector3 p = t.localPosition, s = t.localScale;
                Quaternion r = t.localRotation;
                var v = Sample(c.path, "localPosition", new[] { p.x, p.y, p.z }, time);
                t.localPosition = new Vector3(v[0], v[1], v[2]);
                v = Sample(c.path, "localRotation", new[] { r.x, r.y, r.z, r.w }, time);
                float len = Mathf.Sqrt(v[0] * v[0] + v[1] * v[1] + v[2] * v[2] + v[3] * v[3]);
                if (len > 1e-6f) t.localRotation = new Quaternion(v[0] / len, v[1] / len, v[2] / len, v[3] / len);
                v = Sample(c.path, "localScale", new[] { s.x, s.y, s.z }, time);
                t.localScale = new Vector3(v[0], v[1], v[2]);
            }
        }

        float[] Sample(string path, string prop, float[] current, float time)
        {
            for (int i = 0; i < current.Length; i++)
            {
                var curve = Curve(path, prop + "." + "xyzw"[i]);
                if (curve != null) current[i] = curve.Evaluate(time);
            }
            return current;
        }
    }

    /// <summary>One clip's playback settings on an Animation.</summary>
    public class AnimationState
    {
        AnimationState() { }
        internal AnimationState(AnimationClip clip, string name) { this.clip = clip; this.name = name; wrapMode = clip.wrapMode; }

        public AnimationClip clip { get; internal set; }
        public string name { get; private set; }
        public bool enabled { get; set; }
        public float weight { get; set; }
        public float time { get; set; }
        public float speed { get; set; } = 1f;
        public WrapMode wrapMode { get; set; }
        public float length => clip.length;
        public float normalizedTime { get => length > 0f ? time / length : 0f; set => time = value * length; }

        public static implicit operator bool(AnimationState s) => s != null;
    }

    /// <summary>Legacy Animation: one state per named clip. Play and CrossFade choose the state
    /// that is on; nothing advances or poses the rig by itself.</summary>
    public class Animation : Behaviour, IEnumerable
    {
        // A list of plain objects, so a copied rig gets its own states over the same clips.
        readonly List<AnimationState> states = new List<AnimationState>();

        public AnimationCullingType cullingType { get; set; }

        public void AddClip(AnimationClip clip, string newName)
        {
            var s = this[newName];
            if (s) { s.clip = clip; s.wrapMode = clip.wrapMode; }
            else states.Add(new AnimationState(clip, newName));
        }

        public AnimationClip GetClip(string name) => this[name]?.clip;
        public AnimationState this[string name] => states.Find(s => s.name == name);
        public bool isPlaying => states.Exists(s => s.enabled);
        public bool IsPlaying(string name) => this[name] is AnimationState s && s.enabled;

        /// <summary>Makes the named state the only one on, at full weight; its time stays as set
        /// (Stop rewinds).</summary>
        public bool Play(string animation)
        {
            var target = this[animation];
            if (target == null) return false;
            CrossFade(animation, 0f);
            return true;
        }

        /// <summary>As Play: with no time passing inside the stand-in's Animation, the fade
        /// completes at once.</summary>
        public void CrossFade(string animation, float fadeLength)
        {
            var target = this[animation];
            if (target == null) return;
            foreach (var s in states) { s.enabled = s == target; s.weight = s == target ? 1f : 0f; }
        }

        public void Stop() { foreach (var s in states) { s.enabled = false; s.time = 0f; } }

        public IEnumerator GetEnumerator() => states.ToArray().GetEnumerator();
    }
}
