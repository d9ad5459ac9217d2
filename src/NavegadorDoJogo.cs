/*
 * Drives a browser page through the browser's debugging WebSocket, so the game can show the page's
 * screencast and send it mouse input. Conectar asks the local app to open the browser, connects
 * the socket and starts two background loops. Enviar drains a queue that every command reaches
 * through Mandar, and Ler joins incoming pieces into whole messages and passes each one to Tratar.
 * Frames are counted, acknowledged at a capped rate and handed to Imagens, while binding calls
 * open a player in the game or set the cursor flag. Cancelling fim ends both loops, any delayed
 * acknowledgements and all further sends.
 */
using System;
using System.Buffers;
using System.Collections.Concurrent;
using System.Diagnostics;
using System.IO;
using System.Net.Http;
using System.Net.WebSockets;
using System.Text.Json;
using System.Threading;
using System.Threading.Tasks;

namespace FMActionLink.FMSH;

/// <summary>
/// A página do jogador no app, mostrada dentro do jogo. O app abre um navegador
/// na página e devolve o endereço do depurador dele: por aí recebemos cada
/// quadro e mandamos os cliques e as rolagens.
/// </summary>
internal sealed class NavegadorDoJogo : IDisposable
{
    /// <summary>Qualidade do JPEG dos quadros da transmissão.</summary>
    private const int QualidadeDoJpeg = 95;

    /// <summary>Ligação pela qual a página pede para abrir um jogador no jogo (o payload é o id dele).</summary>
    private const string BindingAbrirNoJogo = "fmshAbrirNoJogo";

    /// <summary>Ligação pela qual a página diz se o cursor dela é a mão.</summary>
    private const string BindingCursor = "fmshCursor";

    /// <summary>
    /// One client is shared by every instance and by the 403 diagnosis. A call to the app, or the
    /// manual handshake, that takes more than 10 seconds fails with an exception.
    /// </summary>
    private static readonly HttpClient Http = new() { Timeout = TimeSpan.FromSeconds(10) };

    private readonly ClientWebSocket socket = new();
    /// <summary>
    /// Holds serialized commands waiting for Enviar. Mandar can run on the game thread and on the
    /// reader loop at the same time, which is why the queue is a concurrent one.
    /// </summary>
    private readonly ConcurrentQueue<byte[]> fila = new();
    /// <summary>
    /// Counts queued commands: each Mandar releases it once, so each wait in Enviar matches exactly
    /// one dequeued item.
    /// </summary>
    private readonly SemaphoreSlim temNaFila = new(0);
    /// <summary>
    /// Only Fechar cancels this. Cancelling makes Aberto false, which stops Ler, Enviar and any
    /// acknowledgement still waiting in RecebidoDepois.
    /// </summary>
    private readonly CancellationTokenSource fim = new();
    /// <summary>
    /// Incremented atomically so every command gets a distinct, increasing id even when two threads
    /// send at once.
    /// </summary>
    private int proximoId;
    private long quadrosRecebidos;
    /// <summary>
    /// Ensures only the first error reply from the browser reaches the log.
    /// </summary>
    private bool erroRelatado;

    /// <summary>
    /// Por que o navegador do jogo não pode mostrar a página (null quando pode).
    /// O motivo específico sai no log.
    /// </summary>
    public static volatile string MotivoSemNavegador;
    /// <summary>
    /// Holds the last text written by Falhou, so a repeated failure is logged only once until a
    /// successful connection clears it.
    /// </summary>
    private static string motivoNoLog;

    /// <summary>Se a página pediu o cursor de mão.</summary>
    public volatile bool MaoNaPagina;
    /// <summary>
    /// Static, so the manual handshake runs at most once per process rather than once per instance.
    /// </summary>
    private static bool recusaRelatada;

    /// <summary>Quadros recebidos desde que o navegador subiu (para o log e o diagnóstico).</summary>
    public long QuadrosRecebidos => Interlocked.Read(ref quadrosRecebidos);
    public readonly DecodificadorDeQuadros Imagens = new();

    /// <summary>Se a conexão com o depurador do navegador está aberta.</summary>
    public bool Aberto => socket.State == WebSocketState.Open && !fim.IsCancellationRequested;

