// Stand-in for Unity's rendering objects (textures, shaders, materials, meshes,
// renderers, line renderers, gradients), written for this plug-in; not Unity's code.
// Nothing is drawn: every object keeps what was set so the host and tests can read it.
using System;
using System.Collections.Generic;
using UnityEngine.Rendering;

namespace UnityEngine.Rendering
{
    public enum ShadowCastingMode { Off, On, TwoSided, ShadowsOnly }
    public enum LightProbeUsage { Off = 0, BlendProbes = 1, UseProxyVolume = 2, CustomProvided = 4 }
    public enum ReflectionProbeUsage { Off, BlendProbes, BlendProbesAndSkybox, Simple }
    public enum RenderQueue { Background = 1000, Geometry = 2000, AlphaTest = 2450, GeometryLast = 2500, Transparent = 3000, Overlay = 4000 }
}

namespace UnityEngine
{
    public enum TextureFormat { Alpha8 = 1, ARGB4444 = 2, RGB24 = 3, RGBA32 = 4, ARGB32 = 5, RGB565 = 7, DXT1 = 10, DXT5 = 12, BGRA32 = 14 }
    public enum FilterMode { Point, Bilinear, Trilinear }
    public enum TextureWrapMode { Repeat, Clamp, Mirror, MirrorOnce }
    public enum LineAlignment { View, TransformZ }
    public enum LineTextureMode { Stretch, Tile, DistributePerSegment, RepeatPerSegment, Static }
    public enum MeshTopology { Triangles = 0, Quads = 2, Lines = 3, LineStrip = 4, Points = 5 }

    public class Texture : Object
    {
        public int width { get; protected set; }
        public int height { get; protected set; }
        public FilterMode filterMode { get; set; } = FilterMode.Bilinear;
        public TextureWrapMode wrapMode { get; set; } = TextureWrapMode.Repeat;
    }

    public class Texture2D : Texture
    {
        Color[] pixels;
        static Texture2D white;

        public Texture2D(int width, int height) : this(width, height, TextureFormat.RGBA32, true) { }
        /// <summary>
        /// mipChain is ignored, and format only sets the format property: a single level of
        /// width*height colours is stored, while Unity also allocates mipmap levels when mipChain
        /// is true.
        /// </summary>
        public Texture2D(int width, int height, TextureFormat format, bool mipChain)
        {
            this.width = width; this.height = height; this.format = format;
            pixels = new Color[width * height];
        }

        public TextureFormat format { get; }

        public static Texture2D whiteTexture
        {
            get
            {
                if (white == null) { white = new Texture2D(4, 4) { name = "UnityWhite" }; white.SetPixels(Fill(16, Color.white)); white.Apply(); }
                return white;
            }
        }
        static Color[] Fill(int count, Color color) { Color[] result = new Color[count]; for (int i = 0; i < count; i++) result[i] = color; return result; }

        public void SetPixels(Color[] colors)
        {
            if (colors == null || colors.Length < pixels.Length) throw new ArgumentException("Array size must be at least width*height");
            Array.Copy(colors, pixels, pixels.Length);
        }
        public Color GetPixel(int x, int y) => pixels.Length == 0 ? Color.clear : pixels[Wrap(y, height) * width + Wrap(x, width)];
        int Wrap(int at, int size) => wrapMode == TextureWrapMode.Repeat ? ((at % size) + size) % size : Math.Max(0, Math.Min(size - 1, at));
        /// <summary>
        /// Neither overload uses its arguments. In Unity, passing makeNoLongerReadable as true
        /// frees the CPU copy so later pixel reads fail, while here GetPixel keeps working.
        /// </summary>
        public void Apply() => Apply(true, false);
        // Nothing is uploaded anywhere, so the pixels stay as they were set.
        public void Apply(bool updateMipmaps, bool makeNoLongerReadable = false) { }
    }

    public sealed class Shader : Object
    {
        // The shaders the host game ships with, and the properties each one has.
        static readonly string[] Known = { "KSP/Particles/Additive", "Legacy Shaders/Particles/Additive", "Unlit/Transparent", "KSP/Diffuse" };
        static readonly Dictionary<string, Shader> loaded = new Dictionary<string, Shader>();
        internal readonly HashSet<string> properties = new HashSet<string>();

        Shader(string name)
        {
            this.name = name;
            bool particles = name.Contains("Particles");
            properties.Add("_MainTex");
            properties.Add(particles ? "_TintColor" : "_Color");
            renderQueue = name == "KSP/Diffuse" ? (int)RenderQueue.Geometry : (int)RenderQueue.Transparent;
        }

