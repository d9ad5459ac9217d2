// Stand-in for the engine's UI Toolkit style values (UnityEngine.UIElements): lengths, keywords,
// the Style* wrappers, the inline style and the resolved style that the layout reads.
namespace UnityEngine.UIElements
{
    public enum StyleKeyword { Undefined, Null, Auto, None, Initial }
    public enum LengthUnit { Pixel, Percent }
    public enum Position { Relative, Absolute }
    public enum FlexDirection { Column, ColumnReverse, Row, RowReverse }
    public enum Align { Auto, FlexStart, Center, FlexEnd, Stretch }
    public enum Justify { FlexStart, Center, FlexEnd, SpaceBetween, SpaceAround, SpaceEvenly }
    public enum DisplayStyle { Flex, None }
    public enum Visibility { Visible, Hidden }
    public enum Overflow { Visible, Hidden }
    public enum WhiteSpace { Normal, NoWrap }
    public enum PickingMode { Position, Ignore }

    /// <summary>
    /// Only pixel and percent lengths exist here; Unity's Length also has Auto and None, made by
    /// Length.Auto() and Length.None().
    /// </summary>
    public struct Length : IEquatable<Length>
    {
        public float value;
        public LengthUnit unit;
        public Length(float value) : this(value, LengthUnit.Pixel) { }
        public Length(float value, LengthUnit unit) { this.value = value; this.unit = unit; }
        public static Length Percent(float value) => new(value, LengthUnit.Percent);
        public static implicit operator Length(float value) => new(value);
        /// <summary>The length in pixels, a percentage taken of the given reference.</summary>
        internal float Px(float reference) => unit == LengthUnit.Percent ? reference * value / 100f : value;
        public bool Equals(Length o) => value == o.value && unit == o.unit;
        public override bool Equals(object o) => o is Length l && Equals(l);
        public override int GetHashCode() => HashCode.Combine(value, unit);
        public override string ToString() => unit == LengthUnit.Percent ? $"{value}%" : $"{value}px";
    }

    public struct Scale
    {
        private Vector3 escala;
        public Scale(Vector3 scale) { escala = scale; }
        public Scale(Vector2 scale) { escala = new Vector3(scale.x, scale.y, 1); }
        public Vector3 value { get => escala; set => escala = value; }
        public static Scale None() => new(Vector3.one);
    }

    public struct Translate
    {
        public Length x, y;
        public float z;
        public Translate(Length x, Length y) { this.x = x; this.y = y; z = 0; }
        public Translate(Length x, Length y, float z) { this.x = x; this.y = y; this.z = z; }
    }

    public struct TransformOrigin
    {
        public Length x, y;
        public float z;
        public TransformOrigin(Length x, Length y) { this.x = x; this.y = y; z = 0; }
    }

    /// <summary>
    /// Holds only a texture; Unity's Background can also hold a sprite, a render texture or a
    /// vector image.
    /// </summary>
    public struct Background
    {
        public Texture2D texture { get; set; }
        public static Background FromTexture2D(Texture2D t) => new() { texture = t };
    }

    /// <summary>
    /// Holds only a font asset; Unity's FontDefinition can also hold a legacy Font, through
    /// FromFont.
    /// </summary>
    public struct FontDefinition
    {
        public TextCore.Text.FontAsset fontAsset { get; private set; }
        public static FontDefinition FromSDFFont(TextCore.Text.FontAsset f) => new() { fontAsset = f };
    }

    /// <summary>A style value: either a value or a keyword (Undefined = not set inline).</summary>
    public interface IStyleValue<T>
    {
        T value { get; set; }
        StyleKeyword keyword { get; set; }
    }