    /// <summary>
    /// Tells whether the game wants frames. Transmitir sets it even before the page size is known.
    /// </summary>
    private bool transmitindo;
    /// <summary>
    /// Set whenever the page is navigated, swapped or resized while not transmitting, and cleared
    /// only when transmission is switched on.
    /// </summary>
    private bool mudouParada;
    /// <summary>
    /// Stays zero until Tamanho is first called, and Transmitir waits for it before starting the
    /// screencast.
    /// </summary>
    private int larguraDaPagina;
    private int alturaDaPagina;
    /// <summary>
    /// Frame count and timestamp taken when transmission starts; Transmitir uses them for the rate
    /// it logs when transmission stops.
    /// </summary>
    private long recebidosAoLigar;
    private long ligouEm;

    /// <summary>Quadros por segundo que o jogo aceita do navegador.</summary>
    private const int QuadrosPorSegundo = 30;
    /// <summary>
    /// Ticks between acknowledgements. With a Stopwatch frequency of 10,000,000 this is 333,333
    /// ticks, about 33 ms.
    /// </summary>
    private static readonly long TicksEntreRecebidos = Stopwatch.Frequency / QuadrosPorSegundo;
    /// <summary>
    /// Earliest timestamp at which the next acknowledgement may be sent. Only Recebido changes it,
    /// and only from the reader loop.
    /// </summary>
    private long proximoRecebido;

    /// <summary>
    /// Returns null when the app says it cannot provide the browser, storing the reason in
    /// MotivoSemNavegador. Errors from the HTTP call propagate to the caller. If the socket
    /// connection fails, the instance is disposed and the exception is rethrown.
    /// </summary>
    public static async Task<NavegadorDoJogo> Conectar(int portaDoApp)
    {
        using var resposta = await Http.PostAsync(
            $"http://127.0.0.1:{portaDoApp}/api/jogo/navegador",
            content: null);
        if (!resposta.IsSuccessStatusCode)
        {
            // Versão do app sem o navegador (ou outro erro do app).
            Falhou("versao", $"o app respondeu {(int)resposta.StatusCode} (versao sem o navegador? atualize o app)");
            return null;
        }

        using var json = JsonDocument.Parse(await resposta.Content.ReadAsStringAsync());
        var raiz = json.RootElement;
        // A missing or false "ok" counts as a failure, and "motivo" is used only in the log text.
        if (!raiz.TryGetProperty("ok", out var ok) || !ok.GetBoolean())
        {
            var motivo = raiz.TryGetProperty("motivo", out var explicacao) ? explicacao.GetString() : "?";
            Falhou("navegador", "o app nao abriu o navegador (" + motivo + ")");
            return null;
        }

        // Clearing the last logged text means the next failure is logged again, even if it repeats
        // an earlier one.
        motivoNoLog = null;
        MotivoSemNavegador = null;
        var navegador = new NavegadorDoJogo();
        var ws = raiz.GetProperty("ws").GetString();
        try
        {
            await navegador.socket.ConnectAsync(new Uri(ws), CancellationToken.None);
        }
        catch (Exception erro)
        {
            navegador.Dispose();
            // This only does something for failures whose message mentions 403, and the original
            // exception is still rethrown afterwards.
            await RelatarRecusa(ws, erro);
            throw;
        }
        // The loops start only after the connection is made, and Mandar queues only while the
        // socket is open. The single Enviar loop therefore sends the commands below in this order.
        _ = Task.Run(navegador.Ler);
        _ = Task.Run(navegador.Enviar);

        navegador.Mandar("Page.enable", new { });
        navegador.Mandar("Runtime.enable", new { });
        // Exposes the two functions the page calls. Their calls come back as Runtime.bindingCalled
        // events and are handled in Tratar.
        navegador.Mandar("Runtime.addBinding", new { name = BindingAbrirNoJogo });
        navegador.Mandar("Runtime.addBinding", new { name = BindingCursor });
        // Asks the page to use its reduced-motion styles.
        navegador.Mandar("Emulation.setEmulatedMedia", new
            { features = new[] { new { name = "prefers-reduced-motion", value = "reduce" } } });
        return navegador;
    }

