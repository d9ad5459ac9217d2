/*
 * Adds two buttons to the game's player screen, next to the row that holds the Actions label, and
 * draws their glass background and moving gold outline. Each Update runs the per-frame steps, then
 * searches the UIDocument roots for profile containers on a timer whose interval adapts to how
 * long searches take. The Unity name query is tried first, and a full tree scan either checks it
 * or replaces it for good. Inserir builds the row and resets the cached player id. AcharId reads
 * that id from a portrait key or from "ID:" text, and each click hands it to AppFmsh. Animar keeps
 * the row sized and repainted, and when the row leaves the screen it makes the next searches fast.
 */
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Text.RegularExpressions;
using BepInEx;
using FMActionLink.Cadeado;
using FMActionLink.Updater;
using Il2CppInterop.Runtime;
using Il2CppInterop.Runtime.InteropTypes.Arrays;
using SI.UI;
using UnityEngine;
using UnityEngine.InputSystem;
using UnityEngine.TextCore.LowLevel;
using UnityEngine.UIElements;
using Button = UnityEngine.UIElements.Button;
using FontAsset = UnityEngine.TextCore.Text.FontAsset;
using Image = SI.UI.Image;
using Object = UnityEngine.Object;
using Time = UnityEngine.Time;

namespace FMActionLink.FMSH
{
    /// <summary>
    /// Procura, na ficha do jogador, a barra de botões que contém o Acções e coloca nela
    /// os botões do FMSH (perfil e comparar), com a borda animada e o aviso de versão.
    /// </summary>
    public class Vigia : MonoBehaviour
    {
        /// <summary>
        /// Name given to the profile button. The compare button gets the same name with "-comparar"
        /// appended in Inserir.
        /// </summary>
        private const string NomeDoBotao = "fmsh-teste-botao";

        /// <summary>Nome do contêiner do perfil do jogador no jogo.</summary>
        private const string ContainerDoPerfil = "FrameActions";

        /// <summary>Chanfro das pontas dos botões.</summary>
        private const float ChanfroDosBotoes = 8f;

        /// <summary>Tempo de uma volta da cauda do contorno.</summary>
        private const float SegundosPorVolta = 4f;

        /// <summary>Fração do contorno que a cauda ocupa.</summary>
        private const float FracaoDaCauda = 0.18f;

        /// <summary>Tempo do reflexo de vidro de quando o mouse pousa num botão.</summary>
        private const float DuracaoDoReflexo = 0.6f;

        /// <summary>
        /// unscaledTime at which Update may run the next Procurar. Animar sets it to 0 so that the
        /// search after a screen change can run in the same Update.
        /// </summary>
        private float proximaBusca;

        /// <summary>Até quando as buscas são rápidas: logo depois de a fileira sumir, o Acções da tela seguinte aparece em milissegundos.</summary>
        private float buscaRapidaAte;
        /// <summary>
        /// Lower bound of the adaptive interval. IntervaloDaBusca clamps to this value and to
        /// SegundosMaximoEntreBuscas.
        /// </summary>
        private const float SegundosEntreBuscas = 0.5f;
        /// <summary>
        /// Interval used while the fast window is open and searches stay cheap.
        /// </summary>
        private const float SegundosEntreBuscasRapidas = 0.1f;
        /// <summary>
        /// Length of the fast window that Animar opens when the row disappears.
        /// </summary>
        private const float SegundosDeBuscaRapida = 1.5f;

        /// <summary>
        /// Fast searching is used only while the moving average stays below 3 ms. Above that, the
        /// adaptive interval applies even inside the fast window.
        /// </summary>
        private const double MsMaximoParaBuscaRapida = 3.0;
        /// <summary>
        /// Multiplies the average cost by 100 before it is converted from milliseconds to seconds.
        /// An 8 ms average therefore gives 0.8 s.
        /// </summary>
        private const double FatorDoIntervalo = 1000.0 / 10.0;
        /// <summary>
        /// Upper bound of the interval. A 50 ms average would give 5 s and is cut to 4 s.
        /// </summary>
        private const float SegundosMaximoEntreBuscas = 4f;

        /// <summary>Medidas do que custa a busca; o relatório sai a cada dez minutos.</summary>
        private int buscas, elementosNaUltimaBusca;
        /// <summary>
        /// Totals since the last report, plus msMedioDaBusca, a moving average that is never reset
        /// and that drives the interval.
        /// </summary>
        private double msBuscando, msNaCena, msMaiorBusca, msMedioDaBusca;
        /// <summary>
        /// The first report can appear once unscaledTime reaches 60 s. Later reports come every
        /// SegundosEntreRelatoriosDaBusca.
        /// </summary>
        private float proximoRelatorioDaBusca = 60f;
        private const float SegundosEntreRelatoriosDaBusca = 600f;

        /// <summary>A lista das telas (UIDocument) é remontada no máximo a cada meio minuto quando nada mudou, e na hora que o Olhar diz que um painel mudou.</summary>
        private const float SegundosEntreVarredurasDaCena = 30f;

        /// <summary>Sem tela montada, a varredura volta a cada segundo.</summary>
        private const float SegundosSemCenaMontada = 1f;

        /// <summary>
        /// When RaizesDaTela next rebuilds its list even if nothing signalled a change.
        /// </summary>
        private float proximaVarreduraDaCena;
        /// <summary>
        /// Cached UIDocument roots, reused between rebuilds. Any root whose panel becomes null
        /// forces a rebuild.
        /// </summary>
        private readonly List<VisualElement> raizesDaTela = new List<VisualElement>();

        /// <summary>
        /// The two buttons of the current row, profile first and then compare. PassoDoCadeado
        /// labels them in that order, and an empty list tells Animar that no row is on screen.
        /// </summary>
        private readonly List<BotaoFmsh> botoes = new List<BotaoFmsh>();

        /// <summary>A raiz e o bloco do Acções da tela onde a fileira FMSH está.</summary>
        private VisualElement raizAtual;
        /// <summary>
        /// The block that holds the Actions text (its row). Its parent is the profile container
        /// that Animar and PassoDoCadeado pass on.
        /// </summary>
        private VisualElement acoesAtual;
        /// <summary>
        /// Static so that the static Levar and the id lambda given to PlayerDataNoJogo always read
        /// the Actions block of the latest insertion.
        /// </summary>
        private static VisualElement acoesDaTela;
        /// <summary>
        /// The OlharDaTela.Trocas value seen at the last cross-check. -1 means no check has run
        /// yet.
        /// </summary>
        private int trocaConferida = -1;

        /// <summary>
        /// Created lazily by PassoDoCadeado. While it reports Destrancado, button clicks do
        /// nothing.
        /// </summary>
        internal static CadeadoDosBotoes Cadeado;

        /// <summary>A busca do Acções pelo Unity, conferida de tempos em tempos pela varredura.</summary>
        private static BuscaDoUnity buscaDoUnity;
        /// <summary>
        /// Cross-checks by scan run at most this often, and only while the Unity query is
        /// NaoProvada.
        /// </summary>
        private const float SegundosEntreConferenciasDaBusca = 5f;
        private float proximaConferenciaDaBusca;

        /// <summary>Gradientes da cauda e da base do contorno.</summary>
        private static Gradient degradeDaCauda, degradeDaBase;

        /// <summary>
        /// Shared with other classes through Texto callers. It stays null when loading failed, and
        /// CarregarRecursos then tries again at the next insertion.
        /// </summary>
        internal static FontAsset fonteTexto;
        private static FontAsset fonteMarca;
        /// <summary>
        /// Set once by OnApplicationQuit. From then on Update does nothing.
        /// </summary>
        private static bool saindo;
        /// <summary>
        /// Makes the non-player message appear only once per run.
        /// </summary>
        private static bool avisouNaoJogador;
        /// <summary>
        /// Caps both the number of logged missing-id key sets and the number of portrait entries in
        /// DiagnosticarId.
        /// </summary>
        private const int MaximoDeRegistrosSemId = 10;

        // O que o id da tela atual foi: a raiz, a imagem achada, a chave da imagem e o
        // texto do cabeçalho no instante da leitura. Vale enquanto a raiz for a mesma e o
        // que ele leu nela não tiver mudado.
        private static VisualElement raizDoId;
        /// <summary>
        /// The portrait element that produced the cached result. It may be set even when the id is
        /// null, for a "newgen" key.
        /// </summary>
        private static Image fotoDoId;
        private static TextElement textoDoId;
        /// <summary>
        /// The portrait key and the header text captured at read time. IdGuardadoVale compares the
        /// live values against them.
        /// </summary>
        private static string chaveDaFoto, textoLido;
        private static string idGuardado;
        /// <summary>
        /// When the current screen started, set by EsquecerId. For SegundosDeMontagem after that, a
        /// missing id is retried at once and not logged.
        /// </summary>
        private static float idDaTelaDesde;
        /// <summary>
        /// While the cached id is null, AcharId returns null without searching until this time.
        /// </summary>
        private static float proximaBuscaSemId;

