/*
 * Sends a player-open request to the companion app's local HTTP API. When nothing answers, it
 * finds the installed app, launches it outside the game process and polls until the app accepts a
 * request. AbrirJogador records the newest click under Trava and starts Levar on a background
 * task. Levar tries Pedir once, then launches the app and polls through PedirUltimoClique. The
 * flags abrindoApp and cliqueEsperando, shared with AbrirSemPedido, allow only one launch at a
 * time and keep any clicks made meanwhile as the latest id and action. Liberar always ends a
 * launch and replays a stored click only once the app is known to be up.
 */
using BepInEx.Configuration;
using FMActionLink.Mac;
using System;
using System.Diagnostics;
using System.IO;
using System.Net.Http;
using System.Runtime.InteropServices;
using System.Threading.Tasks;

namespace FMActionLink.FMSH
{
    /// <summary>
    /// Leva o FMSH ao jogador apontado pela API local do app; quando o app
    /// nao responde, abre o app e entrega o pedido assim que ele atender.
    /// </summary>
    internal static class AppFmsh
    {
        /// <summary>
        /// Passed to AllowSetForegroundWindow, this value grants the foreground right to any
        /// process instead of a single process id.
        /// </summary>
        private const int QualquerProcesso = -1;

        // Chave de desinstalação do FMSH em HKCU. A pasta em AppData onde o
        // instalador põe o executavel vira o endereco de reserva.
        private const string ChaveDaInstalacao =
            @"Software\Microsoft\Windows\CurrentVersion\Uninstall\{7081324C-BDD5-4E77-B3D1-05C7DEDBC360}_is1";

        /// <summary>
        /// Upper bound on polling after a launch: at most 90 rounds with a 500 ms delay each, and
        /// fewer when requests wait on the 3 s HTTP timeout.
        /// </summary>
        private const int EsperaMaximaMs = 45000;

        /// <summary>
        /// When set to an absolute URI, its port replaces the one the app publishes, and the
        /// installed app is then never launched.
        /// </summary>
        public static ConfigEntry<string> EnderecoDeTeste;

        [DllImport("user32.dll", EntryPoint = "AllowSetForegroundWindow")]
        private static extern bool AllowSetForegroundWindow(int processId);

        /// <summary>
        /// SemApp covers a missing port, a connection failure, a timeout and any error status other
        /// than 404 or 405.
        /// </summary>
        private enum Resposta
        {
            Ok,
            SemApp,

            /// <summary>
            /// O app responde, mas nao conhece a rota do pedido.
            /// </summary>
            VersaoSemRecurso
        }

        /// <summary>
        /// Shared by every request. A 3 s timeout surfaces as TaskCanceledException, which Pedir
        /// maps to SemApp and AppResponde maps to true.
        /// </summary>
        private static readonly HttpClient Http = new()
        {
            Timeout = TimeSpan.FromSeconds(3)
        };

        /// <summary>
        /// Bundle names tried in this order inside each macOS Applications folder.
        /// </summary>
        private static readonly string[] NomesDoAppNoMac = { "FM Season Hub.app", "FMSH.app" };

        // Enquanto o app esta sendo aberto, um clique novo fica guardado e é
        // entregue quando o app responder; só uma abertura corre por vez.

        private static bool abrindoApp;
        /// <summary>
        /// Overwritten by every AbrirJogador call and read under Trava by PedirUltimoClique and
        /// Liberar, so only the newest click is ever delivered.
        /// </summary>
        private static string idMaisRecente;
        private static string acaoMaisRecente;
        /// <summary>
        /// Set when a click arrives during a launch; cleared when a request takes it or when the
        /// launch ends.
        /// </summary>
        private static bool cliqueEsperando;
        private static readonly object Trava = new();

