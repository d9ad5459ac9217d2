/*
 * Runs the save watcher once per engine frame. Every two seconds of unscaled time it reads the
 * game and lets SessaoDoVigia decide whether this read needs an evaluation. It then starts at most
 * one pool task, which asks the app for the save's state and, if the app stays disconnected, reads
 * the schedule from disk. Results and connect replies come back through two concurrent queues
 * drained by the frame step, so decisions, warnings and button clicks are handled on the game
 * thread. Keys already warned about are kept per session in memory, or across sessions in a JSON
 * file under the BepInEx config path.
 */
using System.Collections.Concurrent;
using System.Net.Http;
using BepInEx;
using BepInEx.Configuration;
using BepInEx.Logging;
using UnityEngine;

namespace FMActionLink.FMSH;

/// <summary>
/// O vigia de save, chamado pelo Plugin a cada Update do motor.
/// 
/// A leitura do jogo (<see cref="LeitorDoJogo"/>) e o aviso ficam na thread principal; a consulta ao app e a leitura
/// da agenda rodam numa tarefa do pool. O resultado volta por uma fila, que o passo de cada frame esvazia.
/// 
/// Com o app conectado, a situação vem dele; com o app desconectado, o aviso também considera a agenda lida do disco.
/// </summary>
internal static class VigiaDoSave
{
    // Quando ligado, o aviso que pede para abrir o FMSH já o abre sozinho.
    public static ConfigEntry<bool>? AbrirSozinho;

    private static readonly SessaoDoVigia sessao = new();
    /// <summary>
    /// Status checks use a five-second timeout; connect requests use a separate client with sixty
    /// seconds.
    /// </summary>
    private static readonly ClienteDoVigia cliente = new(AppFmsh.LerPorta, new HttpClient { Timeout = TimeSpan.FromSeconds(5) });
    private static readonly ClienteDoVigia clienteDeConectar = new(AppFmsh.LerPorta, new HttpClient { Timeout = TimeSpan.FromSeconds(60) });

    private const float IntervaloDeLeitura = 2f;
    private const int ConfirmacaoDeDesconectadoMs = 8000; // espera antes de confirmar que o app está desconectado

    private static AvisadosEmDisco?   avisados;
    /// <summary>
    /// The last non-null read; results and connect replies for any other save id are checked
    /// against it and dropped.
    /// </summary>
    private static LeituraDoJogo?     ultimaLeitura;
    /// <summary>
    /// A read waiting for the running evaluation to finish; a newer read replaces it, so only the
    /// latest one waits.
    /// </summary>
    private static LeituraDoJogo?     avaliacaoPendente;
    private static float              proximaLeitura;
    /// <summary>
    /// Volatile because the pool task clears it in its finally block while the game thread reads
    /// it.
    /// </summary>
    private static volatile bool      avaliando;          // no máximo uma avaliação por vez
    private static readonly ConcurrentQueue<Resultado> prontos = new();
    private static readonly ConcurrentQueue<(long, ResultadoDeConectar)> prontosDeConectar = new();
    private static bool descricaoRelatada;
    /// <summary>
    /// Once set, it is never cleared, so any later exception from the step is swallowed without
    /// logging.
    /// </summary>
    private static bool falhaRelatada;

    /// <summary>Uma avaliação pronta: a leitura que a provocou e o decidido sobre ela.</summary>
    private sealed class Resultado
    {
        public LeituraDoJogo  Leitura;
        public SituacaoDoApp  Situacao;
        public AgendaDoVigia? Agenda;
    }

    private static string Documentos => PastaDoApp.Documentos;

    /// <summary>Idioma corrente do jogo, ou null se não der para ler.</summary>
    private static string? Idioma()
    {
        try
        {
            return SI.Translation.TranslationManager.CurrentLanguage;
        }
        catch
        {
            return null;
        }
    }

    public static void Passo()
    {
        try
        {
            PassoSemProteger();
        }
        catch (Exception ex)
        {
            if (falhaRelatada)
            {
                return;
            }
            falhaRelatada = true;
            Plugin.Registro.LogError("[FMSH] vigia: " + ex);
        }
    }

