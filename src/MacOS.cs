/*
 * The few macOS calls the plugin needs: whether it runs there, the user's real Documents folder,
 * a leading ~ expanded, an app bundle opened with the system's open, and the game brought to the
 * front through osascript.
 */
using System.Diagnostics;
using System.Runtime.InteropServices;

namespace FMActionLink.Mac;

/// <summary>
/// O auxiliar do Mac: o que no Windows vem do Win32 e aqui vem do próprio sistema.
/// </summary>
internal static class MacOS
{
    /// <summary>Se o jogo roda no macOS.</summary>
    public static bool Running => RuntimeInformation.IsOSPlatform(OSPlatform.OSX);

    /// <summary>A pasta Documents de verdade do usuário (~/Documents).</summary>
    public static string Documents => ExpandHome("~/Documents");

    /// <summary>Troca um ~ no início do caminho pela pasta pessoal do usuário.</summary>
    public static string ExpandHome(string caminho)
    {
        if (caminho != "~" && !caminho.StartsWith("~/", StringComparison.Ordinal))
        {
            return caminho;
        }
        return Environment.GetFolderPath(Environment.SpecialFolder.UserProfile) + caminho[1..];
    }

    /// <summary>Abre o pacote .app pelo open do sistema; os argumentos, quando vêm, vão depois de --args.</summary>
    public static void Open(string caminho, string argumentos)
    {
        var abrir = new ProcessStartInfo("open") { UseShellExecute = false };
        abrir.ArgumentList.Add("-a");
        abrir.ArgumentList.Add(caminho);
        if (argumentos != null)
        {
            abrir.ArgumentList.Add("--args");
            abrir.ArgumentList.Add(argumentos);
        }
        Process.Start(abrir)?.Dispose();
    }

    /// <summary>Pede ao osascript que traga este processo para a frente, sem esperar; devolve o texto para o log.</summary>
    public static string BringGameToFront()
    {
        var script = "tell application \"System Events\" to set frontmost of (first process whose unix id is " +
                     Environment.ProcessId + ") to true";
        try
        {
            var osascript = new ProcessStartInfo("osascript") { UseShellExecute = false };
            osascript.ArgumentList.Add("-e");
            osascript.ArgumentList.Add(script);
            Process.Start(osascript)?.Dispose();
            return "pedido ao osascript";
        }
        catch (Exception erro)
        {
            // O painel já abriu; só o foco falhou.
            return $"osascript falhou ({erro.Message})";
        }
    }
}
