/*
 * Serves a local HTTP port that reports the open save and opens a player's profile panel inside
 * the running game. Atender and PedirAbertura run on the port's request threads. They check the
 * uid against the save read by LeitorDoJogo, put a Pedido on the shared queue and block on its
 * completion source for up to five seconds. Passo must be called from the Unity main thread, where
 * it drains that queue, calls Abrir and completes each Pedido. AbrirPeloPlugin feeds the same
 * queue from a background task without waiting. Iniciar must run before any request can arrive,
 * and Encerrar stops the port and deletes the port file.
 */
using System;
using System.Collections.Concurrent;
using System.Runtime.InteropServices;
using System.Threading.Tasks;
using BepInEx.Logging;
using FM.UI;
using SI.Bindable;
using SI.Core;
using UnityEngine;
using UnityEngine.AddressableAssets;

namespace FMActionLink.FMSH {
    /// <summary>
    /// Abre a ficha de um jogador na janela do próprio jogo, a pedido do aplicativo ou do plugin.
    ///
    /// A porta local atende dois endereços:
    ///   1. <c>GET /estado</c> — responde na hora com a versão e o save aberto.
    ///   2. <c>POST /abrir-jogador?uid=&lt;n&gt;</c> — coloca o pedido numa fila e espera a thread
    ///      principal do Unity, onde <c>Passo()</c> faz a abertura.
    /// </summary>
    internal static class AbrirJogadorNoJogo {
        /// <summary>Pedidos à espera da thread principal do Unity.</summary>
        static readonly ConcurrentQueue<Pedido> fila = new();

        /// <summary>O nome interno do painel da ficha do jogador.</summary>
        const string PainelDoJogador = "PlayerReport";

        /// <summary>A chave do jogador em <c>Open(painel, "player", jogador)</c>.</summary>
        const string ParametroDoJogador = "player";

        /// <summary>O mesmo painel de <see cref="PainelDoJogador"/>, pelo GUID do Addressables —
        /// usado por <see cref="Abrir"/> quando o painel não está entre os já carregados.</summary>
        const string GuidDoPainelDoJogador = "77188c7bbd58fe54f9aa75e6d2c9a146";

        /// <summary>Espera pela thread principal — depois disso a resposta é "jogo_ocupado".</summary>
        const int EsperaPelaThreadPrincipalMs = 5000;

        /// <summary>
        /// One open request, shared by the thread that asked and the main thread: the asker waits
        /// on Feito and Passo completes it.
        /// </summary>
        sealed class Pedido {
            public uint Uid;
            /// <summary>Pedido do próprio plugin: o jogo não é trazido para a frente.</summary>
            public bool DoPlugin;
            /// <summary>
            /// Resolved by LeitorDoJogo.IndiceDaPessoa before queuing; Abrir builds the
            /// PersonReference from this, not from Uid.
            /// </summary>
            public int Indice;
            /// <summary>Em milissegundos, para ler a demora depois de atendido.</summary>
            public long Recebido;
            /// <summary>Marcado pela thread do pedido quando desistiu de esperar.</summary>
            public volatile bool Desistiu;
            /// <summary>
            /// RunContinuationsAsynchronously keeps continuations from running inline on the main
            /// thread when Passo calls TrySetResult.
            /// </summary>
            public readonly TaskCompletionSource<bool> Feito =
                new(TaskCreationOptions.RunContinuationsAsynchronously);
        }

        /// <summary>
        /// Null until Iniciar succeeds in creating it, and null again after Encerrar.
        /// </summary>
        static PortaDoJogo porta;

        /// <summary>
        /// These Win32 calls are used only by TrazerParaFrente on the non-macOS path.
        /// </summary>
        [DllImport("user32.dll")] static extern bool SetForegroundWindow(IntPtr janela);

        [DllImport("user32.dll")] static extern bool ShowWindow(IntPtr janela, int comando);