        /// <summary>
        /// Returns at once. Example: clicks A then B during a launch leave idMaisRecente at B with
        /// cliqueEsperando true, so only B reaches the app.
        /// </summary>
        public static void AbrirJogador(string id, string acao)
        {
            // Called before any request, so the app may take the foreground whether it is already
            // open or just launched.
            LiberarFoco();

            lock (Trava)
            {
                idMaisRecente = id;
                acaoMaisRecente = acao;

                // The running launch will deliver this click later, so no second task is started.
                if (abrindoApp)
                {
                    cliqueEsperando = true;
                    return;
                }
            }

            // id and acao captured here belong to this click, but after a launch the newest stored
            // click is what gets sent.
            Task.Run(async () =>
            {
                try { await Levar(id, acao); }
                catch (Exception e) { Plugin.Registro.LogWarning($"[FMSH] nao consegui levar ao app: {e.Message}"); }
            });
        }

        /// <summary>
        /// Launches only on SemApp. VersaoSemRecurso stops at once, because a running app without
        /// the route would not be helped by a launch.
        /// </summary>
        private static async Task Levar(string id, string acao)
        {
            var resposta = await Pedir(id, acao);

            if (resposta == Resposta.Ok)
            {
                Plugin.Registro.LogInfo("[FMSH] pedido entregue ao app aberto");
                return;
            }

            if (resposta == Resposta.VersaoSemRecurso)
            {
                Plugin.Registro.LogWarning("[FMSH] o FMSH aberto e de uma versao sem este botao: atualize o app");
                return;
            }

            // Null when a test address is configured or no installation is found; the click is
            // then dropped with only a log line.
            var exe = CaminhoDoApp();
            if (exe == null)
                return;

            // Se outra abertura ja esta em curso, este clique fica guardado
            // para ela.

            lock (Trava)
            {
                // Rechecked here because another task may have started a launch while Pedir was
                // awaiting.
                if (abrindoApp)
                {
                    cliqueEsperando = true;
                    return;
                }
                // From here on the finally block must run, so that abrindoApp is always reset.
                abrindoApp = true;
            }

            // True only when a request was accepted; Liberar needs it before replaying a click
            // stored during the last request.
            var appDePe = false;
            try
            {
                Plugin.Registro.LogInfo($"[FMSH] app fechado: abrindo {exe}");
                AbrirForaDoJogo(exe);

                var relogio = Stopwatch.StartNew();
                while (relogio.ElapsedMilliseconds < EsperaMaximaMs)
                {
                    await Task.Delay(500);

                    // O ultimo clique, e nao o deste: um clique feito durante
                    // esta espera passa a ser o da vez.
                    var agora = await PedirUltimoClique();
                    // Ok means the freshly launched app took the newest click; SemApp just means
                    // it is still starting, so polling continues.
                    if (agora == Resposta.Ok)
                    {
                        appDePe = true;
                        Plugin.Registro.LogInfo($"[FMSH] app aberto em {relogio.ElapsedMilliseconds / 1000.0:0.0} s; pedido entregue");
                        return;
                    }

                    if (agora == Resposta.VersaoSemRecurso)
                    {
                        Plugin.Registro.LogWarning("[FMSH] o FMSH instalado e de uma versao sem este botao: atualize o app");
                        return;
                    }
                }

                Plugin.Registro.LogWarning($"[FMSH] o app nao respondeu a tempo");
            }
            finally
            {
                // Runs on every exit, including the version and timeout paths, where appDePe stays
                // false and any stored click is dropped.
                Liberar(appDePe);
            }
        }

        // Pede sempre o clique mais recente; se outro clique chegou enquanto o
        // pedido corria e o app aceitou, pede de novo com o novo clique.
        private static async Task<Resposta> PedirUltimoClique()
        {
            // Loops while clicks keep arriving. If B comes in while A's request is in flight and A
            // is accepted, B is sent next; a failed answer returns at once.
            while (true)
            {
                string id, acao;

                lock (Trava)
                {
                    id = idMaisRecente;
                    acao = acaoMaisRecente;
                    // Cleared before sending, so only clicks arriving during this request cause
                    // another round.
                    cliqueEsperando = false;
                }

                Resposta resultado = await Pedir(id, acao);

                lock (Trava)
                {
                    if (resultado != Resposta.Ok || !cliqueEsperando)
                        return resultado;
                }
            }
        }