    private static void PassoSemProteger()
    {
        AvisoDoVigia.Manter();

        // Resultados que as tarefas deixaram na fila viram aviso ou silêncio aqui, na thread do jogo.
        while (prontos.TryDequeue(out var pronto))
        {
            Decidir(pronto);
        }
        while (prontosDeConectar.TryDequeue(out var resposta))
        {
            MostrarResultadoDeConectar(resposta.Item1, resposta.Item2);
        }

        // Both queues are drained on every frame before this throttle, so replies show up without
        // waiting for the next read.
        if (UnityEngine.Time.unscaledTime < proximaLeitura)
        {
            return;
        }
        proximaLeitura = UnityEngine.Time.unscaledTime + IntervaloDeLeitura;

        var leitura = LeitorDoJogo.Ler();

        if (!descricaoRelatada && leitura is not null)
        {
            descricaoRelatada = true;
            Plugin.Registro.LogInfo($"[FMSH] vigia: leitor do jogo = {LeitorDoJogo.Descricao}; save {leitura.Value.IdDoSave}, data {leitura.Value.Data:yyyy-MM-dd}");
        }
        // The frame clock in seconds gives SessaoDoVigia's pause its unit.
        bool avaliar = sessao.Observar(leitura, UnityEngine.Time.unscaledTime, out bool saveMudou);

        // O aviso do save anterior some quando o save muda ou some.
        if (saveMudou && AvisoDoVigia.Visivel)
        {
            EsconderAviso();
        }

        if (leitura is not null)
        {
            ultimaLeitura = leitura;
        }
        else if (saveMudou)
        {
            // Only a confirmed disappearance clears the last read; a single null read keeps it, so
            // pending results still match.
            ultimaLeitura = null;
            avaliacaoPendente = null;
        }
        // A null read never makes avaliar true, so avaliacaoPendente is only ever set to a real
        // read here.
        if (avaliar) avaliacaoPendente = leitura;
        if (avaliacaoPendente is not null && !avaliando)
        {
            // The flag is set before the task starts, so the next frame cannot launch a second
            // evaluation.
            avaliando = true;
            var paraAvaliar = avaliacaoPendente.Value;
            avaliacaoPendente = null;
            _ = Task.Run(() => Avaliar(paraAvaliar));
        }
    }

    /// <summary>Tarefa: consulta o app e lê a agenda pelo filesystem; o resultado volta na fila, nunca direto no jogo.</summary>
    private static async Task Avaliar(LeituraDoJogo leitura)
    {
        try
        {
            var situacao = await cliente.VerSituacao(leitura.IdDoSave);
            if (situacao == SituacaoDoApp.Desconectado)
            {
                // A disconnected answer is confirmed by a second check after eight seconds, and
                // only the second answer is kept.
                await Task.Delay(ConfirmacaoDeDesconectadoMs);
                situacao = await cliente.VerSituacao(leitura.IdDoSave);
            }
            // The schedule on disk is read only when the app is still disconnected; otherwise
            // Agenda stays null and the app's answer decides alone.
            AgendaDoVigia? agenda = situacao == SituacaoDoApp.Desconectado
                ? AgendaDoVigia.Ler(PastaDoApp.LerAgenda(Documentos))
                : null;

            prontos.Enqueue(new Resultado
            {
                Leitura  = leitura,
                Situacao = situacao,
                Agenda   = agenda,
            });
        }
        catch (Exception ex)
        {
            // A failed evaluation enqueues nothing, so no warning appears for that read.
            Plugin.Registro.LogWarning("[FMSH] vigia: avaliacao falhou: " + ex.Message);
        }
        finally
        {
            // Cleared in finally, so a failure cannot block all further evaluations.
            avaliando = false;
        }
    }