    public struct StyleLength : IStyleValue<Length>
    {
        public Length value { get; set; }
        public StyleKeyword keyword { get; set; }
        public StyleLength(float v) : this(new Length(v)) { }
        public StyleLength(Length v) { value = v; keyword = StyleKeyword.Undefined; }
        public StyleLength(StyleKeyword k) { value = default; keyword = k; }
        public static implicit operator StyleLength(float v) => new(v);
        public static implicit operator StyleLength(Length v) => new(v);
        public static implicit operator StyleLength(StyleKeyword k) => new(k);
        public override string ToString() => keyword == StyleKeyword.Undefined ? value.ToString() : keyword.ToString();
    }

    public struct StyleFloat : IStyleValue<float>
    {
        public float value { get; set; }
        public StyleKeyword keyword { get; set; }
        public StyleFloat(float v) { value = v; keyword = StyleKeyword.Undefined; }
        public StyleFloat(StyleKeyword k) { value = 0; keyword = k; }
        public static implicit operator StyleFloat(float v) => new(v);
        public static implicit operator StyleFloat(StyleKeyword k) => new(k);
    }

    public struct StyleColor : IStyleValue<Color>
    {
        public Color value { get; set; }
        public StyleKeyword keyword { get; set; }
        public StyleColor(Color v) { value = v; keyword = StyleKeyword.Undefined; }
        public StyleColor(StyleKeyword k) { value = default; keyword = k; }
        public static implicit operator StyleColor(Color v) => new(v);
        public static implicit operator StyleColor(StyleKeyword k) => new(k);
    }

    public struct StyleEnum<T> : IStyleValue<T> where T : struct, IConvertible
    {
        public T value { get; set; }
        public StyleKeyword keyword { get; set; }
        public StyleEnum(T v) { value = v; keyword = StyleKeyword.Undefined; }
        public StyleEnum(StyleKeyword k) { value = default; keyword = k; }
        public static implicit operator StyleEnum<T>(T v) => new(v);
        public static implicit operator StyleEnum<T>(StyleKeyword k) => new(k);
        public static bool operator ==(StyleEnum<T> a, StyleEnum<T> b) => a.keyword == b.keyword && EqualityComparer<T>.Default.Equals(a.value, b.value);
        public static bool operator !=(StyleEnum<T> a, StyleEnum<T> b) => !(a == b);
        public override bool Equals(object o) => o is StyleEnum<T> e && this == e;
        public override int GetHashCode() => HashCode.Combine(keyword, value);
    }

    public struct StyleScale : IStyleValue<Scale>
    {
        public Scale value { get; set; }
        public StyleKeyword keyword { get; set; }
        public StyleScale(Scale v) { value = v; keyword = StyleKeyword.Undefined; }
        public StyleScale(StyleKeyword k) { value = default; keyword = k; }
        public static implicit operator StyleScale(Scale v) => new(v);
        public static implicit operator StyleScale(StyleKeyword k) => new(k);
    }

    public struct StyleTranslate : IStyleValue<Translate>
    {
        public Translate value { get; set; }
        public StyleKeyword keyword { get; set; }
        public StyleTranslate(Translate v) { value = v; keyword = StyleKeyword.Undefined; }
        public StyleTranslate(StyleKeyword k) { value = default; keyword = k; }
        public static implicit operator StyleTranslate(Translate v) => new(v);
        public static implicit operator StyleTranslate(StyleKeyword k) => new(k);
    }

    public struct StyleTransformOrigin : IStyleValue<TransformOrigin>
    {
        public TransformOrigin value { get; set; }
        public StyleKeyword keyword { get; set; }
        public StyleTransformOrigin(TransformOrigin v) { value = v; keyword = StyleKeyword.Undefined; }
        public StyleTransformOrigin(StyleKeyword k) { value = default; keyword = k; }
        public static implicit operator StyleTransformOrigin(TransformOrigin v) => new(v);
        public static implicit operator StyleTransformOrigin(StyleKeyword k) => new(k);
    }