        [DllImport("user32.dll")] static extern bool IsIconic(IntPtr janela);

        [DllImport("user32.dll")]
        static extern void keybd_event(byte tecla, byte varredura, uint opcoes, UIntPtr extra);

        static string Documentos => PastaDoApp.Documentos;

        static int Pid => Environment.ProcessId;

        /// <summary>
        /// Publishes the port number and this process id through PastaDoApp so the app can find the
        /// port; if no port starts, nothing is published and the feature stays off.
        /// </summary>
        public static void Iniciar() {
            porta = new PortaDoJogo(
                Atender,
                texto => Plugin.Registro.LogWarning($"[FMSH] abrir no jogo: {texto}"));

            if (!porta.Iniciar(PortaDoJogo.PrimeiraPorta)) {
                Plugin.Registro.LogWarning(
                    "[FMSH] abrir no jogo: nenhuma porta livre entre 47615 e 47624; recurso desligado");
                return;
            }

            var conteudo = $"{{\"porta\":{porta.Porta},\"pid\":{Pid},\"versao\":\"{Plugin.Version}\",\"recursos\":[\"abrir-jogador\"]}}";
            var caminho = PastaDoApp.GravarPortaDoJogo(Documentos, conteudo);
            Plugin.Registro.LogInfo(
                $"[FMSH] abrir no jogo: porta {porta.Porta}" + (caminho == null ? " (app não instalado: porta_do_jogo.json não gravado)" : ", " + caminho));

            // Also deletes the port file at process exit, for the case where Encerrar is never
            // called; the pid is passed along with the folder.
            AppDomain.CurrentDomain.ProcessExit += (_, _) => PastaDoApp.ApagarPortaDoJogo(Documentos, Pid);
        }

        public static void Encerrar() {
            // Errors while stopping are swallowed, so the port file is still deleted afterwards.
            try { porta?.Parar(); } catch { }
            porta = null;
            PastaDoApp.ApagarPortaDoJogo(Documentos, Pid);
        }

        // ----- Thread do pedido ---------------------------------------------

        static PortaDoJogo.Resposta Atender(PedidoHttp pedido) {
            // Pedidos vindos de um navegador são recusados: nenhuma página precisa desta porta.
            if (pedido.VeioDeNavegador) return Recusa(403, "origem_recusada");

            // Matches on the (method, path) pair: a known path with another method gets 405 and
            // anything else gets 404; for example, GET /abrir-jogador falls to the third case.
            switch (pedido.Metodo, pedido.Caminho) {
                case ("GET", "/estado"): {
                    // Answers on the request thread without touching the queue; save is written as
                    // JSON null when Ler returns null.
                    var save = LeitorDoJogo.Ler();
                    return new(200, $"{{\"ok\":true,\"versao\":\"{Plugin.Version}\",\"save\":{(save is { } s ? s.IdDoSave.ToString() : "null")},\"recursos\":[\"abrir-jogador\"]}}");
                }
                case ("POST", "/abrir-jogador"):
                    return PedirAbertura(pedido);
                case (_, "/estado" or "/abrir-jogador"):
                    return Recusa(405, "metodo_errado");
                default:
                    return Recusa(404, "rota_desconhecida");
            }
        }

