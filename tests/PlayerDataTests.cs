/*
 * Tests the in-game player data panel: PlayerDataNoJogo asks the app to open a page in a browser
 * and streams that page's screencast frames into a panel over the profile body. It also forwards
 * mouse input to the page and saves its state to a file. NavegadorDoJogo, DecodificadorDeQuadros
 * and the private helpers for the skin setting, the page address, the state file and the retry
 * delay are tested too. The Navegador fake plays both sides: the app endpoint that returns a
 * DevTools WebSocket address, and the debugger behind it, which records every command it receives.
 * The constructor points Paths.ConfigPath at a temp folder and copies Plugin.Registro events into
 * log; Dispose clears the static settings.
 */
using System.Collections.Concurrent;
using System.Net;
using System.Net.Sockets;
using System.Net.WebSockets;
using System.Reflection;
using System.Text;
using System.Text.Json;
using BepInEx;
using BepInEx.Configuration;
using BepInEx.Logging;
using FMActionLink.FMSH;
using GameStandIns;
using UnityEngine;
using UnityEngine.InputSystem;
using UnityEngine.UIElements;

namespace PluginTests;

[Collection("Plugin")]
public class PlayerDataTests : IDisposable
{
    /// <summary>Um JPEG cinza de 8x8.</summary>
    const string Jpeg = "/9j/2wBDAAEBAQEBAQEBAQEBAQEBAQEBAQEBAQEBAQEBAQEBAQEBAQEBAQEBAQEBAQEBAQEBAQEBAQEBAQEBAQEBAQEBAQH/wAALCAAIAAgBAREA/8QAFAABAAAAAAAAAAAAAAAAAAAAAP/EABQQAQAAAAAAAAAAAAAAAAAAAAD/2gAIAQEAAD8AP//Z";

    readonly string pasta = Directory.CreateTempSubdirectory("player-data-").FullName;
    /// <summary>
    /// A concurrent queue, so log lines raised while the browser connection runs can be stored
    /// while the test thread reads them.
    /// </summary>
    readonly ConcurrentQueue<string> log = new();

    public PlayerDataTests()
    {
        Host.Reset();
        // The state file lands in this folder, where the first test reads it after closing the
        // panel.
        Paths.ConfigPath = pasta;
        Plugin.Registro = new ManualLogSource("teste");
        Plugin.Registro.LogEvent += (_, e) => log.Enqueue(e.Data.ToString());
    }

    public void Dispose()
    {
        (AppFmsh.EnderecoDeTeste, PlayerDataNoJogo.SkinNoCfg, PlayerDataNoJogo.SoFundo) = (null, null, null);
        // Deleting recursively removes the config and state files that the tests wrote.
        Directory.Delete(pasta, true);
    }

    /// <summary>O app (POST /api/jogo/navegador) e o depurador do navegador, que responde e empurra os eventos dados.</summary>
    sealed class Navegador : IDisposable
    {
        readonly HttpListener http;
        public readonly int Porta;
        /// <summary>
        /// Each command keeps its params and its arrival time in milliseconds; the screencast test
        /// uses those times to measure how far apart the acks are.
        /// </summary>
        public readonly ConcurrentQueue<(string Metodo, JsonElement Params, long Ms)> Pedidos = new();
        /// <summary>
        /// Given a command's method name, returns the extra messages to push after the reply; by
        /// default none.
        /// </summary>
        public Func<string, IEnumerable<string>> Eventos = _ => [];

        public Navegador()
        {
            http = PluginHost.Ouvir(Atender, out Porta);
        }

        async Task Atender(HttpListenerContext c)
        {
            // WebSocket requests go to the fake debugger. Of the rest, only POST
            // /api/jogo/navegador gets 200, with a ws address on this same port.
            if (c.Request.IsWebSocketRequest) { await Depurar((await c.AcceptWebSocketAsync(null)).WebSocket); return; }
            var ok = c.Request.HttpMethod == "POST" && c.Request.Url!.AbsolutePath == "/api/jogo/navegador";
            c.Response.StatusCode = ok ? 200 : 404;
            await c.Response.OutputStream.WriteAsync(Encoding.UTF8.GetBytes(ok ? $"{{\"ok\":true,\"ws\":\"ws://127.0.0.1:{Porta}/devtools/page/1\"}}" : ""));
            c.Response.Close();
        }

