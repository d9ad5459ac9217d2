// Stand-in for the engine's core (UnityEngine): objects and components, time, application and
// screen, the math value types, colours and gradients, textures and image loading. Only what the
// plugin calls, with the engine's signatures; the host (GameStandIns.Host) drives time and frames.
using System.Runtime.InteropServices;
using Il2CppInterop.Runtime.InteropTypes.Arrays;

namespace UnityEngine
{
    [Flags]
    public enum HideFlags { None = 0, HideInHierarchy = 1, HideInInspector = 2, DontSaveInEditor = 4, NotEditable = 8, DontSaveInBuild = 16, DontUnloadUnusedAsset = 32, DontSave = 52, HideAndDontSave = 61 }

    public enum FindObjectsSortMode { None, InstanceID }

    public class Object : Il2CppSystem.Object
    {
        public Object() { }
        public Object(IntPtr pointer) : base(pointer) { }

        public string name { get; set; }
        public HideFlags hideFlags { get; set; }
        internal bool destroyed;

        /// <summary>Every live object of a type that the scene holds; the host registers them.</summary>
        public static Object[] FindObjectsByType(Il2CppSystem.Type type, FindObjectsSortMode sortMode)
            => GameStandIns.Host.SceneObjects.Where(o => !o.destroyed && type.ManagedType.IsInstanceOfType(o)).ToArray();

        public static void Destroy(Object obj) { if (obj != null) obj.destroyed = true; }

        public static implicit operator bool(Object o) => o != null && !o.destroyed;
    }

    public class Component : Object
    {
        public Component() { }
        public Component(IntPtr pointer) : base(pointer) { }
    }

    public class Behaviour : Component
    {
        public Behaviour() { }
        public Behaviour(IntPtr pointer) : base(pointer) { }
    }

    public class MonoBehaviour : Behaviour
    {
        public MonoBehaviour() { }
        public MonoBehaviour(IntPtr pointer) : base(pointer) { }
    }

    public static class Time
    {
        internal static readonly System.Diagnostics.Stopwatch Relogio = System.Diagnostics.Stopwatch.StartNew();
        internal static float frameTime;
        /// <summary>
        /// Changes only when the host writes frameTime. In Unity it advances with real time on each
        /// frame.
        /// </summary>
        public static float unscaledTime => frameTime;
    }

    public static class Application
    {
        /// <summary>
        /// These values are settable here and have fixed defaults. In Unity, version, productName
        /// and isFocused are read-only and come from the build and the window.
        /// </summary>
        public static string version { get; set; } = "27.0.0";
        public static string productName { get; set; } = "Football Manager 27";
        public static bool isFocused { get; set; } = true;
    }

    public static class Screen
    {
        /// <summary>
        /// Settable here. In Unity, Screen.width and Screen.height are read-only and follow the
        /// real window.
        /// </summary>
        public static int width { get; set; } = 1920;
        public static int height { get; set; } = 1080;
    }

    public static class Mathf
    {
        public const float PI = MathF.PI;
        public const float Deg2Rad = MathF.PI / 180f;
        public static int RoundToInt(float f) => (int)MathF.Round(f, MidpointRounding.ToEven);
        public static float Round(float f) => MathF.Round(f, MidpointRounding.ToEven);
        public static float Floor(float f) => MathF.Floor(f);
        public static float Clamp(float v, float min, float max) => v < min ? min : v > max ? max : v;
        public static int Clamp(int v, int min, int max) => v < min ? min : v > max ? max : v;
        public static float Clamp01(float v) => Clamp(v, 0f, 1f);
        public static float Min(float a, float b) => a < b ? a : b;
        public static float Min(params float[] v) => v.Min();
        public static int Min(int a, int b) => a < b ? a : b;
        public static float Max(float a, float b) => a > b ? a : b;
        public static float Max(params float[] v) => v.Max();
        public static int Max(int a, int b) => a > b ? a : b;
        public static float Abs(float f) => MathF.Abs(f);
        public static int Abs(int f) => Math.Abs(f);
        public static float Sign(float f) => f >= 0f ? 1f : -1f;
        public static float Sin(float f) => MathF.Sin(f);
        public static float Cos(float f) => MathF.Cos(f);
        public static float Lerp(float a, float b, float t) => a + (b - a) * Clamp01(t);
    }

