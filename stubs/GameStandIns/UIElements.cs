// Stand-in for the engine's UI Toolkit (UnityEngine.UIElements): the element tree with hierarchy,
// names, classes, inline and resolved style, a plain flex/absolute layout, panels with Pick,
// queries, text elements and buttons, and the vector painter that generateVisualContent receives.
namespace UnityEngine.UIElements
{
    [Flags]
    public enum PseudoStates { Active = 1, Hover = 2, Checked = 8, Disabled = 32, Focus = 64, Root = 128 }

    public interface IPanel
    {
        VisualElement visualTree { get; }
        VisualElement Pick(Vector2 point);
    }

    /// <summary>The panel a UIDocument draws into, the size of the screen.</summary>
    public sealed class RuntimePanel : IPanel
    {
        public VisualElement visualTree { get; }

        public RuntimePanel(VisualElement root) { visualTree = root; root.painelDaRaiz = this; }

        public VisualElement Pick(Vector2 point) => PickIn(visualTree, point);

        private static VisualElement PickIn(VisualElement el, Vector2 p)
        {
            if (el.resolvedStyle.display == DisplayStyle.None || !el.visible) return null;
            for (int i = el.hierarchy.childCount - 1; i >= 0; i--)
            {
                var achado = PickIn(el.hierarchy.ElementAt(i), p);
                if (achado != null) return achado;
            }
            return el.pickingMode == PickingMode.Position && el.hierarchy.parent != null && el.worldBound.Contains(p) ? el : null;
        }
    }

    public static class RuntimePanelUtils
    {
        /// <summary>The panel is the size of the screen, so a screen point is the same panel point.</summary>
        public static Vector2 ScreenToPanel(IPanel panel, Vector2 screenPosition) => screenPosition;
    }

    public class UIDocument : MonoBehaviour
    {
        public VisualElement rootVisualElement { get; }
        public float sortingOrder { get; set; }
        public IPanel Panel { get; }

        public UIDocument()
        {
            rootVisualElement = new VisualElement { name = "root" };
            Panel = new RuntimePanel(rootVisualElement);
            GameStandIns.Host.SceneObjects.Add(this);
        }
    }

    public class CallbackEventHandler : Il2CppSystem.Object { }

    public class Focusable : CallbackEventHandler
    {
    }

    public class VisualElement : Focusable
    {
        public struct Hierarchy
        {
            private readonly VisualElement dono;
            internal Hierarchy(VisualElement owner) { dono = owner; }
            public VisualElement parent => dono.pai;
            public int childCount => dono.filhos.Count;
            public VisualElement this[int index] => dono.filhos[index];
            public VisualElement ElementAt(int index) => dono.filhos[index];
            public int IndexOf(VisualElement child) => dono.filhos.IndexOf(child);
            public void Add(VisualElement child) => Insert(dono.filhos.Count, child);
            public void Insert(int index, VisualElement child)
            {
                // A null child is silently ignored here; Unity throws an ArgumentException for it.
                if (child == null) return;
                if (child.pai != null)
                {
                    if (child.pai == dono && dono.filhos.IndexOf(child) < index) index--;
                    child.RemoveFromHierarchy();
                }
                child.pai = dono;
                dono.filhos.Insert(Math.Clamp(index, 0, dono.filhos.Count), child);
            }
            /// <summary>
            /// An element that is not a child of this one is silently ignored here; Unity throws an
            /// ArgumentException for it.
            /// </summary>
            public void Remove(VisualElement child) { if (child?.pai == dono) child.RemoveFromHierarchy(); }
            public void RemoveAt(int index) => dono.filhos[index].RemoveFromHierarchy();
            public void Clear() { foreach (var f in dono.filhos.ToList()) f.RemoveFromHierarchy(); }
            public IEnumerable<VisualElement> Children() => dono.filhos.ToList();
        }

        private static readonly Rect SemLayout = new(float.NaN, float.NaN, float.NaN, float.NaN);

        internal VisualElement pai;
        internal readonly List<VisualElement> filhos = new();
        internal readonly List<string> classes = new();
        internal readonly InlineStyle estilo;
        internal RuntimePanel painelDaRaiz;

        /// <summary>The box a host gives a game element, in panel coordinates; null for a laid-out one.</summary>
        public Rect? HostBox { get; set; }
        /// <summary>Style values from the game's style sheets (property name → value), read after the inline style.</summary>
        public readonly Dictionary<string, object> SheetStyle = new();

        internal Rect layoutLocal = SemLayout;
        internal Vector2 origemNoMundo = new(float.NaN, float.NaN);
        internal float escalaNoMundo = 1f;
        internal float esquerdaCalculada = float.NaN, topoCalculado = float.NaN;
        internal int repinturasPedidas;

        public VisualElement() { estilo = new InlineStyle(this); }

