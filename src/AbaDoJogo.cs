/*
 * Builds an extra navigation tab that imitates the game's own tabs and keeps its look in step with
 * them. Criar finds a real tab button under the tab container and copies its classes and name into
 * a new absolutely positioned root. That root holds a pill, an icon and a label, and Criar returns
 * null until such a button exists. Atualizar is then called repeatedly: while the tab is off it
 * samples the game's tabs at most every half second to learn their common and active looks, and it
 * paints the label and pill with the look that applies. While the tab is on, it overrides border
 * and text styles on the game's buttons and records each touched element, so AoDesligar can clear
 * exactly those inline styles again.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using BepInEx.Logging;
using UnityEngine;
using UnityEngine.UIElements;

namespace FMActionLink.FMSH;

internal sealed class AbaDoJogo
{
    private const string Texto = "Player Data";
    private const string NomeDaAba = "fmsh-aba-player-data";
    /// <summary>
    /// The game's tab buttons carry one of these two classes; BotaoDe uses them to recognise a
    /// button, and TrocarClasse toggles them on our pill.
    /// </summary>
    private const string ClasseInativa = "navigation-tab-default-default--active-false";
    private const string ClasseAtiva = "navigation-tab-default-default--active-true";
    private const string ClasseDaMao = "sitext-hover-cursor";

    public readonly VisualElement Raiz;
    private readonly VisualElement abasDoJogo;
    private readonly VisualElement botao;
    private readonly Label rotulo;

    /// <summary>
    /// Looks learned by LerAbasDoJogo; both stay null until at least two readable tabs not under
    /// the mouse have been seen, and ativa also needs one tab whose look differs from the most
    /// common one.
    /// </summary>
    private Visual comum;
    private Visual ativa;

    private float proximaLeituraDasPecas;
    private const float SegundosEntreLeiturasDasPecas = 0.5f;
    /// <summary>
    /// Elements whose inline styles were changed; AoDesligar resets exactly these, so every write
    /// in ApagarSelecaoDoJogo goes through Mexi.
    /// </summary>
    private readonly List<VisualElement> mexidos = new();
    private readonly List<(VisualElement Peca, TextElement Texto)> pecasDoJogo = new();
    /// <summary>
    /// Starts at -1 so the first LerPecasDoJogo call never matches a real child count and always
    /// scans.
    /// </summary>
    private int abasNaLeitura = -1;

    private bool registrado;
    /// <summary>
    /// Static, so the warning is logged once across repeated failed Criar calls; it is reset on
    /// success, so a later failure logs again.
    /// </summary>
    private static bool semBotaoNoLog;

    /// <summary>
    /// Starts at 0, so the first Atualizar call while off reads the looks at once.
    /// </summary>
    private float proximaLeitura;

    private AbaDoJogo(VisualElement raiz, VisualElement abas, VisualElement botao, Label rotulo)
    {
        Raiz = raiz;
        abasDoJogo = abas;
        this.botao = botao;
        this.rotulo = rotulo;
    }

    public static AbaDoJogo Criar(VisualElement abas)
    {
        // Prefers the button inside the last visible tab; if that has none, walks all children
        // from last to first, hidden ones included, and takes the first that holds a button.
        var modelo = BotaoDe(UltimaVisivel(abas))
                     ?? Filhos(abas).Reverse().Select(BotaoDe).FirstOrDefault(b => b != null);
        if (modelo == null)
        {
            if (!semBotaoNoLog)
            {
                Plugin.Registro.LogWarning("[FMSH] player data no jogo: nao achei o botao da aba do jogo (tento de novo)");
            }
            semBotaoNoLog = true;
            return null;
        }
        semBotaoNoLog = false;

        // May be null, in which case the label gets a default name and no copied classes.
        var miolo = TextoDe(modelo);

        var raiz = new VisualElement
        {
            name = NomeDaAba,
            pickingMode = PickingMode.Ignore,
        };
        // Copying the container's classes gives the root the same styling context as the game's
        // tab row.
        foreach (var c in Vigia.Classes(abas)) raiz.AddToClassList(c);
        // Posicao absoluta: a raiz fica fora do layout das abas do jogo.
        raiz.style.position = Position.Absolute;
        raiz.style.flexDirection = FlexDirection.Row;
        raiz.style.flexGrow = 0f;
        raiz.style.flexShrink = 0f;

        // A pilula da aba em si, com o formato da do jogo.
        var botao = new VisualElement
        {
            name = modelo.name,
            pickingMode = PickingMode.Position,
        };
        foreach (var c in Vigia.Classes(modelo)) botao.AddToClassList(c);
        // The copied classes include whatever state the model had, so this forces the pill to
        // start inactive.
        TrocarClasse(botao, ClasseAtiva, ClasseInativa);
        botao.style.flexGrow = 0f;
        botao.style.flexShrink = 0f;
        botao.style.flexDirection = FlexDirection.Row;
        botao.style.alignItems = Align.Center;
        raiz.hierarchy.Add(botao);

        // Um icone antes do rotulo, como nas abas do jogo.
        var icone = new VisualElement { name = "icon-visible", pickingMode = PickingMode.Ignore };
        botao.hierarchy.Add(icone);

        // Sem flex-grow e sem encolher para caber: o rotulo fica do tamanho dele e nunca e'
        // cortado.
        var rotulo = new Label(Texto)
        {
            name = miolo?.name ?? "navigation-tab-title-text",
            pickingMode = PickingMode.Position,
        };
        if (miolo != null)
        {
            foreach (var c in Vigia.Classes(miolo)) rotulo.AddToClassList(c);
        }

        // O ponteiro por cima da aba tem que ser a manozinha do jogo.
        foreach (var el in new VisualElement[] { botao, rotulo })
        {
            // Checked first so the class is never added twice.
            if (!el.ClassListContains(ClasseDaMao)) el.AddToClassList(ClasseDaMao);
        }
        rotulo.style.flexShrink = 0f;
        rotulo.style.overflow = Overflow.Visible;
        rotulo.style.whiteSpace = WhiteSpace.NoWrap;
        rotulo.style.marginLeft = 0f;
        rotulo.style.marginRight = 0f;
        rotulo.style.paddingLeft = 0f;
        rotulo.style.paddingRight = 0f;
        botao.hierarchy.Add(rotulo);

        return new AbaDoJogo(raiz, abas, botao, rotulo);
    }

    public void Atualizar(bool ligada, bool mouseEmCima)
    {
        // Looks are sampled only while off: while on, ApagarSelecaoDoJogo rewrites the game's tab
        // styles, and sampling then would read those overrides instead of the game's own look.
        if (!ligada && Time.unscaledTime >= proximaLeitura)
        {
            proximaLeitura = Time.unscaledTime + 0.5f;
            LerAbasDoJogo();
        }

        // For example, ligada true removes the active-false class and adds the active-true one;
        // TrocarClasse leaves the classes as they are when they already match.
        TrocarClasse(botao, ligada ? ClasseInativa : ClasseAtiva, ligada ? ClasseAtiva : ClasseInativa);

        // When on, the active look is used if one is known, else the common one; when off, the
        // common one. Nothing is painted until a look exists.
        var vis = ligada ? ativa ?? comum : comum;
        if (vis == null) return;

        // Hovering over the pill while off borrows the active text colour but keeps the common
        // weight, size and pill; otherwise the chosen look's own colour is used.
        Pintar(vis, mouseEmCima && !ligada && ativa != null ? ativa.CorDoTexto : vis.CorDoTexto);

        // Needs comum because the game's texts are reset to the common colour and weight.
        if (ligada && comum != null) ApagarSelecaoDoJogo();
    }

    public void AoLigar()
    {
        // Forcamos uma nova leitura das pecas do jogo na proxima atualizacao.
        proximaLeituraDasPecas = 0f;
        // Reads the looks right now, since Atualizar stops sampling them while the tab is on.
        LerAbasDoJogo();
    }

    public void AoDesligar()
    {
        // Tiramos a nossa cara das pecas do jogo, devolvendo-as ao estilo delas.
        foreach (var m in mexidos)
        {
            // StyleKeyword.Null drops the inline value so the element's stylesheet value applies
            // again.
            m.style.borderBottomColor = StyleKeyword.Null;
            m.style.color = StyleKeyword.Null;
            m.style.unityFontStyleAndWeight = StyleKeyword.Null;
        }
        mexidos.Clear();
    }

    /// <summary>
    /// Enquanto a nossa aba esta ligada, apagamos a selecao das abas do jogo: a borda de baixo
    /// fica transparente e o texto volta ao visual da aba comum.
    /// </summary>
    private void ApagarSelecaoDoJogo()
    {
        // Refreshes the cached button and text pairs, at most every half second unless the tab row
        // changed.
        LerPecasDoJogo();
        // Fully transparent; comparing against it skips elements already cleared.
        var nenhuma = new Color(0f, 0f, 0f, 0f);
        foreach (var (peca, texto) in pecasDoJogo)
        {
            // Each write is guarded by a comparison with the resolved style, so elements already
            // matching are neither written nor recorded.
            if (peca.resolvedStyle.borderBottomColor != nenhuma)
            {
                peca.style.borderBottomColor = nenhuma;
                Mexi(peca);
            }
            if (texto != null)
            {
                if (texto.resolvedStyle.color != comum.CorDoTexto)
                {
                    texto.style.color = comum.CorDoTexto;
                    Mexi(texto);
                }
                if (texto.resolvedStyle.unityFontStyleAndWeight != comum.Peso)
                {
                    texto.style.unityFontStyleAndWeight = comum.Peso;
                    Mexi(texto);
                }
            }
        }
    }

    private void LerPecasDoJogo()
    {
        // Lemos de novo se alguma peca saiu do painel, se o numero de abas mudou ou se ja
        // passou o intervalo.
        var varrer = false;
        foreach (var (peca, texto) in pecasDoJogo)
        {
            // An element with no panel has been detached, so the cache is stale.
            if (peca.panel == null || (texto != null && texto.panel == null)) { varrer = true; break; }
        }
        var abasNaTela = abasDoJogo.hierarchy.childCount;
        // Keeps the cache when every piece is attached, the child count is unchanged and the
        // half-second window is still open.
        if (!varrer && abasNaTela == abasNaLeitura && Time.unscaledTime < proximaLeituraDasPecas) return;
        abasNaLeitura = abasNaTela;
        proximaLeituraDasPecas = Time.unscaledTime + SegundosEntreLeiturasDasPecas;

        pecasDoJogo.Clear();
        foreach (var botaoDoJogo in BotoesDoJogo())
        {
            pecasDoJogo.Add((Peca: botaoDoJogo, Texto: TextoDe(botaoDoJogo)));
        }
    }

    private void Mexi(VisualElement peca)
    {
        // Compared by Pointer, the native object address, so two managed wrappers of the same
        // element are recorded once.
        if (!mexidos.Any(m => m.Pointer == peca.Pointer)) mexidos.Add(peca);
    }

    public VisualElement AbaDoJogoEm(Vector2 pontoNoPainel)
    {
        // Returns the first visible child of the tab container whose world rectangle holds the
        // point, or null.
        return Visiveis().FirstOrDefault(a => a.worldBound.Contains(pontoNoPainel));
    }

    /// <summary>
    /// Descobrimos como o jogo desenha suas abas olhando as do proprio jogo que nao estao sob o
    /// mouse: o visual mais frequente e' o da aba comum, e a ativa e' uma das que diferem dele.
    /// </summary>
    private void LerAbasDoJogo()
    {
        // Tabs under the mouse are skipped because hover changes their look and would skew the
        // count.
        var abas = BotoesDoJogo().Where(b => !MouseEmCima(b)).Select(b => (Botao: b, Visual: VisualDe(b))).Where(x => x.Visual != null).ToList();
        // With fewer than two samples there is no majority to tell the common look from the active
        // one, so the earlier looks are kept.
        if (abas.Count < 2) return;

        // Groups by Chave and takes the largest group; ties go to the group seen first, since
        // OrderByDescending is stable. With six tabs where five share a key, those five give
        // comum.
        var modo = abas.GroupBy(x => x.Visual.Chave).OrderByDescending(g => g.Count()).First();
        comum = modo.First().Visual;
        // The shape is always copied from a tab with the common look.
        CopiarForma(modo.First().Botao);

        var outras = abas.Where(x => x.Visual.Chave != comum.Chave).ToList();
        // Among tabs whose look differs from comum, one carrying the active-true class wins,
        // otherwise the first differing tab; a default tuple has a null Botao, which is how an
        // empty result is detected.
        var marcada = outras.FirstOrDefault(x => x.Botao.ClassListContains(ClasseAtiva)).Botao != null ? outras.FirstOrDefault(x => x.Botao.ClassListContains(ClasseAtiva)) : outras.FirstOrDefault();
        // If every tab looks alike, ativa keeps its earlier value, possibly null.
        if (marcada.Botao != null) ativa = marcada.Visual;

        // Logged once per instance, the first time both looks are known.
        if (!registrado && ativa != null)
        {
            registrado = true;
            Plugin.Registro.LogInfo($"[FMSH] player data no jogo: aba comum = {Descrever(comum)}; aba ativa = {Descrever(ativa)}");
        }
    }

    /// <summary>
    /// Copiamos o formato de um botao de verdade do jogo (padding e cantos), propriedade por
    /// propriedade, para a nossa pilula ter a mesma forma.
    /// </summary>
    private void CopiarForma(VisualElement botaoDoJogo)
    {
        var s = botaoDoJogo.resolvedStyle;
        // Skips a button whose style is not resolved yet (NaN padding) or that has no laid-out
        // width, leaving the pill's previous shape.
        if (float.IsNaN(s.paddingLeft) || botaoDoJogo.worldBound.width < 1f) return;

        botao.style.paddingLeft = s.paddingLeft;
        botao.style.paddingRight = s.paddingRight;
        botao.style.paddingTop = s.paddingTop;
        botao.style.paddingBottom = s.paddingBottom;
        botao.style.borderTopLeftRadius = s.borderTopLeftRadius;
        botao.style.borderTopRightRadius = s.borderTopRightRadius;
        botao.style.borderBottomLeftRadius = s.borderBottomLeftRadius;
        botao.style.borderBottomRightRadius = s.borderBottomRightRadius;
    }

    private static Visual VisualDe(VisualElement botao)
    {
        var miolo = TextoDe(botao);
        if (miolo == null) return null;
        var pilula = botao.resolvedStyle;
        var texto = miolo.resolvedStyle;
        return new Visual
        {
            CorDoTexto = texto.color,
            Peso = texto.unityFontStyleAndWeight,
            Fonte = texto.unityFontDefinition,
            Tamanho = texto.fontSize,
            Fundo = pilula.backgroundColor,
            CorDaBorda = pilula.borderBottomColor,
            LarguraDaBorda = pilula.borderBottomWidth,
        };
    }

    private void Pintar(Visual v, Color corDoTexto)
    {
        // So escrevemos o que difere do estilo ja resolvido.
        if (rotulo.resolvedStyle.color != corDoTexto) rotulo.style.color = corDoTexto;
        if (rotulo.resolvedStyle.unityFontStyleAndWeight != v.Peso)
            rotulo.style.unityFontStyleAndWeight = v.Peso;
        if (Math.Abs(rotulo.resolvedStyle.fontSize - v.Tamanho) > 0.1f) rotulo.style.fontSize = v.Tamanho;
        // The font definition is assigned on every call, with no comparison.
        rotulo.style.unityFontDefinition = v.Fonte;

        // A pilula da aba, igualzinha a das outras abas: fundo, borda de baixo e tamanho.
        if (botao.resolvedStyle.backgroundColor != v.Fundo) botao.style.backgroundColor = v.Fundo;
        if (Math.Abs(botao.resolvedStyle.borderBottomWidth - v.LarguraDaBorda) > 0.1f)
            botao.style.borderBottomWidth = v.LarguraDaBorda;
        if (botao.resolvedStyle.borderBottomColor != v.CorDaBorda)
            botao.style.borderBottomColor = v.CorDaBorda;
    }

    private static string Descrever(Visual v) =>
        $"texto {v.CorDoTexto} {v.Peso} {v.Tamanho:0.#}; fundo {v.Fundo}; borda de baixo {v.LarguraDaBorda:0.#} {v.CorDaBorda}";

    private sealed class Visual
    {
        public Color CorDoTexto;
        public Color Fundo;
        public Color CorDaBorda;
        public FontStyle Peso;
        public FontDefinition Fonte;
        public float Tamanho;
        public float LarguraDaBorda;

        /// <summary>
        /// Grouping identity; it leaves out background and font, so tabs differing only there count
        /// as one look, and sizes are rounded to one decimal, so 14.02 and 14 give the same key.
        /// </summary>
        public string Chave => $"{CorDoTexto} {Peso} {Tamanho:0.#} {LarguraDaBorda:0.#} {CorDaBorda}";
    }

    /// <summary>
    /// Tests the hover bit of the element's pseudo-states.
    /// </summary>
    private static bool MouseEmCima(VisualElement el) => (el.pseudoStates & PseudoStates.Hover) != 0;

    private static void TrocarClasse(VisualElement el, string sai, string entra)
    {
        if (el.ClassListContains(sai)) el.RemoveFromClassList(sai);
        if (!el.ClassListContains(entra)) el.AddToClassList(entra);
    }

    private IEnumerable<VisualElement> Visiveis() =>
        Filhos(abasDoJogo).Where(a => a.resolvedStyle.display != DisplayStyle.None && a.worldBound.width > 1f);

    private IEnumerable<VisualElement> BotoesDoJogo() => Visiveis().Select(BotaoDe).Where(b => b != null);

    private static VisualElement UltimaVisivel(VisualElement abas) =>
        Filhos(abas).LastOrDefault(a => a.resolvedStyle.display != DisplayStyle.None && a.worldBound.width > 1f);

    /// <summary>
    /// O botao em si, que e' quem tem a forma da aba: o primeiro descendente do envoltorio
    /// que leva a classe de aba ativa ou inativa.
    /// </summary>
    private static VisualElement BotaoDe(VisualElement envoltorio) =>
        envoltorio == null ? null : Descendentes(envoltorio).FirstOrDefault(
            p => p.ClassListContains(ClasseInativa) || p.ClassListContains(ClasseAtiva));

    /// <summary>
    /// TryCast returns null for elements that are not TextElements; only non-blank text counts.
    /// </summary>
    private static TextElement TextoDe(VisualElement botao) =>
        Descendentes(botao).Select(p => p.TryCast<TextElement>()).FirstOrDefault(t => t != null && !string.IsNullOrWhiteSpace(t.text));

    private static IEnumerable<VisualElement> Descendentes(VisualElement raiz)
    {
        var pilha = new Stack<VisualElement>();
        pilha.Push(raiz);
        while (pilha.Count > 0)
        {
            var el = pilha.Pop();
            yield return el;
            // Children are pushed last to first so they pop in child order, giving a preorder
            // walk; it reads the hierarchy, not the content container, so internal children are
            // included.
            for (var i = el.hierarchy.childCount - 1; i >= 0; i--) pilha.Push(el.hierarchy.ElementAt(i));
        }
    }

    // Os filhos diretos do elemento, pela hierarquia.
    private static IEnumerable<VisualElement> Filhos(VisualElement el)
    {
        var arvore = el.hierarchy;
        // Yields lazily from the live hierarchy, so changing the children while iterating changes
        // what is seen.
        for (var i = 0; i < arvore.childCount; i++) yield return arvore.ElementAt(i);
    }
}