        async Task Depurar(WebSocket ws)
        {
            // Each message is parsed from a single ReceiveAsync into this 64 KiB buffer.
            var buffer = new byte[1 << 16];
            try
            {
                while (true)
                {
                    var r = await ws.ReceiveAsync(buffer, default);
                    if (r.MessageType == WebSocketMessageType.Close) return;
                    using var doc = JsonDocument.Parse(buffer.AsMemory(0, r.Count));
                    var metodo = doc.RootElement.GetProperty("method").GetString()!;
                    // Clone copies params out of the JsonDocument, which the using disposes at the
                    // end of each iteration.
                    Pedidos.Enqueue((metodo, doc.RootElement.GetProperty("params").Clone(), Environment.TickCount64));
                    // The empty result with the command's id is prepended, so the reply always
                    // goes out before any pushed events.
                    foreach (var m in Eventos(metodo).Prepend($"{{\"id\":{doc.RootElement.GetProperty("id")},\"result\":{{}}}}"))
                        await ws.SendAsync(Encoding.UTF8.GetBytes(m), WebSocketMessageType.Text, true, default);
                }
            }
            catch (WebSocketException) { }
        }

        public JsonElement[] De(string m) => Pedidos.Where(p => p.Metodo == m).Select(p => p.Params).ToArray();

        public void Dispose() => http.Close();
    }

    /// <summary>
    /// The frame's number goes in sessionId, and the plugin returns that value in its
    /// screencastFrameAck, so the tests can tell which frames were acked.
    /// </summary>
    static string Quadro(string data, int sessao) =>
        $"{{\"method\":\"Page.screencastFrame\",\"params\":{{\"data\":\"{data}\",\"metadata\":{{\"offsetTop\":0,\"sessionId\":99}},\"sessionId\":{sessao}}}}}";

    /// <summary>
    /// A component whose Update runs PlayerDataNoJogo.Passo, once for each frame Host runs.
    /// </summary>
    sealed class Vigia { void Update() => PlayerDataNoJogo.Passo(); }

    static VisualElement Caixa(VisualElement pai, string nome, float x, float y, float w, float h)
    {
        var el = new VisualElement { name = nome };
        pai.hierarchy.Add(el);
        Host.Place(el, new Rect(x, y, w, h));
        return el;
    }

    static void Esperar(Func<bool> condicao)
    {
        // Host.Run stops once the condition holds; the Assert then fails the test if ten tries
        // were not enough.
        Host.Run(10, condicao);
        Assert.True(condicao());
    }

    [Fact]
    public void AbaLigadaPoeAPaginaDoJogadorNoCorpoDoPerfil()
    {
        // The fake replies to startScreencast with a single 8x8 frame.
        using var navegador = new Navegador { Eventos = m => m == "Page.startScreencast" ? [Quadro(Jpeg, 1)] : [] };
        var cfg = new ConfigFile(Path.Combine(pasta, "teste.cfg"), false);
        AppFmsh.EnderecoDeTeste = cfg.Bind("App", "TestAddress", $"http://127.0.0.1:{navegador.Porta}", "");
        PlayerDataNoJogo.SkinNoCfg = cfg.Bind("Player Data", "Skin", "auto", "");
        // O perfil: o cabeçalho sobre o corpo, com a caixa de Ações e as abas na linha de baixo.
        var corpo = Caixa(Host.Document.rootVisualElement, "perfil", 0, 0, 1920, 1080);
        var cabecalho = Caixa(corpo, "ReportHeader", 0, 0, 1920, 200);
        var caixa = Caixa(cabecalho, "FrameActions", 1600, 110, 200, 40);
        var acoes = Caixa(caixa, "acoes", 1600, 110, 200, 40);
        acoes.hierarchy.Add(new Label("Actions"));
        var botao = Caixa(Caixa(Caixa(cabecalho, "TabButtons", 300, 160, 400, 40), "aba", 300, 160, 100, 40), "botao", 300, 160, 100, 40);
        // This class marks the active tab.
        botao.AddToClassList("navigation-tab-default-default--active-true");
        botao.hierarchy.Add(new Label("Aba"));
        var conteudo = Caixa(corpo, "conteudo", 0, 200, 1920, 880);
        Host.AddComponent(new Vigia());
        try
        {
            // The uid is given as a function, so the page address is built from it when the screen
            // opens.
            PlayerDataNoJogo.NovaTela(caixa, acoes, () => "12345");
            Esperar(() => navegador.De("Page.navigate").Length > 0);
            Assert.Contains("/janela/dados?uid=12345&modo=jogo", navegador.De("Page.navigate")[0].GetProperty("url").GetString());
            var tamanho = navegador.De("Emulation.setDeviceMetricsOverride").Last();
            // The page is sized to the body below the header: 1920 wide by 1080 - 200 = 880 high.
            Assert.Equal((1920, 880), (tamanho.GetProperty("width").GetInt32(), tamanho.GetProperty("height").GetInt32()));

            // The plugin adds its own tab to the header under this name; clicking it opens the
            // panel.
            Host.MouseTo(cabecalho.Query("fmsh-aba-player-data").First().worldBound.center);
            Host.MouseDown();
            Host.Frame();
            Host.MouseUp();
            Esperar(() => log.Any(l => l.Contains("1o quadro 8x8")));
            var painel = corpo.Query("fmsh-player-data").First();
            Assert.Equal(8, painel.style.backgroundImage.value.texture.width);
            // The panel covers exactly the content area, and the content beneath it is hidden.
            Assert.Equal(new Rect(0, 200, 1920, 880), painel.worldBound);
            Assert.Equal(Visibility.Hidden, conteudo.resolvedStyle.visibility);
            Assert.NotEmpty(navegador.De("Page.screencastFrameAck"));

            // O mouse sobre o painel chega à página em pixels dela.
            Host.MouseTo(new Vector2(960, 640));
            // The panel starts at y = 200 and shows the page at the same size, so the screen point
            // (960, 640) becomes (960, 440) on the page.
            Esperar(() => navegador.De("Input.dispatchMouseEvent").Any(e => e.GetProperty("x").GetInt32() == 960 && e.GetProperty("y").GetInt32() == 440));

            Host.Key(Key.Escape);
            Host.Frame();
            // Escape removes the panel from the tree, so its panel is null, and the content is
            // visible again.
            Assert.Null(painel.panel);
            Assert.Equal(Visibility.Visible, conteudo.resolvedStyle.visibility);
            Assert.False(PlayerDataNoJogo.Ativa);
        }
        finally
        {
            // Encerrar runs even when an assertion fails, so no connection or static state is left
            // for the next test.
            PlayerDataNoJogo.Encerrar();
        }
        var estado = File.ReadAllText(Path.Combine(pasta, "fm.actionlink.fmsh.player-data.txt"));
        // On closing, the state file keeps the last uid and the panel's area as "WxH" lines.
        Assert.Contains("uid=12345\n", estado);
        Assert.Contains("area=1920x880\n", estado);
    }