    /// <summary>
    /// Quando o navegador recusa a conexão (403), repete o handshake à mão uma
    /// vez para registrar no log o corpo da resposta.
    /// </summary>
    private static async Task RelatarRecusa(string ws, Exception erro)
    {
        if (recusaRelatada || !erro.Message.Contains("403"))
        {
            return;
        }

        recusaRelatada = true;
        try
        {
            using var pedido = new HttpRequestMessage(HttpMethod.Get, "http" + ws["ws".Length..]);
            // Handshake de WebSocket feito à mão, para ler o corpo da recusa.
            pedido.Headers.TryAddWithoutValidation("Connection", "Upgrade");
            pedido.Headers.TryAddWithoutValidation("Upgrade", "websocket");
            pedido.Headers.TryAddWithoutValidation("Sec-WebSocket-Version", "13");
            pedido.Headers.TryAddWithoutValidation(
                "Sec-WebSocket-Key", Convert.ToBase64String(new byte[16]));
            // The call returns as soon as the headers arrive. The body is read only for a 403, and
            // any other status is logged without it.
            using var resposta = await Http.SendAsync(pedido, HttpCompletionOption.ResponseHeadersRead);
            var corpo = resposta.StatusCode == System.Net.HttpStatusCode.Forbidden
                ? await resposta.Content.ReadAsStringAsync()
                : "(sem corpo)";
            Plugin.Registro.LogWarning(
                $"[FMSH] player data no jogo: o navegador respondeu {(int)resposta.StatusCode} ao handshake " +
                $"feito a mao: {corpo}");
        }
        catch (Exception erroAoRepetir)
        {
            // Any failure here is only logged, so it never replaces the original error that the
            // caller rethrows.
            Plugin.Registro.LogWarning(
                $"[FMSH] player data no jogo: nao consegui repetir o handshake para ver o 403 ({erroAoRepetir.Message})");
        }
    }

    /// <summary>Guarda o motivo para a página e escreve no log, sem repetir a mesma linha.</summary>
    private static void Falhou(string motivo, string textoDoLog)
    {
        // The reason is updated on every call, but the log line is skipped when its text equals
        // the last one written.
        MotivoSemNavegador = motivo;
        if (textoDoLog == motivoNoLog)
        {
            return;
        }

        motivoNoLog = textoDoLog;
        Plugin.Registro.LogWarning("[FMSH] player data no jogo: " + textoDoLog);
    }

    /// <summary>Manda o navegador para o endereço dado.</summary>
    public void Abrir(string url)
    {
        // Marca que a página mudou enquanto a transmissão estava parada.
        mudouParada |= !transmitindo;
        Mandar("Page.navigate", new { url });
    }

    /// <summary>
    /// Troca o jogador sem recarregar quando a página tem o gancho window.fmshJogador;
    /// sem ele, a página é substituída pelo endereço dado.
    /// </summary>
    public void TrocarJogador(long uid, string url)
    {
        mudouParada |= !transmitindo;
        // Serializing the address produces a quoted JavaScript string literal with quotes and
        // backslashes escaped, so it can go into the expression as is.
        var urlJson = JsonSerializer.Serialize(url);
        // uid is inserted as a number. The expression calls the page's hook when it is defined and
        // otherwise replaces the location.
        string expressao =
            $"window.fmshJogador ? (window.fmshJogador({uid}), 1) : (location.replace({urlJson}), 0)";
        Mandar("Runtime.evaluate", new { expression = expressao });
    }

    /// <summary>Se a página mudou enquanto a transmissão estava parada.</summary>
    public bool MudouParada => mudouParada;

    /// <summary>
    /// Liga ou desliga a transmissão dos quadros da página para o jogo. Sem o
    /// tamanho da página, a transmissão só começa quando ele chegar.
    /// </summary>
    public void Transmitir(bool ligar, string motivo)
    {
        // A repeated call with the same value does nothing, so no screencast is restarted and
        // nothing is logged.
        if (ligar == transmitindo)
        {
            return;
        }
        transmitindo = ligar;
        if (ligar)
        {
            mudouParada = false;
            recebidosAoLigar = QuadrosRecebidos;
            ligouEm = Stopwatch.GetTimestamp();
            // With no size yet, transmitindo is already true, so the next call to Tamanho starts
            // the screencast.
            if (larguraDaPagina == 0)
            {
                Plugin.Registro.LogInfo(
                    $"[FMSH] player data no jogo: transmissao ligada ({motivo}); comeca quando o tamanho da pagina chegar");
                return;
            }
            Mandar("Page.startScreencast", new
            {
                format = "jpeg",
                quality = QualidadeDoJpeg,
                maxWidth = larguraDaPagina,
                maxHeight = alturaDaPagina,
                everyNthFrame = 1
            });
            Plugin.Registro.LogInfo(
                $"[FMSH] player data no jogo: transmissao ligada ({motivo}), pagina {larguraDaPagina}x{alturaDaPagina}");
        }
        else
        {
            Mandar("Page.stopScreencast", new { });
            // Quantos quadros chegaram enquanto a transmissão esteve ligada.
            var segundos = (Stopwatch.GetTimestamp() - ligouEm) / (double)Stopwatch.Frequency;
            var quadros = QuadrosRecebidos - recebidosAoLigar;
            // For example, 90 frames over 3.0 s is logged as 30.0/s. If no time has elapsed, the
            // rate is logged as 0 instead of dividing by zero.
            Plugin.Registro.LogInfo(
                $"[FMSH] player data no jogo: transmissao desligada ({motivo}); {quadros} quadros em " +
                $"{segundos:0.0} s ({(segundos > 0 ? quadros / segundos : 0):0.0}/s)");
        }
    }