    public struct Vector2 : IEquatable<Vector2>
    {
        public float x, y;
        public Vector2(float x, float y) { this.x = x; this.y = y; }
        public static Vector2 zero => new(0, 0);
        public static Vector2 one => new(1, 1);
        public float magnitude => MathF.Sqrt(x * x + y * y);
        public static float Distance(Vector2 a, Vector2 b) => (a - b).magnitude;
        public static Vector2 Lerp(Vector2 a, Vector2 b, float t) { t = Mathf.Clamp01(t); return new(a.x + (b.x - a.x) * t, a.y + (b.y - a.y) * t); }
        public static Vector2 operator +(Vector2 a, Vector2 b) => new(a.x + b.x, a.y + b.y);
        public static Vector2 operator -(Vector2 a, Vector2 b) => new(a.x - b.x, a.y - b.y);
        public static Vector2 operator *(Vector2 a, float d) => new(a.x * d, a.y * d);
        public static Vector2 operator /(Vector2 a, float d) => new(a.x / d, a.y / d);
        /// <summary>
        /// The comparison is exact here. Unity's Vector2 == treats two vectors as equal when they
        /// differ by less than a small epsilon.
        /// </summary>
        public static bool operator ==(Vector2 a, Vector2 b) => a.x == b.x && a.y == b.y;
        public static bool operator !=(Vector2 a, Vector2 b) => !(a == b);
        public static implicit operator Vector2(Vector3 v) => new(v.x, v.y);
        public static implicit operator Vector3(Vector2 v) => new(v.x, v.y, 0);
        public bool Equals(Vector2 o) => this == o;
        public override bool Equals(object o) => o is Vector2 v && this == v;
        public override int GetHashCode() => HashCode.Combine(x, y);
        public override string ToString() => $"({x:F2}, {y:F2})";
    }

    public struct Vector3
    {
        public float x, y, z;
        public Vector3(float x, float y, float z) { this.x = x; this.y = y; this.z = z; }
        public Vector3(float x, float y) : this(x, y, 0) { }
        public static Vector3 one => new(1, 1, 1);
        public static Vector3 zero => new(0, 0, 0);
        public override string ToString() => $"({x:F2}, {y:F2}, {z:F2})";
    }

    public struct Vector2Int : IEquatable<Vector2Int>
    {
        public int x, y;
        public Vector2Int(int x, int y) { this.x = x; this.y = y; }
        public static Vector2Int zero => new(0, 0);
        public static bool operator ==(Vector2Int a, Vector2Int b) => a.x == b.x && a.y == b.y;
        public static bool operator !=(Vector2Int a, Vector2Int b) => !(a == b);
        public bool Equals(Vector2Int o) => this == o;
        public override bool Equals(object o) => o is Vector2Int v && this == v;
        public override int GetHashCode() => HashCode.Combine(x, y);
        public override string ToString() => $"({x}, {y})";
    }

    public struct Rect : IEquatable<Rect>
    {
        public float x, y, width, height;
        public Rect(float x, float y, float width, float height) { this.x = x; this.y = y; this.width = width; this.height = height; }
        public Rect(Vector2 position, Vector2 size) : this(position.x, position.y, size.x, size.y) { }
        public float xMin { get => x; set { var xm = xMax; x = value; width = xm - x; } }
        public float yMin { get => y; set { var ym = yMax; y = value; height = ym - y; } }
        public float xMax { get => x + width; set => width = value - x; }
        public float yMax { get => y + height; set => height = value - y; }
        public Vector2 position { get => new(x, y); set { x = value.x; y = value.y; } }
        public Vector2 size { get => new(width, height); set { width = value.x; height = value.y; } }
        public Vector2 center => new(x + width / 2f, y + height / 2f);
        public Vector2 min => new(xMin, yMin);
        public Vector2 max => new(xMax, yMax);
        public static Rect zero => new(0, 0, 0, 0);
        public static Rect MinMaxRect(float xmin, float ymin, float xmax, float ymax) => new(xmin, ymin, xmax - xmin, ymax - ymin);
        public bool Contains(Vector2 p) => p.x >= xMin && p.x < xMax && p.y >= yMin && p.y < yMax;
        public static bool operator ==(Rect a, Rect b) => a.x == b.x && a.y == b.y && a.width == b.width && a.height == b.height;
        public static bool operator !=(Rect a, Rect b) => !(a == b);
        public bool Equals(Rect o) => this == o;
        public override bool Equals(object o) => o is Rect r && this == r;
        public override int GetHashCode() => HashCode.Combine(x, y, width, height);
        public override string ToString() => $"(x:{x:F2}, y:{y:F2}, width:{width:F2}, height:{height:F2})";
    }

    public struct RectInt : IEquatable<RectInt>
    {
        public int x, y, width, height;
        public RectInt(int x, int y, int width, int height) { this.x = x; this.y = y; this.width = width; this.height = height; }
        public int xMin => x;
        public int yMin => y;
        public int xMax => x + width;
        public int yMax => y + height;
        public Vector2Int position => new(x, y);
        public Vector2Int size => new(width, height);
        public bool Contains(Vector2Int p) => p.x >= xMin && p.y >= yMin && p.x < xMax && p.y < yMax;
        public static bool operator ==(RectInt a, RectInt b) => a.x == b.x && a.y == b.y && a.width == b.width && a.height == b.height;
        public static bool operator !=(RectInt a, RectInt b) => !(a == b);
        public bool Equals(RectInt o) => this == o;
        public override bool Equals(object o) => o is RectInt r && this == r;
        public override int GetHashCode() => HashCode.Combine(x, y, width, height);
        public override string ToString() => $"(x:{x}, y:{y}, width:{width}, height:{height})";
    }