        private static void Liberar(bool appDePe)
        {
            string id, acao;

            lock (Trava)
            {
                // Antes de soltar, para que um clique que chegue junto já
                // abra um app novo em vez de esperar um que não virá.
                abrindoApp = false;

                // A stored click is replayed only when the app answered; after a timeout it is
                // discarded instead of starting another launch loop.
                var entregar = appDePe && cliqueEsperando;
                cliqueEsperando = false;

                if (!entregar)
                    return;

                id = idMaisRecente;
                acao = acaoMaisRecente;
            }

            // Called outside the lock, because AbrirJogador takes Trava itself. With abrindoApp
            // now false, it starts a fresh Levar that reaches the running app directly.
            AbrirJogador(id, acao);
        }

        private static async Task<Resposta> Pedir(string id, string acao)
        {
            var porta = LerPorta();
            if (porta == null)
                return Resposta.SemApp;

            try
            {
                // Posts with no body to loopback, with uid and acao as query values.
                using var resp = await Http.PostAsync($"http://127.0.0.1:{porta}/api/jogo/abrir-jogador?uid={id}&acao={acao}", null);

                // Any 2xx status is success. 404 or 405 becomes VersaoSemRecurso, and any other
                // status is treated like no app, which leads Levar to launch.
                if (resp.IsSuccessStatusCode)
                    return Resposta.Ok;

                // 404 ou 405: o app não conhece a rota.
                return resp.StatusCode is System.Net.HttpStatusCode.NotFound or
                                          System.Net.HttpStatusCode.MethodNotAllowed
                    ? Resposta.VersaoSemRecurso
                    : Resposta.SemApp;
            }
            catch (HttpRequestException)
            {
                return Resposta.SemApp;
            }
            catch (TaskCanceledException)
            {
                return Resposta.SemApp;
            }
        }

        // Abre o app sem pedido de jogador, para o vigia.
        public static void AbrirSemPedido()
        {
            // Lets the launched app take the foreground just as a player request would.
            LiberarFoco();

            // Liveness is checked with AppResponde rather than Pedir, so an app lacking the route
            // still counts as already open.
            Task.Run(async () =>
            {
                try
                {
                    if (await AppResponde())
                    {
                        Plugin.Registro.LogInfo("[FMSH] vigia: o app ja esta aberto");
                        return;
                    }

                    // Uma abertura por pedido ja em curso leva este junto.
                    lock (Trava)
                    {
                        // A launch already in progress covers this call; nothing is recorded,
                        // because this call carries no click.
                        if (abrindoApp)
                            return;

                        abrindoApp = true;
                        // Clears any leftover flag, so only clicks made during this launch get
                        // replayed.
                        cliqueEsperando = false;
                    }

                    var appDePe = false;
                    try
                    {
                        var exe = CaminhoDoApp();
                        // This return sits inside the try, so Liberar still resets abrindoApp.
                        if (exe == null)
                            return;

                        Plugin.Registro.LogInfo($"[FMSH] vigia: abrindo {exe}");
                        AbrirForaDoJogo(exe);

                        var relogio = Stopwatch.StartNew();
                        while (relogio.ElapsedMilliseconds < EsperaMaximaMs)
                        {
                            await Task.Delay(500);

                            // Any answer ends the wait. A click stored meanwhile is then sent
                            // through PedirUltimoClique.
                            if (await AppResponde())
                            {
                                appDePe = true;
                                bool guardado;
                                lock (Trava) guardado = cliqueEsperando;
                                if (guardado && await PedirUltimoClique() != Resposta.Ok)
                                {
                                    Plugin.Registro.LogWarning("[FMSH] vigia: o app abriu, mas nao recebeu o clique em Player Profile");
                                }

                                break;
                            }
                        }
                        // After 45 s without an answer the loop simply ends, and Liberar
                        // drops any stored click.
                    }
                    finally
                    {
                        Liberar(appDePe);
                    }
                }
                catch (Exception e)
                {
                    Plugin.Registro.LogWarning($"[FMSH] vigia: nao consegui abrir o app: {e.Message}");
                }
            });
        }

