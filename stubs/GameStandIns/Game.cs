// Stand-in for the game's own types (SI.*, FM.UI) that the plugin touches: the panel manager with
// its events, panels and Open, the singleton holder, translations, the portrait image, the
// gradient element and the typed person reference. The host plays the game through them.
using UnityEngine;
using UnityEngine.AddressableAssets;
using UnityEngine.UIElements;

namespace SI.Core
{
    public static class ManualSingleton<T> where T : class
    {
        public static T Instance { get; set; }
        public static bool Exists() => Instance != null;
    }
}

namespace SI.Bindable
{
    using FM.UI;

    public class Panel : Il2CppSystem.Object
    {
        public PanelID ID { get; set; }
    }

    public class PanelID : UnityEngine.Object
    {
        public PanelID(string name) { this.name = name; }
    }

    public class TypedValue : Il2CppSystem.Object
    {
        public object Value { get; private set; }
        public static TypedValue Create(PersonReference value) => new TypedValue { Value = value };
    }

    public class PanelManager : Il2CppSystem.Object
    {
        public class PanelReadyDelegate : Il2CppSystem.Delegate
        {
            public PanelReadyDelegate(System.Delegate d) : base(d) { }
            public void Invoke(Panel p) => ((Action<Panel>)Managed)?.Invoke(p);
            public static implicit operator PanelReadyDelegate(Action<Panel> a) => a == null ? null : new PanelReadyDelegate(a);
            public static PanelReadyDelegate operator +(PanelReadyDelegate a, PanelReadyDelegate b) => CombineWith(a, b, d => new PanelReadyDelegate(d));
        }

        public class PanelClosedDelegate : Il2CppSystem.Delegate
        {
            public PanelClosedDelegate(System.Delegate d) : base(d) { }
            public void Invoke(PanelID id, uint n) => ((Action<PanelID, uint>)Managed)?.Invoke(id, n);
            public static implicit operator PanelClosedDelegate(Action<PanelID, uint> a) => a == null ? null : new PanelClosedDelegate(a);
            public static PanelClosedDelegate operator +(PanelClosedDelegate a, PanelClosedDelegate b) => CombineWith(a, b, d => new PanelClosedDelegate(d));
        }

        public class NewHighestPanelAfterClosingDelegate : Il2CppSystem.Delegate
        {
            public NewHighestPanelAfterClosingDelegate(System.Delegate d) : base(d) { }
            public void Invoke(Panel p) => ((Action<Panel>)Managed)?.Invoke(p);
            public static implicit operator NewHighestPanelAfterClosingDelegate(Action<Panel> a) => a == null ? null : new NewHighestPanelAfterClosingDelegate(a);
            public static NewHighestPanelAfterClosingDelegate operator +(NewHighestPanelAfterClosingDelegate a, NewHighestPanelAfterClosingDelegate b) => CombineWith(a, b, d => new NewHighestPanelAfterClosingDelegate(d));
        }

        public PanelReadyDelegate OnPanelReady { get; set; }
        public PanelClosedDelegate OnPanelClosed { get; set; }
        public NewHighestPanelAfterClosingDelegate OnNewHighestPanelAfterClosing { get; set; }

        public Il2CppSystem.Collections.Generic.List<PanelID> Panels { get; } = new();

        /// <summary>What the game does when a panel is opened: the host shows the screen.</summary>
        public Action<string, string, TypedValue> Opening;

        public void Open(PanelID panel, string parameter, TypedValue value) => Opening?.Invoke(panel.name, parameter, value);

        public void Open(AssetReferenceT<PanelID> panel, string parameter, TypedValue value) => Opening?.Invoke(panel.AssetGUID, parameter, value);

        /// <summary>The game raises these as screens change.</summary>
        public void RaisePanelReady(Panel p) { OnPanelReady?.Invoke(p); OnNewHighestPanelAfterClosing?.Invoke(p); }
        public void RaisePanelClosed(PanelID id) => OnPanelClosed?.Invoke(id, 0);
    }
}

namespace SI.Translation
{
    public static class TranslationManager
    {
        public static string CurrentLanguage { get; set; } = "en-GB";

        /// <summary>The game's strings, by language and number.</summary>
        public static readonly Dictionary<string, Dictionary<int, string>> Tables = new();
    }

    public class TranslationID : Il2CppSystem.Object
    {
        private readonly int id;
        private readonly string fallback;

        public TranslationID(int id, string fallback) { this.id = id; this.fallback = fallback; }

        public string TranslatedString =>
            TranslationManager.Tables.TryGetValue(TranslationManager.CurrentLanguage ?? "", out var t) && t.TryGetValue(id, out var s) ? s : fallback;
    }
}

namespace SI.UI
{
    public class Image : VisualElement
    {
        public string m_imageAddressableID { get; set; }
    }

    public enum GradientDirection { Horizontal, Vertical }

    public class SIGradient : VisualElement
    {
        public GradientDirection GradientDirection { get; set; }
        public Il2CppSystem.Object m_bindGradientFunc { get; set; }
        public Color m_startColour { get; set; }
        public Color m_endColour { get; set; }
        public Il2CppSystem.Object BindGradientFunc { get => m_bindGradientFunc; set => m_bindGradientFunc = value; }
    }
}

namespace FM.UI
{
    public struct PersonReference
    {
        public int Index { get; }
        public PersonReference(int index) { Index = index; }
    }
}

namespace UnityEngine.AddressableAssets
{
    /// <summary>
    /// This stub keeps only the GUID. The Addressables class also has a runtime key and can load
    /// the asset; this one can do neither.
    /// </summary>
    public class AssetReference : Il2CppSystem.Object
    {
        public string AssetGUID { get; }
        public AssetReference(string guid) { AssetGUID = guid; }
    }

    /// <summary>
    /// Only passes the GUID on. The Addressables class can also check that the asset is a TObject;
    /// this stub makes no such check.
    /// </summary>
    public class AssetReferenceT<TObject> : AssetReference where TObject : UnityEngine.Object
    {
        public AssetReferenceT(string guid) : base(guid) { }
    }
}
