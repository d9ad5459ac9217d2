/*
 * Picks the fixed warning, button and status texts for the watcher, choosing Portuguese or English
 * from the game's language string.
 */
namespace FMActionLink.FMSH;

/// <summary>
/// Os textos do aviso e do botão do vigia, em português quando o idioma do jogo é pt e em inglês no resto.
/// </summary>
internal static class TextosDoVigia
{
    internal static bool Portugues(string? idioma)
    {
        // Examples: pt-BR and pt_PT both split to "pt"; "Português" lowercases to a string
        // containing "portug"; null or any other code falls back to English.
        var codigo = (idioma ?? "").Trim().ToLowerInvariant();
        return codigo.Split('-', '_', ' ')[0] == "pt" || codigo.Contains("portug");
    }

    public static string Aviso(MotivoDoAviso motivo, bool atrasado, string? idioma)
    {
        bool pt = Portugues(idioma);
        // The default arm covers every reason not listed above and shows it as both Auto snapshot
        // and Season Tracker; atrasado switches each text from "today" to "pending".
        return motivo switch
        {
            MotivoDoAviso.NaoConectado => pt ? "O FMSH não está conectado a este save" : "FMSH is not connected to this save",
            MotivoDoAviso.FaltaAutoSnapshot => pt ? (atrasado ? "Auto snapshot pendente" : "Auto snapshot hoje") : (atrasado ? "Auto snapshot pending" : "Auto snapshot today"),
            MotivoDoAviso.FaltaCheckup => pt ? (atrasado ? "Season Tracker: leitura pendente" : "Season Tracker: leitura hoje") : (atrasado ? "Season Tracker: reading pending" : "Season Tracker: reading today"),
            _ => pt ? (atrasado ? "Auto snapshot e Season Tracker pendentes" : "Auto snapshot e Season Tracker hoje") : (atrasado ? "Auto snapshot and Season Tracker pending" : "Auto snapshot and Season Tracker today"),
        };
    }

    public static string Botao(AcaoDoAviso acao, string? idioma)
    {
        bool pt = Portugues(idioma);
        // Any action other than AbrirFmsh is labelled as Connect.
        return acao == AcaoDoAviso.AbrirFmsh ? (pt ? "Abrir FMSH" : "Open FMSH") : (pt ? "Conectar" : "Connect");
    }

    public static string Estado(EstadoDaAcao estado, string? idioma)
    {
        bool pt = Portugues(idioma);
        // Any state not listed here, such as AbrindoFmsh, gets the opening text.
        return estado switch
        {
            EstadoDaAcao.Conectando => pt ? "Conectando..." : "Connecting...",
            EstadoDaAcao.Ocupado => pt ? "O FMSH está ocupado. Tente de novo em instantes." : "FMSH is busy. Try again shortly.",
            EstadoDaAcao.Falhou => pt ? "Não deu para conectar. Abra o FMSH." : "Could not connect. Open FMSH.",
            _ => pt ? "Abrindo o FMSH..." : "Opening FMSH...",
        };
    }
}