    [Fact]
    public async Task NavegadorLeQuadrosComESemEscapesEConfirmaNoMaximo30PorSegundo()
    {
        using var par = new Navegador();
        // O terceiro quadro traz o base64 com "\/", que só o caminho lento lê.
        par.Eventos = m => m == "Page.startScreencast"
            ? Enumerable.Range(1, 6).Select(n => Quadro(n == 3 ? Jpeg.Replace("/", "\\/") : Jpeg, n))
            : [];
        using var navegador = await NavegadorDoJogo.Conectar(par.Porta);
        navegador.Transmitir(true, "teste");
        // Tamanho sets the screencast size; the startScreencast command must carry maxWidth 320.
        navegador.Tamanho(320, 200);
        Assert.True(SpinWait.SpinUntil(() => par.De("Page.screencastFrameAck").Length == 6, 5000));
        Assert.Equal(320, par.De("Page.startScreencast").Single().GetProperty("maxWidth").GetInt32());
        Assert.Equal(6, navegador.QuadrosRecebidos);
        // All six frames count toward the sequence, but only the newest is kept as a JPEG.
        Assert.Equal(6, navegador.Imagens.UltimaSequencia);
        // Frame 3's escaped slashes decode to the same bytes as the others.
        Assert.Equal(Convert.FromBase64String(Jpeg), navegador.Imagens.PegarJpeg(out _));
        var acks = par.Pedidos.Where(p => p.Metodo == "Page.screencastFrameAck").ToList();
        Assert.Equal([1, 2, 3, 4, 5, 6], acks.Select(a => a.Params.GetProperty("sessionId").GetInt32()).Order());
        // Seis quadros de uma vez: o 1º na hora, os outros um a cada 33 ms.
        Assert.InRange(acks.Max(a => a.Ms) - acks.Min(a => a.Ms), 100, 2000);
    }

    [Fact]
    public void DecodificadorGuardaSoOJpegMaisNovoEReusaOsBuffers()
    {
        using var imagens = new DecodificadorDeQuadros();
        Assert.True(SpinWait.SpinUntil(() => imagens.SemWic, 5000));
        // Input that is not base64 is dropped without taking a sequence number.
        imagens.NovoJpeg("não é base64"u8);
        Assert.Equal(0, imagens.UltimaSequencia);
        for (var i = 0; i < 6; i++) imagens.NovoJpeg(Encoding.ASCII.GetBytes(Jpeg));
        Assert.Equal(Convert.FromBase64String(Jpeg), imagens.PegarJpeg(out var sequencia));
        Assert.Equal(6, sequencia);
        // PegarJpeg hands the JPEG over once; a second call returns null until another arrives.
        Assert.Null(imagens.PegarJpeg(out _));
        // Cada JPEG trocado devolve o seu buffer, e o próximo o reusa: seis JPEGs, dois buffers.
        var livres = typeof(DecodificadorDeQuadros).GetField("jpegsLivres", BindingFlags.NonPublic | BindingFlags.Instance)!.GetValue(imagens);
        Assert.Equal(2, ((Stack<byte[]>)livres!).Count);
        imagens.NovoJpeg(Encoding.ASCII.GetBytes(Jpeg));
        // Esquecer drops the pending JPEG, but the sequence keeps the 7 it had reached.
        imagens.Esquecer();
        Assert.Null(imagens.PegarJpeg(out _));
        Assert.Equal(7, imagens.UltimaSequencia);
    }