    // Limita a confirmação dos quadros a QuadrosPorSegundo: o navegador só manda
    // o quadro seguinte depois da confirmação do anterior.
    private void Recebido(int sessao)
    {
        // Each acknowledgement is scheduled at the later of now and the reserved slot, and the
        // slot then moves ahead by TicksEntreRecebidos. Example with 333,333 ticks per slot: a
        // frame at tick 0 is acknowledged at once and the slot becomes 333,333. A frame arriving
        // at tick 100,000 then waits 233,333 ticks, and the slot moves to 666,666.
        var agora = Stopwatch.GetTimestamp();
        var saida = Math.Max(agora, proximoRecebido);
        proximoRecebido = saida + TicksEntreRecebidos;
        if (saida <= agora)
        {
            Mandar("Page.screencastFrameAck", new { sessionId = sessao });
            return;
        }
        // The delayed send is not awaited, so the reader loop keeps reading messages in the
        // meantime.
        _ = RecebidoDepois(sessao, TimeSpan.FromSeconds((saida - agora) / (double)Stopwatch.Frequency));
    }

    private async Task RecebidoDepois(int sessao, TimeSpan espera)
    {
        try
        {
            // If Fechar cancels during the wait, the acknowledgement is dropped rather than sent.
            await Task.Delay(espera, fim.Token);
        }
        catch (OperationCanceledException)
        {
            return;
        }
        Mandar("Page.screencastFrameAck", new { sessionId = sessao });
    }

    /// <summary>
    /// Fixa o tamanho da página e, se a transmissão estiver ligada, reinicia a
    /// captura nesse tamanho.
    /// </summary>
    public void Tamanho(int largura, int altura)
    {
        // The size is stored even when not transmitting, so a later Transmitir(true) uses it for
        // the screencast.
        larguraDaPagina = largura;
        alturaDaPagina = altura;
        mudouParada |= !transmitindo;
        Plugin.Registro.LogInfo(
            $"[FMSH] player data no jogo: tamanho da pagina {largura}x{altura} enviado ao navegador" +
            (transmitindo ? ", transmissao recomeca" : ", sem transmitir"));
        if (!transmitindo)
        {
            // Only the viewport changes here, because no screencast is running that would need
            // restarting.
            Mandar("Emulation.setDeviceMetricsOverride", new
            {
                width = largura, height = altura, deviceScaleFactor = 1, mobile = false
            });
            return;
        }
        // The screencast is stopped before the resize and started again afterwards, so frames
        // arrive at the new size.
        Mandar("Page.stopScreencast", new { });
        Mandar("Emulation.setDeviceMetricsOverride", new
        {
            width = largura, height = altura, deviceScaleFactor = 1, mobile = false
        });
        Mandar("Page.startScreencast", new
        {
            format = "jpeg",
            quality = QualidadeDoJpeg,
            maxWidth = largura,
            maxHeight = alturaDaPagina,
            everyNthFrame = 1
        });
    }

