/*
 * Turns the app's situation and the watcher's schedule into at most one reminder, returning null
 * when nothing should be shown. The caller passes jaAvisado to say which keys were already
 * acknowledged. The returned Aviso carries the keys to record once it is displayed, so the same
 * reminder is not repeated.
 */
using System;
using System.Collections.Generic;
using System.Linq;

namespace FMActionLink.FMSH;

/// <summary>
/// O que o FMSH faz a cada checkpoint, a parte que nao toca a UI
/// </summary>
internal sealed class Aviso
{
    public AcaoDoAviso Acao { get; }
    public MotivoDoAviso Motivo { get; }
    public bool Atrasado { get; }

    /// <summary>
    /// O estado reconhecido por este aviso: so entram depois que o aviso e mostrado
    /// </summary>
    public IReadOnlyList<string> Chaves { get; }

    public Aviso(AcaoDoAviso acao, MotivoDoAviso motivo, bool atrasado, IReadOnlyList<string> chaves)
    {
        Acao = acao;
        Motivo = motivo;
        Atrasado = atrasado;
        Chaves = chaves;
    }
}

internal static class DecisaoDoVigia
{
    // Chaves de conexao: ficam so na sessao, nunca no arquivo de avisados
    private const string PrefixoDaConexao = "conectar:";

    /// <summary>
    /// A chave de conexao para este save
    /// </summary>
    public static string ChaveDeConexao(long idDoSave) => PrefixoDaConexao + idDoSave;

    /// <summary>
    /// Se a chave e de conexao, e nao da agenda
    /// </summary>
    public static bool EhChaveDeSessao(string chave) => chave.StartsWith(PrefixoDaConexao, StringComparison.Ordinal);

    /// <summary>
    /// A pergunta toda, do lado em que nao ha jogo nem interface: o que a situacao de
    /// agora pede, com as decisoes por isso - avisar de novo ou nao - ja tomadas
    /// </summary>
    public static Aviso Decidir(
        SituacaoDoApp app, long idDoSave, DateOnly hoje, AgendaDoVigia? agenda, Func<string, bool> jaAvisado)
    {
        // Only Desconectado and MesmoSave can produce a reminder; another save, a busy app and any
        // other value, closed or old app included, all yield null.
        switch (app)
        {
            case SituacaoDoApp.OutroSave:
                return null;

            case SituacaoDoApp.Ocupado:
                return null;

            case SituacaoDoApp.Desconectado:
                {
                    var chave = ChaveDeConexao(idDoSave);

                    return DaAgenda(idDoSave, hoje, agenda, jaAvisado) ?? (jaAvisado(chave)
                        ? null
                        : new Aviso(AcaoDoAviso.Conectar, MotivoDoAviso.NaoConectado, false, new[] { chave }));
                }

            case SituacaoDoApp.MesmoSave:
                return DaAgenda(idDoSave, hoje, agenda, jaAvisado);

            default:
                return null;
        }
    }

    private static Aviso DaAgenda(long idDoSave, DateOnly hoje, AgendaDoVigia? agenda, Func<string, bool> jaAvisado)
    {
        if (agenda == null)
            return null;

        // Items whose key was already acknowledged drop out before anything else, so an
        // acknowledged item neither picks the reason nor marks the reminder as late.
        var itens = agenda.ItensDevidos(idDoSave, hoje).Where(i => !jaAvisado(i.Chave(idDoSave))).ToList();

        var faltaAuto = itens.Any(i => i.Tipo == TipoDeItem.AutoSnapshot);
        var faltaCheckup = itens.Any(i => i.Tipo == TipoDeItem.SeasonTracker);

        if (!faltaAuto && !faltaCheckup)
            return null;

        // With one AutoSnapshot and one SeasonTracker item left this is FaltamOsDois; with only
        // SeasonTracker items it is FaltaCheckup.
        var motivo = (faltaAuto, faltaCheckup) switch
        {
            (true, true) => MotivoDoAviso.FaltamOsDois,
            (true, false) => MotivoDoAviso.FaltaAutoSnapshot,
            _ => MotivoDoAviso.FaltaCheckup,
        };

        // Atrasado is true when any remaining item's date is before today, and every remaining
        // item's key goes into Chaves, whatever its type.
        return new Aviso(
            AcaoDoAviso.AbrirFmsh, motivo,
            atrasado: itens.Any(i => i.Data < hoje),
            chaves: itens.Select(i => i.Chave(idDoSave)).ToList());
    }
}
