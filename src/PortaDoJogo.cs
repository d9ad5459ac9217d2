/*
 * Serves small JSON HTTP replies on a TCP port bound to loopback only. Iniciar binds the first
 * free port out of ten and starts a background thread that accepts clients. Each client is handled
 * on a pool task that reads only the request head, passes it through PedidoHttp.Interpretar to the
 * atender callback, writes the reply and closes the connection. Parar stops the listener, which
 * ends the accept loop, and Porta holds whichever port was bound.
 */
using System.Net;
using System.Net.Sockets;
using System.Text;

namespace FMActionLink.FMSH;

/// <summary>
/// Uma porta TCP local, só no loopback, que atende pedidos HTTP simples e responde em JSON. Tenta as portas a partir de
/// 47615, subindo de uma em uma até 47624; fica com a primeira que abrir.
/// </summary>
internal sealed class PortaDoJogo
{
    public const int PrimeiraPorta = 47615;
    private const int PortasTentadas = 10;   // 47615..47624

    // Tempo máximo de espera por dados do pedido antes de desistir da conexão.
    private const int EsperaPeloCabecalhoMs = 2000;
    /// <summary>
    /// Upper limit on request head bytes; a head that reaches this length without a blank line is
    /// dropped with no reply.
    /// </summary>
    private const int TamanhoMaximoDoCabecalho = 8192;

    private readonly Func<PedidoHttp, Resposta> atender;
    private readonly Action<string> registrar;
    /// <summary>
    /// Set only by Iniciar once a port binds; it stays null before that, so calling Parar first
    /// does nothing.
    /// </summary>
    private TcpListener escuta;

    /// <summary>
    /// Null until a port binds, and it stays null if all ten ports fail.
    /// </summary>
    public int? Porta { get; private set; }

    public PortaDoJogo(Func<PedidoHttp, Resposta> atender, Action<string> registrar)
    {
        this.atender   = atender;
        this.registrar = registrar;
    }

    /// <summary>Tenta as dez portas a partir de <paramref name="primeira"/>; a primeira que abrir passa a ser usada.</summary>
    public bool Iniciar(int primeira = PrimeiraPorta)
    {
        for (int porta = primeira; porta < primeira + PortasTentadas; porta++)
        {
            try
            {
                var novo = new TcpListener(IPAddress.Loopback, porta);
                // Start throws SocketException when the port is taken, which moves on to the next
                // port; any other exception leaves the loop and reaches the caller.
                novo.Start();
                escuta = novo;
                Porta  = porta;
                // A background thread does not keep the process alive, so the game can exit
                // without calling Parar.
                new Thread(Escutar) { IsBackground = true, Name = "FMSH porta do jogo" }.Start();
                return true;
            }
            catch (SocketException)
            {
                // Em uso: a próxima.
            }
        }
        return false;
    }

    public void Parar()
    {
        try { escuta?.Stop(); } catch { }
    }

    private void Escutar()
    {
        while (true)
        {
            TcpClient cliente;
            try
            {
                // Blocks until a client connects; once the listener is stopped it throws, and that
                // is the loop's only exit.
                cliente = escuta.AcceptTcpClient();
            }
            catch (Exception)
            {
                break;          // Parar() fechou a porta: é o sinal de terminar.
            }

            // Each connection runs on its own pool task, so a slow client does not hold up the
            // accept loop.
            Task.Run(() => Conversar(cliente));
        }
    }

    private void Conversar(TcpClient cliente)
    {
        using (cliente)
        {
            try
            {
                // With this timeout, a client that sends nothing makes Read fail with IOException
                // after two seconds instead of blocking the task forever.
                cliente.ReceiveTimeout = EsperaPeloCabecalhoMs;
                var canal   = cliente.GetStream();
                var pedido  = LerCabecalho(canal);
                if (pedido == null)
                {
                    return;     // Conexão fechada ou cabecalho grande demais: nada a responder.
                }

                // A head that PedidoHttp.Interpretar cannot parse gets a 400 with a fixed JSON
                // body; otherwise the atender callback builds the reply.
                Resposta resposta = PedidoHttp.Interpretar(pedido) is { } http
                    ? atender(http)
                    : new Resposta(400, "{\"ok\":false,\"motivo\":\"pedido_invalido\"}");
                Escrever(canal, resposta);
            }
            catch (IOException)
            {
                // Conexão caída no meio.
            }
            catch (Exception ex)
            {
                // Errors other than a dropped connection, including ones thrown by atender, are
                // only logged, and the client is then closed without a reply.
                registrar("porta do jogo: " + ex.Message);
            }
        }
    }

    /// <summary>Lê até a linha em branco que encerra o cabecalho; o corpo do pedido não é lido.</summary>
    private static string? LerCabecalho(NetworkStream canal)
    {
        var bytes = new List<byte>(512);
        var unico = new byte[1];
        while (bytes.Count < TamanhoMaximoDoCabecalho)
        {
            // Reads one byte at a time so reading stops exactly on the blank line; zero bytes
            // means the client closed before finishing the head.
            if (canal.Read(unico, 0, 1) != 1)
            {
                return null;
            }
            bytes.Add(unico[0]);

            int n = bytes.Count;
            // Stops on the CRLF CRLF ending; for example, "GET / HTTP/1.1\r\n\r\n" returns after
            // its 18th byte, with all 18 bytes decoded as ASCII.
            if (n >= 4 && bytes[n - 4] == '\r' && bytes[n - 3] == '\n' && bytes[n - 2] == '\r' && bytes[n - 1] == '\n')
            {
                return Encoding.ASCII.GetString(bytes.ToArray());
            }
        }
        return null;
    }

    private static void Escrever(NetworkStream canal, Resposta resposta)
    {
        var corpo  = Encoding.UTF8.GetBytes(resposta.Json);
        // Content-Length counts the UTF-8 bytes of the body rather than its characters, and
        // Connection: close matches the client being disposed right after the write.
        var cabecalho = Encoding.ASCII.GetBytes(
            $"HTTP/1.1 {resposta.Codigo} {Frase(resposta.Codigo)}\r\n" +
            $"Content-Type: application/json; charset=utf-8\r\n" +
            $"Content-Length: {corpo.Length}\r\n" +
            $"Connection: close\r\n\r\n");
        canal.Write(cabecalho, 0, cabecalho.Length);
        canal.Write(corpo, 0, corpo.Length);
    }

    /// <summary>
    /// Codes outside this list still get a valid status line, using the generic phrase Status.
    /// </summary>
    private static string Frase(int codigo) => codigo switch
    {
        200 => "OK",
        400 => "Bad Request",
        403 => "Forbidden",
        404 => "Not Found",
        405 => "Method Not Allowed",
        _   => "Status",
    };

    public sealed class Resposta
    {
        public int    Codigo;
        public string Json;

        public Resposta(int codigo, string json)
        {
            Codigo = codigo;
            Json   = json;
        }
    }
}
