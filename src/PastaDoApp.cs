/*
 * Lets the game and the companion app find each other through files under a shared Documents
 * folder. The app's port and schedule files are read from whichever of two folders holds the
 * newest copy, and read failures become null. The game publishes its own port by writing a JSON
 * text into the hub folder. On exit it deletes that file only if the file still carries the game's
 * own pid.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using FMActionLink.Mac;

namespace FMActionLink.FMSH;

/// O que o jogo e o app falam pela pasta de Documentos, em dois sentidos.
///
/// App → jogo: o `porta_do_app` e a `agenda_do_vigia.json`, procurados na pasta
/// do hub e na `alpha` (o mais recente vence). Jogo → app: o `porta_do_jogo.json`
/// na pasta do hub.
internal static class PastaDoApp
{
    public const string ArquivoDaPorta = "porta_do_app";
    public const string ArquivoDaAgenda = "agenda_do_vigia.json";
    public const string ArquivoDaPortaDoJogo = "porta_do_jogo.json";

    /// Pasta pessoal de Documentos que o app e o jogo compartilham.
    /// No macOS, a real (/Users/<vc>/Documents), vinda de `MacOS.Documents`.
    public static string Documentos =>
        MacOS.Running ? MacOS.Documents
                      : Environment.GetFolderPath(Environment.SpecialFolder.MyDocuments);

    /// <summary>
    /// The order matters: the hub folder comes first, so on equal write times the stable sort keeps
    /// the hub copy ahead of the alpha copy.
    /// </summary>
    private static IEnumerable<string> Pastas(string documentos)
    {
        yield return Path.Combine(documentos, "FM Season Hub");
        yield return Path.Combine(documentos, "FM Season Hub", "alpha");
    }

    /// <summary>
    /// Returns null when neither folder has the file; otherwise the full path of the copy with the
    /// latest UTC write time.
    /// </summary>
    private static string? MaisRecente(string documentos, string arquivo) =>
        Pastas(documentos)
            .Select(p => new FileInfo(Path.Combine(p, arquivo)))
            .Where(f => f.Exists)
            .OrderByDescending(f => f.LastWriteTimeUtc)
            .FirstOrDefault()?.FullName;

    /// A porta do app, ou null. Corrida com o app: IO falho = null.
    public static int? LerPorta(string documentos)
    {
        string? caminho = MaisRecente(documentos, ArquivoDaPorta);
        if (caminho is null) return null;
        // Trim drops a trailing newline or spaces; any text that is not a whole integer also
        // yields null.
        try { return int.TryParse(File.ReadAllText(caminho).Trim(), out int porta) ? porta : null; }
        catch (IOException) { return null; }
    }

    /// Grava a porta do jogo para o app achar. Escrita por temporário + renomeação.
    public static string? GravarPortaDoJogo(string documentos, string json)
    {
        string pasta = Path.Combine(documentos, "FM Season Hub");
        // The hub folder is never created here; if it is missing, null tells the caller nothing
        // was published.
        if (!Directory.Exists(pasta)) return null;
        string caminho = Path.Combine(pasta, ArquivoDaPortaDoJogo);
        string temporario = caminho + ".tmp";
        try
        {
            // The text goes to a temporary name first and is then moved over the final name, so
            // the app never reads a half-written port file there.
            File.WriteAllText(temporario, json);
            File.Move(temporario, caminho, overwrite: true);
            return caminho;
        }
        catch (Exception e) when (e is IOException or UnauthorizedAccessException) { return null; }
    }

    /// Apaga a porta do jogo no exit, se ainda é a dele. Um segundo jogo pode ter assumido.
    public static void ApagarPortaDoJogo(string documentos, int pid)
    {
        string caminho = Path.Combine(documentos, "FM Season Hub", ArquivoDaPortaDoJogo);
        try
        {
            // The trailing comma stops prefix matches: pid 12 looks for "pid":12, and so skips a
            // file holding "pid":123, even though "pid":12 alone would match it.
            if (File.Exists(caminho) && File.ReadAllText(caminho).Contains($"\"pid\":{pid},"))
                File.Delete(caminho);
        }
        catch (Exception e) when (e is IOException or UnauthorizedAccessException) { }
    }

    /// A agenda do hub: a mais recente entre a pasta do hub e a `alpha`.
    public static string? LerAgenda(string documentos)
    {
        string? caminho = MaisRecente(documentos, ArquivoDaAgenda);
        if (caminho is null) return null;
        // The raw text is returned unparsed.
        try { return File.ReadAllText(caminho); } catch (IOException) { return null; }
    }
}