        /// <summary>Tempo de montagem da tela antes de a falta do id virar registro.</summary>
        private const float SegundosDeMontagem = 3f;
        /// <summary>
        /// Wait between id searches once the mount period is over and no id was found.
        /// </summary>
        private const float SegundosEntreBuscasSemId = 1f;

        /// <summary>O aviso de versão pendente; null quando não há o que avisar.</summary>
        private string avisoDeVersao;
        /// <summary>
        /// Label placed under the row. AtualizarAvisoDeVersao writes it and shows it only when a
        /// notice exists.
        /// </summary>
        private TextElement avisoEtiqueta;
        /// <summary>
        /// Throttles outline repaints to at most one every 1/60 s while the animation is on.
        /// </summary>
        private const float SegundosEntrePinturasDaBorda = 1f / 60f;
        private float proximaPinturaDaBorda;

        /// <summary>
        /// IntPtr constructor that Il2CppInterop needs to wrap an injected MonoBehaviour.
        /// </summary>
        public Vigia(System.IntPtr ptr) : base(ptr) { }

        /// <summary>
        /// O jogo está fechando: solta as malhas dos botões e tira a fileira da tela antes
        /// de os objetos morrerem.
        /// </summary>
        private void OnApplicationQuit()
        {
            // Guards against a second run. Nothing that follows is repeated.
            if (saindo) return;
            saindo = true;
            try
            {
                PlayerDataNoJogo.Encerrar();
                AbrirJogadorNoJogo.Encerrar();
                AvisoDoVigia.Encerrar();
                // The first button's parent is the row built in Inserir. It is taken before the
                // list is cleared so the row can be removed afterwards.
                var container = botoes.Count > 0 ? botoes[0].Botao.hierarchy.parent : null;
                foreach (var bt in botoes)
                {
                    // Drops the mesh callbacks first, so that the UI never calls back into these
                    // lambdas while the objects are being torn down.
                    bt.Borda.generateVisualContent = null;
                    bt.Fundo.generateVisualContent = null;
                }
                botoes.Clear();
                container?.RemoveFromHierarchy();
                avisoEtiqueta = null;
                Plugin.Registro.LogInfo("[FMSH] o jogo vai fechar: FMSH fora da tela e parado");
            }
            catch (System.Exception ex)
            {
                Plugin.Registro.LogError("[FMSH] ao fechar: " + ex);
            }
        }

        private void Update()
        {
            // After the quit handler has run, nothing of the plugin touches the UI again.
            if (saindo) return;
            try
            {
                // Animar runs before the search timer check. When it detects that the row
                // vanished, it sets proximaBusca to 0, so a search can happen in this same Update.
                Animar();
                VigiaDoSave.Passo();
                AbrirJogadorNoJogo.Passo();
                OlharDaTela.Passo();
                // A search runs only when the timer has expired and OlharDaTela.Procurando is
                // true.
                if (Time.unscaledTime >= proximaBusca && OlharDaTela.Procurando)
                {
                    // Fast mode needs both an open window and a cheap average. With a 5 ms
                    // average, the window is ignored and IntervaloDaBusca decides.
                    var rapida = Time.unscaledTime < buscaRapidaAte && msMedioDaBusca < MsMaximoParaBuscaRapida;
                    // The next time is scheduled before Procurar runs, so a search that throws
                    // still waits a full interval before it is retried.
                    proximaBusca = Time.unscaledTime + (rapida ? SegundosEntreBuscasRapidas : IntervaloDaBusca());
                    Procurar();
                }
            }
            catch (System.Exception ex)
            {
                Plugin.Registro.LogError("[FMSH] " + ex);
            }
        }

        /// <summary>O intervalo entre buscas calibra por cem vezes o custo médio da busca, entre meio segundo e quatro segundos.</summary>
        private float IntervaloDaBusca() =>
            Mathf.Clamp((float)(msMedioDaBusca * FatorDoIntervalo / 1000.0), SegundosEntreBuscas, SegundosMaximoEntreBuscas);

        /// <summary>
        /// As telas, pela varredura da cena (FindObjectsByType do UIDocument). A lista é
        /// remontada no máximo a cada SegundosEntreVarredurasDaCena quando nada mudou, ou
        /// quando o Olhar marca PainelMudou ou uma raiz perdeu o painel.
        /// </summary>
        private List<VisualElement> RaizesDaTela(float agora, out double msVarrendo)
        {
            // Stays 0 when the cached list is reused, so only a rebuild counts as scene time in
            // the report.
            msVarrendo = 0;
            // Reasons to rebuild: the Olhar flag, the periodic timer, or a cached root that no
            // longer has a panel.
            var trocou = OlharDaTela.PainelMudou || agora >= proximaVarreduraDaCena;
            try
            {
                // The loop stops at the first root that has lost its panel. Reading panel on a
                // destroyed wrapper may throw, and that also forces a rebuild.
                for (int i = 0; !trocou && i < raizesDaTela.Count; i++)
                    trocou = raizesDaTela[i].panel == null;
            }
            catch (System.Exception)
            {
                trocou = true;
            }
            if (!trocou) return raizesDaTela;
            var sw = Stopwatch.StartNew();
            // The flag is cleared here, so a change is consumed by exactly one rebuild.
            OlharDaTela.PainelMudou = false;
            raizesDaTela.Clear();
            foreach (var doc in Object.FindObjectsByType(Il2CppType.Of<UIDocument>(), FindObjectsSortMode.None))
            {
                // A document whose rootVisualElement is null is skipped.
                var raiz = doc.TryCast<UIDocument>()?.rootVisualElement;
                if (raiz != null) raizesDaTela.Add(raiz);
            }
            // With no roots found, the next rebuild comes after 1 s instead of 30 s, so the first
            // screens are picked up quickly.
            proximaVarreduraDaCena = agora + (raizesDaTela.Count > 0 ? SegundosEntreVarredurasDaCena : SegundosSemCenaMontada);
            msVarrendo = sw.Elapsed.TotalMilliseconds;
            return raizesDaTela;
        }