    /// <summary>
    /// Invokes a private static method of PlayerDataNoJogo by name.
    /// </summary>
    static object Chamar(string metodo, params object[] args) =>
        typeof(PlayerDataNoJogo).GetMethod(metodo, BindingFlags.NonPublic | BindingFlags.Static)!.Invoke(null, args);

    static FieldInfo Campo(string nome) => typeof(PlayerDataNoJogo).GetField(nome, BindingFlags.NonPublic | BindingFlags.Static)!;

    [Fact]
    public void SkinDaConfiguracaoENormalizadaEMudaOEndereco()
    {
        var cfg = new ConfigFile(Path.Combine(pasta, "teste.cfg"), false);
        PlayerDataNoJogo.SkinNoCfg = cfg.Bind("Player Data", "Skin", "auto", "");
        PlayerDataNoJogo.SoFundo = cfg.Bind("Player Data", "BackgroundOnly", true, "");
        // Spaces and case are ignored, and a short or underscored alias maps to its full key.
        // "Vanilla" gives null, and an unknown value falls back to "auto".
        foreach (var (valor, skin) in new[] { (" MrTini-Dark ", "mrtini"), ("Ctrl_26", "ctrl26"), ("CTRL", "ctrl26"), ("FM27", "fm27"), ("Vanilla", null), ("azul", "auto") })
        {
            PlayerDataNoJogo.SkinNoCfg.Value = valor;
            Assert.Equal(skin, Chamar("SkinDoCfg"));
        }
        // With BackgroundOnly on, the address also gets cores=fundo.
        Assert.EndsWith("/janela/dados?uid=7&modo=jogo&skin=mrtini&cores=fundo", (string)Chamar("Url", "7", "mrtini"));
        PlayerDataNoJogo.SoFundo.Value = false;
        // Without a uid or skin, and with BackgroundOnly off, only modo=jogo stays in the query.
        Assert.EndsWith("/janela/dados?modo=jogo", (string)Chamar("Url", null, null));
    }

    [Fact]
    public void EstadoLidoAceitaSoUidNumericoSkinConhecidaEAreaMinima()
    {
        var arquivo = Path.Combine(pasta, "fm.actionlink.fmsh.player-data.txt");
        // The junk line is ignored and uid 987 is taken. The unknown skin clears the remembered
        // one to null, and 150x900 is too small, so the area stays at default.
        File.WriteAllText(arquivo, "lixo\nuid=987\nskin=azul\narea=150x900\n");
        Campo("skinLembrada").SetValue(null, "fm27");
        Campo("areaLembrada").SetValue(null, default(Vector2Int));
        Chamar("LerEstado");
        Assert.Equal("987", Campo("uidLembrado").GetValue(null));
        Assert.Null(Campo("skinLembrada").GetValue(null));
        Assert.Equal(default(Vector2Int), Campo("areaLembrada").GetValue(null));
        // A uid that is not numeric keeps the earlier 987, while the valid skin and area replace
        // theirs.
        File.WriteAllText(arquivo, "uid=12a\nskin=ctrl26\narea=800x600\n");
        Chamar("LerEstado");
        Assert.Equal("987", Campo("uidLembrado").GetValue(null));
        Assert.Equal("ctrl26", Campo("skinLembrada").GetValue(null));
        Assert.Equal(new Vector2Int(800, 600), Campo("areaLembrada").GetValue(null));
    }

    [Fact]
    public void TentativasEsperamODobroAte60Segundos()
    {
        // The wait is 2^n seconds but never under 2 or over 60: n = 0 and n = 1 give 2, n = 4
        // gives 16, n = 6 would give 64 and is capped, and so is n = 40.
        var esperas = new[] { 0, 1, 2, 4, 6, 40 }.Select(n => (float)Chamar("EsperaDaTentativa", n));
        Assert.Equal([2f, 2f, 4f, 16f, 60f, 60f], esperas);
    }
}