        public string name { get; set; }
        public Il2CppSystem.Object userData { get; set; }
        public PickingMode pickingMode { get; set; }
        public PseudoStates pseudoStates { get; set; }
        public Hierarchy hierarchy => new(this);
        public VisualElement parent => pai;
        public virtual VisualElement contentContainer => this;
        public int childCount => contentContainer.filhos.Count;
        public VisualElement this[int index] => contentContainer.filhos[index];
        public VisualElement ElementAt(int index) => contentContainer.filhos[index];
        public IEnumerable<VisualElement> Children() => contentContainer.filhos.ToList();
        public void Add(VisualElement child) => contentContainer.hierarchy.Add(child);
        public void Insert(int index, VisualElement child) => contentContainer.hierarchy.Insert(index, child);
        public void Remove(VisualElement child) => contentContainer.hierarchy.Remove(child);
        public int IndexOf(VisualElement child) => contentContainer.filhos.IndexOf(child);
        public void Clear() => contentContainer.hierarchy.Clear();

        public void RemoveFromHierarchy()
        {
            pai?.filhos.Remove(this);
            pai = null;
        }

        public IStyle style => estilo;
        public IResolvedStyle resolvedStyle => new ResolvedStyle(this);

        public IPanel panel
        {
            get
            {
                var el = this;
                while (el.pai != null) el = el.pai;
                return el.painelDaRaiz;
            }
        }

        public bool visible
        {
            get => resolvedStyle.visibility == Visibility.Visible;
            set => style.visibility = value ? Visibility.Visible : Visibility.Hidden;
        }

        public Rect layout => layoutLocal;

        public Rect worldBound => float.IsNaN(origemNoMundo.x)
            ? SemLayout
            : new Rect(origemNoMundo.x, origemNoMundo.y, layoutLocal.width * escalaNoMundo, layoutLocal.height * escalaNoMundo);

        public Rect contentRect
        {
            get
            {
                var r = resolvedStyle;
                // Only the padding is taken off; Unity's contentRect also takes off the border
                // widths.
                return new Rect(r.paddingLeft, r.paddingTop, layoutLocal.width - r.paddingLeft - r.paddingRight, layoutLocal.height - r.paddingTop - r.paddingBottom);
            }
        }

        public void AddToClassList(string className) { if (!classes.Contains(className)) classes.Add(className); }
        public void RemoveFromClassList(string className) => classes.Remove(className);
        public bool ClassListContains(string cls) => classes.Contains(cls);

        public Il2CppSystem.Collections.Generic.IEnumerable<string> GetClasses() => new Il2CppSystem.Collections.Generic.List<string>(classes);

        public Il2CppSystem.Action<MeshGenerationContext> generateVisualContent { get; set; }

        /// <summary>
        /// Only counts the request and does not run generateVisualContent, which Unity calls on the
        /// next repaint of a marked element.
        /// </summary>
        public void MarkDirtyRepaint() => repinturasPedidas++;

        public UQueryBuilder<VisualElement> Query(string name = null, string className = null)
        {
            var q = new UQueryBuilder<VisualElement>(this);
            if (name != null) q = q.Name(name);
            if (className != null) q = q.Class(className);
            return q;
        }

        internal virtual void StyleChanged() { }

        /// <summary>What the element shows as text, for sizing; none for a plain element.</summary>
        internal virtual string TextoParaMedir => null;

        public override string ToString() => $"{GetType().Name} {name}";
    }

    public class TextElement : VisualElement
    {
        public virtual string text { get; set; } = "";
        internal override string TextoParaMedir => text;
    }

    public class Label : TextElement
    {
        public Label() { }
        public Label(string text) { this.text = text; }
    }

    public class Button : TextElement
    {
        public Button() { pickingMode = PickingMode.Position; }
        public Button(System.Action clickEvent) : this() { clicked += clickEvent; }

        /// <summary>Fired when a press and release land on the button.</summary>
        public Il2CppSystem.Action clicked { get; set; }
    }

    public class Image : VisualElement
    {
        public Texture image { get; set; }
    }

    public sealed class UQueryBuilder<T> where T : VisualElement
    {
        private readonly VisualElement raiz;
        private readonly List<Func<VisualElement, bool>> filtros = new();

        internal UQueryBuilder(VisualElement root) { raiz = root; }

        private UQueryBuilder<T> Com(Func<VisualElement, bool> f)
        {
            var q = new UQueryBuilder<T>(raiz);
            q.filtros.AddRange(filtros);
            q.filtros.Add(f);
            return q;
        }

        public UQueryBuilder<T> Name(string name) => Com(e => e.name == name);
        public UQueryBuilder<T> Class(string className) => Com(e => e.ClassListContains(className));

        public List<T> ToList()
        {
            var achados = new List<T>();
            var pilha = new Stack<VisualElement>();
            pilha.Push(raiz);
            while (pilha.Count > 0)
            {
                var el = pilha.Pop();
                if (el is T t && filtros.All(f => f(el))) achados.Add(t);
                for (int i = el.filhos.Count - 1; i >= 0; i--) pilha.Push(el.filhos[i]);
            }
            return achados;
        }

        public T First() => ToList().FirstOrDefault();
    }