        private void Procurar()
        {
            // Refreshes the game words, so the text checks below use the current language.
            PalavrasDoJogo.Atualizar();
            var relogio = Stopwatch.StartNew();
            // Counts every element visited by both search paths. Only the count of the latest
            // search is reported.
            var elementos = 0;
            var raizes = RaizesDaTela(Time.unscaledTime, out var msVarrendo);
            // (bloco do Acções, raiz da tela): os pares saem da busca do Unity quando ela
            // funciona, e da varredura quando ela falhou
            var achados = new List<(VisualElement bloco, VisualElement raiz)>();
            // Once marked Falhou, the Unity query is never tried again during this run.
            if (buscaDoUnity != BuscaDoUnity.Falhou)
            {
                try
                {
                    foreach (var raiz in raizes)
                        AcharPeloUnity(raiz, achados, ref elementos);
                }
                catch (System.Exception ex)
                {
                    // A partial result from before the exception is dropped. The scan further down
                    // then supplies the pairs in this same call.
                    achados.Clear();
                    buscaDoUnity = BuscaDoUnity.Falhou;
                    Plugin.Registro.LogWarning("[FMSH] busca do Acções pelo Unity falhou; volta a varredura: " + ex.Message);
                }
                // The first call that finds any profile proves the query. After that, conferir is
                // always false and no cross-check runs again.
                if (achados.Count > 0 && buscaDoUnity == BuscaDoUnity.NaoProvada)
                {
                    buscaDoUnity = BuscaDoUnity.Funciona;
                    Plugin.Registro.LogInfo("[FMSH] busca do Acções pelo Unity: funciona");
                }
            }
            // a conferência pela varredura, a cada 5 s enquanto a busca do Unity não está provada
            var conferir = buscaDoUnity == BuscaDoUnity.NaoProvada
                && Time.unscaledTime >= proximaConferenciaDaBusca
                && (!OlharDaTela.Preso || trocaConferida != OlharDaTela.Trocas);
            if (conferir || buscaDoUnity == BuscaDoUnity.Falhou)
            {
                proximaConferenciaDaBusca = Time.unscaledTime + SegundosEntreConferenciasDaBusca;
                if (conferir) trocaConferida = OlharDaTela.Trocas;
                // Each matching text is paired as (text's parent, root). For the profile, the
                // text's grandparent is the FrameActions container that the insertion loop looks
                // for.
                var porVarredura = new List<(VisualElement bloco, VisualElement raiz)>();
                foreach (var raiz in raizes)
                    foreach (var texto in AcharTextos(raiz, ref elementos))
                        porVarredura.Add((texto.hierarchy.parent, raiz));
                if (conferir)
                {
                    // While the query is NaoProvada, it found nothing in this call, since any
                    // result would have made it Funciona above. A profile found by the scan
                    // therefore shows that the query misses it.
                    if (porVarredura.Any(a => a.bloco?.hierarchy.parent?.name == ContainerDoPerfil))
                    {
                        // a varredura achou o perfil que a busca do Unity não achou: a
                        // varredura volta a ser a busca
                        buscaDoUnity = BuscaDoUnity.Falhou;
                        Plugin.Registro.LogWarning("[FMSH] busca do Acções: a varredura achou o perfil e a busca do Unity nao; volta a varredura");
                    }
                }
                // After a failure, whether from this check or from earlier, the scan results
                // replace the Unity results for the rest of the run.
                if (buscaDoUnity == BuscaDoUnity.Falhou) achados = porVarredura;
            }
            // Timed before insertion, so the cost measures only the search.
            RegistrarBusca(relogio.Elapsed.TotalMilliseconds, msVarrendo, elementos);
            foreach (var (bloco, raiz) in achados)
            {
                // For both paths, the block's parent must be the profile container. Any other
                // Actions text on screen is ignored.
                var contêiner = bloco?.hierarchy.parent;
                if (contêiner == null || contêiner.name != ContainerDoPerfil) continue;
                // Skips a container that already holds the row, so repeated searches on the same
                // screen insert nothing.
                if (FileiraCompartilhada.JaTemNosso(contêiner)) continue;
                // perfil de não jogador (treinador, staff): sem botões
                if (FileiraCompartilhada.PerfilDeNaoJogador(contêiner))
                {
                    if (!avisouNaoJogador)
                        Plugin.Registro.LogInfo("[FMSH] perfil de nao jogador (treinador, staff): sem botoes");
                    avisouNaoJogador = true;
                    continue;
                }
                Inserir(contêiner, bloco, raiz);
            }
        }

        /// <summary>
        /// A busca pelo Unity: os contêineres de perfil do jogador são pegos pelo nome
        /// (VisualElement.Query); o Acções é o texto de um botão da barra, achado dentro do
        /// bloco do perfil.
        /// </summary>
        private static void AcharPeloUnity(VisualElement raiz, List<(VisualElement bloco, VisualElement raiz)> achados, ref int elementos)
        {
            // A name query through the whole root. Each matching element counts as one visited
            // element.
            var caixas = raiz.Query(null, (string)null).Name(ContainerDoPerfil).ToList();
            for (int i = 0; i < caixas.Count; i++)
            {
                elementos++;
                // A container with no Actions text adds no pair.
                var bloco = BotaoAcoesEm(caixas[i], ref elementos);
                if (bloco != null) achados.Add((bloco, raiz));
            }
        }

        /// <summary>O filho do contêiner em cuja fila está o texto do Acções.</summary>
        private static VisualElement BotaoAcoesEm(VisualElement caixa, ref int elementos)
        {
            // Looks only two levels down: the container's children (rows), then each row's
            // children. A deeper Actions text is not found on this path.
            var filas = caixa.hierarchy;
            for (int i = 0; i < filas.childCount; i++)
            {
                var fila = filas.ElementAt(i);
                var filhosDaFila = fila.hierarchy;
                for (int j = 0; j < filhosDaFila.childCount; j++)
                {
                    elementos++;
                    var texto = filhosDaFila.ElementAt(j).TryCast<TextElement>();
                    // The text is trimmed before it is compared with PalavrasDoJogo.Acoes. The
                    // returned row becomes the block that Inserir puts the buttons beside.
                    if (texto != null && texto.text != null && PalavrasDoJogo.Acoes.Contains(texto.text.Trim()))
                        return fila;
                }
            }
            return null;
        }

        /// <summary>
        /// Acumula o custo das buscas: a média móvel calibra o intervalo (IntervaloDaBusca),
        /// e o relatório diz o caminho da busca, a separação entre cena e árvores e a
        /// contagem de elementos.
        /// </summary>
        private void RegistrarBusca(double ms, double msCena, int elementos)
        {
            buscas++;
            msBuscando += ms;
            msNaCena += msCena;
            msMaiorBusca = System.Math.Max(msMaiorBusca, ms);
            elementosNaUltimaBusca = elementos;
            // The first sample seeds the average. After that each new sample weighs 10%. Example:
            // an average of 4 ms and a 14 ms search give 4×0.9 + 14×0.1 = 5.0 ms.
            msMedioDaBusca = msMedioDaBusca == 0 ? ms : msMedioDaBusca * 0.9 + ms * 0.1;
            // Counts accumulate every call, but the report is written only when the report time
            // has been reached.
            if (Time.unscaledTime < proximoRelatorioDaBusca) return;
            proximoRelatorioDaBusca = Time.unscaledTime + SegundosEntreRelatoriosDaBusca;
            var caminho = buscaDoUnity switch
            {
                BuscaDoUnity.Funciona => "pelo Unity",
                BuscaDoUnity.Falhou => "pela varredura",
                _ => "pelo Unity, conferida pela varredura",
            };
            // Tree time is the total minus the scene rebuild time. Both are averaged over the
            // searches since the last report.
            Plugin.Registro.LogInfo($"[FMSH] busca do Acções ({caminho}): {buscas} buscas, " +
                $"{elementosNaUltimaBusca} elementos na ultima, " +
                $"media {msBuscando / buscas:0.00} ms (cena {msNaCena / buscas:0.00} + " +
                $"arvores {(msBuscando - msNaCena) / buscas:0.00}), " +
                $"maior {msMaiorBusca:0.00} ms, intervalo {IntervaloDaBusca():0.00} s");
            // Resets the report totals only. The moving average and the latest element count carry
            // on.
            buscas = 0;
            msBuscando = msNaCena = msMaiorBusca = 0;
        }

        private static IEnumerable<VisualElement> Filhos(VisualElement el)
        {
            var h = el.hierarchy;
            // Uses hierarchy, so the generated children of controls are included as well as the
            // logical contents.
            for (int i = 0; i < h.childCount; i++) yield return h.ElementAt(i);
        }

        private static List<TextElement> AcharTextos(VisualElement raiz, ref int elementos)
        {
            // Depth-first search of the whole tree with an explicit stack. Every TextElement whose
            // trimmed text is an Actions word is returned.
            var achados = new List<TextElement>();
            var pilha = new Stack<VisualElement>();
            pilha.Push(raiz);
            while (pilha.Count > 0)
            {
                var x = pilha.Pop();
                elementos++;
                var texto = x.TryCast<TextElement>();
                if (texto != null && texto.text != null && PalavrasDoJogo.Acoes.Contains(texto.text.Trim()))
                    achados.Add(texto);
                foreach (var filho in Filhos(x)) pilha.Push(filho);
            }
            return achados;
        }

        /// <summary>
        /// O ID do jogador da tela: primeiro pela chave da foto (subindo a partir do Acções),
        /// depois pelo texto "ID: 123456". O resultado fica guardado enquanto a raiz, a foto e
        /// o texto lido valerem; sem ID, a busca seguinte espera um pouco.
        /// </summary>
        private static string AcharId(VisualElement raiz, VisualElement perto = null)
        {
            if (raiz == null) return null;
            // Roots are compared by native pointer, because two managed wrappers can stand for the
            // same element.
            var mesmaTela = raizDoId != null && raizDoId.Pointer == raiz.Pointer;
            // A cached id is reused only while IdGuardadoVale confirms that its portrait and text
            // are unchanged.
            if (mesmaTela && idGuardado != null && IdGuardadoVale()) return idGuardado;
            // A cached miss on the same root returns null without searching until
            // proximaBuscaSemId. This throttles clicks and other callers on a screen that has no
            // id.
            if (mesmaTela && idGuardado == null && Time.unscaledTime < proximaBuscaSemId) return null;
            var chaves = new List<string>();
            // The portrait comes first. The header text is read only when the portrait gives no
            // id, for example for a "newgen" key or no portrait at all.
            var id = IdPelaFoto(raiz, perto, chaves, out var foto, out var chaveDecisiva);
            TextElement onde = null;
            if (id == null) id = IdPeloTexto(raiz, out onde);
            // The result is recorded even when it is null, so the next call can tell that the same
            // root has already been searched.
            raizDoId = raiz;
            fotoDoId = foto;
            chaveDaFoto = chaveDecisiva;
            textoDoId = onde;
            textoLido = onde?.text;
            idGuardado = id;
            if (id == null)
            {
                var aindaMontando = Time.unscaledTime - idDaTelaDesde < SegundosDeMontagem;
                // During the first 3 s after EsquecerId the retry time is 0, so every call
                // searches again. After that, misses wait 1 s and are logged.
                proximaBuscaSemId = aindaMontando ? 0 : Time.unscaledTime + SegundosEntreBuscasSemId;
                if (!aindaMontando) RegistrarSemId(chaves);
            }
            return id;
        }