        public int renderQueue { get; }

        public static Shader Find(string name)
        {
            if (name == null || Array.IndexOf(Known, name) < 0) return null;
            if (!loaded.TryGetValue(name, out Shader shader) || shader == null) loaded[name] = shader = new Shader(name);
            return shader;
        }
    }

    public class Material : Object
    {
        readonly Dictionary<string, Color> colors = new Dictionary<string, Color>();
        readonly Dictionary<string, Texture> textures = new Dictionary<string, Texture>();
        readonly Dictionary<string, Vector2> scales = new Dictionary<string, Vector2>(), offsets = new Dictionary<string, Vector2>();
        int queue = -1;

        public Material(Shader shader)
        {
            this.shader = shader;
            if (shader != null) name = shader.name;
            if (HasProperty("_Color")) colors["_Color"] = Color.white;
            if (HasProperty("_TintColor")) colors["_TintColor"] = new Color(.5f, .5f, .5f, .5f);
        }

        public Shader shader { get; set; }
        public int renderQueue { get => queue >= 0 ? queue : shader != null ? shader.renderQueue : (int)RenderQueue.Geometry; set => queue = value; }
        public bool HasProperty(string name) => shader != null && shader.properties.Contains(name);

        public Texture mainTexture { get => GetTexture("_MainTex"); set => SetTexture("_MainTex", value); }
        public Vector2 mainTextureScale { get => GetTextureScale("_MainTex"); set => SetTextureScale("_MainTex", value); }
        public Vector2 mainTextureOffset { get => GetTextureOffset("_MainTex"); set => SetTextureOffset("_MainTex", value); }

        public void SetColor(string name, Color value) => colors[name] = value;
        public void SetTexture(string name, Texture value) => textures[name] = value;
        public Texture GetTexture(string name) => textures.TryGetValue(name, out Texture value) ? value : null;
        public void SetTextureScale(string name, Vector2 value) => scales[name] = value;
        public Vector2 GetTextureScale(string name) => scales.TryGetValue(name, out Vector2 value) ? value : Vector2.one;
        public void SetTextureOffset(string name, Vector2 value) => offsets[name] = value;
        public Vector2 GetTextureOffset(string name) => offsets.TryGetValue(name, out Vector2 value) ? value : Vector2.zero;
    }

    public sealed class Mesh : Object
    {
        Vector3[] vertexArray = new Vector3[0], normalArray = new Vector3[0];
        Vector2[] uvArray = new Vector2[0];
        Color[] colorArray = new Color[0];
        List<int[]> submeshes = new List<int[]> { new int[0] };

        public Mesh() { }

        public Bounds bounds { get; set; }
        /// <summary>
        /// Always true here, while a Unity mesh imported without read/write access reports false
        /// and refuses reads of its data.
        /// </summary>
        public bool isReadable => true;
        public bool dynamic { get; private set; }
        public int vertexCount => vertexArray.Length;
        public void MarkDynamic() => dynamic = true;

        // A new vertex count resizes the other channels that are present, as in Unity.
        public Vector3[] vertices
        {
            get => (Vector3[])vertexArray.Clone();
            set
            {
                vertexArray = value == null ? new Vector3[0] : (Vector3[])value.Clone();
                Fit(ref normalArray); Fit(ref uvArray); Fit(ref colorArray);
            }
        }
        public Vector3[] normals { get => (Vector3[])normalArray.Clone(); set => Channel(ref normalArray, value, "normals"); }
        public Vector2[] uv { get => (Vector2[])uvArray.Clone(); set => Channel(ref uvArray, value, "uv"); }
        public Color[] colors { get => (Color[])colorArray.Clone(); set => Channel(ref colorArray, value, "colors"); }

        void Fit<T>(ref T[] channel) { if (channel.Length > 0 && channel.Length != vertexArray.Length) Array.Resize(ref channel, vertexArray.Length); }

        // A per-vertex channel must match the vertex count (or be empty), as Unity requires.
        void Channel<T>(ref T[] channel, T[] value, string name)
        {
            if (value == null || value.Length == 0) channel = new T[0];
            else if (value.Length == vertexArray.Length) channel = (T[])value.Clone();
            else Debug.LogError("Mesh." + name + " is out of bounds. The supplied array needs to be the same size as the Mesh.vertices array.");
        }

