/*
 * Stand-in for the companion desktop app, which cannot run here. It serves on loopback only the
 * HTTP routes the plugin calls and does their real work: it publishes its port as porta_do_app in
 * the shared Documents folder (removed on exit), connects to the game through the game's own port
 * file and GET /estado, reports that connection on /api/status, prints the player-open requests it
 * would show, starts headless Chromium for the in-game page and serves that page. Run it with
 * `dotnet run --project stubs/CompanionApp -- --port 47600`; it stops on Ctrl+C, SIGTERM or when
 * a stdin pipe is closed, and then kills Chromium and deletes the port file.
 */
using System.Diagnostics;
using System.Net;
using System.Runtime.InteropServices;
using System.Text;
using System.Text.Json;

internal static class Program
{
    /// A mesma pasta que o plugin usa (PastaDoApp.Documentos fora do macOS). No Linux a chamada
    /// dá $HOME/Documents só se ela existir (senão ""), por isso o app a cria.
    private static readonly string PastaDoHub = Path.Combine(
        Environment.GetFolderPath(Environment.SpecialFolder.MyDocuments, Environment.SpecialFolderOption.Create), "FM Season Hub");

    private static readonly HttpClient Http = new() { Timeout = TimeSpan.FromSeconds(5) };
    private static readonly object Trava = new();

    // Conexão com o jogo: vale depois de um conectar bem-sucedido.
    private static bool conectado;
    private static long idDoSave;
    private static int conectando;

    // O Chromium, aberto uma vez no primeiro pedido de navegador.
    private static readonly SemaphoreSlim abrindoNavegador = new(1);
    private static Process chromium;
    private static string pastaDoChromium;
    private static int portaDoChromium;

    private static int porta = 47600;

    private static int Main(string[] args)
    {
        for (var i = 0; i + 1 < args.Length; i++)
            if (args[i] == "--port") porta = int.Parse(args[i + 1]);

        var escuta = new HttpListener();
        escuta.Prefixes.Add($"http://127.0.0.1:{porta}/");
        try { escuta.Start(); }
        catch (HttpListenerException e)
        {
            Console.Error.WriteLine($"app: porta {porta} indisponivel ({e.Message})");
            return 1;
        }

        using var sair = new CancellationTokenSource();
        Console.CancelKeyPress += (_, e) => { e.Cancel = true; sair.Cancel(); };
        using var termo = PosixSignalRegistration.Create(PosixSignal.SIGTERM, c => { c.Cancel = true; sair.Cancel(); });
        // Só um pipe fechado encerra: lançado pelo explorer.exe, o stdin é /dev/null.
        if (File.ResolveLinkTarget("/proc/self/fd/0", false)?.Name.StartsWith("pipe:") == true)
            _ = Task.Run(() => { while (Console.In.Read() >= 0) { } sair.Cancel(); });

        Directory.CreateDirectory(PastaDoHub);
        var arquivoDaPorta = Path.Combine(PastaDoHub, "porta_do_app");
        File.WriteAllText(arquivoDaPorta, porta.ToString());
        Console.WriteLine($"app: ouvindo em http://127.0.0.1:{porta}/ (pid {Environment.ProcessId}); porta em {arquivoDaPorta}");

        _ = Task.Run(async () =>
        {
            while (true)
            {
                HttpListenerContext contexto;
                try { contexto = await escuta.GetContextAsync(); }
                catch (Exception) { return; }   // escuta parada
                _ = Task.Run(() => Atender(contexto));
            }
        });

        try { Task.Delay(Timeout.Infinite, sair.Token).Wait(); } catch (AggregateException) { }

        Console.WriteLine("app: encerrando");
        escuta.Stop();
        FecharChromium();
        // Só apaga a porta se ainda for a deste app.
        try { if (File.ReadAllText(arquivoDaPorta).Trim() == porta.ToString()) File.Delete(arquivoDaPorta); } catch (IOException) { }
        return 0;
    }

