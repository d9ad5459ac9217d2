/*
 * Builds one notice box and attaches it to the root of the UI Toolkit document drawn on top. The
 * box is a row holding text, an action button and a close button. Mostrar builds the box on first
 * use, sets its text and action, shows it and attaches it. MostrarEstado changes the text in
 * place, Esconder hides the box and drops the action, and Encerrar removes it so the next Mostrar
 * rebuilds it. Manter is meant to be called repeatedly and reattaches a visible box that lost its
 * panel.
 */
using System;
using UnityEngine;
using UnityEngine.UIElements;

namespace FMActionLink.FMSH
{
    /// <summary>
    /// Aviso do vigia, preso à raiz do painel de UI que fica por cima da tela
    /// do jogo.
    /// </summary>
    internal static class AvisoDoVigia
    {
        /// <summary>
        /// Distance of the box from the bottom edge of the root, in pixels.
        /// </summary>
        private const float MargemInferior = 64f;
        private const float LarguraMaxima = 420f;

        // Ouro discreto sobre vidro escuro; texto claro.

        private static readonly Color Dourado    = new(0.79607844f, 0.7137255f, 0.40784314f, 1f);
        private static readonly Color TextoClaro = new(0.8745098f, 0.8980392f, 0.9254902f, 1f);
        private static readonly Color Vidro      = new(0.019607844f, 0.03529412f, 0.05490196f, 0.92f);

        private static VisualElement caixa;
        private static TextElement rotulo;
        private static Button botao;
        private static Button fechar;

        /// <summary>
        /// Read when the button is clicked, so one handler serves every notice; it is null after
        /// Esconder.
        /// </summary>
        private static Action aoAgir;
        /// <summary>
        /// Uses unscaled time, so the half-second throttle also works while game time is paused or
        /// slowed.
        /// </summary>
        private static float proximaChecagem;
        private static bool fonteAplicada;

        /// <summary>
        /// False before the first Mostrar, after Encerrar, and while the box is hidden.
        /// </summary>
        public static bool Visivel => caixa != null && caixa.style.display != DisplayStyle.None;

        public static void Mostrar(string texto, string textoDoBotao, Action acao)
        {
            Garantir();
            AplicarFonte();

            aoAgir = acao;
            rotulo.text = texto;
            botao.text = textoDoBotao;
            botao.style.display = DisplayStyle.Flex;
            caixa.style.display = DisplayStyle.Flex;
            // Moves the box if a different document now has the highest sortingOrder.
            Anexar();
        }

        /// <summary>
        /// Troca o texto do aviso sem mexer na posicao; o botao so fica
        /// quando pedido.
        /// </summary>
        public static void MostrarEstado(string texto, bool manterBotao = false)
        {
            // Does nothing before the first Mostrar or after Encerrar, and never changes whether
            // the box is shown.
            if (caixa == null)
                return;

            rotulo.text = texto;
            botao.style.display = manterBotao ? DisplayStyle.Flex : DisplayStyle.None;
        }

        /// <summary>
        /// Tira o aviso da tela de vez; o proximo Mostrar cria outro.
        /// </summary>
        public static void Encerrar()
        {
            caixa?.RemoveFromHierarchy();
            // With caixa null, Visivel is false, so Manter stops and Garantir builds a new box on
            // the next Mostrar.
            caixa = null;
        }

        public static void Esconder()
        {
            aoAgir = null;
            if (caixa != null)
                caixa.style.display = DisplayStyle.None;
        }

        /// <summary>
        /// Prende de novo o aviso visivel que perdeu o painel, no maximo a
        /// cada meio segundo.
        /// </summary>
        public static void Manter()
        {
            // Acts only when the box is visible, detached from every panel, and at least half a
            // second has passed since the last attempt.
            if (!Visivel || caixa.panel != null || Time.unscaledTime < proximaChecagem)
                return;

            proximaChecagem = Time.unscaledTime + 0.5f;
            Anexar();
        }

        private static void Anexar()
        {
            var raiz = RaizPrincipal();
            // If no document is live, or the box already sits on the top root, nothing moves.
            if (raiz == null || caixa.hierarchy.parent == raiz)
                return;

            // Detached first so the box never has two parents.
            caixa.RemoveFromHierarchy();
            raiz.hierarchy.Add(caixa);
            Plugin.Registro.LogInfo("[FMSH] vigia: aviso preso na raiz da tela");
        }

        /// <summary>
        /// Maior sortingOrder entre os documentos vivos com painel.
        /// </summary>
        private static VisualElement RaizPrincipal()
        {
            // Example: documents with sortingOrder 0 and 10, both with panels, pick the 10; on a
            // tie the first one found stays.
            UIDocument melhor = null;

            foreach (var obj in UnityEngine.Object.FindObjectsByType(
                         Il2CppInterop.Runtime.Il2CppType.Of<UIDocument>(),
                         FindObjectsSortMode.None))
            {
                // The found objects come back as IL2CPP objects and need TryCast; documents
                // without a root or panel are skipped.
                var doc = obj.TryCast<UIDocument>();
                if (doc?.rootVisualElement?.panel == null)
                    continue;

                if (melhor == null || doc.sortingOrder > melhor.sortingOrder)
                    melhor = doc;
            }

            return melhor?.rootVisualElement;
        }

