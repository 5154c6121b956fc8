// Stand-in for Unity's rendering side (Camera, Renderer, ParticleSystem, Material, Shader, Texture2D, Sprite,
// ImageConversion, LayerMask) and its Debug and Time. Nothing is drawn: each keeps the state that is set on it.
using System;
using System.Collections.Generic;

namespace UnityEngine.Rendering
{
    public enum ShadowCastingMode { Off, On, TwoSided, ShadowsOnly }
}

namespace UnityEngine
{
    public enum ParticleSystemStopBehavior { StopEmittingAndClear, StopEmitting }
    public enum ParticleSystemSimulationSpace { Local, World, Custom }
    public enum ParticleSystemScalingMode { Hierarchy, Local, Shape }
    public enum ParticleSystemCullingMode { Automatic, PauseAndCatchup, Pause, AlwaysSimulate }
    public enum ParticleSystemSortMode { None, Distance, OldestInFront, YoungestInFront }
    public enum TextureFormat { Alpha8 = 1, RGB24 = 3, RGBA32 = 4, ARGB32 = 5 }
    public enum TextureWrapMode { Repeat, Clamp, Mirror, MirrorOnce }
    public enum SpriteMeshType { FullRect, Tight }

    public static class Debug
    {
        /// <summary>
        /// Messages go to standard output, and warnings and errors are marked only by a prefix.
        /// Unity sends them to its console and log with a stack trace.
        /// </summary>
        public static void Log(object message) { Console.Out.WriteLine(message); }
        public static void LogWarning(object message) { Console.Out.WriteLine("[WRN] " + message); }
        public static void LogError(object message) { Console.Out.WriteLine("[ERR] " + message); }
    }

    /// <summary>Set by the host each frame, so runs repeat exactly.</summary>
    public static class Time
    {
        public static int frameCount { get; internal set; }
        public static float time { get; internal set; }
        public static float deltaTime { get; internal set; }
        public static float unscaledTime { get; internal set; }
        public static float unscaledDeltaTime { get; internal set; }
        public static float fixedDeltaTime { get; internal set; } = 0.02f;
    }

    public static class LayerMask
    {
        // The names the game gives its layers; the others are free.
        private static readonly Dictionary<int, string> names = new Dictionary<int, string>
        {
            { 0, "Default" }, { 1, "TransparentFX" }, { 2, "Ignore Raycast" }, { 4, "Water" }, { 5, "UI" },
            { 9, "Atmosphere" }, { 10, "Scaled Scenery" }, { 15, "Local Scenery" }, { 18, "SkySphere" },
        };

        public static string LayerToName(int layer) { return names.TryGetValue(layer, out string n) ? n : ""; }
    }

    public sealed class Camera : Behaviour
    {
        public delegate void CameraCallback(Camera cam);
        public static CameraCallback onPreCull;

        public float fieldOfView { get; set; } = 60f;
        public int cullingMask { get; set; } = -1;
        public float nearClipPlane { get; set; } = 0.3f;
        public float farClipPlane { get; set; } = 1000f;

        /// <summary>What the engine does before this camera draws.</summary>
        internal void PreCull() { onPreCull?.Invoke(this); }
    }

    public class Shader : Object
    {
        internal readonly HashSet<string> properties = new HashSet<string>();

        /// <summary>
        /// Every name gives a new shader, even a name no shader has. So this never returns null, as
        /// Unity does for an unknown name, and two finds of one name give different objects.
        /// </summary>
        public static Shader Find(string name)
        {
            var s = new Shader { name = name };
            // The sprite shader the parts name has a texture and a tint.
            if (name == "Sprites/Default") { s.properties.Add("_MainTex"); s.properties.Add("_Color"); }
            return s;
        }
    }

    public class Texture2D : Object
    {
        internal Color32[] pixels;
        public int width { get; private set; }
        public int height { get; private set; }
        public TextureFormat format { get; }
        public TextureWrapMode wrapMode { get; set; }
        public bool isReadable { get; private set; } = true;

        public Texture2D(int width, int height) : this(width, height, TextureFormat.RGBA32, true) { }

        /// <summary>
        /// mipChain is ignored and no mip levels are kept, whereas Unity allocates them when it is
        /// true.
        /// </summary>
        public Texture2D(int width, int height, TextureFormat format, bool mipChain)
        {
            this.width = width;
            this.height = height;
            this.format = format;
        }