        /// <summary>O id guardado vale enquanto a foto e o texto de onde ele saiu seguirem na tela e iguais.</summary>
        private static bool IdGuardadoVale()
        {
            // No recorded source means the cached value cannot be checked, so it counts as stale.
            if (fotoDoId == null && textoDoId == null) return false;
            // The portrait must still be on a panel and carry the same key. A reused element
            // showing another player changes its key and makes the cache stale.
            if (fotoDoId != null && (fotoDoId.panel == null || ChaveDaImagem(fotoDoId) != chaveDaFoto)) return false;
            // With no text source, the portrait check alone decides. Otherwise the text element
            // must still be shown and unchanged.
            return textoDoId == null || (textoDoId.panel != null && textoDoId.text == textoLido);
        }

        /// <summary>Esquece o id da tela anterior e marca o início da tela nova.</summary>
        private static void EsquecerId()
        {
            raizDoId = null;
            fotoDoId = null;
            textoDoId = null;
            idGuardado = null;
            // Starts the mount period that AcharId uses to delay missing-id logging.
            idDaTelaDesde = Time.unscaledTime;
        }

        /// <summary>A chave da imagem que o jogo guarda (m_imageAddressableID); null quando a leitura falha.</summary>
        private static string ChaveDaImagem(Image imagem)
        {
            // The read goes through the game's field, and any exception becomes null, so a broken
            // image never stops a search.
            try { return imagem.m_imageAddressableID; }
            catch { return null; }
        }

        /// <summary>
        /// O rastro para o próximo achado: a tela abriu sem id e o log diz quais imagens
        /// estavam por perto. Um registro por conjunto de chaves e no máximo dez por execução.
        /// </summary>
        private static readonly HashSet<string> chavesJaLogadas = new();
        private static void RegistrarSemId(List<string> chaves)
        {
            // The log cap is checked before joining. After 10 different key sets, nothing more is
            // logged this run.
            if (chavesJaLogadas.Count >= MaximoDeRegistrosSemId) return;
            // Only the first 12 distinct keys, in search order, form the set, so the same images
            // seen again produce an identical string and are skipped.
            var conjunto = string.Join(" | ", chaves.Distinct().Take(12));
            if (chavesJaLogadas.Add(conjunto))
                Plugin.Registro.LogInfo($"[FMSH] sem ID na tela; chaves de imagem perto do Acções: {(conjunto.Length > 0 ? conjunto : "(nenhuma)")}");
        }

        /// <summary>
        /// Foto do retrato: parte do Acções (ou da raiz) e sobe até a raiz, procurando uma
        /// imagem cuja chave comece por "newgen" (sem id) ou "person" (id no nome da chave).
        /// </summary>
        private static string IdPelaFoto(VisualElement raiz, VisualElement perto, List<string> chaves, out Image foto, out string chaveDecisiva)
        {
            foto = null;
            chaveDecisiva = null;
            string id = null;
            bool achou = false;
            // The search starts from the Actions block and searches its whole subtree, then moves
            // to the parent and repeats. It stops after the root or at the first deciding key.
            // Subtrees are searched again as the window widens, so nearer images are met first.
            for (var janela = perto ?? raiz; janela != null && !achou; janela = janela == raiz ? null : janela.hierarchy.parent)
            {
                var pilha = new Stack<VisualElement>();
                pilha.Push(janela);
                while (pilha.Count > 0 && !achou)
                {
                    var x = pilha.Pop();
                    Image imagem = null;
                    // TryCast may throw on some wrappers. Such an element is treated as not an
                    // image, and its children are still searched.
                    try { imagem = x.TryCast<Image>(); } catch { }
                    var chave = imagem != null ? ChaveDaImagem(imagem) : null;
                    if (!string.IsNullOrEmpty(chave))
                    {
                        // Every non-empty key is collected for the missing-id log, including keys
                        // that decide nothing.
                        chaves.Add(chave);
                        // A "newgen" key ends the search with a null id but records the portrait,
                        // so the text fallback in AcharId still runs.
                        if (chave.StartsWith("newgen", System.StringComparison.OrdinalIgnoreCase)) { achou = true; }
                        else if (chave.StartsWith("person", System.StringComparison.OrdinalIgnoreCase))
                        {
                            // Example: a key "person/123" matches and yields "123". A "person" key
                            // that lacks the separator and digits decides the search with a null
                            // id.
                            var m = PessoaNaChave.Match(chave);
                            id = m.Success ? m.Groups[1].Value : null;
                            achou = true;
                        }
                        if (achou) { foto = imagem; chaveDecisiva = chave; }
                    }
                    foreach (var filho in Filhos(x)) { pilha.Push(filho); }
                }
            }
            return id;
        }

        /// <summary>
        /// Depth-first over the whole root. The first TextElement whose text contains "ID:"
        /// followed by digits gives the id, so "ID: 123456" yields "123456".
        /// </summary>
        private static string IdPeloTexto(VisualElement raiz, out TextElement onde)
        {
            onde = null;
            var pilha = new Stack<VisualElement>();
            pilha.Push(raiz);
            while (pilha.Count > 0)
            {
                var x = pilha.Pop();
                var texto = x.TryCast<TextElement>();
                var conteúdo = texto?.text;
                if (conteúdo != null)
                {
                    var match = TextoDoId.Match(conteúdo);
                    if (match.Success)
                    {
                        onde = texto;
                        return match.Groups[1].Value;
                    }
                }
                foreach (var filho in Filhos(x)) pilha.Push(filho);
            }
            return null;
        }

        /// <summary>
        /// Coloca o par de botões FMSH ao lado dos do jogo, numa fileira nossa, com a
        /// etiqueta do aviso de versão logo abaixo dela.
        /// </summary>
        private void Inserir(VisualElement pai, VisualElement botaoAcoes, VisualElement raiz)
        {
            // Fonts must be ready before Texto uses them for the button lines and the notice
            // label.
            CarregarRecursos();
            // Closes the fast window, because the screen it was waiting for has been found.
            buscaRapidaAte = 0;
            // Starts a fresh id cache and mount period for the new screen before anything reads
            // the id.
            EsquecerId();
            // Any entries left over are dropped. The new pair is added by CriarBotaoFmsh.
            botoes.Clear();
            // Cleared so that AtualizarAvisoDeVersao sees a change and writes the notice into the
            // new label.
            avisoDeVersao = null;
            // The lambda reads acoesDaTela when it runs, so it sees the value assigned further
            // down in this method.
            PlayerDataNoJogo.NovaTela(pai, botaoAcoes, () => AcharId(raiz, acoesDaTela));
            var perfil = CriarBotaoFmsh(botaoAcoes, NomeDoBotao, "Player Profile", () => Levar(raiz, "perfil"));
            var comparar = CriarBotaoFmsh(botaoAcoes, NomeDoBotao + "-comparar", "Compare", () => Levar(raiz, "escolher"));
            // The row itself ignores picking, so only the buttons inside it take the mouse.
            var fileira = new VisualElement { name = "actionlink-group-000-fmsh", pickingMode = PickingMode.Ignore };
            fileira.style.flexDirection = FlexDirection.Row;
            fileira.style.alignItems = Align.Center;
            fileira.hierarchy.Add(perfil.Botao);
            fileira.hierarchy.Add(comparar.Botao);
            avisoEtiqueta = Texto("", 10, Dourado, fonteTexto, 0);
            avisoEtiqueta.style.position = Position.Absolute;
            avisoEtiqueta.style.left = 8;
            // Top at 100% with absolute position places the notice just under the row without
            // changing the row's height.
            avisoEtiqueta.style.top = new Length(100, LengthUnit.Percent);
            avisoEtiqueta.style.marginTop = 3;
            avisoEtiqueta.style.paddingLeft = 6;
            avisoEtiqueta.style.paddingRight = 6;
            avisoEtiqueta.style.paddingTop = 2;
            avisoEtiqueta.style.paddingBottom = 2;
            avisoEtiqueta.style.backgroundColor = VidroBase;
            avisoEtiqueta.style.borderTopLeftRadius = 3;
            avisoEtiqueta.style.borderTopRightRadius = 3;
            avisoEtiqueta.style.borderBottomLeftRadius = 3;
            avisoEtiqueta.style.borderBottomRightRadius = 3;
            // Hidden until AtualizarAvisoDeVersao has a notice to show.
            avisoEtiqueta.style.display = DisplayStyle.None;
            fileira.hierarchy.Add(avisoEtiqueta);
            // Placement in the game's container is left to FileiraCompartilhada. The fields below
            // are set afterwards, and Animar relies on them from the next frame on.
            FileiraCompartilhada.Colocar(pai, botaoAcoes, fileira);
            raizAtual = raiz;
            acoesAtual = botaoAcoes;
            acoesDaTela = botaoAcoes;
            // Reading the id here also fills the cache during the mount period, so a later click
            // can reuse it.
            Plugin.Registro.LogInfo($"[FMSH] botoes inseridos -- ID no cabecalho: {AcharId(raiz, acoesDaTela) ?? "(nao achei)"} | fontes: texto={(fonteTexto != null ? "ok" : "FALHOU")} marca={(fonteMarca != null ? "ok" : "FALHOU")}");
        }