        public int subMeshCount
        {
            get => submeshes.Count;
            set { while (submeshes.Count < value) submeshes.Add(new int[0]); if (value >= 0 && value < submeshes.Count) submeshes.RemoveRange(value, submeshes.Count - value); }
        }

        public int[] triangles
        {
            get { List<int> all = new List<int>(); foreach (int[] s in submeshes) all.AddRange(s); return all.ToArray(); }
            set { int[] checkedIndices = Indices(value); if (checkedIndices == null) return; submeshes = new List<int[]> { checkedIndices }; RecalculateBounds(); }
        }

        // Bad index lists are refused with an error, as Unity does; null then.
        int[] Indices(int[] value)
        {
            int[] copy = value == null ? new int[0] : (int[])value.Clone();
            string problem = copy.Length % 3 != 0 ? "The number of supplied triangle indices must be a multiple of 3." : null;
            foreach (int index in copy)
                if (index < 0 || index >= vertexArray.Length) problem = "Some indices are referencing out of bounds vertices.";
            if (problem == null) return copy;
            Debug.LogError("Failed setting triangles. " + problem);
            return null;
        }

        public int[] GetTriangles(int submesh)
        {
            if (submesh >= 0 && submesh < submeshes.Count) return (int[])submeshes[submesh].Clone();
            Debug.LogError("Failed getting triangles. Submesh index is out of bounds.");
            return new int[0];
        }
        public MeshTopology GetTopology(int submesh)
        {
            if (submesh < 0 || submesh >= submeshes.Count) throw new IndexOutOfRangeException("Submesh index is out of bounds.");
            return MeshTopology.Triangles;
        }

        public void GetVertices(List<Vector3> result) { result.Clear(); result.AddRange(vertexArray); }
        public void GetNormals(List<Vector3> result) { result.Clear(); result.AddRange(normalArray); }

        public void RecalculateBounds()
        {
            if (vertexArray.Length == 0) { bounds = new Bounds(Vector3.zero, Vector3.zero); return; }
            Vector3 min = vertexArray[0], max = vertexArray[0];
            foreach (Vector3 v in vertexArray) { min = Vector3.Min(min, v); max = Vector3.Max(max, v); }
            bounds = new Bounds((min + max) * .5f, max - min);
        }

        /// <summary>
        /// keepVertexLayout is ignored, so every channel, the submesh list and the bounds are reset
        /// either way; in Unity a true value keeps the mesh's vertex attribute layout.
        /// </summary>
        public void Clear(bool keepVertexLayout = true)
        {
            vertexArray = new Vector3[0]; normalArray = new Vector3[0]; uvArray = new Vector2[0]; colorArray = new Color[0];
            submeshes = new List<int[]> { new int[0] };
            bounds = new Bounds(Vector3.zero, Vector3.zero);
        }

        internal void CopyFrom(Mesh source)
        {
            vertexArray = (Vector3[])source.vertexArray.Clone(); normalArray = (Vector3[])source.normalArray.Clone();
            uvArray = (Vector2[])source.uvArray.Clone(); colorArray = (Color[])source.colorArray.Clone();
            submeshes = source.submeshes.ConvertAll(s => (int[])s.Clone());
            bounds = source.bounds;
        }
    }

    public sealed class MeshFilter : Component
    {
        public Mesh sharedMesh { get; set; }
    }

    public class Renderer : Component
    {
        Material[] materials = new Material[0];
        // Every renderer in the scene, for the cameras to draw.
        internal static readonly List<Renderer> all = new List<Renderer>();

        public Renderer() { all.Add(this); }

        public bool enabled { get; set; } = true;
        public ShadowCastingMode shadowCastingMode { get; set; } = ShadowCastingMode.On;
        public bool receiveShadows { get; set; } = true;
        public LightProbeUsage lightProbeUsage { get; set; } = LightProbeUsage.BlendProbes;
        public ReflectionProbeUsage reflectionProbeUsage { get; set; } = ReflectionProbeUsage.BlendProbes;

        public Material sharedMaterial { get => materials.Length > 0 ? materials[0] : null; set => materials = new[] { value }; }
        public Material[] sharedMaterials { get => (Material[])materials.Clone(); set => materials = value == null ? new Material[0] : (Material[])value.Clone(); }
    }

    public sealed class MeshRenderer : Renderer
    {
    }

