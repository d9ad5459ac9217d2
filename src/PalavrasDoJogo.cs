/*
 * Keeps the case-insensitive set of labels the Actions button may show in the game's current
 * language. Atualizar rebuilds the set only when the language read from TranslationManager
 * changes. It adds the three fixed words first, then the game's translation for each listed
 * number, trimmed, skipping any that are blank or fail.
 */
using System;
using System.Collections.Generic;
using SI.Translation;

namespace FMActionLink.FMSH;

/// <summary>
/// As palavras do botão de Ações no idioma atual do jogo: as traduções do jogo,
/// lidas pelo número, mais as palavras de reserva.
/// </summary>
internal static class PalavrasDoJogo
{
    private static readonly int[] NumerosDeAcoes =
    {
        15530, 15532, 15539, 20166, 21119, 23223, 23702, 23705, 27064, 30196,
        30534, 30535, 31016, 31032, 31155, 32190, 36896, 38682, 38839, 39143
    };

    private static readonly string[] AcoesDeReserva = { "Acções", "Ações", "Actions" };

    /// <summary>As palavras procuradas, sem diferença entre maiúsculas e minúsculas.</summary>
    public static readonly HashSet<string> Acoes = new(StringComparer.OrdinalIgnoreCase);

    /// <summary>
    /// Starts at a value that a null language never equals, so the first call builds the list even
    /// when reading the language fails.
    /// </summary>
    private static string idioma = "\0";

    /// <summary>O idioma para o qual a lista foi montada.</summary>
    public static string Idioma => idioma;

    /// <summary>
    /// Remonta a lista quando o idioma do jogo muda.
    /// </summary>
    public static void Atualizar()
    {
        string atual;
        try
        {
            atual = TranslationManager.CurrentLanguage;
        }
        catch
        {
            // A failure counts as a null language, so while reading keeps failing, the list is not
            // rebuilt again.
            atual = null;
        }
        if (atual == idioma)
        {
            return;
        }
        idioma = atual;
        Acoes.Clear();
        foreach (var palavra in AcoesDeReserva)
        {
            Acoes.Add(palavra);
        }
        foreach (int numero in NumerosDeAcoes)
        {
            var t = Traduzir(numero);
            if (!string.IsNullOrWhiteSpace(t))
            {
                // The set drops a translation that matches a word already present, ignoring case.
                Acoes.Add(t.Trim());
            }
        }
        Plugin.Registro.LogInfo(
            $"[FMSH] idioma do jogo '{atual}': procurando '{string.Join("', '", Acoes)}'");
    }

    private static string Traduzir(int numero)
    {
        try
        {
            // Any exception while building or reading the translation yields null, which Atualizar
            // skips.
            var id = new TranslationID(numero, "");
            return id.TranslatedString;
        }
        catch
        {
            return null;
        }
    }
}