        /// <summary>O clique num botão: acha o id da tela e abre o jogador no FMSH.</summary>
        private static void Levar(VisualElement raiz, string acao)
        {
            // Reads the id at click time through the cache. This covers a header that changed
            // since insertion.
            var id = AcharId(raiz, acoesDaTela);
            Plugin.Registro.LogInfo($"[FMSH] {acao} -- ID {id ?? "(nao achei)"}");
            DiagnosticarId(raiz, id);
            // Nothing opens when no id was found. Only the log line records the attempt.
            if (id != null) AppFmsh.AbrirJogador(id, acao);
        }

        /// <summary>
        /// Registra de onde o id saiu: o guardado, uma busca nova pela foto e pelo texto, e
        /// as fotos de pessoa que estão na tela.
        /// </summary>
        private static void DiagnosticarId(VisualElement raiz, string idUsado)
        {
            // Describes an element's visibility, panel, opacity, display and world box, or
            // "(nenhuma)" for null.
            string Descrever(VisualElement el, string chave) => el == null
                ? "(nenhuma)"
                : $"{chave} visivel={el.visible} painel={el.panel != null} opacidade={el.resolvedStyle.opacity:0.##} " +
                  $"display={el.resolvedStyle.display} caixa={el.worldBound}";
            try
            {
                var chavesNovas = new List<string>();
                // A fresh search that ignores the cache, so the log can show whether the cached
                // portrait and a new lookup agree.
                var idDaFotoNova = IdPelaFoto(raiz, acoesDaTela, chavesNovas, out var fotoNovaDoId, out string chaveDaFotoNova);
                var textoIdNovo = IdPeloTexto(raiz, out var textoDoIdNovo);
                var mesmaFoto = fotoNovaDoId != null && fotoDoId != null && fotoNovaDoId.Pointer == fotoDoId.Pointer;
                var fotosDePessoa = new List<string>();
                var pilha = new Stack<VisualElement>();
                pilha.Push(raiz);
                // Lists at most MaximoDeRegistrosSemId portraits whose keys start with "person" or
                // "newgen", in depth-first order.
                while (pilha.Count > 0 && fotosDePessoa.Count < MaximoDeRegistrosSemId)
                {
                    var x = pilha.Pop();
                    Image img = null;
                    try { img = x.TryCast<Image>(); } catch { }
                    var ch = img != null ? ChaveDaImagem(img) : null;
                    if (ch != null && (ch.StartsWith("person", System.StringComparison.OrdinalIgnoreCase)
                        || ch.StartsWith("newgen", System.StringComparison.OrdinalIgnoreCase)))
                        fotosDePessoa.Add(Descrever(img, ch));
                    foreach (var filho in Filhos(x)) pilha.Push(filho);
                }
                Plugin.Registro.LogInfo($"[FMSH] diagnostico do ID: usado {idUsado ?? "-"}; guardado {idGuardado ?? "-"} " +
                    $"da chave {chaveDaFoto ?? "-"}, " +
                    $"texto guardado '{textoLido ?? "-"}'; " +
                    $"foto guardada agora: {Descrever(fotoDoId, fotoDoId != null ? ChaveDaImagem(fotoDoId) : null)}; " +
                    $"busca nova: {idDaFotoNova ?? "-"} (mesma foto: {mesmaFoto}) {Descrever(fotoNovaDoId, chaveDaFotoNova)}; " +
                    $"ID no texto da tela: {textoIdNovo ?? "-"}; " +
                    $"fotos de pessoa na tela: {string.Join(" || ", fotosDePessoa)}");
            }
            catch (System.Exception ex)
            {
                // Any failure while building the report is only logged, and the click's open step
                // in Levar still runs.
                Plugin.Registro.LogWarning("[FMSH] diagnostico do ID falhou: " + ex.Message);
            }
        }

        /// <summary>Descreve um elemento para o log: visibilidade, painel, opacidade, display e caixa.</summary>
        internal static string DescreverElemento(VisualElement el, string chave) => el == null
            ? "(nenhuma)"
            : $"{chave} visivel={el.visible} painel={el.panel != null} opacidade={el.resolvedStyle.opacity:0.##} " +
              $"display={el.resolvedStyle.display} caixa={el.worldBound}";

        /// <summary>O cadeado dos botões: guarda as posições dos botões no arquivo de configuração.</summary>
        private void PassoDoCadeado()
        {
            // The positions file lives in BepInEx's config folder. Messages from the lock go to
            // the plugin log with the usual prefix.
            if (Cadeado == null)
                Cadeado = new CadeadoDosBotoes(
                    Path.Combine(Paths.ConfigPath, "FMActionLink.FMSH.posicoes.txt"),
                    m => Plugin.Registro.LogInfo("[FMSH] " + m));
            // The hint text follows the game language on every step.
            Cadeado.Dica = CadeadoDosBotoes.DoIdioma(PalavrasDoJogo.Idioma);
            var rótulos = new[] { "perfil", "comparar" };
            var entradas = new List<(string, VisualElement)>();
            // The labels pair with the buttons in creation order: profile first, then compare.
            for (int i = 0; i < botoes.Count && i < rótulos.Length; i++)
                entradas.Add((rótulos[i], botoes[i].Botao));
            // The header button is included only when PlayerDataNoJogo has one on screen.
            if (PlayerDataNoJogo.BotaoNoCabecalho != null)
                entradas.Add(("dados", PlayerDataNoJogo.BotaoNoCabecalho));
            Cadeado.Passo("perfil", FileiraCompartilhada.SkinDosBotoes(acoesAtual?.hierarchy.parent), entradas, PlayerDataNoJogo.TextoDoBotaoNoCabecalho());
        }

        private BotaoFmsh CriarBotaoFmsh(VisualElement linha, string nome, string textoDeCima, System.Action aoClicar)
        {
            var bt = new BotaoFmsh();
            var botao = new Button();
            bt.Botao = botao;
            botao.name = nome;
            botao.text = "";
            EstiloProprio(botao);
            botao.style.flexDirection = FlexDirection.Column;
            botao.style.alignItems = Align.Center;
            botao.style.justifyContent = Justify.Center;
            botao.style.paddingTop = 0;
            botao.style.paddingBottom = 0;
            botao.style.marginTop = 0;
            botao.style.marginBottom = 0;
            botao.style.paddingLeft = 10;
            botao.style.paddingRight = 10;
            botao.style.marginLeft = 8;
            // The background reads MouseEmCima through the closure at paint time, so Animar only
            // has to flip the flag and mark it dirty.
            bt.Fundo = CriarFundo(() => bt.MouseEmCima, ChanfroDosBotoes);
            botao.hierarchy.Add(bt.Fundo);
            var linhaDeCima = Texto(textoDeCima, 9, TextoClaro, fonteTexto, 0);
            var linhaDeBaixo = Texto("FMSH", 13, Dourado, fonteMarca, 0.3f);
            // Negative margins pull the two lines together so they fit inside the Actions bar
            // height.
            linhaDeCima.style.marginBottom = -2;
            linhaDeBaixo.style.marginTop = -2;
            botao.hierarchy.Add(linhaDeCima);
            botao.hierarchy.Add(linhaDeBaixo);

            var borda = new VisualElement();
            bt.Borda = borda;
            borda.pickingMode = PickingMode.Ignore;
            borda.style.position = Position.Absolute;
            // Stretches the outline over the whole button. With picking ignored, it never takes
            // clicks from the button.
            borda.style.top = borda.style.bottom = borda.style.left = borda.style.right = 0;
            // The mesh callback has to be converted to an Il2Cpp delegate before the UI can call
            // it.
            borda.generateVisualContent = DelegateSupport.ConvertDelegate<Il2CppSystem.Action<MeshGenerationContext>>(
                (System.Action<MeshGenerationContext>)((ctx) => DesenharBorda(bt, ctx)));
            botao.hierarchy.Add(borda);

            botao.clicked += DelegateSupport.ConvertDelegate<Il2CppSystem.Action>(
                (System.Action)(() => { if (!(Cadeado?.Destrancado ?? false)) aoClicar(); }));
            botoes.Add(bt);
            return bt;
        }