    private static async Task Atender(HttpListenerContext contexto)
    {
        var pedido = contexto.Request;
        var caminho = pedido.Url!.AbsolutePath;
        int codigo = 200;
        string corpo, tipo = "application/json; charset=utf-8";
        try
        {
            switch (pedido.HttpMethod, caminho)
            {
                case ("GET", "/api/status"):
                    corpo = await Status();
                    break;
                case ("POST", "/api/jogo/conectar"):
                    corpo = await Conectar();
                    break;
                case ("POST", "/api/jogo/abrir-jogador"):
                    var uid = pedido.QueryString["uid"];
                    if (string.IsNullOrEmpty(uid))
                    {
                        (codigo, corpo) = (400, "{\"ok\":false,\"motivo\":\"sem_uid\"}");
                        break;
                    }
                    Console.WriteLine($"app: abrir jogador uid={uid} acao={pedido.QueryString["acao"]}");
                    corpo = "{\"ok\":true}";
                    break;
                case ("POST", "/api/jogo/navegador"):
                    corpo = await Navegador();
                    break;
                case ("GET", "/janela/dados"):
                    corpo = Pagina(pedido.QueryString["uid"], pedido.QueryString["modo"],
                                   pedido.QueryString["skin"], pedido.QueryString["cores"]);
                    tipo = "text/html; charset=utf-8";
                    break;
                case (_, "/api/status" or "/api/jogo/conectar" or "/api/jogo/abrir-jogador" or "/api/jogo/navegador" or "/janela/dados"):
                    (codigo, corpo) = (405, "{\"ok\":false,\"motivo\":\"metodo_errado\"}");
                    break;
                default:
                    (codigo, corpo) = (404, "{\"ok\":false,\"motivo\":\"rota_desconhecida\"}");
                    break;
            }
        }
        catch (Exception e)
        {
            (codigo, corpo) = (500, JsonSerializer.Serialize(new { ok = false, motivo = e.Message }));
        }

        try
        {
            var bytes = Encoding.UTF8.GetBytes(corpo);
            contexto.Response.StatusCode = codigo;
            contexto.Response.ContentType = tipo;
            contexto.Response.ContentLength64 = bytes.Length;
            await contexto.Response.OutputStream.WriteAsync(bytes);
            contexto.Response.Close();
        }
        catch (Exception) { }   // o cliente desistiu
    }

    /// O save que o jogo tem aberto agora, pelo GET /estado na porta de porta_do_jogo.json.
    /// Null quando o jogo não responde; save null quando responde sem save aberto.
    private static async Task<(bool respondeu, long? save)> SaveDoJogo()
    {
        try
        {
            using var arquivo = JsonDocument.Parse(File.ReadAllText(Path.Combine(PastaDoHub, "porta_do_jogo.json")));
            var portaDoJogo = arquivo.RootElement.GetProperty("porta").GetInt32();
            using var estado = JsonDocument.Parse(await Http.GetStringAsync($"http://127.0.0.1:{portaDoJogo}/estado"));
            return (true, estado.RootElement.TryGetProperty("save", out var save) && save.ValueKind == JsonValueKind.Number && save.TryGetInt64(out var id) ? id : null);
        }
        catch (Exception) { return (false, null); }
    }

    private static async Task<string> Status()
    {
        bool conectadoAgora;
        long id;
        lock (Trava) { conectadoAgora = conectado; id = idDoSave; }
        if (!conectadoAgora)
            return "{\"connected\":false,\"savegame_id\":null,\"save_changed\":false}";

        var (respondeu, save) = await SaveDoJogo();
        if (!respondeu)
        {
            // O jogo sumiu: a conexão acabou.
            lock (Trava) conectado = false;
            return "{\"connected\":false,\"savegame_id\":null,\"save_changed\":false}";
        }
        return $"{{\"connected\":true,\"savegame_id\":{id},\"save_changed\":{(save != id ? "true" : "false")}}}";
    }

    private static async Task<string> Conectar()
    {
        if (Interlocked.Exchange(ref conectando, 1) == 1)
            return "{\"ocupado\":true}";
        try
        {
            var (respondeu, save) = await SaveDoJogo();
            if (!respondeu)
                return "{\"ok\":false,\"motivo\":\"jogo_nao_responde\"}";
            if (save is not { } novo)
                return "{\"ok\":false,\"motivo\":\"jogo_sem_save\"}";
            lock (Trava)
            {
                if (conectado && idDoSave == novo)
                    return "{\"ok\":true,\"ja_conectado\":true}";
                conectado = true;
                idDoSave = novo;
            }
            Console.WriteLine($"app: conectado ao save {novo}");
            return "{\"ok\":true}";
        }
        finally { Volatile.Write(ref conectando, 0); }
    }