        internal void Resize(int w, int h) { width = w; height = h; pixels = null; }

        public void SetPixels32(Color32[] colors)
        {
            if (!isReadable) throw new InvalidOperationException("Texture '" + name + "' is not readable");
            pixels = (Color32[])colors.Clone();
        }

        public Color32[] GetPixels32()
        {
            if (!isReadable) throw new InvalidOperationException("Texture '" + name + "' is not readable");
            return pixels == null ? new Color32[width * height] : (Color32[])pixels.Clone();
        }

        /// <summary>
        /// Nothing is uploaded and updateMipmaps is ignored. Only makeNoLongerReadable has an
        /// effect, and it makes later SetPixels32 and GetPixels32 calls throw.
        /// </summary>
        public void Apply(bool updateMipmaps, bool makeNoLongerReadable)
        {
            if (makeNoLongerReadable) isReadable = false;
        }
    }

    public static class ImageConversion
    {
        /// <summary>
        /// Takes the size from a PNG's header, as the texture's new size; false for data that is not a PNG.
        /// The pixels themselves are not decoded here: nothing in the install reads them.
        /// </summary>
        public static bool LoadImage(Texture2D tex, byte[] data)
        {
            byte[] sig = { 137, 80, 78, 71, 13, 10, 26, 10 };
            if (data == null || data.Length < 24) return false;
            for (int i = 0; i < 8; i++) if (data[i] != sig[i]) return false;
            if (data[12] != 'I' || data[13] != 'H' || data[14] != 'D' || data[15] != 'R') return false;
            tex.Resize(BigEndian(data, 16), BigEndian(data, 20));
            return true;
        }

        private static int BigEndian(byte[] d, int at) { return d[at] << 24 | d[at + 1] << 16 | d[at + 2] << 8 | d[at + 3]; }
    }

    public class Sprite : Object
    {
        public Texture2D texture { get; private set; }
        public Rect rect { get; private set; }
        /// <summary>In pixels from the rect's corner, as Unity gives it.</summary>
        public Vector2 pivot { get; private set; }
        public float pixelsPerUnit { get; private set; }

        public static Sprite Create(Texture2D texture, Rect rect, Vector2 pivot, float pixelsPerUnit, uint extrude,
            SpriteMeshType meshType, Vector4 border)
        {
            if (texture == null) throw new ArgumentNullException(nameof(texture));
            return new Sprite
            {
                texture = texture,
                rect = rect,
                pivot = new Vector2(pivot.x * rect.width, pivot.y * rect.height),
                pixelsPerUnit = pixelsPerUnit,
                name = texture.name,
            };
        }
    }

    public class Material : Object
    {
        private readonly Dictionary<string, object> values = new Dictionary<string, object>();
        public Shader shader { get; set; }

        public Material(Shader shader) { this.shader = shader; name = shader != null ? shader.name : ""; }

        public Material(Material source)
        {
            shader = source.shader;
            name = source.name;
            values = new Dictionary<string, object>(source.values);
        }

        public Texture2D mainTexture { get { return Get<Texture2D>("_MainTex"); } set { values["_MainTex"] = value; } }
        public Color color { get { return GetColor("_Color"); } set { SetColor("_Color", value); } }

        private T Get<T>(string n) { return values.TryGetValue(n, out object v) && v is T t ? t : default(T); }

        /// <summary>
        /// Any name that has had a value set counts here, while Unity answers from the shader's
        /// properties alone.
        /// </summary>
        public bool HasProperty(string n) { return values.ContainsKey(n) || (shader != null && shader.properties.Contains(n)); }
        public void SetColor(string n, Color c) { values[n] = c; }
        public Color GetColor(string n) { return Get<Color>(n); }
        public void SetVector(string n, Vector4 v) { values[n] = v; }
        public Vector4 GetVector(string n) { return Get<Vector4>(n); }
        public void SetFloat(string n, float f) { values[n] = f; }
        public float GetFloat(string n) { return Get<float>(n); }
    }

    public sealed class MaterialPropertyBlock
    {
        internal readonly Dictionary<string, Color> colors = new Dictionary<string, Color>();
        public void Clear() { colors.Clear(); }
        public void SetColor(string n, Color c) { colors[n] = c; }
        public Color GetColor(string n) { return colors.TryGetValue(n, out Color c) ? c : default(Color); }
    }