        /// <summary>Zera o estilo do jogo no botão: fundo transparente, sem borda e sem raio, com o conteúdo cortado nas pontas.</summary>
        private static void EstiloProprio(Button b)
        {
            b.style.backgroundColor = new Color(0, 0, 0, 0);
            foreach (var e in new VisualElement[] { b })
            {
                e.style.borderTopWidth = e.style.borderBottomWidth = e.style.borderLeftWidth = e.style.borderRightWidth = 0;
                e.style.borderTopLeftRadius = e.style.borderTopRightRadius = e.style.borderBottomLeftRadius = e.style.borderBottomRightRadius = 0;
                e.style.overflow = Overflow.Hidden;
            }
        }

        /// <summary>Fundo do botão: um degradê de vidro em 16 faixas recortadas pelo chanfro, um clarão quando o mouse está em cima e um contorno dourado por dentro.</summary>
        private static VisualElement CriarFundo(System.Func<bool> mouseEmCima, float chanfro)
        {
            var fundo = new VisualElement();
            fundo.pickingMode = PickingMode.Ignore;
            fundo.style.position = Position.Absolute;
            fundo.style.top = fundo.style.bottom = fundo.style.left = fundo.style.right = 0;
            fundo.generateVisualContent = DelegateSupport.ConvertDelegate<Il2CppSystem.Action<MeshGenerationContext>>(
            (System.Action<MeshGenerationContext>)((ctx) =>
            {
                var r = fundo.contentRect;
                // Boxes smaller than 4 px are skipped, so the chamfer and the inner outline never
                // get a negative size.
                if (r.width < 4 || r.height < 4) return;
                var painter = ctx.painter2D;
                var contorno = Chanfro(r, chanfro);
                const int blocos = 16;
                for (int i = 0; i < blocos; i++)
                {
                    // The box is cut into 16 horizontal bands. Each band is clipped to the
                    // chamfered outline and filled with a colour between the top and bottom glass
                    // colours.
                    var y0 = r.yMin + r.height * i / blocos;
                    // Each band extends 0.5 px into the next one, so no hairline gap shows between
                    // fills.
                    var y1 = r.yMin + r.height * (i + 1) / blocos + 0.5f;
                    var faixa = new List<Vector2> { new Vector2(r.xMin, y0), new Vector2(r.xMax, y0), new Vector2(r.xMax, y1), new Vector2(r.xMin, y1) };
                    // Band i takes the colour at (i + 0.5)/16. The first band sits at 0.03125 and
                    // the last at 0.96875.
                    Preencher(painter, Recortar(faixa, contorno), Color.Lerp(VidroTopo, VidroBase, (i + 0.5f) / blocos));
                }
                if (mouseEmCima())
                    Preencher(painter, contorno, new Color(1f, 1f, 1f, 0.05f));
                painter.lineWidth = 1f;
                painter.strokeColor = new Color(Dourado.r, Dourado.g, Dourado.b, 0.18f);
                // The inner line is inset 2.75 px on each side with a chamfer of 1.1 px less. With
                // the usual 8 it follows the outer shape at 6.9.
                Contornar(painter, Chanfro(new Rect(r.x + 2.75f, r.y + 2.75f, r.width - 5.5f, r.height - 5.5f), chanfro - 1.1f));
            }));
            return fundo;
        }

        /// <summary>Do ponto (xMin + chanfro, yMin) em volta e de volta a ele: retângulo com as pontas de cima à esquerda e de baixo à direita chanfradas.</summary>
        private static List<Vector2> Chanfro(Rect r, float c)
        {
            // The chamfer can be at most half the shorter side. For a 100×40 box with c = 8 the
            // points are (8,0), (100,0), (100,32), (92,40), (0,40), (0,8) and (8,0) again.
            c = Mathf.Clamp(c, 0, Mathf.Min(r.width, r.height) / 2);
            return new List<Vector2>
            {
                new Vector2(r.xMin + c, r.yMin), new Vector2(r.xMax, r.yMin),
                new Vector2(r.xMax, r.yMax - c), new Vector2(r.xMax - c, r.yMax),
                new Vector2(r.xMin, r.yMax), new Vector2(r.xMin, r.yMin + c),
                new Vector2(r.xMin + c, r.yMin),
            };
        }

        /// <summary>Traça o polígono fechado.</summary>
        private static void Contornar(Painter2D p, List<Vector2> pts)
        {
            // The first point is repeated at the end, so ClosePath only joins two equal points.
            p.BeginPath();
            p.MoveTo(pts[0]);
            for (int i = 1; i < pts.Count; i++) p.LineTo(pts[i]);
            p.ClosePath();
            p.Stroke();
        }

        /// <summary>Pinta o polígono com a cor dada.</summary>
        private static void Preencher(Painter2D p, List<Vector2> pts, Color cor)
        {
            // A clipped band with fewer than three points has no area and is skipped.
            if (pts.Count < 3) return;
            p.fillColor = cor;
            p.BeginPath();
            p.MoveTo(pts[0]);
            for (int i = 1; i < pts.Count; i++) p.LineTo(pts[i]);
            p.ClosePath();
            p.Fill(FillRule.NonZero);
        }

        /// <summary>Corta o polígono sujeito pelo convexo (de orientação qualquer): uma faixa do fundo contra um contorno de cantos chanfrados, e a interseção sai chanfrada também.</summary>
        private static List<Vector2> Recortar(List<Vector2> sujeito, List<Vector2> forma)
        {
            // The last point of the shape repeats the first, so there are Count − 1 edges. The
            // shoelace sum gives the orientation, and lado flips the inside test so that either
            // winding works.
            int n = forma.Count - 1;
            float assinada = 0;
            for (int i = 0; i < n; i++) assinada += forma[i].x * forma[i + 1].y - forma[i + 1].x * forma[i].y;
            float lado = Mathf.Sign(assinada);
            var saida = new List<Vector2>(sujeito);
            for (int i = 0; i < n && saida.Count > 0; i++)
            {
                var a = forma[i];
                var b = forma[i + 1];
                // Positive on the inner side of edge a→b, zero on it and negative outside,
                // whatever the shape's orientation.
                float Dentro(Vector2 q) => lado * ((b.x - a.x) * (q.y - a.y) - (b.y - a.y) * (q.x - a.x));
                var entrada = saida;
                saida = new List<Vector2>();
                // Each edge in turn keeps the inside points and adds the crossing point wherever
                // an edge of the current polygon crosses it, the Sutherland–Hodgman method.
                for (int j = 0; j < entrada.Count; j++)
                {
                    var cur = entrada[j];
                    var prev = entrada[(j + entrada.Count - 1) % entrada.Count];
                    float d1 = Dentro(cur), d0 = Dentro(prev);
                    if (d1 >= 0)
                    {
                        // The crossing lies at t = d0/(d0 − d1) from prev to cur. With d0 = −2 and
                        // d1 = 6, t = 0.25.
                        if (d0 < 0) saida.Add(Vector2.Lerp(prev, cur, d0 / (d0 - d1)));
                        saida.Add(cur);
                    }
                    else if (d0 >= 0)
                    {
                        saida.Add(Vector2.Lerp(prev, cur, d0 / (d0 - d1)));
                    }
                }
            }
            // Empty when the subject lies fully outside. Preencher then draws nothing.
            return saida;
        }

        /// <summary>Texto sem margens nem preenchimento, com a fonte dada quando ela carregou.</summary>
        internal static TextElement Texto(string conteudo, float tamanho, Color cor, FontAsset fonte, float espaco)
        {
            var el = new TextElement();
            el.text = conteudo;
            el.pickingMode = PickingMode.Ignore;
            el.style.fontSize = tamanho;
            el.style.color = cor;
            el.style.letterSpacing = espaco;
            el.style.marginTop = 0;
            el.style.marginBottom = 0;
            el.style.paddingTop = 0;
            el.style.paddingBottom = 0;
            // Without a loaded font, the element keeps the font its style gives it.
            if (fonte != null) el.style.unityFontDefinition = new StyleFontDefinition(FontDefinition.FromSDFFont(fonte));
            return el;
        }