        /// <summary>
        /// Checks run in order and each failure returns early, so the main thread is waited on only
        /// after every check passes.
        /// </summary>
        static PortaDoJogo.Resposta PedirAbertura(PedidoHttp pedido) {
            var relogio = System.Diagnostics.Stopwatch.StartNew();

            // Missing, non-numeric or zero uids are all answered with 400 uid_invalido; "abc" and
            // "0" both land here.
            if (!pedido.Parametros.TryGetValue("uid", out var uidTxt)
                || !uint.TryParse(uidTxt, out var uid)
                || uid == 0) {
                return Recusa(400, "uid_invalido");
            }

            // "save" e "indice" são opcionais.
            long? save = pedido.Parametros.TryGetValue("save", out var saveTxt) && long.TryParse(saveTxt, out var saveLido)
                ? saveLido
                : null;
            // A save or indice that does not parse counts as absent rather than rejected;
            // indiceProposto is passed through to IndiceDaPessoa.
            int? indiceProposto = pedido.Parametros.TryGetValue("indice", out var indiceTxt) && int.TryParse(indiceTxt, out var indiceLido)
                ? indiceLido
                : null;

            if (!LeitorDoJogo.BuildConhecida)
                return Registrar(uid, "build_desconhecida", relogio);

            var lido = LeitorDoJogo.Ler();
            if (lido == null)
                return Registrar(uid, "sem_save", relogio);
            // Compared only when the app sent a save; for example, save=12 while the game has 15
            // answers outro_save, and both ids are logged.
            if (save != null && save != lido.Value.IdDoSave)
                return Registrar(uid, "outro_save", relogio, $" (app {save}, jogo {lido.Value.IdDoSave})");

            var indice = LeitorDoJogo.IndiceDaPessoa(uid, indiceProposto);
            if (indice == null)
                return Registrar(uid, "nao_encontrado", relogio);

            // Recebido is the validation time so far, so the log line in Abrir shows how long the
            // request took before queuing.
            var p = new Pedido { Uid = uid, Indice = indice.Value, Recebido = relogio.ElapsedMilliseconds };
            fila.Enqueue(p);

            // Blocks this port thread up to 5000 ms; on timeout, Desistiu makes Passo skip the
            // Pedido. A Pedido that Passo had already taken still opens, even though this side
            // answered jogo_ocupado.
            if (!p.Feito.Task.Wait(EsperaPelaThreadPrincipalMs)) {
                p.Desistiu = true;
                return Registrar(uid, "jogo_ocupado", relogio);
            }

            // Result is false both when Abrir returned false and when it threw, and both cases
            // answer falhou_no_jogo.
            return p.Feito.Task.Result ? new(200, $"{{\"ok\":true,\"indice\":{indice}}}") : Recusa(200, "falhou_no_jogo");
        }

        /// <summary>Grava a decisão no log e devolve a resposta negativa com o mesmo nome do motivo.</summary>
        static PortaDoJogo.Resposta Registrar(uint uid, string motivo, System.Diagnostics.Stopwatch relogio, string detalhe = "") {
            Plugin.Registro.LogInfo($"[FMSH] abrir no jogo: uid {uid}: {motivo}{detalhe} ({relogio.ElapsedMilliseconds} ms)");
            // These refusals use status 200 and carry the reason only in the JSON body.
            return Recusa(200, motivo);
        }

        /// <summary>
        /// Builds the {"ok":false,"motivo":...} body shared by every negative answer, with the
        /// reason inserted as given.
        /// </summary>
        static PortaDoJogo.Resposta Recusa(int codigo, string motivo) =>
            new(codigo, "{\"ok\":false,\"motivo\":\"" + motivo + "\"}");

        /// <summary>
        /// Abre o jogador escolhido pelo próprio plugin, sem passar pela porta HTTP e sem trazer
        /// o jogo para a frente. A consulta roda fora da thread principal; nela entra só o Open.
        /// </summary>
        public static void AbrirPeloPlugin(uint uid) =>
            _ = Task.Run(() => {
                // Runs the same checks as PedirAbertura except the save comparison. Nobody waits
                // on Feito, so the outcome shows only in the log.
                var relogio = System.Diagnostics.Stopwatch.StartNew();

                if (!LeitorDoJogo.BuildConhecida) { Registrar(uid, "build_desconhecida", relogio); return; }
                if (LeitorDoJogo.Ler() == null) { Registrar(uid, "sem_save", relogio); return; }
                if (LeitorDoJogo.IndiceDaPessoa(uid, null) is not { } indice) { Registrar(uid, "nao_encontrado", relogio); return; }

                // DoPlugin makes Abrir skip TrazerParaFrente.
                fila.Enqueue(new Pedido { Uid = uid, Indice = indice, Recebido = relogio.ElapsedMilliseconds, DoPlugin = true });
            });