    public class Renderer : Component
    {
        private readonly MaterialPropertyBlock block = new MaterialPropertyBlock();
        private Material instance;
        public bool enabled { get; set; } = true;
        public Material sharedMaterial { get; set; }
        public Material material
        {
            get
            {
                if (instance == null && sharedMaterial != null) sharedMaterial = instance = new Material(sharedMaterial);
                return sharedMaterial;
            }
            set { sharedMaterial = instance = value; }
        }
        public UnityEngine.Rendering.ShadowCastingMode shadowCastingMode { get; set; } = UnityEngine.Rendering.ShadowCastingMode.On;
        public bool receiveShadows { get; set; } = true;

        public void SetPropertyBlock(MaterialPropertyBlock properties)
        {
            block.Clear();
            foreach (var kv in properties.colors) block.SetColor(kv.Key, kv.Value);
        }

        public void GetPropertyBlock(MaterialPropertyBlock dest)
        {
            dest.Clear();
            foreach (var kv in block.colors) dest.SetColor(kv.Key, kv.Value);
        }
    }

    public class MeshRenderer : Renderer { }

    public sealed class ParticleSystemRenderer : Renderer
    {
        public ParticleSystemSortMode sortMode { get; set; }
        public float minParticleSize { get; set; }
        public float maxParticleSize { get; set; } = 0.5f;
    }

    public sealed class ParticleSystem : Component
    {
        public struct Particle
        {
            public Vector3 position { get; set; }
            public float startSize { get; set; }
            public Color32 startColor { get; set; }
            public float startLifetime { get; set; }
            public float remainingLifetime { get; set; }
        }

        // The modules are views on their system: a copy still writes through.
        public struct MainModule
        {
            internal ParticleSystem s;
            public bool playOnAwake { get { return s.playOnAwake; } set { s.playOnAwake = value; } }
            public bool loop { get { return s.loop; } set { s.loop = value; } }
            public int maxParticles { get { return s.maxParticles; } set { s.maxParticles = value; } }
            public ParticleSystemSimulationSpace simulationSpace { get { return s.simulationSpace; } set { s.simulationSpace = value; } }
            public ParticleSystemScalingMode scalingMode { get { return s.scalingMode; } set { s.scalingMode = value; } }
            public ParticleSystemCullingMode cullingMode { get { return s.cullingMode; } set { s.cullingMode = value; } }
        }

        public struct EmissionModule
        {
            internal ParticleSystem s;
            public bool enabled { get { return s.emitting; } set { s.emitting = value; } }
        }

        public struct ShapeModule
        {
            internal ParticleSystem s;
            public bool enabled { get { return s.shaped; } set { s.shaped = value; } }
        }

        private Particle[] particles = new Particle[0];
        private bool playOnAwake = true, loop = true, emitting = true, shaped = true;
        private int maxParticles = 1000;
        private ParticleSystemSimulationSpace simulationSpace;
        private ParticleSystemScalingMode scalingMode;
        private ParticleSystemCullingMode cullingMode;

        public MainModule main => new MainModule { s = this };
        public EmissionModule emission => new EmissionModule { s = this };
        public ShapeModule shape => new ShapeModule { s = this };
        /// <summary>
        /// Every system starts as playing, even with playOnAwake off, and nothing here sets it to
        /// true again. Particles are never simulated, so unlike in Unity they never move, age or
        /// die.
        /// </summary>
        public bool isPlaying { get; private set; } = true;
        public bool isPaused { get; private set; }
        public int particleCount => particles.Length;

        /// <summary>Keeps the first size particles, at most maxParticles of them.</summary>
        public void SetParticles(Particle[] source, int size)
        {
            int n = Math.Max(0, Math.Min(Math.Min(size, source.Length), maxParticles));
            particles = new Particle[n];
            Array.Copy(source, particles, n);
        }

        public int GetParticles(Particle[] dest)
        {
            int n = Math.Min(dest.Length, particles.Length);
            Array.Copy(particles, dest, n);
            return n;
        }

        public void Pause() { isPaused = true; isPlaying = false; }

        /// <summary>
        /// withChildren is ignored. With StopEmitting the particles stay forever, because nothing
        /// ages them; Unity lets them finish their lifetimes.
        /// </summary>
        public void Stop(bool withChildren, ParticleSystemStopBehavior stopBehavior)
        {
            isPlaying = false;
            if (stopBehavior == ParticleSystemStopBehavior.StopEmittingAndClear) particles = new Particle[0];
        }
    }
}