    public struct Color : IEquatable<Color>
    {
        public float r, g, b, a;
        public Color(float r, float g, float b, float a) { this.r = r; this.g = g; this.b = b; this.a = a; }
        public Color(float r, float g, float b) : this(r, g, b, 1f) { }
        public static Color white => new(1, 1, 1, 1);
        public static Color clear => new(0, 0, 0, 0);
        public static Color Lerp(Color x, Color y, float t)
        {
            t = Mathf.Clamp01(t);
            return new(x.r + (y.r - x.r) * t, x.g + (y.g - x.g) * t, x.b + (y.b - x.b) * t, x.a + (y.a - x.a) * t);
        }
        /// <summary>
        /// The comparison is exact here. Unity's Color == is approximate, like its vector types.
        /// </summary>
        public static bool operator ==(Color x, Color y) => x.r == y.r && x.g == y.g && x.b == y.b && x.a == y.a;
        public static bool operator !=(Color x, Color y) => !(x == y);
        public bool Equals(Color o) => this == o;
        public override bool Equals(object o) => o is Color c && this == c;
        public override int GetHashCode() => HashCode.Combine(r, g, b, a);
        public override string ToString() => $"RGBA({r:F3}, {g:F3}, {b:F3}, {a:F3})";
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

    public class Gradient : Il2CppSystem.Object
    {
        private GradientColorKey[] cores = { new(Color.white, 0), new(Color.white, 1) };
        private GradientAlphaKey[] alfas = { new(1, 0), new(1, 1) };

        public void SetKeys(Il2CppStructArray<GradientColorKey> colorKeys, Il2CppStructArray<GradientAlphaKey> alphaKeys)
        {
            cores = colorKeys;
            alfas = alphaKeys;
        }
    }

    public enum TextureFormat { Alpha8 = 1, RGB24 = 3, RGBA32 = 4, ARGB32 = 5, BGRA32 = 14 }
    public enum FilterMode { Point, Bilinear, Trilinear }
    public enum TextureWrapMode { Repeat, Clamp, Mirror, MirrorOnce }
    public enum FontStyle { Normal, Bold, Italic, BoldAndItalic }

    public class Texture : Object
    {
        public int width { get; protected set; }
        public int height { get; protected set; }
        public FilterMode filterMode { get; set; }
        public TextureWrapMode wrapMode { get; set; }
    }

    /// <summary>A texture that keeps what it was given: raw pixels, or the JPEG bytes it loaded.</summary>
    public class Texture2D : Texture
    {
        public TextureFormat format { get; private set; }
        /// <summary>Raw pixel bytes after LoadRawTextureData.</summary>
        public byte[] RawData { get; private set; }
        /// <summary>The encoded image after ImageConversion.LoadImage.</summary>
        public byte[] EncodedData { get; internal set; }

        public Texture2D(int width, int height, TextureFormat textureFormat, bool mipChain)
        {
            this.width = width;
            this.height = height;
            format = textureFormat;
        }

        internal void Resize(int w, int h, TextureFormat f) { width = w; height = h; format = f; }

        public void LoadRawTextureData(IntPtr data, int size)
        {
            // Any size is accepted and copied as given. Unity reports an error when size is too
            // small for the texture's width, height and format.
            RawData = new byte[size];
            Marshal.Copy(data, RawData, 0, size);
            EncodedData = null;
        }

        /// <summary>
        /// Does nothing in this stub: RawData and EncodedData stay readable whatever
        /// makeNoLongerReadable says. Unity uploads the pixels to the GPU and, when asked, drops
        /// the CPU copy.
        /// </summary>
        public void Apply(bool updateMipmaps, bool makeNoLongerReadable) { }
    }

    public static class ImageConversion
    {
        /// <summary>Reads the JPEG's size from its SOF header and keeps the bytes in the texture.</summary>
        public static bool LoadImage(Texture2D tex, Il2CppStructArray<byte> data)
        {
            byte[] b = data;
            // Only JPEG input is accepted, and it is kept rather than decoded, so PNG input
            // returns false here. Unity loads PNG into ARGB32.
            if (tex == null || b == null || b.Length < 4 || b[0] != 0xFF || b[1] != 0xD8) return false;
            int i = 2;
            while (i + 9 < b.Length)
            {
                if (b[i] != 0xFF) return false;
                byte marcador = b[i + 1];
                int tamanho = (b[i + 2] << 8) | b[i + 3];
                if (marcador >= 0xC0 && marcador <= 0xCF && marcador != 0xC4 && marcador != 0xC8 && marcador != 0xCC)
                {
                    int altura = (b[i + 5] << 8) | b[i + 6];
                    int largura = (b[i + 7] << 8) | b[i + 8];
                    tex.Resize(largura, altura, TextureFormat.RGB24);
                    tex.EncodedData = b.ToArray();
                    return true;
                }
                i += 2 + tamanho;
            }
            return false;
        }
    }
}