    /// Abre (uma vez) o Chromium sem janela e uma página nova nele; devolve o WebSocket do depurador dela.
    private static async Task<string> Navegador()
    {
        await abrindoNavegador.WaitAsync();
        try
        {
            if (chromium == null || chromium.HasExited)
            {
                FecharChromium();
                pastaDoChromium = Directory.CreateTempSubdirectory("chromium-app-").FullName;
                var inicio = new ProcessStartInfo("chromium")
                {
                    RedirectStandardOutput = true,
                    RedirectStandardError = true,
                };
                foreach (var arg in new[] { "--headless", "--no-sandbox", "--disable-gpu", "--disable-quic", "--no-first-run",
                             "--disable-background-networking", "--disable-component-update", "--disable-sync",
                             "--remote-debugging-address=127.0.0.1", "--remote-debugging-port=0",
                             "--user-data-dir=" + pastaDoChromium, "about:blank" })
                    inicio.ArgumentList.Add(arg);
                try { chromium = Process.Start(inicio)!; }
                catch (System.ComponentModel.Win32Exception e)
                {
                    chromium = null;
                    return JsonSerializer.Serialize(new { ok = false, motivo = "chromium ausente: " + e.Message });
                }
                // A saída do Chromium é descartada, para não encher o pipe.
                chromium.OutputDataReceived += (_, _) => { };
                chromium.ErrorDataReceived += (_, _) => { };
                chromium.BeginOutputReadLine();
                chromium.BeginErrorReadLine();

                // A porta escolhida pelo Chromium chega na primeira linha de DevToolsActivePort.
                var arquivo = Path.Combine(pastaDoChromium, "DevToolsActivePort");
                var relogio = Stopwatch.StartNew();
                portaDoChromium = 0;
                while (portaDoChromium == 0)
                {
                    if (chromium.HasExited || relogio.ElapsedMilliseconds > 8000)
                        return JsonSerializer.Serialize(new { ok = false, motivo = "o chromium nao abriu a porta de depuracao" });
                    await Task.Delay(100);
                    try { int.TryParse(File.ReadLines(arquivo).FirstOrDefault(), out portaDoChromium); }
                    catch (IOException) { }
                }
                Console.WriteLine($"app: chromium (pid {chromium.Id}) depurando na porta {portaDoChromium}");
            }

            using var resposta = await Http.SendAsync(new HttpRequestMessage(HttpMethod.Put, $"http://127.0.0.1:{portaDoChromium}/json/new?about:blank"));
            using var alvo = JsonDocument.Parse(await resposta.EnsureSuccessStatusCode().Content.ReadAsStringAsync());
            var ws = alvo.RootElement.GetProperty("webSocketDebuggerUrl").GetString();
            return JsonSerializer.Serialize(new { ok = true, ws });
        }
        finally { abrindoNavegador.Release(); }
    }

    private static void FecharChromium()
    {
        try { if (chromium is { HasExited: false }) { chromium.Kill(entireProcessTree: true); chromium.WaitForExit(5000); } }
        catch (Exception) { }
        chromium = null;
        try { if (pastaDoChromium != null) Directory.Delete(pastaDoChromium, recursive: true); }
        catch (Exception) { }
        pastaDoChromium = null;
    }

    /// A página do jogador que o plugin mostra no jogo, com os ganchos que NavegadorDoJogo usa.
    private static string Pagina(string uid, string modo, string skin, string cores)
    {
        Func<string, string> html = WebUtility.HtmlEncode;
        var fundo = cores == "fundo" ? "background:#0a101e;color:#e6e9ef" : "background:#fff;color:#000";
        return $$"""
            <!doctype html>
            <html><head><meta charset="utf-8"><title>Jogador</title>
            <style>body{font-family:sans-serif;margin:24px;{{fundo}}} a{color:inherit}</style></head>
            <body>
            <h1>Jogador <span id="uid">{{html(uid ?? "(nenhum)")}}</span></h1>
            <p>Skin: {{html(skin ?? "(padrao)")}} &middot; modo: {{html(modo ?? "")}}</p>
            <p><a id="abrir" href="#">Abrir no jogo</a></p>
            <script>
            let uid = {{JsonSerializer.Serialize(uid)}};
            // O plugin troca o jogador sem recarregar a pagina.
            window.fmshJogador = function (novo) { uid = String(novo); document.getElementById('uid').textContent = uid; };
            const link = document.getElementById('abrir');
            link.onclick = function (e) { e.preventDefault(); if (uid && window.fmshAbrirNoJogo) window.fmshAbrirNoJogo(String(uid)); };
            link.onmouseenter = function () { if (window.fmshCursor) window.fmshCursor('mao'); };
            link.onmouseleave = function () { if (window.fmshCursor) window.fmshCursor('seta'); };
            </script>
            </body></html>
            """;
    }
}