    public interface IResolvedStyle
    {
        float left { get; }
        float top { get; }
        float right { get; }
        float bottom { get; }
        float width { get; }
        float height { get; }
        float paddingLeft { get; }
        float paddingTop { get; }
        float paddingRight { get; }
        float paddingBottom { get; }
        float marginLeft { get; }
        float marginTop { get; }
        float marginRight { get; }
        float marginBottom { get; }
        DisplayStyle display { get; }
        Visibility visibility { get; }
        float opacity { get; }
        Scale scale { get; }
        Color color { get; }
        Color backgroundColor { get; }
        Color borderBottomColor { get; }
        float borderBottomWidth { get; }
        float fontSize { get; }
        FontStyle unityFontStyleAndWeight { get; }
        FlexDirection flexDirection { get; }
        float borderTopLeftRadius { get; }
        float borderTopRightRadius { get; }
        float borderBottomLeftRadius { get; }
        float borderBottomRightRadius { get; }
        FontDefinition unityFontDefinition { get; }
    }

    /// <summary>The resolved style: the inline value, else the style sheet's, else the element's default.</summary>
    internal sealed class ResolvedStyle : IResolvedStyle
    {
        private readonly VisualElement el;
        public ResolvedStyle(VisualElement el) { this.el = el; }

        internal static T Ler<T>(VisualElement el, string nome, T padrao)
        {
            var inline = el.estilo.Inline(nome);
            if (inline != null) return Converter<T>(inline);
            return el.SheetStyle.TryGetValue(nome, out var folha) ? Converter<T>(folha) : padrao;
        }

        private static T Converter<T>(object v)
        {
            if (v is T t) return t;
            // A Length gives its number alone, so 50% reads as 50; Unity's resolved style holds
            // values already worked out in pixels.
            if (v is Length l && typeof(T) == typeof(float)) return (T)(object)l.value;
            return (T)Convert.ChangeType(v, typeof(T));
        }

        public float left => !float.IsNaN(el.esquerdaCalculada) ? el.esquerdaCalculada : el.layoutLocal.x;
        public float top => !float.IsNaN(el.topoCalculado) ? el.topoCalculado : el.layoutLocal.y;
        public float right => Ler(el, "right", 0f);
        public float bottom => Ler(el, "bottom", 0f);
        public float width => el.layoutLocal.width;
        public float height => el.layoutLocal.height;
        public float paddingLeft => Ler(el, "paddingLeft", 0f);
        public float paddingTop => Ler(el, "paddingTop", 0f);
        public float paddingRight => Ler(el, "paddingRight", 0f);
        public float paddingBottom => Ler(el, "paddingBottom", 0f);
        public float marginLeft => Ler(el, "marginLeft", 0f);
        public float marginTop => Ler(el, "marginTop", 0f);
        public float marginRight => Ler(el, "marginRight", 0f);
        public float marginBottom => Ler(el, "marginBottom", 0f);
        public DisplayStyle display => Ler(el, "display", DisplayStyle.Flex);
        public Visibility visibility => Ler(el, "visibility", Visibility.Visible);
        public float opacity => Ler(el, "opacity", 1f);
        public Scale scale => Ler(el, "scale", Scale.None());
        public Color color => Ler(el, "color", Color.white);
        public Color backgroundColor => Ler(el, "backgroundColor", Color.clear);
        public Color borderBottomColor => Ler(el, "borderBottomColor", Color.clear);
        public float borderBottomWidth => Ler(el, "borderBottomWidth", 0f);
        public float fontSize => Ler(el, "fontSize", 12f);
        public FontStyle unityFontStyleAndWeight => Ler(el, "unityFontStyleAndWeight", FontStyle.Normal);
        public FlexDirection flexDirection => Ler(el, "flexDirection", FlexDirection.Column);
        public float borderTopLeftRadius => Ler(el, "borderTopLeftRadius", 0f);
        public float borderTopRightRadius => Ler(el, "borderTopRightRadius", 0f);
        public float borderBottomLeftRadius => Ler(el, "borderBottomLeftRadius", 0f);
        public float borderBottomRightRadius => Ler(el, "borderBottomRightRadius", 0f);
        public FontDefinition unityFontDefinition => Ler(el, "unityFontDefinition", default(FontDefinition));
    }

    public enum LineCap { Butt, Round }
    public enum FillRule { NonZero, OddEven }

    /// <summary>Takes the paths it is given; nothing is rasterised.</summary>
    public class Painter2D : Il2CppSystem.Object
    {
        public float lineWidth { get; set; }
        public Color strokeColor { get; set; }
        public Color fillColor { get; set; }
        public LineCap lineCap { get; set; }
        public Gradient strokeGradient { get; set; }

        public void BeginPath() { }
        public void MoveTo(Vector2 pos) { }
        public void LineTo(Vector2 pos) { }
        public void ClosePath() { }
        public void Stroke() { }
        public void Fill(FillRule fillRule = FillRule.NonZero) { }
    }

    public class MeshGenerationContext : Il2CppSystem.Object
    {
        public Painter2D painter2D { get; } = new();
    }
}
