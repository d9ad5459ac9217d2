// The frame driver that stands in for the engine's player loop: the host program calls Frame about
// 60 times a second; it keeps the time, lays out the UI, applies the mouse and keyboard state,
// fires button clicks, calls each component's Update as the engine does, and repaints elements
// marked dirty. Quit calls OnApplicationQuit.
using System.Reflection;
using UnityEngine;
using UnityEngine.InputSystem;
using UnityEngine.UIElements;

namespace GameStandIns
{
    public static class Host
    {
        /// <summary>The scene's live objects (UIDocuments), found by Object.FindObjectsByType.</summary>
        public static readonly List<UnityEngine.Object> SceneObjects = new();
        private static readonly List<object> componentes = new();
        private static UIDocument documento;

        private static Vector2? posicaoPedida;
        private static bool? esquerdoPedido;
        private static float rolagemPedida;
        private static readonly List<Key> teclasPedidas = new();
        private static Button apertado;

        /// <summary>How many times generateVisualContent ran since the start.</summary>
        public static int Repaints { get; private set; }

        /// <summary>The game's main UI document, created on first use.</summary>
        public static UIDocument Document => documento ??= new UIDocument { name = "GameUI" };

        public static void AddComponent(object component) => componentes.Add(component);

        /// <summary>Lays out every document's tree now, as the engine does between frames.</summary>
        public static void Layout()
        {
            foreach (var doc in SceneObjects.OfType<UIDocument>().Where(d => d)) UnityEngine.UIElements.Layout.Fazer(doc.rootVisualElement);
        }

        /// <summary>Gives a game element a fixed box, in panel coordinates.</summary>
        public static void Place(VisualElement el, Rect box) => el.HostBox = box;

        public static void MouseTo(Vector2 panelPoint) => posicaoPedida = panelPoint;
        public static void MouseDown() => esquerdoPedido = true;
        public static void MouseUp() => esquerdoPedido = false;
        public static void Scroll(float y) => rolagemPedida += y;
        public static void Key(Key key) => teclasPedidas.Add(key);

        /// <summary>The mouse position in panel coordinates (y down).</summary>
        public static Vector2 MousePanel
        {
            get
            {
                var p = Mouse.current.position.ReadValue();
                return new Vector2(p.x, Screen.height - p.y);
            }
        }

        /// <summary>One frame of the engine.</summary>
        public static void Frame()
        {
            UnityEngine.Time.frameTime = (float)UnityEngine.Time.Relogio.Elapsed.TotalSeconds;
            Layout();
            AplicarEntrada();
            foreach (var c in componentes.ToList()) Chamar(c, "Update");
            Layout();
            Repintar();
            Mouse.current.leftButton.FimDoQuadro();
            Mouse.current.rightButton.FimDoQuadro();
            Mouse.current.scroll.valor = Vector2.zero;
            Keyboard.current.anyKey.FimDoQuadro();
            foreach (var k in Keyboard.current.Teclas) { k.FimDoQuadro(); k.Apertar(false); k.FimDoQuadro(); }
        }

        /// <summary>Runs frames at about 60 per second for the given time.</summary>
        public static void Run(double seconds, Func<bool> until = null)
        {
            var fim = DateTime.UtcNow.AddSeconds(seconds);
            while (DateTime.UtcNow < fim)
            {
                Frame();
                if (until?.Invoke() == true) return;
                Thread.Sleep(16);
            }
        }

        public static void Quit()
        {
            foreach (var c in componentes.ToList()) Chamar(c, "OnApplicationQuit");
        }

        /// <summary>Forgets the scene, components and input, for a fresh start in tests.</summary>
        public static void Reset()
        {
            componentes.Clear();
            SceneObjects.Clear();
            documento = null;
            Mouse.current = new Mouse();
            Keyboard.current = new Keyboard();
            posicaoPedida = null;
            esquerdoPedido = null;
            teclasPedidas.Clear();
            apertado = null;
        }

        private static void Chamar(object c, string metodo)
        {
            var m = c.GetType().GetMethod(metodo, BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic);
            m?.Invoke(c, null);
        }

        private static void AplicarEntrada()
        {
            var mouse = Mouse.current;
            if (posicaoPedida is { } p) mouse.position.valor = new Vector2(p.x, Screen.height - p.y);
            posicaoPedida = null;
            mouse.scroll.valor = new Vector2(0, rolagemPedida);
            rolagemPedida = 0;
            var noPonto = PegarNoMouse(out var painelDoMouse);
            MarcarHover(noPonto);
            if (esquerdoPedido is { } aperto)
            {
                mouse.leftButton.Apertar(aperto);
                var botao = BotaoDe(noPonto);
                if (aperto) apertado = botao;
                else
                {
                    if (botao != null && botao == apertado) botao.clicked?.Invoke();
                    apertado = null;
                }
            }
            esquerdoPedido = null;
            foreach (var k in teclasPedidas)
            {
                Keyboard.current[k].Apertar(true);
                Keyboard.current.anyKey.Apertar(true);
                Keyboard.current.anyKey.Apertar(false);
            }
            teclasPedidas.Clear();
        }

        /// <summary>The topmost pickable element under the mouse, over every document (highest sortingOrder first).</summary>
        public static VisualElement PegarNoMouse(out IPanel painel)
        {
            foreach (var doc in SceneObjects.OfType<UIDocument>().Where(d => d).OrderByDescending(d => d.sortingOrder))
            {
                var el = doc.Panel.Pick(MousePanel);
                if (el != null) { painel = doc.Panel; return el; }
            }
            painel = null;
            return null;
        }

        private static Button BotaoDe(VisualElement el)
        {
            for (; el != null; el = el.hierarchy.parent) if (el is Button b) return b;
            return null;
        }

        private static readonly List<VisualElement> comHover = new();

        private static void MarcarHover(VisualElement el)
        {
            foreach (var e in comHover) e.pseudoStates &= ~PseudoStates.Hover;
            comHover.Clear();
            for (; el != null; el = el.hierarchy.parent) { el.pseudoStates |= PseudoStates.Hover; comHover.Add(el); }
        }

        private static void Repintar()
        {
            foreach (var doc in SceneObjects.OfType<UIDocument>().Where(d => d))
            {
                var pilha = new Stack<VisualElement>();
                pilha.Push(doc.rootVisualElement);
                while (pilha.Count > 0)
                {
                    var el = pilha.Pop();
                    if (el.repinturasPedidas > 0)
                    {
                        el.repinturasPedidas = 0;
                        if (el.generateVisualContent != null)
                        {
                            el.generateVisualContent.Invoke(new MeshGenerationContext());
                            Repaints++;
                        }
                    }
                    foreach (var f in el.filhos) pilha.Push(f);
                }
            }
        }
    }
}