        private static async Task<bool> AppResponde()
        {
            var porta = LerPorta();
            if (porta == null)
                return false;

            // Só importa se responde.
            try
            {
                // Any HTTP answer, whatever its status, returns true; a timed-out request also
                // returns true, while a connection failure returns false.
                using var resp = await Http.GetAsync($"http://127.0.0.1:{porta}/api/status");
                return true;
            }
            catch (HttpRequestException)
            {
                return false;
            }
            catch (TaskCanceledException)
            {
                return true;
            }
        }

        /// <summary>
        /// A null from both sources means there is no app to ask, which every caller treats as a
        /// closed app.
        /// </summary>
        internal static int? LerPorta()
        {
            // Um endereco de teste na configuracao do BepInEx vence a porta
            // publicada pelo app.
            var local = PortaDeTeste();
            if (local != null)
                return local;

            return PastaDoApp.LerPorta(PastaDoApp.Documentos);
        }

        private static int? PortaDeTeste()
        {
            // An unset, empty or whitespace-only value yields null.
            var texto = EnderecoDeTeste?.Value?.Trim();
            if (string.IsNullOrEmpty(texto))
                return null;

            if (!Uri.TryCreate(texto, UriKind.Absolute, out var endereco))
                return null;

            return endereco.Port > 0 ? endereco.Port : null;
        }

        // Com endereco de teste, o FMSH instalado nao e aberto. Sem ele, o
        // caminho vem da desinstalação em HKCU, com a pasta fixa em
        // AppData\Local de reserva.
        private static string CaminhoDoApp()
        {
            // The test app did not answer. The installed app would publish a port that LerPorta
            // ignores while the test address is set, so nothing is launched.
            if (PortaDeTeste() != null)
            {
                Plugin.Registro.LogWarning($"[FMSH] o app de teste ({EnderecoDeTeste.Value}) nao responde: o FMSH instalado nao e aberto");
                return null;
            }

            var app = ProcurarApp();
            if (app == null)
                Plugin.Registro.LogWarning("[FMSH] FMSH nao esta instalado");

            return app;
        }

        private static string ProcurarApp()
        {
            // On macOS the first existing bundle directory wins, the system Applications folder
            // before the user's, and the registry is never read.
            if (MacOS.Running)
            {
                foreach (var pasta in new[] { "/Applications",
                                              MacOS.ExpandHome("~/Applications") })
                {
                    foreach (var nome in NomesDoAppNoMac)
                    {
                        var bundle = Path.Combine(pasta, nome);
                        if (Directory.Exists(bundle))
                            return bundle;
                    }
                }

                return null;
            }

            try
            {
                // InstallLocation must be a string and must contain FMSH.exe; otherwise the
                // fallback path is checked.
                using var chave = Microsoft.Win32.Registry.CurrentUser.OpenSubKey(ChaveDaInstalacao);
                if (chave?.GetValue("InstallLocation") is string pasta)
                {
                    var exe = Path.Combine(pasta, "FMSH.exe");
                    if (File.Exists(exe))
                        return exe;
                }
            }
            catch
            {
                // Sem acesso ao registro cai no caminho de reserva.
            }

            // Fallback under LocalApplicationData, used when the registry gives no usable path.
            var caminho = Path.Combine(
                Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData),
                "Programs", "FM Season Hub", "FMSH.exe");

            return File.Exists(caminho) ? caminho : null;
        }

        // Abre o app fora do processo do jogo: pelo explorer no Windows e
        // pelo open no macOS.
        private static void AbrirForaDoJogo(string exe)
        {
            if (MacOS.Running)
            {
                MacOS.Open(exe, null);
                return;
            }

            // The game process runs explorer.exe with the quoted path, so the exe is started
            // through it and paths with spaces survive.
            Process.Start(new ProcessStartInfo("explorer.exe", $"\"{exe}\"") { UseShellExecute = false });
        }

        // Deixa o app aberto trazer a propria janela para a frente.
        private static void LiberarFoco()
        {
            // AllowSetForegroundWindow is a Windows call, so macOS skips it.
            if (!MacOS.Running)
                AllowSetForegroundWindow(QualquerProcesso);
        }
    }
}