    /// <summary>
    /// Um evento de mouse no navegador, na posição da página em pixels CSS.
    /// "mouseWheel" rola a página pela quantidade dada.
    /// </summary>
    public void Mouse(string tipo, int x, int y, string botao = "none", int cliques = 0, double rolagem = 0)
    {
        // Wheel events carry only the vertical delta; no button or click count is sent with them.
        if (tipo == "mouseWheel")
        {
            Mandar("Input.dispatchMouseEvent", new { type = tipo, x, y, deltaX = 0, deltaY = rolagem });
            return;
        }
        // buttons is the pressed-button mask. It is 1 for a left press or a left-button move (a
        // drag), and 0 on release or for other buttons. For example, mousePressed with left gives
        // 1 and mouseReleased with left gives 0.
        Mandar("Input.dispatchMouseEvent", new
        {
            type = tipo,
            x,
            y,
            button = botao,
            buttons = botao == "left" && tipo != "mouseReleased" ? 1 : 0,
            clickCount = cliques
        });
    }

    private void Mandar(string metodo, object parametros)
    {
        // Commands made while the connection is closed are dropped, not queued.
        if (!Aberto)
        {
            return;
        }
        var id = Interlocked.Increment(ref proximoId);
        // Each command is a JSON object with id, method and params, serialized straight to UTF-8
        // bytes for the socket.
        fila.Enqueue(JsonSerializer.SerializeToUtf8Bytes(new { id, method = metodo, @params = parametros }));
        temNaFila.Release();
    }

    private async Task Enviar()
    {
        try
        {
            while (Aberto)
            {
                // Waits without polling. Cancellation by fim throws here, and the loop ends
                // through the second, silent catch.
                await temNaFila.WaitAsync(fim.Token);
                if (fila.TryDequeue(out var pedido))
                {
                    // Only this loop sends, so two messages never interleave on the socket.
                    await socket.SendAsync(new ArraySegment<byte>(pedido), WebSocketMessageType.Text, true, fim.Token);
                }
            }
        }
        catch (Exception erro) when (!fim.IsCancellationRequested)
        {
            // Any send failure other than a shutdown closes the connection, and that also stops
            // Ler.
            Fechar("envio: " + erro.Message);
        }
        catch (Exception)
        {
            // Desligamento normal: o navegador esta fechando.
        }
    }

    private async Task Ler()
    {
        // Messages larger than the 64 KB buffer, such as frames, arrive in pieces that are joined
        // in the stream.
        var buffer = new byte[65536];
        using var mensagem = new MemoryStream();
        try
        {
            while (Aberto)
            {
                // The same stream is reused for every message, with its length reset to zero
                // first.
                mensagem.SetLength(0);
                WebSocketReceiveResult resultado;
                do
                {
                    resultado = await socket.ReceiveAsync(new ArraySegment<byte>(buffer), fim.Token);
                    if (resultado.MessageType == WebSocketMessageType.Close)
                    {
                        Fechar("o navegador fechou");
                        return;
                    }
                    mensagem.Write(buffer, 0, resultado.Count);
                } while (!resultado.EndOfMessage);

                // The span points into the stream's own buffer, which the next message overwrites.
                // Tratar must therefore finish with it before returning.
                Tratar(mensagem.GetBuffer().AsSpan(0, (int)mensagem.Length));
            }
        }
        catch (Exception erro) when (!fim.IsCancellationRequested)
        {
            // A receive error that is not part of a shutdown closes the connection.
            Fechar("leitura: " + erro.Message);
        }
        catch (Exception)
        {
            // Desligamento normal: o navegador esta fechando.
        }
    }

    private void Tratar(ReadOnlySpan<byte> json)
    {
        // Quadros passam por um leitor que so olha as chaves dos quadros e nao sai
        // decodificando o resto da mensagem.
        if (LerQuadro(json, out var sessao, out var base64))
        {
            Interlocked.Increment(ref quadrosRecebidos);
            Recebido(sessao);
            // O base64 vai direto ao decodificador, sem virar string.
            Imagens.NovoJpeg(base64);
            return;
        }

        // Replies to commands and all other events come here. The span is copied into an array for
        // JsonDocument.
        using var doc = JsonDocument.Parse(json.ToArray());
        var raiz = doc.RootElement;
        // Every reply carrying an error is checked, but only the first one is logged.
        if (raiz.TryGetProperty("error", out var erroDoPedido) && !erroRelatado)
        {
            erroRelatado = true;
            Plugin.Registro.LogWarning("[FMSH] player data no jogo: o navegador recusou um pedido: " + erroDoPedido.GetRawText());
        }
        if (!raiz.TryGetProperty("method", out var metodo))
        {
            return;
        }
        // Events carry params. A message without them throws, which ends the reader loop through
        // its catch and closes the connection.
        var parametros = raiz.GetProperty("params");
        if (metodo.GetString() == "Page.screencastFrame")
        {
            Interlocked.Increment(ref quadrosRecebidos);
            Recebido(parametros.GetProperty("sessionId").GetInt32());
            // Frames with escaped base64, which the fast reader refuses, are decoded here and
            // turned back into ASCII bytes for the decoder.
            Imagens.NovoJpeg(System.Text.Encoding.ASCII.GetBytes(parametros.GetProperty("data").GetString()));
        }
        else if (metodo.GetString() == "Runtime.bindingCalled")
        {
            var binding = parametros.GetProperty("name").GetString();
            var payload = parametros.GetProperty("payload").GetString();
            // The payload must parse as an unsigned integer; anything else is ignored.
            if (binding == BindingAbrirNoJogo && uint.TryParse(payload, out var uid))
            {
                AbrirJogadorNoJogo.AbrirPeloPlugin(uid);
            }
            else if (binding == BindingCursor)
            {
                // Any payload other than "mao" turns the hand cursor off.
                MaoNaPagina = payload == "mao";
            }
        }
    }