    /// <summary>Decide e mostra, na thread do jogo, o que a tarefa trouxe; descarta o resultado de um save que já saiu.</summary>
    private static void Decidir(Resultado resultado)
    {
        // Keys that DecisaoDoVigia marks as session keys are checked in memory and are forgotten
        // when the save changes; all other keys are checked against the file on disk.
        bool JaAvisado(string chave) => DecisaoDoVigia.EhChaveDeSessao(chave)
            ? sessao.AvisouNaSessao(chave)
            : avisados.Contem(chave);

        // A result for a save that has since changed or disappeared is discarded; for example, an
        // evaluation for save 12 that finishes after save 34 has been read.
        if (ultimaLeitura?.IdDoSave != resultado.Leitura.IdDoSave)
        {
            return;
        }

        // The file store is created on the first result that reaches a decision, so it exists
        // before JaAvisado or Marcar uses it.
        avisados ??= new AvisadosEmDisco(System.IO.Path.Combine(Paths.ConfigPath, "fm.actionlink.fmsh.avisados.json"));

        var aviso = DecisaoDoVigia.Decidir(resultado.Situacao, resultado.Leitura.IdDoSave, resultado.Leitura.Data,
            resultado.Agenda, JaAvisado);

        Plugin.Registro.LogInfo($"[FMSH] vigia: save {resultado.Leitura.IdDoSave}, data {resultado.Leitura.Data:yyyy-MM-dd}: " +
            $"app {resultado.Situacao}; " +
            $"agenda {(resultado.Agenda is null ? "sem" : (resultado.Agenda.TemEntrada(resultado.Leitura.IdDoSave) ? "com entrada" : "sem entrada"))}; " +
            $"aviso {aviso?.Motivo.ToString() ?? "nenhum"}");

        if (aviso is null)
        {
            return;
        }

        var idioma = Idioma();
        var texto = TextosDoVigia.Aviso(aviso.Motivo, aviso.Atrasado, idioma);
        long idDoSave = resultado.Leitura.IdDoSave;

        // With AbrirSozinho on, the app is opened immediately and the button's action does
        // nothing.
        if (aviso.Acao == AcaoDoAviso.AbrirFmsh && (AbrirSozinho?.Value ?? false))
        {
            AvisoDoVigia.Mostrar(texto, TextosDoVigia.Botao(aviso.Acao, idioma), () => { });
            AvisoDoVigia.MostrarEstado(TextosDoVigia.Estado(EstadoDaAcao.AbrindoFmsh, idioma), manterBotao: false);
            AppFmsh.AbrirSemPedido();
        }
        else
        {
            AvisoDoVigia.Mostrar(texto, TextosDoVigia.Botao(aviso.Acao, idioma), () => AoAgir(aviso.Acao, idDoSave));
        }
        // Keys are marked only after the warning is shown, so it does not repeat in this session
        // or, for keys stored on disk, in later runs.
        foreach (var chave in aviso.Chaves.Where(DecisaoDoVigia.EhChaveDeSessao)) sessao.MarcarNaSessao(chave);
        avisados.Marcar(aviso.Chaves.Where(c => !DecisaoDoVigia.EhChaveDeSessao(c)));
    }

    /// <summary>No clique: abre o app, ou pede a conexão e mostra o erro por extenso se não veio.</summary>
    private static void AoAgir(AcaoDoAviso acao, long idDoSave)
    {
        if (acao == AcaoDoAviso.AbrirFmsh)
        {
            AppFmsh.AbrirSemPedido();
            EsconderAviso();
            return;
        }

        // The status line appears at once; the connect reply arrives later through
        // prontosDeConectar, tagged with the save id it was made for.
        AvisoDoVigia.MostrarEstado(TextosDoVigia.Estado(EstadoDaAcao.Conectando, Idioma()), manterBotao: false);

        _ = Task.Run(async () =>
        {
            var resultado = await clienteDeConectar.Conectar();
            Plugin.Registro.LogInfo($"[FMSH] vigia: conectar pedido ao app: {resultado}");
            prontosDeConectar.Enqueue((idDoSave, resultado));
        });
    }

    private static void MostrarResultadoDeConectar(long idDoSave, ResultadoDeConectar resultado)
    {
        // A reply is ignored if the warning was closed or the save changed while the request was
        // running.
        if (!AvisoDoVigia.Visivel || ultimaLeitura?.IdDoSave != idDoSave)
        {
            return;
        }

        switch (resultado)
        {
            case ResultadoDeConectar.Conectado:
            case ResultadoDeConectar.JaConectado:
                EsconderAviso();
                break;
            case ResultadoDeConectar.Ocupado:
                // Busy and every other failure keep the warning open and replace its status text.
                AvisoDoVigia.MostrarEstado(TextosDoVigia.Estado(EstadoDaAcao.Ocupado, Idioma()), manterBotao: true);
                break;
            default:
                AvisoDoVigia.MostrarEstado(TextosDoVigia.Estado(EstadoDaAcao.Falhou, Idioma()), manterBotao: true);
                break;
        }
    }

    /// <summary>Esconde o aviso.</summary>
    private static void EsconderAviso()
    {
        AvisoDoVigia.Esconder();
    }
}