        private static void Garantir()
        {
            if (caixa != null)
                return;

            // Position picking lets the box receive pointer events, so its buttons respond to
            // clicks.
            caixa = new VisualElement { name = "fmsh-vigia-aviso", pickingMode = PickingMode.Position };

            var s = caixa.style;
            s.position = Position.Absolute;
            s.bottom = MargemInferior;
            // Left at 50% plus a translate of -50% of its own width centers the box horizontally,
            // whatever its width.
            s.left = new Length(50f, LengthUnit.Percent);
            s.translate = new StyleTranslate(new Translate(new Length(-50f, LengthUnit.Percent), new Length(0f)));
            s.maxWidth = LarguraMaxima;
            s.flexDirection = FlexDirection.Row;
            s.alignItems = Align.Center;
            s.paddingLeft = 12f; s.paddingRight = 8f;
            s.paddingTop = 6f;   s.paddingBottom = 6f;
            s.backgroundColor = Vidro;
            s.borderTopWidth = s.borderBottomWidth = s.borderLeftWidth = s.borderRightWidth = 1f;
            s.borderTopColor = s.borderBottomColor = s.borderLeftColor = s.borderRightColor = Dourado;
            s.borderTopLeftRadius = s.borderTopRightRadius = s.borderBottomLeftRadius = s.borderBottomRightRadius = 4f;
            // Created hidden; only Mostrar makes it visible.
            s.display = DisplayStyle.None;

            rotulo = Vigia.Texto("", 11f, TextoClaro, Vigia.fonteTexto, 0f);
            // Shrinking and wrapping keep long text inside LarguraMaxima next to the buttons.
            rotulo.style.flexShrink = 1f;
            rotulo.style.whiteSpace = WhiteSpace.Normal;
            caixa.hierarchy.Add(rotulo);

            botao = NovoBotao("", Dourado, 11f);
            botao.style.marginLeft = 12f;
            // Converted to Il2CppSystem.Action for the IL2CPP event; aoAgir is looked up at click
            // time.
            botao.clicked += Il2CppInterop.Runtime.DelegateSupport.ConvertDelegate<Il2CppSystem.Action>(new Action(() => aoAgir?.Invoke()));
            caixa.hierarchy.Add(botao);

            fechar = NovoBotao("x", TextoClaro, 11f);
            fechar.style.marginLeft = 6f;
            fechar.style.borderLeftWidth = fechar.style.borderRightWidth =
                fechar.style.borderTopWidth = fechar.style.borderBottomWidth = 0f;
            // Closing only hides the box, so MostrarEstado and Mostrar can reuse it.
            fechar.clicked += Il2CppInterop.Runtime.DelegateSupport.ConvertDelegate<Il2CppSystem.Action>(new Action(Esconder));
            caixa.hierarchy.Add(fechar);
        }

        private static void AplicarFonte()
        {
            // Retried on every Mostrar until Vigia.fonteTexto exists; after that it runs only
            // once.
            if (fonteAplicada || Vigia.fonteTexto == null)
                return;

            fonteAplicada = true;
            var fonte = new StyleFontDefinition(FontDefinition.FromSDFFont(Vigia.fonteTexto));
            rotulo.style.unityFontDefinition = fonte;
            botao.style.unityFontDefinition = fonte;
            fechar.style.unityFontDefinition = fonte;
        }

        private static Button NovoBotao(string texto, Color cor, float tamanho)
        {
            var b = new Button { text = texto };
            var s = b.style;
            s.color = cor;
            s.fontSize = tamanho;
            // Transparent background, so only the border and the text carry the color.
            s.backgroundColor = new Color(0f, 0f, 0f, 0f);
            s.borderTopWidth = s.borderBottomWidth = s.borderLeftWidth = s.borderRightWidth = 1f;
            s.borderTopColor = s.borderBottomColor = s.borderLeftColor = s.borderRightColor = cor;
            s.borderTopLeftRadius = s.borderTopRightRadius = s.borderBottomLeftRadius = s.borderBottomRightRadius = 3f;
            s.paddingLeft = 8f; s.paddingRight = 8f;
            s.paddingTop = 2f;  s.paddingBottom = 2f;
            s.marginTop = s.marginBottom = s.marginRight = 0f;

            // Sem a fonte do jogo o botao fica com a fonte padrao do painel.
            if (Vigia.fonteTexto != null)
                s.unityFontDefinition = new StyleFontDefinition(FontDefinition.FromSDFFont(Vigia.fonteTexto));

            return b;
        }
    }
}