    public struct StyleBackground : IStyleValue<Background>
    {
        public Background value { get; set; }
        public StyleKeyword keyword { get; set; }
        public StyleBackground(Background v) { value = v; keyword = StyleKeyword.Undefined; }
        public StyleBackground(Texture2D t) : this(Background.FromTexture2D(t)) { }
        public StyleBackground(StyleKeyword k) { value = default; keyword = k; }
        public static implicit operator StyleBackground(Background v) => new(v);
        public static implicit operator StyleBackground(StyleKeyword k) => new(k);
    }

    public struct StyleFontDefinition : IStyleValue<FontDefinition>
    {
        public FontDefinition value { get; set; }
        public StyleKeyword keyword { get; set; }
        public StyleFontDefinition(FontDefinition v) { value = v; keyword = StyleKeyword.Undefined; }
        public StyleFontDefinition(StyleKeyword k) { value = default; keyword = k; }
        public static implicit operator StyleFontDefinition(FontDefinition v) => new(v);
        public static implicit operator StyleFontDefinition(StyleKeyword k) => new(k);
    }

    /// <summary>The inline style: each property unset until written; StyleKeyword.Null drops it again.</summary>
    public interface IStyle
    {
        /// <summary>
        /// Only these properties exist; Unity's IStyle has more, such as alignSelf, flexBasis,
        /// flexWrap, minWidth and minHeight.
        /// </summary>
        StyleEnum<Position> position { get; set; }
        StyleLength left { get; set; }
        StyleLength top { get; set; }
        StyleLength right { get; set; }
        StyleLength bottom { get; set; }
        StyleLength width { get; set; }
        StyleLength height { get; set; }
        StyleLength maxWidth { get; set; }
        StyleLength marginLeft { get; set; }
        StyleLength marginTop { get; set; }
        StyleLength marginRight { get; set; }
        StyleLength marginBottom { get; set; }
        StyleLength paddingLeft { get; set; }
        StyleLength paddingTop { get; set; }
        StyleLength paddingRight { get; set; }
        StyleLength paddingBottom { get; set; }
        StyleEnum<FlexDirection> flexDirection { get; set; }
        StyleEnum<Align> alignItems { get; set; }
        StyleEnum<Justify> justifyContent { get; set; }
        StyleFloat flexGrow { get; set; }
        StyleFloat flexShrink { get; set; }
        StyleEnum<DisplayStyle> display { get; set; }
        StyleEnum<Visibility> visibility { get; set; }
        StyleEnum<Overflow> overflow { get; set; }
        StyleEnum<WhiteSpace> whiteSpace { get; set; }
        StyleFloat opacity { get; set; }
        StyleColor color { get; set; }
        StyleColor backgroundColor { get; set; }
        StyleBackground backgroundImage { get; set; }
        StyleLength fontSize { get; set; }
        StyleLength letterSpacing { get; set; }
        StyleEnum<FontStyle> unityFontStyleAndWeight { get; set; }
        StyleFontDefinition unityFontDefinition { get; set; }
        StyleFloat borderTopWidth { get; set; }
        StyleFloat borderBottomWidth { get; set; }
        StyleFloat borderLeftWidth { get; set; }
        StyleFloat borderRightWidth { get; set; }
        StyleColor borderTopColor { get; set; }
        StyleColor borderBottomColor { get; set; }
        StyleColor borderLeftColor { get; set; }
        StyleColor borderRightColor { get; set; }
        StyleLength borderTopLeftRadius { get; set; }
        StyleLength borderTopRightRadius { get; set; }
        StyleLength borderBottomLeftRadius { get; set; }
        StyleLength borderBottomRightRadius { get; set; }
        StyleScale scale { get; set; }
        StyleTranslate translate { get; set; }
        StyleTransformOrigin transformOrigin { get; set; }
    }

    internal sealed class InlineStyle : IStyle
    {
        /// <summary>Set properties by name; a Null keyword removes the entry.</summary>
        internal readonly Dictionary<string, object> Values = new();
        private readonly VisualElement owner;

        public InlineStyle(VisualElement owner) { this.owner = owner; }