        // ----- Thread principal do Unity ------------------------------------

        public static void Passo() {
            // Drains everything queued since the last call, so several requests can open in one
            // call, in arrival order.
            while (fila.TryDequeue(out var pedido)) {
                if (pedido.Desistiu) continue;    // quem pediu já foi embora

                // An exception counts as a failure, so a waiting thread still gets an answer
                // instead of timing out.
                var feito = false;
                try {
                    feito = Abrir(pedido);
                } catch (Exception e) {
                    Plugin.Registro.LogError($"[FMSH] abrir no jogo: uid {pedido.Uid}: {e}");
                }
                pedido.Feito.TrySetResult(feito);
            }
        }

        static bool Abrir(Pedido pedido) {
            if (!ManualSingleton<PanelManager>.Exists())
                return false;   // sem save aberto o gerenciador de painéis não existe

            // Exists() can be true while Instance is still null, so both are checked before use.
            var pmgr = ManualSingleton<PanelManager>.Instance;
            if (pmgr == null)
                return false;

            // O jogador como PersonReference do FM.UI.
            var jogador = TypedValue.Create(new PersonReference(pedido.Indice));

            // Both branches pass the same parameter name and PersonReference; only the panel
            // reference differs, and the log records which one was used.
            var aberto = PainelCarregado(pmgr);
            if (aberto != null) {
                pmgr.Open(aberto, ParametroDoJogador, jogador);
            } else {
                pmgr.Open(new AssetReferenceT<PanelID>(GuidDoPainelDoJogador), ParametroDoJogador, jogador);
            }

            // O pedido do plugin não traz o jogo para a frente.
            var foco = pedido.DoPlugin ? "do plugin" : TrazerParaFrente();

            Plugin.Registro.LogInfo($"[FMSH] abrir no jogo: uid {pedido.Uid} -> índice {pedido.Indice} ({pedido.Recebido} ms), " +
                                    $"painel {(aberto != null ? "na memória" : "pelo GUID")}, foco: {foco}");
            return true;
        }

        /// <summary>O PanelID com o nome interno do painel dentre os já carregados em
        /// PanelManager.Panels — null quando não está.</summary>
        static PanelID PainelCarregado(PanelManager gerenciador) {
            var paineis = gerenciador.Panels;
            if (paineis == null)
                return null;

            // Linear search by asset name: null entries are skipped and the first match wins.
            for (var k = 0; k < paineis.Count; k++)
                if (paineis[k] is { } id && id.name == PainelDoJogador)
                    return id;

            return null;
        }

        /// <summary>Traz a janela do jogo para a frente; no macOS, pelo auxiliar do Mac.</summary>
        static string TrazerParaFrente() {
            // On macOS the helper's returned text becomes the logged focus result.
            if (Mac.MacOS.Running) return Mac.MacOS.BringGameToFront();

            var janela = System.Diagnostics.Process.GetCurrentProcess().MainWindowHandle;
            // With no main window handle, the result is "sem janela" and no Win32 call is made.
            if (janela == IntPtr.Zero) return "sem janela";
            if (IsIconic(janela)) ShowWindow(janela, 9);    // SW_RESTORE
            if (SetForegroundWindow(janela)) return "liberado pelo app";
            // If the first attempt is refused, a synthetic key down (flags 0) and key up (flags 2)
            // is sent, then the focus call is retried; the retry's outcome is logged as "pelo Alt"
            // or "negado".
            keybd_event(0x12, 0, 0, UIntPtr.Zero);
            keybd_event(0x12, 0, 2, UIntPtr.Zero);
            return SetForegroundWindow(janela) ? "pelo Alt" : "negado";
        }
    }
}
