/*
 * Shows a web page about the player on screen inside the game's profile, driven every frame by
 * Passo. NovaTela is called for each new profile screen and builds either a button under the
 * actions button or a tab next to the profile tabs. Every 0.25 s Conferir reads the app's port,
 * keeps one browser connection and sends it the body size, player and skin, reloading only when
 * the skin changes. Clicks on the button or tab call Ligar and Desligar, and while on, the newest
 * frame is uploaded to a texture on the panel and the mouse is forwarded to the page. All state is
 * static: connections come from a background task through navegadorNovo, uid, skin and area are
 * read on the first check, and Encerrar must run on shutdown to save them and release everything.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Threading.Tasks;
using BepInEx;
using BepInEx.Configuration;
using BepInEx.Logging;
using SI.Bindable;
using SI.UI;
using UnityEngine;
using UnityEngine.InputSystem;
using UnityEngine.UIElements;

namespace FMActionLink.FMSH;

/// <summary>Mostra os dados do jogador na tela certa: a que o jogo abre quando você escolhe um jogador na pesquisa.</summary>
/// <remarks>
/// No topo do perfil aparece o botão "Player Data"; clicar ali mostra a página dos dados no lugar do corpo do perfil.
/// Clicar de novo no "Player Data" volta para o que o jogo mostra.
/// </remarks>
internal static partial class PlayerDataNoJogo
{
    /// <summary>
    /// Looked up among the children of the actions box's parent in MontarAba.
    /// </summary>
    private const string AbasDoPerfil = "TabButtons";
    /// <summary>
    /// Found by walking up from the actions box in Cabecalho.
    /// </summary>
    private const string CabecalhoDoPerfil = "ReportHeader";

    /// <summary>
    /// CabecalhoPelaPosicao skips siblings with this name, so the panel is never taken for the
    /// profile body under the header.
    /// </summary>
    private const string NomeDoPainel = "fmsh-player-data";
    private const string NomeDoBotao = "fmsh-botao-player-data";
    private const string TextoDoBotao = "Player Data";

    /// <summary>
    /// Gap in pixels between the actions button and the Player Data button, used as its top margin.
    /// </summary>
    internal const float FolgaAbaixoDoAcoes = 4f;

    /// <summary>
    /// Added to the panel only while the page reports a hand cursor and the pointer is over the
    /// page.
    /// </summary>
    private const string ClasseDaMao = "sitext-hover-cursor";

    private const float SegundosEntreConferencias = 0.25f;

    /// <summary>
    /// Backoff for connection attempts: EsperaDaTentativa doubles this per failure, capped by the
    /// next constant.
    /// </summary>
    private const float SegundosEntreTentativas = 2f;

    private const float SegundosMaximoEntreTentativas = 60f;

    /// <summary>
    /// The button or tab must stay off every panel this long before the page is switched off, so a
    /// brief detach does not close it.
    /// </summary>
    private const float SegundosSemATela = 1f;

    /// <summary>
    /// Throttle for mouse-move events sent to the page, about 30 per second.
    /// </summary>
    private const float SegundosEntreMovimentos = 33f / 1000f;

    /// <summary>
    /// Floor on the gap between texture uploads. The next constant scales the last upload time, and
    /// the larger wins: a 10 ms upload gives max(16.7 ms, 50 ms) = 50 ms.
    /// </summary>
    private const float SegundosEntreEnvios = 1f / 60f;

    private const float FatorDoIntervalo = 5f;

    /// <summary>
    /// Port polling is faster while unconnected and slows to the next value once a connection
    /// exists.
    /// </summary>
    private const float SegundosEntreLeiturasDaPorta = 0.5f;

    private const float SegundosEntreLeiturasDaPortaConectado = 2f;

    private const float SegundosEntreLeiturasDoSave = 2f;

    /// <summary>
    /// Grace period after a new screen during which a null skin from the screen does not count as a
    /// skin change.
    /// </summary>
    private const float SegundosParaDesmentirASkin = 1f;

    /// <summary>
    /// Marker returned by SkinDoCfg meaning "take the skin from the screen".
    /// </summary>
    private const string SkinAuto = "auto";

    private static readonly Color FundoDaPagina = new(10f / 255f, 16f / 255f, 30f / 255f, 1f);
    private static readonly Color FundoNaMrTini = new(30f / 255f, 31f / 255f, 33f / 255f, 1f);
    private static readonly Color FundoNaCtrl26 = new(6f / 255f, 18f / 255f, 41f / 255f, 1f);
    private static readonly Color FundoNoFm27 = new(46f / 255f, 46f / 255f, 46f / 255f, 1f);

    /// <summary>
    /// Time the screen was first seen missing; -1 while it is present.
    /// </summary>
    private static float semATelaDesde = -1f;
    /// <summary>
    /// Sequence of the frame in the texture; -1 means none from the current connection. Ligar
    /// compares it with the newest sequence to reuse the frame at once.
    /// </summary>
    private static long sequenciaNaTextura = -1;
    /// <summary>
    /// Elements hidden under the panel, with their previous visibility; RemoverPainel restores
    /// those still attached and clears the list.
    /// </summary>
    private static readonly System.Collections.Generic.List<(VisualElement el, StyleEnum<Visibility> visibility)> escondidos = new();
    /// <summary>
    /// Last pointer position sent, in page pixels; x of -1 means the pointer is not over the page.
    /// </summary>
    private static Vector2Int ultimoPontoDoMouse = new(-1, -1);

    /// <summary>O cliente está ligado.</summary>
    public static bool Ativa { get; private set; }

    internal static VisualElement? BotaoNoCabecalho => botaoNoCabecalho;

    /// <summary>
    /// Returns the first direct child of the header button that casts to TextElement, or null when
    /// there is no button.
    /// </summary>
    internal static TextElement? TextoDoBotaoNoCabecalho()
    {
        if (botaoNoCabecalho == null) return null;
        for (var i = 0; i < botaoNoCabecalho.hierarchy.childCount; i++)
        {
            var texto = botaoNoCabecalho.hierarchy.ElementAt(i).TryCast<TextElement>();
            if (texto != null) return texto;
        }
        return null;
    }

    /// <summary>O que a gente lembra do jogador da vez entre as entradas no jogo: uid, skin e tamanho do corpo.</summary>
    private static string ArquivoDoEstado => System.IO.Path.Combine(Paths.ConfigPath, "fm.actionlink.fmsh.player-data.txt");

    /// <summary>
    /// Read and normalized on every SkinDoCfg call, so a changed value applies at the next check.
    /// </summary>
    public static ConfigEntry<string>? SkinNoCfg;

    /// <summary>
    /// When true, Url adds the cores=fundo parameter.
    /// </summary>
    public static ConfigEntry<bool>? SoFundo;

    /// <summary>
    /// Skin the loaded page was opened with; Conferir reloads when the screen asks for another.
    /// </summary>
    private static string? skinDaPagina;
    /// <summary>
    /// Only ever OR-ed in this file, so once a MrTini screen is seen it stays set.
    /// </summary>
    private static bool viuAMrTini;

    /// <summary>
    /// A non-null botaoNoCabecalho means button mode; otherwise the code works with aba.
    /// </summary>
    private static VisualElement? botaoNoCabecalho, botaoAcoes;

    /// <summary>
    /// Makes the sizing log in AcompanharBotao run once per button, after it has a real width.
    /// </summary>
    private static bool fundoDoBotaoConferido;
    private static AbaDoJogo? aba;
    private static VisualElement? caixaDeAcoes;
    /// <summary>
    /// Supplied by NovaTela's caller; returns the id on screen, which Conferir parses as a long.
    /// </summary>
    private static Func<string?>? acharId;
    private static float proximaConferencia, proximaTentativa, ultimoMovimento, proximoEnvio;
    private static float telaDesde, proximaLeituraDaPorta, proximaLeituraDoSave;
    /// <summary>
    /// Port read from the app, null when none is published; portaDoNavegador is the port the live
    /// connection used, so a mismatch drops it.
    /// </summary>
    private static int? portaDoApp;
    private static bool temSave;
    private static NavegadorDoJogo? navegador;
    /// <summary>
    /// These four are written by the task in Conectar and read on the game thread; navegadorNovo is
    /// a hand-off slot emptied by PegarConexaoNova.
    /// </summary>
    private static volatile NavegadorDoJogo? navegadorNovo;
    private static volatile bool conectando;
    private static volatile int tentativasSemNavegador;
    private static volatile float esperaAvisada;
    private static int portaDoNavegador;
    /// <summary>
    /// Player the page shows or is switching to. idPreparado, paginaAberta and tamanhoEnviado are
    /// per connection and reset whenever it changes.
    /// </summary>
    private static string? idPreparado;
    private static bool paginaAberta;
    /// <summary>
    /// Last size sent with Tamanho (zero = none yet). It is also the page pixel space for mouse
    /// coordinates and the filter choice.
    /// </summary>
    private static Vector2Int tamanhoEnviado;
    /// <summary>
    /// Set before reading, so the state file is tried at most once per session.
    /// </summary>
    private static bool estadoLido;
    private static string? uidLembrado;
    private static string? skinLembrada;
    /// <summary>
    /// Last body size in screen pixels, used to size a page preloaded before any profile is on
    /// screen.
    /// </summary>
    private static Vector2Int areaLembrada;
    private static VisualElement? painel;
    private static Label? aviso;
    private static Texture2D? textura;
    private static bool pintouDesdeQueLigou, abriuOApp;
    /// <summary>
    /// Lets DiagnosticarSemImagem warn once per switch-on, after SegundosParaDiagnosticar without a
    /// frame.
    /// </summary>
    private static bool diagnosticou;
    private static float ligadaEm;
    private const float SegundosParaDiagnosticar = 3f;
    /// <summary>
    /// Upload statistics for one switch-on, reset in Ligar and logged by Desligar.
    /// </summary>
    private static int enviados;
    private static double msEnviando, msMaiorEnvio;
    private static bool avisouCobertura;
    private const float FolgaNaJonukas = 8f;

    /// <summary>A gente não acha a tela pelo nome para ir montando enquanto o jogo ainda está no intro; só a cada 0,5 s.</summary>
    private static float proximaMontagem;
    /// <summary>
    /// Header found by CabecalhoPelaPosicao, reused while it is still attached to a panel.
    /// </summary>
    private static VisualElement? cabecalhoAchado;
    private static bool registrouCabecalho, registrouSemCorpo;

    /// <summary>
    /// Resets per-screen state for a new profile and rebuilds the entry point: a button when the
    /// header has the FM27 layout, otherwise a tab. The previous button is removed here; an old tab
    /// root is replaced later by MontarAba, which deletes same-named siblings.
    /// </summary>
    public static void NovaTela(VisualElement caixa, VisualElement acoes, Func<string?> achar)
    {
        caixaDeAcoes = caixa;
        botaoAcoes = acoes;
        acharId = achar;
        proximaConferencia = 0;
        // Start of the skin grace period checked in Conferir.
        telaDesde = Time.unscaledTime;
        aba = null;
        botaoNoCabecalho?.RemoveFromHierarchy();
        botaoNoCabecalho = null;
        cabecalhoAchado = null;
        // Zeroed so the MontarAba call just below is not held back by its 0.5 s throttle.
        proximaMontagem = 0;
        if (FileiraCompartilhada.CabecalhoFm27(caixa) != null) MontarBotao();
        else MontarAba();
        // When already on, the mode carries over to the new screen: the tab is told it is on and
        // the previous screen's panel is dropped.
        if (Ativa)
        {
            aba?.AoLigar();
            RemoverPainel();
        }
    }

    /// <summary>
    /// Builds the button as a copy of the actions button's look: same classes, a cloned gradient
    /// and a label with the same text classes. Width and height are left to AcompanharBotao, which
    /// copies the actions button's laid-out size.
    /// </summary>
    private static void MontarBotao()
    {
        var botao = new VisualElement { name = NomeDoBotao, pickingMode = PickingMode.Position };
        foreach (var classe in Vigia.Classes(botaoAcoes!)) botao.AddToClassList(classe);
        botao.style.position = Position.Absolute;
        botao.style.left = 0f;
        // Top at 100% of the actions box puts the button just under it, left-aligned, with the
        // margin as the gap.
        botao.style.top = new Length(100f, LengthUnit.Percent);
        botao.style.marginTop = FolgaAbaixoDoAcoes;
        botao.style.flexDirection = FlexDirection.Row;
        botao.style.alignItems = Align.Center;
        botao.style.justifyContent = Justify.Center;
        var gradienteDoAcoes = GradienteDoAcoes();
        if (gradienteDoAcoes != null)
        {
            // The gradient ignores picking, so clicks on the button land on the button or its
            // label.
            var gradiente = new SIGradient { pickingMode = PickingMode.Ignore };
            foreach (var classe in Vigia.Classes(gradienteDoAcoes)) gradiente.AddToClassList(classe);
            gradiente.GradientDirection = gradienteDoAcoes.GradientDirection;
            // Direction and binding function are shared with the original, so the copy draws the
            // same colors.
            gradiente.BindGradientFunc = gradienteDoAcoes.m_bindGradientFunc;
            botao.hierarchy.Add(gradiente);
        }
        var texto = new Label(TextoDoBotao) { pickingMode = PickingMode.Position };
        var textoDoAcoes = TextoDoAcoes();
        if (textoDoAcoes != null)
        {
            foreach (var classe in Vigia.Classes(textoDoAcoes)) texto.AddToClassList(classe);
        }
        // Margins are zeroed and wrapping is turned off after the copied classes, so those classes
        // cannot push the caption off-center or onto two lines.
        texto.style.marginLeft = 0f;
        texto.style.marginRight = 0f;
        texto.style.whiteSpace = WhiteSpace.NoWrap;
        botao.hierarchy.Add(texto);
        caixaDeAcoes!.hierarchy.Add(botao);
        botaoNoCabecalho = botao;
        fundoDoBotaoConferido = false;
    }

    /// <summary>
    /// Takes the first direct child with non-blank text, so the label copies the classes of the
    /// visible caption.
    /// </summary>
    private static TextElement? TextoDoAcoes()
    {
        var filhos = botaoAcoes!.hierarchy;
        for (var i = 0; i < filhos.childCount; i++)
        {
            var texto = filhos.ElementAt(i).TryCast<TextElement>();
            if (texto != null && !string.IsNullOrWhiteSpace(texto.text)) return texto;
        }
        return null;
    }

    private static SIGradient? GradienteDoAcoes() => GradienteEm(botaoAcoes!);

    /// <summary>
    /// Looks only at direct children and returns the first SIGradient, or null.
    /// </summary>
    private static SIGradient? GradienteEm(VisualElement botao)
    {
        for (var i = 0; i < botao.hierarchy.childCount; i++)
        {
            var gradiente = botao.hierarchy.ElementAt(i).TryCast<SIGradient>();
            if (gradiente != null) return gradiente;
        }
        return null;
    }

    /// <summary>
    /// Runs every frame in button mode. In the Jonukas row it hands over to AcompanharNaJonukas;
    /// otherwise it copies the actions button's resolved size once that is laid out.
    /// </summary>
    private static void AcompanharBotao()
    {
        var jonukas = FileiraCompartilhada.NaJonukas(caixaDeAcoes);
        if (jonukas != null)
        {
            AcompanharNaJonukas(jonukas);
            return;
        }
        var doAcoes = botaoAcoes!.resolvedStyle;
        var doBotao = botaoNoCabecalho!.resolvedStyle;
        // A NaN or sub-pixel width means layout has not run yet, so nothing is copied this frame.
        if (float.IsNaN(doAcoes.width) || doAcoes.width < 1f) return;
        // Sizes are written only when they differ by more than half a pixel, so the style is not
        // rewritten every frame.
        if (Math.Abs(doBotao.width - doAcoes.width) > 0.5f) botaoNoCabecalho.style.width = doAcoes.width;
        if (Math.Abs(doBotao.height - doAcoes.height) > 0.5f) botaoNoCabecalho.style.height = doAcoes.height;
        if (fundoDoBotaoConferido || float.IsNaN(doBotao.width) || doBotao.width < 1f) return;
        fundoDoBotaoConferido = true;
        var gradienteDoBotao = GradienteEm(botaoNoCabecalho);
        var gradienteDoAcoes = GradienteDoAcoes();
        Plugin.Registro.LogInfo($"[FMSH] player data no jogo: botao do FM27 {doBotao.width:0}x{doBotao.height:0}, fundo {doBotao.backgroundColor}; gradiente " +
            (gradienteDoBotao != null
                ? $"{gradienteDoBotao.m_startColour} a {gradienteDoBotao.m_endColour} (Acções: {gradienteDoAcoes?.m_startColour} a {gradienteDoAcoes?.m_endColour})"
                : "nenhum (o Acções nao tem)"));
    }

    /// <summary>
    /// Copies an actions element for the Jonukas row: every class except pf-klick, and every child
    /// except the pf-knopf-pfeil one. Text children become pickable "Player Data" labels and other
    /// children become empty boxes that ignore picking.
    /// </summary>
    private static VisualElement BotaoDaJonukas(VisualElement acoes)
    {
        var botao = new VisualElement { name = NomeDoBotao, pickingMode = PickingMode.Position };
        foreach (var classe in Vigia.Classes(acoes))
        {
            if (classe != "pf-klick") botao.AddToClassList(classe);
        }
        botao.style.position = Position.Absolute;
        // Right and bottom are set to auto, so only left and top can place the absolute button.
        botao.style.right = StyleKeyword.Auto;
        botao.style.bottom = StyleKeyword.Auto;
        for (var i = 0; i < acoes.hierarchy.childCount; i++)
        {
            var filho = acoes.hierarchy.ElementAt(i);
            if (filho.ClassListContains("pf-knopf-pfeil")) continue;
            VisualElement copia = filho.TryCast<TextElement>() == null
                ? new VisualElement { pickingMode = PickingMode.Ignore }
                : new Label(TextoDoBotao) { pickingMode = PickingMode.Position };
            foreach (var classe in Vigia.Classes(filho)) copia.AddToClassList(classe);
            botao.hierarchy.Add(copia);
        }
        return botao;
    }

    /// <summary>
    /// Throttled to once per 0.5 s. It finds the tabs element among the actions box's siblings (the
    /// last match wins), asks AbaDoJogo to build a tab and adds its root to the same parent.
    /// </summary>
    private static void MontarAba()
    {
        if (Time.unscaledTime < proximaMontagem) return;
        proximaMontagem = Time.unscaledTime + 0.5f;
        var pai = caixaDeAcoes?.hierarchy.parent;
        if (pai == null) return;
        VisualElement? abas = null;
        for (var i = 0; i < pai.hierarchy.childCount; i++)
        {
            if (pai.hierarchy.ElementAt(i).name == AbasDoPerfil) abas = pai.hierarchy.ElementAt(i);
        }
        aba = abas == null ? null : AbaDoJogo.Criar(abas);
        if (aba == null) return;
        // Walks backwards so RemoveAt does not skip elements. Removing every element with the
        // root's name first leaves exactly one tab when a screen is rebuilt.
        for (var i = pai.hierarchy.childCount - 1; i >= 0; i--)
        {
            if (pai.hierarchy.ElementAt(i).name == aba.Raiz.name) pai.hierarchy.RemoveAt(i);
        }
        pai.hierarchy.Add(aba.Raiz);
    }

    /// <summary>
    /// A manual config value wins. In auto, button mode means fm27, a MrTini screen seen now or
    /// before means mrtini, and null asks the page for its default skin.
    /// </summary>
    private static string? SkinDaTela()
    {
        var manual = SkinDoCfg();
        if (manual != SkinAuto) return manual;
        if (botaoNoCabecalho != null) return "fm27";
        viuAMrTini |= FileiraCompartilhada.NaMrTini(caixaDeAcoes);
        return viuAMrTini ? "mrtini" : null;
    }

    /// <summary>A skin quando a tela ainda não diz (o pré-carregamento): a que a gente soube por último.</summary>
    private static string? SkinSemPerfil()
    {
        // Same config precedence as SkinDaTela, but without a screen it falls back to the skin
        // saved from the last page.
        var manual = SkinDoCfg();
        if (manual != SkinAuto) return manual;
        return viuAMrTini ? "mrtini" : skinLembrada;
    }

    /// <summary>
    /// Order per frame: take over a finished connection, run the periodic check, keep the button or
    /// tab alive, then handle clicks and Esc, and finally paint and forward input while on.
    /// </summary>
    public static void Passo()
    {
        PegarConexaoNova();
        var agora = Time.unscaledTime;
        // Frames are marked as shown only while on.
        if (navegador != null) navegador.Imagens.Mostrando = Ativa;
        if (agora >= proximaConferencia)
        {
            proximaConferencia = agora + SegundosEntreConferencias;
            Conferir(agora);
        }
        // Keeps retrying the tab while the actions box is attached; MontarAba throttles itself.
        if (aba == null && botaoNoCabecalho == null && caixaDeAcoes?.panel != null) MontarAba();
        var noar = aba?.Raiz ?? botaoNoCabecalho;
        if (noar == null) return;
        // The actions box or the button/tab has left its panel; the page turns off only after
        // SegundosSemATela of continuous absence.
        if (caixaDeAcoes?.panel == null || noar.panel == null)
        {
            if (Ativa)
            {
                if (semATelaDesde < 0) semATelaDesde = agora;
                if (agora - semATelaDesde > SegundosSemATela) Desligar("saiu da tela");
            }
            return;
        }
        semATelaDesde = -1;
        if (botaoNoCabecalho != null) AcompanharBotao();
        var noBotao = MouseEm(noar, out var posicaoNaAba);
        var apertou = Mouse.current?.leftButton.wasPressedThisFrame ?? false;
        // A left press on our own button or tab toggles the page, but not while Vigia.Cadeado
        // reports Destrancado. The press also counts only if no other element covers that point;
        // registrar is false, so no log is written here.
        if (apertou && noBotao
            && !(Vigia.Cadeado?.Destrancado ?? false)
            && SemNadaPorCima(noar, posicaoNaAba, registrar: false))
        {
            if (Ativa) Desligar("aba de novo");
            else Ligar();
        }
        else if (Ativa && apertou && MouseNoPainel(caixaDeAcoes, out var posicaoNoCabecalho)
            && (aba != null ? aba.AbaDoJogoEm(posicaoNoCabecalho) != null : AcimaDoCabecalho(posicaoNoCabecalho)))
        {
            Desligar(aba != null ? "outra aba" : "clique acima do cabecalho");
        }
        else if (Ativa && Application.isFocused && Keyboard.current?.escapeKey.wasPressedThisFrame == true) Desligar("Esc");
        aba?.Atualizar(Ativa, noBotao);
        Pintar();
        DiagnosticarSemImagem(agora);
        if (Ativa)
        {
            ManterPainel();
            RepassarMouse(agora);
            MostrarMao();
        }
    }

    /// <summary>
    /// Desligar runs first, so the stream is stopped and the panel removed before state is saved
    /// and the elements, connections and texture are released. The pending navegadorNovo is
    /// disposed too, since a finished connection may not have been taken yet.
    /// </summary>
    public static void Encerrar()
    {
        Desligar("o jogo vai fechar");
        GravarEstado();
        RemoverPainel();
        aba?.Raiz.RemoveFromHierarchy();
        aba = null;
        botaoNoCabecalho?.RemoveFromHierarchy();
        botaoNoCabecalho = null;
        caixaDeAcoes = null;
        navegador?.Dispose();
        navegador = null;
        navegadorNovo?.Dispose();
        navegadorNovo = null;
        if (textura != null) UnityEngine.Object.Destroy(textura);
        textura = null;
    }

    /// <summary>
    /// Turns the page on. The texture shows at once when it still holds the newest frame of this
    /// connection: sequence 42 in the texture and UltimaSequencia 42 gives true.
    /// </summary>
    private static void Ligar()
    {
        Ativa = true;
        pintouDesdeQueLigou = textura != null && sequenciaNaTextura >= 0
            && navegador?.Imagens.UltimaSequencia == sequenciaNaTextura;
        if (navegador != null)
        {
            // If the connection reports MudouParada, the buffered frames are forgotten and the
            // next frame is awaited.
            if (navegador.MudouParada)
            {
                navegador.Imagens.Esquecer();
                pintouDesdeQueLigou = false;
            }
            navegador.Transmitir(true, "aba aberta");
        }
        if (navegador != null) navegador.Imagens.Mostrando = true;
        abriuOApp = false;
        ligadaEm = Time.unscaledTime;
        diagnosticou = false;
        enviados = 0; msEnviando = msMaiorEnvio = 0;
        aba?.AoLigar();
        Plugin.Registro.LogInfo("[FMSH] player data no jogo: ligada" + (pintouDesdeQueLigou ? " (o ultimo quadro ainda vale: aparece na hora)" : ""));
        // Without a published port the app is started and abriuOApp is set; proximaConferencia = 0
        // runs the check on the next frame.
        portaDoApp = AppFmsh.LerPorta();
        if (portaDoApp == null) { abriuOApp = true; AppFmsh.AbrirSemPedido(); }
        proximaConferencia = 0;
    }

    /// <summary>
    /// Warns once per switch-on when no frame has been painted within SegundosParaDiagnosticar,
    /// listing connection, port, page, sizes and frame counters.
    /// </summary>
    private static void DiagnosticarSemImagem(float agora)
    {
        if (!Ativa || diagnosticou || pintouDesdeQueLigou || agora - ligadaEm < SegundosParaDiagnosticar) return;
        diagnosticou = true;
        var imagens = navegador?.Imagens;
        Plugin.Registro.LogWarning(
            $"[FMSH] player data no jogo: {SegundosParaDiagnosticar:0} s ligada e sem imagem: navegador " +
            (navegador == null ? "nao conectado" : navegador.Aberto ? "aberto" : "fechado") +
            $"; porta do app {portaDoApp?.ToString() ?? "nenhuma"}; pagina aberta {paginaAberta}; tamanho enviado {tamanhoEnviado.x}x{tamanhoEnviado.y}" +
            "; area do corpo agora " + (AreaDoCorpo() is RectInt area ? $"{area.width}x{area.height}" : "indisponivel") +
            $"; quadros recebidos {navegador?.QuadrosRecebidos ?? 0L}; decodificados {imagens?.Decodificados ?? 0L}; sem WIC {imagens?.SemWic}; painel {(painel == null ? "ausente" : "presente")}");
    }

    /// <summary>
    /// Does nothing when already off. Otherwise it stops the stream with a reason, hides frames,
    /// drops the panel and logs averages: 30 frames in 60 ms logs 2.0 ms each.
    /// </summary>
    private static void Desligar(string motivo)
    {
        if (!Ativa) return;
        Ativa = false;
        navegador?.Transmitir(false, motivo);
        if (navegador != null) navegador.Imagens.Mostrando = false;
        aba?.AoDesligar();
        RemoverPainel();
        // If the pointer was over the page, one move to (-10, -10) tells the page the pointer is
        // now outside its area.
        if (navegador?.Aberto == true && ultimoPontoDoMouse.x >= 0) navegador.Mouse("mouseMoved", -10, -10, "none", 0, 0d);
        ultimoPontoDoMouse = new Vector2Int(-1, -1);
        var medicao = enviados == 0
            ? ""
            : $"; {enviados} quadros, {msEnviando / enviados:0.0} ms cada na thread do jogo (maior {msMaiorEnvio:0.0})" +
              (navegador?.Imagens.SemWic == false ? $", {navegador.Imagens.MsPorQuadro:0.0} ms decodificando fora dela" : "");
        Plugin.Registro.LogInfo($"[FMSH] player data no jogo: desligada ({motivo}){medicao}");
    }

    /// <summary>A página é alimentada por um screencast nosso, e o jogador na tela é conferido a cada quarto de segundo.</summary>
    /// <remarks>
    /// Trocar de jogador refaz a página no jogador certo sozinho, sem abrir de novo, e só quando ele (ou a skin) muda.
    /// </remarks>
    private static void Conferir(float agora)
    {
        // The state file is read lazily on the first check, not at load.
        if (!estadoLido) LerEstado();
        var comTela = caixaDeAcoes?.panel != null;
        // Nothing is polled while there is no connection, no profile on screen and no save loaded.
        if (navegador == null && !comTela && !SaveCarregado(agora)) return;
        if (agora >= proximaLeituraDaPorta)
        {
            portaDoApp = AppFmsh.LerPorta();
            proximaLeituraDaPorta = agora + (navegador == null ? SegundosEntreLeiturasDaPorta : SegundosEntreLeiturasDaPortaConectado);
        }
        // A closed connection, or one made on a port the app no longer publishes, is dropped, and
        // all per-connection state is reset so the next one reloads the page and resends the size.
        if (navegador != null && (!navegador.Aberto || portaDoApp != portaDoNavegador))
        {
            navegador.Dispose();
            navegador = null;
            idPreparado = null;
            paginaAberta = false;
            tamanhoEnviado = new Vector2Int();
            sequenciaNaTextura = -1;
        }
        if (navegador == null)
        {
            // Connects only when a port is known, no attempt is running and the backoff has
            // passed. The rest waits for PegarConexaoNova to take the result.
            if (portaDoApp.HasValue && !conectando && agora >= proximaTentativa) Conectar(portaDoApp.Value);
            return;
        }
        // On screen, the measured area is used and remembered. With no screen, the remembered area
        // is used only until a size has been sent, so a preloaded page already has the right size.
        var area = comTela ? AreaDoCorpo() : null;
        if (area.HasValue) areaLembrada = new Vector2Int(area.Value.width, area.Value.height);
        else if (tamanhoEnviado.x == 0 && areaLembrada.x > 0) area = new RectInt(0, 0, areaLembrada.x, areaLembrada.y);
        // Tamanho is sent only when the size changes.
        if (area.HasValue && (area.Value.width != tamanhoEnviado.x || area.Value.height != tamanhoEnviado.y))
        {
            tamanhoEnviado = new Vector2Int(area.Value.width, area.Value.height);
            navegador.Tamanho(tamanhoEnviado.x, tamanhoEnviado.y);
        }
        // With no profile on screen the page is preloaded once, with the remembered player and
        // skin.
        if (!comTela)
        {
            if (!paginaAberta) Abrir(uidLembrado, SkinSemPerfil(), "pre-carregando");
            return;
        }
        var id = acharId?.Invoke();
        var skin = SkinDaTela();
        // A different skin forces a reload. A null skin counts only after the grace period,
        // because it can mean the screen's skin is not detected yet.
        var skinMudou = paginaAberta && skin != skinDaPagina
            && (skin != null || agora - telaDesde > SegundosParaDesmentirASkin);
        // Returns when there is no player on screen, or when it is the same player and the skin
        // matches.
        if (id == null || (id == idPreparado && !skinMudou)) return;
        if (!paginaAberta || skinMudou)
        {
            Abrir(id, skin, "preparando");
            return;
        }
        // Same page and skin, new player: the page is switched in place instead of reloaded.
        navegador.TrocarJogador(long.Parse(id), Url(id, skin));
        idPreparado = uidLembrado = id;
        Plugin.Registro.LogInfo($"[FMSH] player data no jogo: preparando o jogador {id}" + (skin != null ? $" (skin {skin})" : ""));
    }

    /// <summary>Carrega (ou refaz) a página com o jogador e a skin pedidos.</summary>
    private static void Abrir(string? id, string? skin, string motivo)
    {
        // Requires a connection; Conferir calls this only after confirming one.
        navegador!.Abrir(Url(id, skin));
        paginaAberta = true;
        // The skin is remembered even when null, so the saved state matches the page.
        skinDaPagina = skinLembrada = skin;
        idPreparado = id;
        // A preload with no player keeps the remembered uid.
        if (id != null) uidLembrado = id;
        Plugin.Registro.LogInfo($"[FMSH] player data no jogo: {motivo} o jogador {id ?? "(nenhum, so a pagina)"}" + (skin != null ? $" (skin {skin})" : ""));
    }

    /// <summary>
    /// Query: uid only when there is an id, then modo=jogo, skin only when not null, and
    /// cores=fundo when SoFundo is on; no id and no skin leaves just modo=jogo.
    /// </summary>
    private static string Url(string? id, string? skin) =>
        $"http://127.0.0.1:{portaDoNavegador}/janela/dados?" + (id != null ? "uid=" + id + "&" : "") + "modo=jogo"
        + (skin != null ? "&skin=" + skin : "") + (SoFundo?.Value ?? false ? "&cores=fundo" : "");

    /// <summary>Skin que essa sessão vai levar (<c>auto</c>, <c>mrtini</c>, <c>ctrl26</c>, <c>fm27</c> ou nulo = default).</summary>
    private static string? SkinDoCfg()
    {
        // Spaces, hyphens and underscores are removed after lowercasing: " MrTini-Dark " becomes
        // mrtinidark, which maps to mrtini, and "Ctrl_26" becomes ctrl26. A missing setting or an
        // unknown value gives auto.
        var valor = (SkinNoCfg?.Value ?? SkinAuto).Trim().ToLowerInvariant().Replace(" ", "").Replace("-", "").Replace("_", "");
        if (valor.StartsWith("mrtini")) return "mrtini";
        if (valor is "ctrl26" or "ctrl") return "ctrl26";
        if (valor == "fm27") return "fm27";
        if (valor is "vanilla" or "default") return null;
        return SkinAuto;
    }

    /// <summary>
    /// Once a save is seen the answer stays true; until then LeitorDoJogo.Ler is polled at most
    /// every SegundosEntreLeiturasDoSave.
    /// </summary>
    private static bool SaveCarregado(float agora)
    {
        if (temSave || agora < proximaLeituraDoSave) return temSave;
        proximaLeituraDoSave = agora + SegundosEntreLeiturasDoSave;
        return temSave = LeitorDoJogo.Ler().HasValue;
    }

    /// <summary>
    /// conectando and the next attempt time are set before the task starts, so Conferir cannot
    /// start a second attempt. On success the port is stored before navegadorNovo is published;
    /// only exceptions raise the failure count.
    /// </summary>
    private static void Conectar(int porta)
    {
        conectando = true;
        proximaTentativa = Time.unscaledTime + EsperaDaTentativa(tentativasSemNavegador + 1);
        Task.Run(async () =>
        {
            try
            {
                var relogio = Stopwatch.StartNew();
                var novo = await NavegadorDoJogo.Conectar(porta);
                if (novo != null)
                {
                    portaDoNavegador = porta;
                    navegadorNovo = novo;
                    tentativasSemNavegador = 0;
                    Plugin.Registro.LogInfo($"[FMSH] player data no jogo: navegador conectado em {relogio.ElapsedMilliseconds} ms");
                }
            }
            catch (Exception e)
            {
                var tentativas = ++tentativasSemNavegador;
                var espera = EsperaDaTentativa(tentativas);
                // Logs only when the wait changes, so after it reaches the 60 s cap, repeated
                // failures are not logged again.
                if (espera != esperaAvisada)
                {
                    esperaAvisada = espera;
                    Plugin.Registro.LogWarning($"[FMSH] player data no jogo: sem navegador na tentativa {tentativas} (a proxima em {espera:0} s) ({e.Message})");
                }
            }
            finally
            {
                conectando = false;
            }
        });
    }

    /// <summary>
    /// Doubles from 2 s with a shift clamped to 0..10 and caps at 60 s: attempt 1 gives 2 s,
    /// attempt 4 gives 16 s, attempt 6 gives 64 capped to 60. Zero or negative counts give 2 s.
    /// </summary>
    private static float EsperaDaTentativa(int tentativas) =>
        Math.Min(SegundosEntreTentativas * (1 << Math.Clamp(tentativas - 1, 0, 10)), SegundosMaximoEntreTentativas);

    /// <summary>
    /// Runs on the game thread. It empties the hand-off slot, disposes the old connection, resets
    /// per-connection state, schedules a check now and restarts the stream if the page is on.
    /// </summary>
    private static void PegarConexaoNova()
    {
        var novo = navegadorNovo;
        if (novo == null) return;
        navegadorNovo = null;
        navegador?.Dispose();
        navegador = novo;
        idPreparado = null;
        paginaAberta = false;
        tamanhoEnviado = new Vector2Int();
        sequenciaNaTextura = -1;
        proximaConferencia = 0;
        if (Ativa) navegador.Transmitir(true, "conexao nova com a aba aberta");
    }

    /// <summary>
    /// Reads key=value lines. Lines without '=' and unknown keys are skipped; a uid must parse as
    /// an unsigned number, a skin must be one of the three known names (otherwise null), and an
    /// area must be WxH of at least 200x100. Any exception only logs a warning.
    /// </summary>
    private static void LerEstado()
    {
        estadoLido = true;
        try
        {
            if (!File.Exists(ArquivoDoEstado)) return;
            foreach (var linha in File.ReadAllLines(ArquivoDoEstado))
            {
                var igual = linha.IndexOf('=');
                if (igual < 0) continue;
                var valor = linha[(igual + 1)..].Trim();
                switch (linha[..igual].Trim())
                {
                    case "uid":
                        if (ulong.TryParse(valor, out _)) uidLembrado = valor;
                        break;
                    case "skin":
                        skinLembrada = valor is "mrtini" or "ctrl26" or "fm27" ? valor : null;
                        break;
                    case "area":
                    {
                        var partes = valor.Split('x');
                        if (partes.Length == 2 && int.TryParse(partes[0], out var largura) && int.TryParse(partes[1], out var altura)
                            && largura >= 200 && altura >= 100)
                            areaLembrada = new Vector2Int(largura, altura);
                        break;
                    }
                }
            }
        }
        catch (Exception e)
        {
            Plugin.Registro.LogWarning($"[FMSH] player data no jogo: {ArquivoDoEstado} nao lido ({e.Message})");
        }
    }

    /// <summary>
    /// Skipped when neither a player nor an area was learned. A null uid or skin is written as an
    /// empty value, which LerEstado reads back as no value.
    /// </summary>
    private static void GravarEstado()
    {
        if (uidLembrado == null && areaLembrada.x == 0) return;
        try
        {
            File.WriteAllText(ArquivoDoEstado, $"uid={uidLembrado}\nskin={skinLembrada}\narea={areaLembrada.x}x{areaLembrada.y}\n");
        }
        catch (Exception e)
        {
            Plugin.Registro.LogWarning($"[FMSH] player data no jogo: {ArquivoDoEstado} nao gravado ({e.Message})");
        }
    }

    /// <summary>
    /// Header lookup in order: the Jonukas row's header, an ancestor named ReportHeader, and in
    /// button mode the position-based search.
    /// </summary>
    private static VisualElement? Cabecalho()
    {
        var jonukas = FileiraCompartilhada.NaJonukas(caixaDeAcoes);
        if (jonukas != null) return jonukas.Cabecalho;
        for (var el = caixaDeAcoes; el != null; el = el.hierarchy.parent)
        {
            if (el.name == CabecalhoDoPerfil) return el;
        }
        return botaoNoCabecalho == null ? null : CabecalhoPelaPosicao();
    }

    /// <summary>
    /// Climbs from the actions box. At each level it looks for a visible sibling (not itself, not
    /// our panel) taller than 20 px starting at or below its bottom, 2 px tolerance: an element at
    /// y 0–120 with a sibling at 119–900 qualifies. An ancestor without layout ends the search
    /// uncached, so the next call retries.
    /// </summary>
    private static VisualElement? CabecalhoPelaPosicao()
    {
        if (cabecalhoAchado?.panel != null) return cabecalhoAchado;
        cabecalhoAchado = null;
        // The path is built only while one of the two one-time logs is still pending.
        var caminho = !registrouCabecalho || !registrouSemCorpo ? new List<string>() : null;
        for (var el = caixaDeAcoes; el?.hierarchy.parent != null; el = el.hierarchy.parent)
        {
            var caixa = el.worldBound;
            if (float.IsNaN(caixa.yMax) || caixa.height < 1f) return null;
            var pai = el.hierarchy.parent;
            caminho?.Add($"#{el.name} .{string.Join(" .", Vigia.Classes(el).Take(3))} [{caixa.width:0}x{caixa.height:0} y {caixa.yMin:0}-{caixa.yMax:0}, {pai.hierarchy.childCount} no pai]");
            for (var i = 0; i < pai.hierarchy.childCount; i++)
            {
                var irmao = pai.hierarchy.ElementAt(i);
                if (irmao.Pointer == el.Pointer || irmao.name == NomeDoPainel || irmao.resolvedStyle.display == DisplayStyle.None) continue;
                var abaixo = irmao.worldBound;
                if (abaixo.height > 20f && abaixo.yMin >= caixa.yMax - 2f)
                {
                    cabecalhoAchado = el;
                    if (!registrouCabecalho)
                    {
                        registrouCabecalho = true;
                        Plugin.Registro.LogInfo($"[FMSH] player data no jogo: cabecalho pela posicao = #{el.name}, corpo em #{pai.name} [{pai.worldBound.width:0}x{pai.worldBound.height:0}], 1o irmao abaixo #{irmao.name}; subindo do Acções: {string.Join(" > ", caminho!)}");
                    }
                    return el;
                }
            }
        }
        if (!registrouSemCorpo)
        {
            registrouSemCorpo = true;
            Plugin.Registro.LogWarning($"[FMSH] player data no jogo: corpo do perfil nao achado; subindo do Acções: {string.Join(" > ", caminho!)}");
        }
        return null;
    }

    /// <summary>
    /// Panel y grows downward, so a smaller y is above. Without a Jonukas row or a
    /// report-player-banner- ancestor it returns false, and such clicks never turn the page off.
    /// </summary>
    private static bool AcimaDoCabecalho(Vector2 ponto)
    {
        var jonukas = FileiraCompartilhada.NaJonukas(caixaDeAcoes);
        if (jonukas != null) return ponto.y < jonukas.Cabecalho.worldBound.yMin;
        for (var el = caixaDeAcoes; el != null; el = el.hierarchy.parent)
        {
            if (el.name != null && el.name.StartsWith("report-player-banner-", StringComparison.Ordinal))
                return ponto.y < el.worldBound.yMin;
        }
        return false;
    }

    /// <summary>
    /// The body area is the header's parent, from the header's bottom to its own bottom at full
    /// width, then converted by TelaDoJogo.DoRetangulo. Header bottom 200 and body bottom 900 give
    /// 700 high; under 50 gives null.
    /// </summary>
    private static RectInt? AreaDoCorpo()
    {
        var cabecalho = Cabecalho();
        var corpo = cabecalho?.hierarchy.parent;
        if (corpo?.panel == null) return null;
        var topo = cabecalho!.worldBound;
        var tudo = corpo.worldBound;
        if (float.IsNaN(topo.yMax) || float.IsNaN(tudo.yMax) || tudo.yMax - topo.yMax < 50f) return null;
        return TelaDoJogo.DoRetangulo(corpo.panel, Rect.MinMaxRect(tudo.xMin, topo.yMax, tudo.xMax, tudo.yMax));
    }

    /// <summary>
    /// Restores only elements still attached, since a detached element's style no longer matters.
    /// </summary>
    private static void RemoverPainel()
    {
        foreach (var (el, visibility) in escondidos)
        {
            if (el.panel != null) el.style.visibility = visibility;
        }
        escondidos.Clear();
        painel?.RemoveFromHierarchy();
        painel = null;
        aviso = null;
    }

    /// <summary>
    /// Uploads at most one frame per pacing interval, only while on with a panel. Without WIC the
    /// JPEG is decoded by Unity on this thread; otherwise a decoded frame is taken and always
    /// returned, even if the upload throws.
    /// </summary>
    private static void Pintar()
    {
        if (!Ativa || navegador == null || painel == null || Time.unscaledTime < proximoEnvio) return;
        var imagens = navegador.Imagens;
        if (imagens.SemWic)
        {
            PintarPeloJogo(imagens);
            return;
        }
        var quadro = imagens.PegarQuadro();
        if (quadro == null) return;
        try
        {
            Enviar(quadro);
        }
        finally
        {
            imagens.Devolver(quadro);
        }
    }

    /// <summary>
    /// The texture is recreated only when size or format changes. Each pixel is 4 BGRA bytes, so
    /// 800x600 loads 1,920,000 bytes, and Apply(false, false) makes no mipmaps and keeps the CPU
    /// copy.
    /// </summary>
    private static void Enviar(DecodificadorDeQuadros.Quadro quadro)
    {
        var relogio = Stopwatch.StartNew();
        if (textura == null || textura.width != quadro.Largura || textura.height != quadro.Altura || textura.format != TextureFormat.BGRA32)
        {
            if (textura != null) UnityEngine.Object.Destroy(textura);
            textura = new Texture2D(quadro.Largura, quadro.Altura, TextureFormat.BGRA32, false)
            {
                name = "FMSH Player Data",
                wrapMode = TextureWrapMode.Clamp,
                hideFlags = HideFlags.HideAndDontSave,
            };
        }
        textura.LoadRawTextureData(quadro.Pixels, quadro.Largura * quadro.Altura * 4);
        textura.Apply(false, false);
        Mostrou(quadro.Sequencia, relogio.Elapsed.TotalMilliseconds);
    }

    /// <summary>
    /// Creates a 2x2 RGB24 texture once and lets LoadImage resize it to the JPEG. On a failed
    /// decode nothing is recorded, so no pacing delay is set.
    /// </summary>
    private static void PintarPeloJogo(DecodificadorDeQuadros imagens)
    {
        var jpeg = imagens.PegarJpeg(out var sequencia);
        if (jpeg == null) return;
        var relogio = Stopwatch.StartNew();
        if (textura is null)
        {
            textura = new Texture2D(2, 2, TextureFormat.RGB24, false)
            {
                name = "FMSH Player Data",
                wrapMode = TextureWrapMode.Clamp,
                hideFlags = HideFlags.HideAndDontSave,
            };
        }
        if (!ImageConversion.LoadImage(textura, jpeg)) return;
        Mostrou(sequencia, relogio.Elapsed.TotalMilliseconds);
    }

    /// <summary>
    /// Records the sequence for Ligar, sets the pacing delay and updates statistics. Point
    /// filtering is used only when the texture is exactly the sent size, that is 1:1 with page
    /// pixels; otherwise it is bilinear.
    /// </summary>
    private static void Mostrou(long sequencia, double ms)
    {
        sequenciaNaTextura = sequencia;
        proximoEnvio = Time.unscaledTime + Math.Max(SegundosEntreEnvios, FatorDoIntervalo * (float)ms / 1000f);
        textura!.filterMode = textura.width == tamanhoEnviado.x && textura.height == tamanhoEnviado.y ? FilterMode.Point : FilterMode.Bilinear;
        enviados++;
        msEnviando += ms;
        msMaiorEnvio = Math.Max(msMaiorEnvio, ms);
        if (!pintouDesdeQueLigou)
        {
            Plugin.Registro.LogInfo($"[FMSH] player data no jogo: 1o quadro {textura.width}x{textura.height} (area {tamanhoEnviado.x}x{tamanhoEnviado.y}, {ms:0.0} ms na thread do jogo, {(Time.unscaledTime - ligadaEm) * 1000f:0} ms depois de ligar)");
        }
        pintouDesdeQueLigou = true;
        MostrarTextura();
    }

    private static void MostrarTextura()
    {
        // The texture is shown as the panel's background, and any notice text is cleared once a
        // frame arrives.
        painel!.style.backgroundImage = new StyleBackground(Background.FromTexture2D(textura));
        painel.MarkDirtyRepaint();
        if (aviso != null) aviso.text = "";
    }

    private static void MostrarMao()
    {
        // The class is changed only when the wanted state differs from the current one.
        var mao = (navegador?.MaoNaPagina ?? false) && ultimoPontoDoMouse.x >= 0;
        if (painel == null || painel.ClassListContains(ClasseDaMao) == mao) return;
        if (mao) painel.AddToClassList(ClasseDaMao);
        else painel.RemoveFromClassList(ClasseDaMao);
    }

    /// <summary>
    /// Maps the pointer to page pixels in proportion to the panel: panel xMin 100, width 400, sent
    /// width 800 and pointer x 300 give (200 × 800) / 400 = 400. Covered or outside points send one
    /// off-page move.
    /// </summary>
    private static void RepassarMouse(float agora)
    {
        var mouse = Mouse.current;
        if (navegador?.Aberto != true || painel?.panel == null || mouse == null || !Application.isFocused || tamanhoEnviado.x == 0) return;
        if (!MouseEm(painel, out var ponto) || !SemNadaPorCima(painel, ponto, true))
        {
            if (ultimoPontoDoMouse.x >= 0) navegador.Mouse("mouseMoved", -10, -10, "none", 0, 0d);
            ultimoPontoDoMouse = new Vector2Int(-1, -1);
            return;
        }
        var caixa = painel.worldBound;
        var x = Mathf.RoundToInt((ponto.x - caixa.xMin) * tamanhoEnviado.x / caixa.width);
        var y = Mathf.RoundToInt((ponto.y - caixa.yMin) * tamanhoEnviado.y / caixa.height);
        var rolagem = mouse.scroll.ReadValue().y;
        // The wheel sign is flipped, and the magnitude is at least 100 per event.
        if (rolagem != 0f) navegador.Mouse("mouseWheel", x, y, "none", 0, -Mathf.Sign(rolagem) * Mathf.Max(Mathf.Abs(rolagem), 100f));
        // At most one button or move event per frame; presses and releases beat moves, and moves
        // are throttled and sent only when the point changes.
        if (mouse.leftButton.wasPressedThisFrame) navegador.Mouse("mousePressed", x, y, "left", 1, 0d);
        else if (mouse.leftButton.wasReleasedThisFrame) navegador.Mouse("mouseReleased", x, y, "left", 1, 0d);
        else if ((x != ultimoPontoDoMouse.x || y != ultimoPontoDoMouse.y) && agora - ultimoMovimento >= SegundosEntreMovimentos)
        {
            navegador.Mouse("mouseMoved", x, y, mouse.leftButton.isPressed ? "left" : "none", 0, 0d);
            ultimoMovimento = agora;
        }
        else return;
        ultimoPontoDoMouse = new Vector2Int(x, y);
    }

    /// <summary>
    /// Input System positions start at the bottom-left, so y is flipped against Screen.height
    /// before converting to panel coordinates. It returns true whenever a mouse and a panel exist,
    /// wherever the pointer is.
    /// </summary>
    private static bool MouseNoPainel(VisualElement? el, out Vector2 ponto)
    {
        ponto = default;
        var mouse = Mouse.current;
        if (mouse == null || el?.panel == null) return false;
        var naTela = mouse.position.ReadValue();
        ponto = RuntimePanelUtils.ScreenToPanel(el.panel, new Vector2(naTela.x, Screen.height - naTela.y));
        return true;
    }

    private static bool MouseEm(VisualElement el, out Vector2 ponto) =>
        MouseNoPainel(el, out ponto) && el.worldBound.Contains(ponto);

    /// <summary>
    /// True when Pick finds nothing or hits el or one of its descendants. An exception from Pick
    /// also counts as uncovered. With registrar, the first covering element is logged once.
    /// </summary>
    private static bool SemNadaPorCima(VisualElement el, Vector2 ponto, bool registrar = true)
    {
        VisualElement? picado;
        try
        {
            picado = el.panel.Pick(ponto);
        }
        catch
        {
            return true;
        }
        if (picado == null) return true;
        for (var acima = picado; acima != null; acima = acima.hierarchy.parent)
        {
            if (acima.Pointer == el.Pointer) return true;
        }
        if (registrar && !avisouCobertura)
        {
            avisouCobertura = true;
            Plugin.Registro.LogInfo($"[FMSH] player data no jogo: mouse sem efeito na página, coberto por '{picado.name}' ({picado})");
        }
        return false;
    }
}