        private T Get<T>(string property) where T : struct => Values.TryGetValue(property, out var v) ? (T)v : (T)Activator.CreateInstance(typeof(T), StyleKeyword.Null);

        private void Set<T>(string property, T v) where T : struct
        {
            var k = ((dynamic)v).keyword;
            // Initial is dropped like Null, so a style-sheet value shows through again; in Unity
            // an inline Initial sets the property's initial value, which overrides the sheet.
            if ((StyleKeyword)k == StyleKeyword.Null || (StyleKeyword)k == StyleKeyword.Initial) Values.Remove(property);
            else Values[property] = v;
            owner.StyleChanged();
        }

        public StyleEnum<Position> position { get => Get<StyleEnum<Position>>(nameof(position)); set => Set(nameof(position), value); }
        public StyleLength left { get => Get<StyleLength>(nameof(left)); set => Set(nameof(left), value); }
        public StyleLength top { get => Get<StyleLength>(nameof(top)); set => Set(nameof(top), value); }
        public StyleLength right { get => Get<StyleLength>(nameof(right)); set => Set(nameof(right), value); }
        public StyleLength bottom { get => Get<StyleLength>(nameof(bottom)); set => Set(nameof(bottom), value); }
        public StyleLength width { get => Get<StyleLength>(nameof(width)); set => Set(nameof(width), value); }
        public StyleLength height { get => Get<StyleLength>(nameof(height)); set => Set(nameof(height), value); }
        public StyleLength maxWidth { get => Get<StyleLength>(nameof(maxWidth)); set => Set(nameof(maxWidth), value); }
        public StyleLength marginLeft { get => Get<StyleLength>(nameof(marginLeft)); set => Set(nameof(marginLeft), value); }
        public StyleLength marginTop { get => Get<StyleLength>(nameof(marginTop)); set => Set(nameof(marginTop), value); }
        public StyleLength marginRight { get => Get<StyleLength>(nameof(marginRight)); set => Set(nameof(marginRight), value); }
        public StyleLength marginBottom { get => Get<StyleLength>(nameof(marginBottom)); set => Set(nameof(marginBottom), value); }
        public StyleLength paddingLeft { get => Get<StyleLength>(nameof(paddingLeft)); set => Set(nameof(paddingLeft), value); }
        public StyleLength paddingTop { get => Get<StyleLength>(nameof(paddingTop)); set => Set(nameof(paddingTop), value); }
        public StyleLength paddingRight { get => Get<StyleLength>(nameof(paddingRight)); set => Set(nameof(paddingRight), value); }
        public StyleLength paddingBottom { get => Get<StyleLength>(nameof(paddingBottom)); set => Set(nameof(paddingBottom), value); }
        public StyleEnum<FlexDirection> flexDirection { get => Get<StyleEnum<FlexDirection>>(nameof(flexDirection)); set => Set(nameof(flexDirection), value); }
        public StyleEnum<Align> alignItems { get => Get<StyleEnum<Align>>(nameof(alignItems)); set => Set(nameof(alignItems), value); }
        public StyleEnum<Justify> justifyContent { get => Get<StyleEnum<Justify>>(nameof(justifyContent)); set => Set(nameof(justifyContent), value); }
        public StyleFloat flexGrow { get => Get<StyleFloat>(nameof(flexGrow)); set => Set(nameof(flexGrow), value); }
        public StyleFloat flexShrink { get => Get<StyleFloat>(nameof(flexShrink)); set => Set(nameof(flexShrink), value); }
        public StyleEnum<DisplayStyle> display { get => Get<StyleEnum<DisplayStyle>>(nameof(display)); set => Set(nameof(display), value); }
        public StyleEnum<Visibility> visibility { get => Get<StyleEnum<Visibility>>(nameof(visibility)); set => Set(nameof(visibility), value); }
        public StyleEnum<Overflow> overflow { get => Get<StyleEnum<Overflow>>(nameof(overflow)); set => Set(nameof(overflow), value); }
        public StyleEnum<WhiteSpace> whiteSpace { get => Get<StyleEnum<WhiteSpace>>(nameof(whiteSpace)); set => Set(nameof(whiteSpace), value); }
        public StyleFloat opacity { get => Get<StyleFloat>(nameof(opacity)); set => Set(nameof(opacity), value); }
        public StyleColor color { get => Get<StyleColor>(nameof(color)); set => Set(nameof(color), value); }
        public StyleColor backgroundColor { get => Get<StyleColor>(nameof(backgroundColor)); set => Set(nameof(backgroundColor), value); }
        public StyleBackground backgroundImage { get => Get<StyleBackground>(nameof(backgroundImage)); set => Set(nameof(backgroundImage), value); }
        public StyleLength fontSize { get => Get<StyleLength>(nameof(fontSize)); set => Set(nameof(fontSize), value); }
        public StyleLength letterSpacing { get => Get<StyleLength>(nameof(letterSpacing)); set => Set(nameof(letterSpacing), value); }
        public StyleEnum<FontStyle> unityFontStyleAndWeight { get => Get<StyleEnum<FontStyle>>(nameof(unityFontStyleAndWeight)); set => Set(nameof(unityFontStyleAndWeight), value); }
        public StyleFontDefinition unityFontDefinition { get => Get<StyleFontDefinition>(nameof(unityFontDefinition)); set => Set(nameof(unityFontDefinition), value); }
        public StyleFloat borderTopWidth { get => Get<StyleFloat>(nameof(borderTopWidth)); set => Set(nameof(borderTopWidth), value); }
        public StyleFloat borderBottomWidth { get => Get<StyleFloat>(nameof(borderBottomWidth)); set => Set(nameof(borderBottomWidth), value); }
        public StyleFloat borderLeftWidth { get => Get<StyleFloat>(nameof(borderLeftWidth)); set => Set(nameof(borderLeftWidth), value); }
        public StyleFloat borderRightWidth { get => Get<StyleFloat>(nameof(borderRightWidth)); set => Set(nameof(borderRightWidth), value); }
        public StyleColor borderTopColor { get => Get<StyleColor>(nameof(borderTopColor)); set => Set(nameof(borderTopColor), value); }
        public StyleColor borderBottomColor { get => Get<StyleColor>(nameof(borderBottomColor)); set => Set(nameof(borderBottomColor), value); }
        public StyleColor borderLeftColor { get => Get<StyleColor>(nameof(borderLeftColor)); set => Set(nameof(borderLeftColor), value); }
        public StyleColor borderRightColor { get => Get<StyleColor>(nameof(borderRightColor)); set => Set(nameof(borderRightColor), value); }
        public StyleLength borderTopLeftRadius { get => Get<StyleLength>(nameof(borderTopLeftRadius)); set => Set(nameof(borderTopLeftRadius), value); }
        public StyleLength borderTopRightRadius { get => Get<StyleLength>(nameof(borderTopRightRadius)); set => Set(nameof(borderTopRightRadius), value); }
        public StyleLength borderBottomLeftRadius { get => Get<StyleLength>(nameof(borderBottomLeftRadius)); set => Set(nameof(borderBottomLeftRadius), value); }
        public StyleLength borderBottomRightRadius { get => Get<StyleLength>(nameof(borderBottomRightRadius)); set => Set(nameof(borderBottomRightRadius), value); }
        public StyleScale scale { get => Get<StyleScale>(nameof(scale)); set => Set(nameof(scale), value); }
        public StyleTranslate translate { get => Get<StyleTranslate>(nameof(translate)); set => Set(nameof(translate), value); }
        public StyleTransformOrigin transformOrigin { get => Get<StyleTransformOrigin>(nameof(transformOrigin)); set => Set(nameof(transformOrigin), value); }

        /// <summary>The inline value of a property, or null when unset.</summary>
        internal object Inline(string property) => Values.TryGetValue(property, out var v) ? ((dynamic)v).value : null;
    }
}
