/*
 * Reads the open save through the game's own objects: Ler gives the save id and the decoded game
 * date, IndiceDaPessoa walks the people table with TabelaDePessoas over a safe read of this
 * process's memory. The table's root sits at an offset known only for the builds listed in
 * OffsetsDaRaiz; on any other build BuildConhecida is false and no index is read.
 */
using System.Runtime.InteropServices;
using SI.Core;
using SI.Save;
using UnityEngine;

namespace FMActionLink.FMSH;

/// <summary>
/// O leitor do jogo: o save aberto e a posição de uma pessoa na tabela de pessoas do jogo.
/// </summary>
internal static class LeitorDoJogo
{
    /// <summary>
    /// As builds conhecidas (Application.version) e, em cada uma, onde o ponteiro da raiz da tabela de pessoas
    /// cai a contar do objeto do save.
    /// </summary>
    private static readonly Dictionary<string, int> OffsetsDaRaiz = new() { ["27.0.0"] = 0x48 };

    /// <summary>Se a build em execução tem um layout que o leitor conhece.</summary>
    public static bool BuildConhecida => OffsetsDaRaiz.ContainsKey(Application.version);

    /// <summary>Qual leitor e qual build estão em uso, para uma linha de log.</summary>
    public static string Descricao =>
        OffsetsDaRaiz.TryGetValue(Application.version, out var offset)
            ? $"leitor {Application.version} (offset 0x{offset:X})"
            : $"leitor sem layout para a build {Application.version}";

    /// <returns>O id do save aberto e a data do jogo, ou <c>null</c> sem save ou com uma data que não decodifica.</returns>
    public static LeituraDoJogo? Ler()
    {
        if (!ManualSingleton<LoadedSave>.Exists() || ManualSingleton<LoadedSave>.Instance is not { } save)
        {
            return null;
        }
        // A data vem empacotada no gameDate do SaveDateTime.
        if (save.dateTime is not { } quando || DataDoJogo.Decodificar(quando.gameDate) is not { } data)
        {
            return null;
        }
        return new LeituraDoJogo(save.saveId, data);
    }

    /// <returns>A posição da pessoa na tabela, ou <c>null</c> numa build desconhecida, sem save, ou se não achou.</returns>
    public static int? IndiceDaPessoa(uint uid, int? palpite)
    {
        if (!OffsetsDaRaiz.TryGetValue(Application.version, out var offset) ||
            !ManualSingleton<LoadedSave>.Exists() || ManualSingleton<LoadedSave>.Instance is not { } save)
        {
            return null;
        }
        return TabelaDePessoas.Indice((long)save.Pointer + offset, uid, palpite, LerBytes);
    }

    /// <summary>
    /// Lê a memória do próprio processo pelo ReadProcessMemory, que responde false em vez de derrubar o jogo
    /// quando o endereço não está legível.
    /// </summary>
    private static byte[] LerBytes(long endereco, int tamanho)
    {
        var bytes = new byte[tamanho];
        return ReadProcessMemory(GetCurrentProcess(), (IntPtr)endereco, bytes, (UIntPtr)tamanho, out var lidos) &&
               lidos == (UIntPtr)tamanho
            ? bytes
            : null;
    }

    [DllImport("kernel32.dll")]
    private static extern IntPtr GetCurrentProcess();

    [DllImport("kernel32.dll")]
    private static extern bool ReadProcessMemory(IntPtr processo, IntPtr endereco, byte[] destino, UIntPtr tamanho, out UIntPtr lidos);
}
