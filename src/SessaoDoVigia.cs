/*
 * Throttles game reads into evaluations and tracks when the loaded save changes or goes away.
 * Observar takes each read with a time in seconds and resets everything on a new save id or after
 * two null reads in a row. It answers true only for a date not yet evaluated, and only once the
 * pause has passed. The same reset clears the session's warning keys.
 */
namespace FMActionLink.FMSH;

/// <summary>
/// O estado do vigia entre uma leitura e a outra: o save atual, a última data avaliada, a pausa mínima entre avaliações
/// e os avisos já dados nesta sessão.
/// 
/// Um save novo descarta esse estado. Leituras nulas seguidas também o descartam, como sinal de que o save sumiu.
/// </summary>
internal sealed class SessaoDoVigia
{
    public const double PausaMinimaEntreAvaliacoes = 5;

    /// <summary>Leituras nulas seguidas até o save sumir.</summary>
    private const int NulasParaSumirOSave = 2;

    private long?      idAtual;
    private DateOnly?  ultimaAvaliada;
    private double     proximaPermitida;
    private int        nulasSeguidas;
    private readonly HashSet<string> avisosDaSessao = new();

    /// <returns>True quando vale pedir a situação ao app.</returns>
    public bool Observar(LeituraDoJogo? leitura, double agora, out bool saveMudou)
    {
        saveMudou = false;

        if (leitura is not { } atual)
        {
            // A single null read is tolerated. The counter is not reset on the second one, so
            // every later null read resets again, with saveMudou false because idAtual is already
            // null.
            if (++nulasSeguidas < NulasParaSumirOSave)
            {
                return false;
            }
            saveMudou = idAtual is not null;
            Zerar();
            return false;
        }

        nulasSeguidas = 0;
        if (idAtual != atual.IdDoSave)
        {
            saveMudou = true;
            Zerar();
            idAtual = atual.IdDoSave;
        }

        // Example: a read at 10.0 is evaluated and sets the next allowed time to 15.0. A new date
        // read at 12.0 is refused, and because ultimaAvaliada was not updated, that date is
        // accepted at the first read from 15.0 on.
        if (ultimaAvaliada == atual.Data || agora < proximaPermitida)
        {
            return false;
        }
        ultimaAvaliada   = atual.Data;
        proximaPermitida = agora + PausaMinimaEntreAvaliacoes;
        return true;
    }

    /// <summary>Se a chave já foi avisada nesta sessão.</summary>
    public bool AvisouNaSessao(string chave) => avisosDaSessao.Contains(chave);

    /// <summary>Marca a chave como avisada nesta sessão.</summary>
    public void MarcarNaSessao(string chave) => avisosDaSessao.Add(chave);

    private void Zerar()
    {
        idAtual       = null;
        ultimaAvaliada = null;
        proximaPermitida = 0;
        avisosDaSessao.Clear();
    }
}
