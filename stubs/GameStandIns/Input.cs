// Stand-in for the engine's input (UnityEngine.InputSystem): the mouse and keyboard state the
// host sets for each frame (position in screen pixels with y up, buttons pressed or released this
// frame, scroll, keys).
namespace UnityEngine.InputSystem
{
    /// <summary>
    /// Only a few of the keys in the input system's Key enum are declared in this stub.
    /// </summary>
    public enum Key { None = 0, Space = 1, Enter = 2, Tab = 3, Escape = 60, A = 15, F5 = 98 }

    public class InputControl<TValue> where TValue : struct
    {
        internal TValue valor;
        public TValue ReadValue() => valor;
    }

    public class Vector2Control : InputControl<Vector2> { }

    public class ButtonControl : InputControl<float>
    {
        public bool isPressed { get; internal set; }
        public bool wasPressedThisFrame { get; internal set; }
        public bool wasReleasedThisFrame { get; internal set; }

        /// <summary>
        /// Here only this call raises the this-frame flags and only FimDoQuadro clears them; the
        /// input system works them out from each update's state.
        /// </summary>
        internal void Apertar(bool apertado)
        {
            if (apertado && !isPressed) wasPressedThisFrame = true;
            if (!apertado && isPressed) wasReleasedThisFrame = true;
            isPressed = apertado;
            valor = apertado ? 1f : 0f;
        }

        internal void FimDoQuadro() { wasPressedThisFrame = wasReleasedThisFrame = false; }
    }

    public class KeyControl : ButtonControl
    {
        public Key keyCode { get; internal set; }
    }

    public class AnyKeyControl : ButtonControl { }

    public abstract class InputDevice { }

    public class Pointer : InputDevice
    {
        public Vector2Control position { get; } = new();
    }

    public class Mouse : Pointer
    {
        /// <summary>
        /// This setter is public in the stub, while the input system keeps it private.
        /// </summary>
        public static Mouse current { get; set; } = new();
        public ButtonControl leftButton { get; } = new();
        public ButtonControl rightButton { get; } = new();
        public Vector2Control scroll { get; } = new();
    }

    public class Keyboard : InputDevice
    {
        public static Keyboard current { get; set; } = new();
        private readonly Dictionary<Key, KeyControl> teclas = new();
        public AnyKeyControl anyKey { get; } = new();
        public KeyControl this[Key key] => teclas.TryGetValue(key, out var k) ? k : teclas[key] = new KeyControl { keyCode = key };
        public KeyControl escapeKey => this[Key.Escape];
        internal IEnumerable<KeyControl> Teclas => teclas.Values;
    }
}

namespace UnityEngine.TextCore.LowLevel
{
    public enum GlyphRenderMode { SMOOTH_HINTED = 4121, SMOOTH = 4117, RASTER_HINTED = 4105, RASTER = 4101, SDF = 4134, SDF8 = 8230, SDF16 = 16422, SDF32 = 32806, SDFAA_HINTED = 4169, SDFAA = 4165 }
}

namespace UnityEngine.TextCore.Text
{
    /// <summary>
    /// CreateFontAsset here ignores every argument but the path and loads no glyphs.
    /// </summary>
    public class FontAsset : UnityEngine.Object
    {
        public string Caminho { get; private set; }

        /// <summary>A font asset for a font file; null when the file is missing.</summary>
        public static FontAsset CreateFontAsset(string fontFilePath, int faceIndex, int samplingPointSize, int atlasPadding, LowLevel.GlyphRenderMode renderMode, int atlasWidth, int atlasHeight)
            => File.Exists(fontFilePath) ? new FontAsset { Caminho = fontFilePath, name = Path.GetFileNameWithoutExtension(fontFilePath) } : null;
    }
}