        /// <summary>As classes do elemento; vazia se a leitura falhar.</summary>
        internal static List<string> Classes(VisualElement el)
        {
            var nomes = new List<string>();
            try
            {
                // The classes are copied into a managed list. If the result is not an Il2Cpp
                // string list, or reading throws, the returned list is empty.
                var classes = el.GetClasses().TryCast<Il2CppSystem.Collections.Generic.List<string>>();
                if (classes != null)
                    for (int i = 0; i < classes.Count; i++) nomes.Add(classes[i]);
            }
            catch { }
            return nomes;
        }

        /// <summary>As fontes moram na pasta "fontes" ao lado da DLL e são carregadas uma única vez.</summary>
        private static void CarregarRecursos()
        {
            // Looks for the "fontes" folder next to the plugin assembly. An unknown location falls
            // back to a relative "fontes".
            var pasta = Path.Combine(Path.GetDirectoryName(typeof(Plugin).Assembly.Location) ?? "", "fontes");
            if (fonteTexto == null)
                fonteTexto = CarregarFonte(Path.Combine(pasta, "Inter-Regular.ttf"));
            if (fonteMarca == null)
                fonteMarca = CarregarFonte(Path.Combine(pasta, "KaushanScript-Regular.ttf"));
        }

        private static FontAsset CarregarFonte(string caminho)
        {
            try
            {
                // Unity's FontAsset.CreateFontAsset with face 0, a 90-point sampling size, padding
                // 9, SDF rendering and a 1024×1024 atlas.
                var asset = FontAsset.CreateFontAsset(caminho, 0,
                    90, 9, GlyphRenderMode.SDFAA, 1024, 1024);
                if (asset == null)
                    Plugin.Registro.LogWarning("[FMSH] fonte nao carregou: " + caminho);
                return asset;
            }
            catch (System.Exception ex)
            {
                Plugin.Registro.LogWarning("[FMSH] fonte nao carregou: " + caminho + " -- " + ex.Message);
                return null;
            }
        }

        /// <summary>O aviso de versão instalada à espera de reinício, no idioma do jogo.</summary>
        private void AtualizarAvisoDeVersao()
        {
            string av = null;
            // A notice is built only while the updater reports a version installed and waiting for
            // a restart.
            if (PluginAutoUpdater.InstalledPendingRestart != null)
            {
                string idioma = null;
                // The language is read in a try, so a failing read passes null to RestartNotice.
                try { idioma = SI.Translation.TranslationManager.CurrentLanguage; } catch { }
                av = PluginAutoUpdater.RestartNotice(idioma, false);
            }
            // The label is touched only when the notice text changes, so every frame with no news
            // costs one string comparison.
            if (av == avisoDeVersao) return;
            avisoDeVersao = av;
            if (avisoEtiqueta == null) return;
            avisoEtiqueta.text = av ?? "";
            avisoEtiqueta.style.display = av != null ? DisplayStyle.Flex : DisplayStyle.None;
        }

        private void Animar()
        {
            // The row counts as gone when there are no buttons or the first button has left its
            // panel, for example after the game rebuilt the screen.
            if (botoes.Count == 0 || botoes[0].Botao.panel == null)
            {
                // a fileira sumiu: as próximas buscas são rápidas, para a tela seguinte
                if (botoes.Count > 0)
                {
                    // Only a row that was actually shown opens the fast window. Setting
                    // proximaBusca to 0 lets Update search again this same frame.
                    buscaRapidaAte = Time.unscaledTime + SegundosDeBuscaRapida;
                    proximaBusca = 0;
                }
                botoes.Clear();
                Cadeado?.Esconder();
                // PlayerDataNoJogo is stepped on both paths, so it keeps running with or without
                // the row.
                PlayerDataNoJogo.Passo();
                return;
            }
            PlayerDataNoJogo.Passo();
            AtualizarAvisoDeVersao();
            FileiraCompartilhada.Acompanhar(acoesAtual?.hierarchy.parent);
            PassoDoCadeado();
            var alturaDoAcoes = FileiraCompartilhada.AlturaDoAcoes(acoesAtual);
            // animação desligada: uma pintura quando a opção muda e nada do ciclo
            var animacao = Plugin.Animacao.Value;
            var animacaoMudou = animacao != animacaoAnterior;
            animacaoAnterior = animacao;
            var agora = Time.unscaledTime;
            // With the animation off, the outline is repainted once on the frame the option flips
            // and then left alone. With it on, it is repainted at most every 1/60 s.
            var pintar = animacaoMudou || (animacao && agora >= proximaPinturaDaBorda);
            if (pintar) proximaPinturaDaBorda = agora + SegundosEntrePinturasDaBorda;
            foreach (var bt in botoes)
            {
                if (pintar) bt.Borda.MarkDirtyRepaint();
                // The height follows the Actions bar with 0.5 px of slack, so the style is not
                // rewritten every frame over rounding differences.
                if (alturaDoAcoes > 0 && Mathf.Abs(bt.Botao.resolvedStyle.height - alturaDoAcoes) > 0.5f)
                    bt.Botao.style.height = alturaDoAcoes;
                var emCima = MouseEm(bt.Botao);
                // The background is repainted only when hover starts or ends, for its 5%
                // highlight.
                if (emCima != bt.MouseEmCima) bt.Fundo.MarkDirtyRepaint();
                // Entering the button starts the glass sweep. Leaving it does not stop a sweep
                // already in progress.
                if (emCima && !bt.MouseEmCima) bt.InicioDoReflexo = Time.unscaledTime;
                bt.MouseEmCima = emCima;
            }
        }

        private static bool MouseEm(VisualElement el)
        {
            var mouse = Mouse.current;
            if (mouse == null || el?.panel == null) return false;
            var tela = mouse.position.ReadValue();
            // Mouse positions from the Input System count y up from the bottom of the screen,
            // while panel conversion wants y down from the top. y is therefore flipped before
            // ScreenToPanel, and the result is tested against the element's world box.
            var p = RuntimePanelUtils.ScreenToPanel(el.panel, new Vector2(tela.x, Screen.height - tela.y));
            return el.worldBound.Contains(p);
        }

        private void DesenharBorda(BotaoFmsh bt, MeshGenerationContext ctx)
        {
            var r = bt.Borda.contentRect;
            if (r.width < 4 || r.height < 4) return;
            // contorno guardado por retângulo: só é refeito quando o tamanho do botão muda
            if (bt.Contorno == null || r != bt.RetanguloDoContorno)
            {
                // The path is inset 0.75 px with a chamfer of 7.7 px, so a 1 px line stays inside
                // the button's clipped area.
                var contorno = Chanfro(new Rect(r.x + 0.75f, r.y + 0.75f, r.width - 1.5f, r.height - 1.5f), 7.7f);
                // o contorno em duas voltas, para a cauda passar pelo ponto de partida sem quebra
                var duasVoltas = new List<Vector2>(contorno);
                // The second lap skips its first point, which equals the last point of the first
                // lap. Seven points become 13, and the total length is exactly two perimeters.
                duasVoltas.AddRange(contorno.GetRange(1, contorno.Count - 1));
                var acumulado = new float[duasVoltas.Count];
                for (int i = 1; i < duasVoltas.Count; i++) acumulado[i] = acumulado[i - 1] + Vector2.Distance(duasVoltas[i - 1], duasVoltas[i]);
                bt.RetanguloDoContorno = r;
                bt.Contorno = duasVoltas;
                bt.Acumulado = acumulado;
                // The sweep is clipped to the full box with an 8 px chamfer, cached together with
                // the path.
                bt.FormaDoReflexo = Chanfro(r, ChanfroDosBotoes);
            }
            var trilha = bt.Contorno;
            var distancias = bt.Acumulado;
            // One lap. Example: a perimeter of 200 gives ciclo 200 over a total of 400.
            var ciclo = distancias[distancias.Length - 1] / 2;
            CriarDegrades();
            var p = ctx.painter2D;
            p.lineCap = LineCap.Butt;
            p.lineWidth = 1;
            p.strokeGradient = degradeDaBase;
            // The faint base line always covers one full lap, even with the animation off.
            Tracar(p, trilha, distancias, 0, ciclo);
            if (!Plugin.Animacao.Value) return;
            DesenharReflexo(p, r, bt.InicioDoReflexo, bt.FormaDoReflexo);
            p.lineWidth = 1.5f;
            p.lineCap = LineCap.Round;
            p.strokeGradient = degradeDaCauda;
            // Lap position in [0,1). At 10 s this is 10/4 % 1 = 0.5.
            var fase = Time.unscaledTime / SegundosPorVolta % 1f;
            for (int sub = 0; sub < 2; sub++)
            {
                // Each head sits in the second lap, between ciclo and 2·ciclo, so its tail never
                // starts before 0. With ciclo 200 and fase 0.1, the first tail runs from 184 to
                // 220, across the start point with no break. The second tail, half a lap later,
                // runs from 284 to 320.
                var testa = (sub == 0 ? fase : (fase + 0.5f) % 1f) * ciclo + ciclo;
                Tracar(p, trilha, distancias, testa - FracaoDaCauda * ciclo, testa);
            }
        }

