/*
 * Finds the game window, the top-level visible window of this process, and tells whether it is
 * there and not minimised. On the Mac the window is always ready.
 */
using System.Runtime.InteropServices;

namespace FMActionLink.FMSH;

using Mac = FMActionLink.Mac.MacOS;

internal static partial class TelaDoJogo
{
    private delegate bool AoVerJanela(nint janela, nint extra);

    [DllImport("user32.dll", EntryPoint = "EnumWindows")]
    private static extern bool EnumWindows(AoVerJanela aoVer, nint extra);

    [DllImport("user32.dll", EntryPoint = "GetWindowThreadProcessId")]
    private static extern uint GetWindowThreadProcessId(nint janela, out uint processo);

    [DllImport("user32.dll", EntryPoint = "IsWindowVisible")]
    private static extern bool IsWindowVisible(nint janela);

    /// <summary>Se a janela do jogo existe e não está minimizada; procura a janela em janelaDoJogo enquanto não a achou.</summary>
    private static bool JanelaPronta()
    {
        if (Mac.Running)
        {
            return true;
        }
        if (janelaDoJogo == 0)
        {
            EnumWindows(DoJogo, 0);
        }
        return janelaDoJogo != 0 && !IsIconic(janelaDoJogo);
    }

    /// <summary>Guarda a primeira janela visível deste processo e para a enumeração nela.</summary>
    private static bool DoJogo(nint janela, nint extra)
    {
        GetWindowThreadProcessId(janela, out var processo);
        if (processo != Environment.ProcessId || !IsWindowVisible(janela))
        {
            return true;
        }
        janelaDoJogo = janela;
        return false;
    }
}
