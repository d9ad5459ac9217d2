/*
 * Keeps only the newest JPEG the app streams and decodes it on a background worker, handing
 * finished frames to the game thread through a single slot. NovoJpeg decodes the base64 into a
 * pooled buffer and swaps it into `pendente`. While Mostrando is true, the worker, woken by
 * `sinal`, decodes it into a pooled Quadro and swaps that into `pronto`, where PegarQuadro takes
 * it and Devolver returns it. Every handoff is an Interlocked.Exchange, so each JPEG or frame has
 * one owner at a time, and anything replaced goes back to its pool. When the worker cannot decode,
 * it sets SemWic and exits, and the game thread pulls JPEG copies with PegarJpeg instead.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Buffers.Text;
using System.Threading;
using FMActionLink.Mac;

namespace FMActionLink.FMSH;

/// <summary>
/// Decodifica os quadros do player data numa thread de fundo, e entrega de um em um na thread do
/// jogo. No Windows e pelo WIC; no Mac o WIC nao existe, entao la os quadros sao decodificados
/// na thread do jogo
/// </summary>
internal sealed class DecodificadorDeQuadros : IDisposable
{
    /// <summary>
    /// Caps the Quadro objects ever created: one can sit in `pronto` while the game holds others,
    /// and when all are out, new JPEGs are dropped.
    /// </summary>
    private const int QuadrosNaMemoria = 3;
    private const int JpegsGuardados = 3;

    private readonly Thread? thread;
    private volatile bool fim;
    private volatile bool mostrando;

    // O slot com o JPEG mais novo recebido: decodificar quadros velhos so atrasaria o de agora
    private Jpeg? pendente;
    private readonly AutoResetEvent sinal = new(false);

    // Os quadros decodificados se reusam; nunca ha mais que QuadrosNaMemoria deles
    private readonly object trava = new();
    private readonly Stack<Quadro> livres = new();
    private readonly List<Quadro> todos = new();

    // Os JPEGs tambem se reusam: sem isso cada quadro alocaria um byte[] novo
    private readonly Stack<byte[]> jpegsLivres = new();

    public DecodificadorDeQuadros()
    {
        // A background thread does not keep the process alive. It starts even on the Mac, where it
        // only sets SemWic and exits, so SemWic may still read false just after construction.
        thread = new Thread(Laco) { IsBackground = true, Name = "FMSH Player Data (JPEG)", Priority = ThreadPriority.BelowNormal };
        thread.Start();
    }

    /// <summary>
    /// Visivel agora: so ai gasta-se a CPU decodificando
    /// </summary>
    public bool Mostrando
    {
        get => mostrando;
        set
        {
            if (value == mostrando)
                return;

            mostrando = value;

            // Only a change to true wakes the worker, so a JPEG that arrived while hidden gets
            // decoded right away; turning it off wakes nothing, and the worker stops after the
            // frame it is on.
            if (value)
                sinal.Set();
        }
    }

    /// <summary>
    /// A sequencia do ultimo JPEG que chegou, decodificado ou nao
    /// </summary>
    public long UltimaSequencia => Interlocked.Read(ref sequencia);
    private long sequencia;

    /// <summary>
    /// Quadros decodificados desde que a decodificacao comecou
    /// </summary>
    public long Decodificados => Interlocked.Read(ref decodificados);

    /// <summary>
    /// O tempo medio de decodificacao de um quadro, em milissegundos
    /// </summary>
    public double MsPorQuadro
    {
        get
        {
            long contados = Interlocked.Read(ref decodificados);

            // For a Stopwatch.Frequency of 10,000,000, 50,000,000 ticks over 100 frames give 5,000
            // ms in total, so 50 ms per frame; failed decodes add neither ticks nor count.
            return contados == 0
                ? 0
                : Interlocked.Read(ref ticksDecodificando) * 1000.0 / Stopwatch.Frequency / contados;
        }
    }

    private long ticksDecodificando;
    private long decodificados;

    /// <summary>
    /// Sem o WIC (ou no Mac): os quadros sao decodificados na thread do jogo
    /// </summary>
    public volatile bool SemWic;

    /// <summary>
    /// Um JPEG completo em base64: guarda num slot sem esperar, que o app manda quadros mais rapido
    /// do que o jogo decodifica, e nao ha por que atrasar o jogo esperando uma decodificacao que
    /// talvez nao seja usada
    /// </summary>
    public void NovoJpeg(ReadOnlySpan<byte> base64)
    {
        // The bound is three bytes for every four characters: 4,000 base64 bytes need at most
        // 3,000, and the true length comes back in gravados.
        var tamanho = Base64.GetMaxDecodedFromUtf8Length(base64.Length);
        var bytes = AlugarJpeg(tamanho);

        if (Base64.DecodeFromUtf8(base64, bytes, out _, out int gravados) != System.Buffers.OperationStatus.Done)
        {
            // Base64 invalido: o buffer volta para o reuso
            DevolverJpeg(bytes);
            return;
        }

        // The sequence grows only for base64 that decoded, and the exchange keeps just the newest
        // JPEG: the one it replaces is never decoded, and its buffer is reused.
        var novo = new Jpeg { Bytes = bytes, Tamanho = gravados, Sequencia = Interlocked.Increment(ref sequencia) };
        var antigo = Interlocked.Exchange(ref pendente, novo);

        if (antigo != null)
            DevolverJpeg(antigo.Bytes);

        if (mostrando)
            sinal.Set();
    }

    /// <summary>
    /// Descarta o que ja chegou e o que ja estava decodificado: em reiniciada, troca de save ou de
    /// aba
    /// </summary>
    public void Esquecer()
    {
        var descartado = Interlocked.Exchange(ref pendente, null);

        if (descartado != null)
            DevolverJpeg(descartado.Bytes);

        // Only what sits in the slots at this moment is dropped; a frame the worker finishes
        // afterwards still reaches `pronto`.
        var decodificado = Interlocked.Exchange(ref pronto, null);

        if (decodificado != null)
            lock (trava)
                livres.Push(decodificado);
    }

    /// <summary>
    /// O quadro decodificado mais novo, ou null; depois de pintado ele volta por <see cref="Devolver"/>
    /// </summary>
    public Quadro PegarQuadro() => Interlocked.Exchange(ref pronto, null);

    /// <summary>
    /// Each frame taken from PegarQuadro must come back exactly once. A lost one shrinks the pool
    /// for good, since no more than QuadrosNaMemoria are ever created, and a repeated one would be
    /// handed out twice.
    /// </summary>
    public void Devolver(Quadro quadro)
    {
        lock (trava)
            livres.Push(quadro);
    }

    private Quadro? pronto;

    /// <summary>
    /// O JPEG que espera, copiado em um array a parte, ou null; o buffer original volta para o reuso
    /// </summary>
    public byte[]? PegarJpeg(out long sequenciaDoJpeg)
    {
        sequenciaDoJpeg = -1;

        var jpeg = Interlocked.Exchange(ref pendente, null);

        if (jpeg == null)
            return null;

        // The copy is trimmed to the real length and owned by the caller, so the pooled buffer can
        // go back at once; sequenciaDoJpeg stays -1 when nothing waits.
        var bytes = jpeg.Bytes.AsSpan(0, jpeg.Tamanho).ToArray();
        sequenciaDoJpeg = jpeg.Sequencia;

        DevolverJpeg(jpeg.Bytes);
        return bytes;
    }

    private void Laco()
    {
        // No Mac nao ha WIC: os quadros ficam para a thread do jogo
        if (MacOS.Running)
        {
            SemWic = true;

            Plugin.Registro.LogInfo($"[FMSH] player data no jogo: no Mac os quadros sao decodificados na thread do jogo");

            return;
        }

        JpegPeloWic wic;
        try
        {
            wic = new JpegPeloWic();
        }
        catch (Exception ex)
        {
            SemWic = true;
            Plugin.Registro.LogWarning($"[FMSH] player data no jogo: sem o WIC do Windows ({ex.Message}); os quadros voltam a ser decodificados na thread do jogo");

            return;
        }

        try
        {
            while (!fim)
            {
                sinal.WaitOne();

                // Since `pendente` holds one JPEG, this usually decodes one and then finds the
                // slot empty; it goes on only if a newer JPEG arrived during the decode.
                while (!fim && mostrando)
                {
                    var jpeg = Interlocked.Exchange(ref pendente, null);

                    if (jpeg == null)
                        break;

                    Decodificar(wic, jpeg);
                }
            }
        }
        finally
        {
            wic.Dispose();
        }
    }

    private bool falhaRelatada;

    private void Decodificar(JpegPeloWic wic, Jpeg jpeg)
    {
        Quadro quadro;

        lock (trava)
        {
            if (livres.Count > 0)
                quadro = livres.Pop();
            else if (todos.Count < QuadrosNaMemoria)
                todos.Add(quadro = new Quadro());
            else
                quadro = null;
        }

        // Os quadros ja decodificados ocupam todos os slots; o novo fica esquecido, e a thread do
        // jogo solta um dos velhos assim que pega o que esta em `pronto`
        if (quadro == null)
        {
            DevolverJpeg(jpeg.Bytes);
            return;
        }

        var cronometro = Stopwatch.StartNew();
        bool ok = false;

        try
        {
            // An exception leaves ok false, so the failure branch below also runs and returns the
            // frame; the shared flag keeps it to a single log line either way.
            ok = wic.Decodificar(jpeg.Bytes, jpeg.Tamanho, quadro);
        }
        catch (Exception ex)
        {
            if (!falhaRelatada)
                Plugin.Registro.LogWarning("[FMSH] player data no jogo: quadro nao decodificado (" + ex.Message + ")");
            falhaRelatada = true;
        }
        finally
        {
            DevolverJpeg(jpeg.Bytes);
        }

        if (!ok)
        {
            if (!falhaRelatada)
                Plugin.Registro.LogWarning("[FMSH] player data no jogo: quadro nao decodificado (o WIC devolveu falso)");
            falhaRelatada = true;

            lock (trava)
                livres.Push(quadro);
            return;
        }

        Interlocked.Add(ref ticksDecodificando, cronometro.ElapsedTicks);
        Interlocked.Increment(ref decodificados);

        // Copies the JPEG's number, so the game thread can match this frame against
        // UltimaSequencia.
        quadro.Sequencia = jpeg.Sequencia;

        var atrasado = Interlocked.Exchange(ref pronto, quadro);

        // O quadro que nao foi pego a tempo volta para os livres
        if (atrasado != null)
            lock (trava)
                livres.Push(atrasado);
    }

    private byte[] AlugarJpeg(int minimo)
    {
        lock (trava)
        {
            while (jpegsLivres.Count > 0)
            {
                // A popped buffer that is too small is not put back, so the pool sheds undersized
                // buffers as frames grow.
                var emprestado = jpegsLivres.Pop();

                if (emprestado.Length >= minimo)
                    return emprestado;
            }
        }

        // A new buffer has 25% slack, so a 3,000-byte need allocates 3,750, and slightly larger
        // later frames still fit.
        return new byte[minimo + minimo / 4];
    }

    private void DevolverJpeg(byte[] bytes)
    {
        lock (trava)
        {
            if (jpegsLivres.Count >= JpegsGuardados)
                return;

            jpegsLivres.Push(bytes);
        }
    }

    /// <summary>
    /// Um quadro decodificado, reusado entre decodificacoes
    /// </summary>
    public sealed class Quadro
    {
        public IntPtr Pixels;
        public long Capacidade;
        public int Largura, Altura;
        public long Sequencia;
    }

    private sealed class Jpeg
    {
        /// <summary>
        /// Bytes may be longer than the JPEG because it is pooled; only the first Tamanho bytes are
        /// valid.
        /// </summary>
        public byte[] Bytes;
        public int Tamanho;
        public long Sequencia;
    }

    public void Dispose()
    {
        fim = true;
        sinal.Set();
        // Setting `fim` and signalling lets the worker leave its wait; the join gives it up to a
        // second before the event is disposed.
        thread?.Join(1000);
        sinal.Dispose();
    }
}