        private static void CriarDegrades()
        {
            // Built once and shared by all buttons. Checking one of them is enough, since both
            // gradients are assigned together.
            if (degradeDaCauda != null) return;
            degradeDaCauda = Degrade(0f, 1f);
            degradeDaBase = Degrade(0.45f, 0.45f);
        }

        private static Gradient Degrade(float alfaInicio, float alfaFim)
        {
            var g = new Gradient();
            var cores = new Il2CppStructArray<GradientColorKey>(2);
            cores[0] = new GradientColorKey(Dourado, 0f);
            cores[1] = new GradientColorKey(Dourado, 1f);
            var alfas = new Il2CppStructArray<GradientAlphaKey>(3);
            alfas[0] = new GradientAlphaKey(alfaInicio, 0f);
            // The middle alpha key sits at position DuracaoDoReflexo (0.6), at 35% of the way from
            // start alpha to end alpha. For the tail that is 0.35. The base stays at 0.45
            // throughout.
            alfas[1] = new GradientAlphaKey(Mathf.Lerp(alfaInicio, alfaFim, 0.35f), DuracaoDoReflexo);
            alfas[2] = new GradientAlphaKey(alfaFim, 1f);
            g.SetKeys(cores, alfas);
            return g;
        }

        /// <summary>Reflexo de vidro: uma fita inclinada em 18 faixas que cruza o botão, cortada pelo chanfro.</summary>
        private static void DesenharReflexo(Painter2D p, Rect r, float inicioDoReflexo, List<Vector2> forma)
        {
            // Progress through the 0.6 s sweep. The initial InicioDoReflexo of −10 makes t far
            // above 1, so nothing is drawn before the first hover.
            var t = (Time.unscaledTime - inicioDoReflexo) / DuracaoDoReflexo;
            if (t < 0 || t >= 1f) return;
            // Ease-out: t = 0.5 gives 0.75, so the sweep slows as it ends.
            var eixo = 1 - (1 - t) * (1 - t);
            var comprimento = r.width * 0.45f;
            var espessura = r.height * FracaoDaCauda;
            // The start moves from −0.7·width to 1.25·width. A ribbon 0.45·width long therefore
            // begins fully left of the box and ends fully right of it. At eixo 0.75 it starts at
            // 0.7625·width.
            var inicio = r.x + Mathf.Lerp(-0.7f, 1.25f, eixo) * r.width;
            const int faixas = 18;
            for (int i = 0; i < faixas; i++)
            {
                var x0 = inicio + comprimento * i / faixas;
                var x1 = inicio + comprimento * (i + 1) / faixas;
                // The alpha follows a sine across the 18 slices. It is near 0 at both edges and
                // close to 0.28 in the middle.
                var miolo = Mathf.Sin((i + 0.5f) / faixas * Mathf.PI) * 0.28f;
                // The top edge is shifted right and the bottom edge left by espessura, which
                // slants each slice. Recortar then cuts the slice to the chamfered box.
                var faixa = new List<Vector2> { new Vector2(x0 + espessura, r.yMin), new Vector2(x1 + espessura, r.yMin), new Vector2(x1 - espessura, r.yMax), new Vector2(x0 - espessura, r.yMax) };
                Preencher(p, Recortar(faixa, forma), new Color(1f, 1f, 1f, miolo));
            }
        }

        /// <summary>Pinta do ponto "distancia ao longo do contorno" até outro (com interpolação no meio do segmento).</summary>
        private static void Tracar(Painter2D p, List<Vector2> pts, float[] acum, float de, float ate)
        {
            // An empty or reversed range draws nothing.
            if (ate <= de) return;
            p.BeginPath();
            p.MoveTo(PontoEm(pts, acum, de));
            for (int i = 0; i < pts.Count; i++)
                if (acum[i] > de && acum[i] < ate) p.LineTo(pts[i]);
            p.LineTo(PontoEm(pts, acum, ate));
            p.Stroke();
        }

        private static Vector2 PontoEm(List<Vector2> pts, float[] acum, float d)
        {
            // Finds the first vertex whose cumulative length reaches d and interpolates on the
            // segment before it. A zero-length segment returns its start, and a distance past the
            // end returns the last point.
            for (int i = 1; i < pts.Count; i++)
                if (acum[i] >= d)
                {
                    var len = acum[i] - acum[i - 1];
                    return Vector2.Lerp(pts[i - 1], pts[i], len > 0 ? (d - acum[i - 1]) / len : 0);
                }
            return pts[pts.Count - 1];
        }

        /// <summary>Retângulo com cantos circulares de raio "raio", começando no canto superior direito e indo no sentido horário.</summary>
        private static List<Vector2> Contorno(Rect r, float raio)
        {
            // The radius is capped at half of each side. A 40 px tall box with a radius of 30 uses
            // 20.
            raio = Mathf.Min(raio, r.width / 2f, r.height / 2f);
            var pts = new List<Vector2>();
            void Canto(float cx, float cy, float de)
            {
                // Seventeen points per quarter turn, both ends included, so the four corners plus
                // the closing point give 69 points.
                for (int i = 0; i <= 16; i++)
                {
                    var a = (de + 90.0f * i / 16) * Mathf.Deg2Rad;
                    pts.Add(new Vector2(cx + Mathf.Cos(a) * raio, cy + Mathf.Sin(a) * raio));
                }
            }
            Canto(r.xMax - raio, r.yMin + raio, -90); // topo da direita
            Canto(r.xMax - raio, r.yMax - raio, 0);  // base da direita
            Canto(r.xMin + raio, r.yMax - raio, 90); // base da esquerda
            Canto(r.xMin + raio, r.yMin + raio, 180); // topo da esquerda
            pts.Add(pts[0]);                          // fecha no ponto de partida
            return pts;
        }

        /// <summary>
        /// Captures the digits after "ID:" and any spaces. The first match found in IdPeloTexto's
        /// search order wins.
        /// </summary>
        private static readonly Regex TextoDoId = new Regex(@"ID:\s*(\d+)");

        private static readonly Color Dourado = new Color(203 / 255f, 182 / 255f, 104 / 255f, 1f);
        private static readonly Color TextoClaro = new Color(223 / 255f, 229 / 255f, 236 / 255f, 1f);
        private static readonly Color VidroTopo = new Color(11 / 255f, 21 / 255f, 32 / 255f, 0.55f);
        private static readonly Color VidroBase = new Color(5 / 255f, 9 / 255f, 14 / 255f, 0.85f);

        /// <summary>
        /// Case-insensitive, with "/", "\\", "_" or "-" between "person" and the digits. Only the
        /// first run of digits is captured.
        /// </summary>
        private static readonly Regex PessoaNaChave = new(@"person[/\\_-](\d+)", RegexOptions.IgnoreCase);

        /// <summary>
        /// Starts as true, so an option that is already off still produces one repaint on the first
        /// Animar with buttons.
        /// </summary>
        private static bool animacaoAnterior = true;

        /// <summary>
        /// Per-button state: the elements, the hover flag, the start of the sweep, and the outline
        /// path cached for one rectangle together with its cumulative lengths.
        /// </summary>
        private sealed class BotaoFmsh
        {
            public Button Botao;
            public VisualElement Borda;
            public VisualElement Fundo;
            public bool MouseEmCima;
            public Rect RetanguloDoContorno;
            public List<Vector2> Contorno;
            public List<Vector2> FormaDoReflexo;
            public float[] Acumulado;
            public float InicioDoReflexo = -10f;
        }

        /// <summary>
        /// The search-path state. NaoProvada moves to Funciona on the first result, and moves to
        /// Falhou on an exception or when a scan finds a profile the query missed. Funciona and
        /// Falhou never change afterwards.
        /// </summary>
        private enum BuscaDoUnity
        {
            NaoProvada,
            Funciona,
            Falhou,
        }
    }
}