    /// <summary>
    /// Lê o sessionId e a imagem em base64 de um evento Page.screencastFrame
    /// andando pelo JSON, sem montar o documento nem criar strings. False em
    /// qualquer dúvida (inclusive numa resposta com id): a mensagem segue então
    /// pelo JsonDocument.
    /// </summary>
    private static bool LerQuadro(ReadOnlySpan<byte> json, out int sessao, out ReadOnlySpan<byte> base64)
    {
        // Walks the tokens in order, checking property names only at depth 1 (the message root)
        // and depth 2 (inside params), so deeper keys such as those under metadata are skipped.
        // For example, {"method":"Page.screencastFrame","params":{"data":"...","sessionId":3}}
        // returns true with sessao 3 and base64 spanning the data string's bytes.
        sessao = -1;
        base64 = default;
        bool quadro = false;
        var leitor = new Utf8JsonReader(json);
        while (leitor.Read())
        {
            if (leitor.TokenType != JsonTokenType.PropertyName)
            {
                continue;
            }
            if (leitor.CurrentDepth == 1)
            {
                if (leitor.ValueTextEquals("id"))
                {
                    // An id at the root marks a reply to a command, which is never a frame event.
                    return false;
                }
                if (leitor.ValueTextEquals("method"))
                {
                    // Reads the value of "method"; any method other than the frame event ends the
                    // fast path.
                    leitor.Read();
                    if (!leitor.ValueTextEquals("Page.screencastFrame"))
                    {
                        return false;
                    }
                    quadro = true;
                }
            }
            else if (leitor.CurrentDepth == 2)
            {
                if (leitor.ValueTextEquals("data"))
                {
                    // Só aceita a string sem escapes: com barra invertida, a mensagem passa pelo JsonDocument.
                    leitor.Read();
                    if (leitor.TokenType != JsonTokenType.String || leitor.ValueSpan.IndexOf((byte)'\\') >= 0)
                    {
                        return false;
                    }
                    // The span points into the message bytes, and no string is created.
                    base64 = leitor.ValueSpan;
                }
                else if (leitor.ValueTextEquals("sessionId"))
                {
                    leitor.Read();
                    // A session id that is not a number, or does not fit an int, sends the message
                    // down the slow path.
                    if (leitor.TokenType != JsonTokenType.Number || !leitor.TryGetInt32(out sessao))
                    {
                        return false;
                    }
                }
            }
        }
        // All three must be present: the frame method, a non-negative session id and a non-empty
        // image.
        return quadro && sessao >= 0 && !base64.IsEmpty;
    }

    private void Fechar(string motivo)
    {
        // Only the first call cancels and logs; every later call returns at once.
        if (fim.IsCancellationRequested)
        {
            return;
        }
        fim.Cancel();
        Plugin.Registro.LogInfo($"[FMSH] player data no jogo: conexao com o navegador fechada ({motivo})");
    }

    public void Dispose()
    {
        // Cancelling first lets both loops end quietly through their shutdown catch before the
        // socket is aborted.
        Fechar("plugin");
        // Errors from aborting are ignored, so the socket and the decoder are still disposed.
        try { socket.Abort(); } catch { }
        socket.Dispose();
        Imagens.Dispose();
    }
}
