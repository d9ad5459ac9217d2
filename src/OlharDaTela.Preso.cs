/*
 * Tells whether OlharDaTela has hooked the game's panel events.
 */
namespace FMActionLink.FMSH;

internal static partial class OlharDaTela
{
    /// Se os eventos de painel do jogo já estão seguidos: o PanelManager que os recebeu fica em preso.
    public static bool Preso => preso != IntPtr.Zero;
}