    public sealed class SkinnedMeshRenderer : Renderer
    {
        public Mesh sharedMesh { get; set; }
        // Without bones the baked pose is the shared mesh itself.
        public void BakeMesh(Mesh mesh)
        {
            if (mesh == null) throw new ArgumentNullException(nameof(mesh));
            if (sharedMesh != null) mesh.CopyFrom(sharedMesh); else mesh.Clear();
        }
    }

    public sealed class LineRenderer : Renderer
    {
        Vector3[] points = new Vector3[0];
        Gradient gradient = new Gradient();

        public bool useWorldSpace { get; set; } = true;
        public LineAlignment alignment { get; set; } = LineAlignment.View;
        public LineTextureMode textureMode { get; set; } = LineTextureMode.Stretch;
        public int numCapVertices { get; set; }
        public int numCornerVertices { get; set; }
        public float startWidth { get; set; } = 1f;
        public float endWidth { get; set; } = 1f;

        public int positionCount
        {
            get => points.Length;
            set { Vector3[] resized = new Vector3[Math.Max(0, value)]; Array.Copy(points, resized, Math.Min(points.Length, resized.Length)); points = resized; }
        }
        public Vector3 GetPosition(int index)
        {
            if (index < 0 || index >= points.Length) throw new ArgumentOutOfRangeException(nameof(index), "LineRenderer.GetPosition index out of bounds!");
            return points[index];
        }
        // Like Unity: sets as many positions as both the array and positionCount allow.
        public void SetPositions(Vector3[] positions) => Array.Copy(positions, points, Math.Min(positions.Length, points.Length));

        // The start and end colours are the ends of the colour gradient, as in Unity.
        public Gradient colorGradient { get => Gradient.Copy(gradient); set => gradient = Gradient.Copy(value ?? new Gradient()); }
        public Color startColor { get => gradient.Evaluate(0f); set => SetEnds(value, endColor); }
        public Color endColor { get => gradient.Evaluate(1f); set => SetEnds(startColor, value); }
        void SetEnds(Color start, Color end) => gradient.SetKeys(
            new[] { new GradientColorKey(start, 0f), new GradientColorKey(end, 1f) },
            new[] { new GradientAlphaKey(start.a, 0f), new GradientAlphaKey(end.a, 1f) });
    }

    public struct GradientColorKey
    {
        public Color color;
        public float time;
        public GradientColorKey(Color col, float time) { color = col; this.time = time; }
    }

    public struct GradientAlphaKey
    {
        public float alpha;
        public float time;
        public GradientAlphaKey(float alpha, float time) { this.alpha = alpha; this.time = time; }
    }

    public enum GradientMode { Blend, Fixed }

    public class Gradient
    {
        GradientColorKey[] colors = { new GradientColorKey(Color.white, 0f), new GradientColorKey(Color.white, 1f) };
        GradientAlphaKey[] alphas = { new GradientAlphaKey(1f, 0f), new GradientAlphaKey(1f, 1f) };

        public GradientMode mode { get; set; } = GradientMode.Blend;

        /// <summary>
        /// Keys of any count are kept and sorted by time, whereas Unity's Gradient holds at most
        /// eight colour keys and eight alpha keys.
        /// </summary>
        public void SetKeys(GradientColorKey[] colorKeys, GradientAlphaKey[] alphaKeys)
        {
            colors = (GradientColorKey[])colorKeys.Clone(); alphas = (GradientAlphaKey[])alphaKeys.Clone();
            Array.Sort(colors, (a, b) => a.time.CompareTo(b.time));
            Array.Sort(alphas, (a, b) => a.time.CompareTo(b.time));
        }

        public Color Evaluate(float time)
        {
            Color c = Sample(colors.Length, i => colors[i].time, i => colors[i].color, time);
            c.a = Sample(alphas.Length, i => alphas[i].time, i => new Color(0, 0, 0, alphas[i].alpha), time).a;
            return c;
        }

        Color Sample(int count, Func<int, float> at, Func<int, Color> value, float time)
        {
            if (count == 0) return Color.white;
            if (time <= at(0)) return value(0);
            for (int i = 1; i < count; i++)
                if (time <= at(i))
                {
                    if (mode == GradientMode.Fixed) return value(i);
                    float span = at(i) - at(i - 1);
                    return Color.LerpUnclamped(value(i - 1), value(i), span <= 0 ? 1f : (time - at(i - 1)) / span);
                }
            return value(count - 1);
        }

        internal static Gradient Copy(Gradient source)
        {
            Gradient copy = new Gradient { mode = source.mode };
            copy.SetKeys(source.colors, source.alphas);
            return copy;
        }
    }
}
