/*
 * Converts a UI Toolkit element's box from panel coordinates into integer screen pixels. Outside
 * the Mac it also adds the origin of the game window's client area.
 */
using System.Runtime.InteropServices;
using UnityEngine;
using UnityEngine.UIElements;

namespace FMActionLink.FMSH;

using Mac = FMActionLink.Mac.MacOS;

/// <summary>
/// A tela: onde um elemento da interface do jogo aparece, em pixels de tela.
/// </summary>
internal static partial class TelaDoJogo
{
    private static nint janelaDoJogo;

    private struct Ponto
    {
        public int X;
        public int Y;
    }

    [DllImport("user32.dll", EntryPoint = "ClientToScreen")]
    private static extern bool ClientToScreen(nint janela, ref Ponto ponto);

    [DllImport("user32.dll", EntryPoint = "IsIconic")]
    private static extern bool IsIconic(nint janela);

    /// <summary>O retângulo do elemento em pixels de tela, ou null se a janela não está pronta ou a caixa é pequena demais.</summary>
    /// <remarks>
    /// Dois pontos da tela levados ao painel dão a escala entre o painel e a tela. Fora do Mac, a origem da área cliente
    /// da janela do jogo é somada ao resultado.
    /// </remarks>
    public static RectInt? DoRetangulo(IPanel painel, Rect caixa)
    {
        if (painel is null || !JanelaPronta() || float.IsNaN(caixa.width) || caixa.width < 2f || caixa.height < 2f)
        {
            return null;
        }

        Vector2 topoEsquerdo = RuntimePanelUtils.ScreenToPanel(painel, Vector2.zero);
        Vector2 fundoDireito = RuntimePanelUtils.ScreenToPanel(painel, new Vector2(Screen.width, Screen.height));
        // Example: on a screen 1920 pixels wide whose panel spans 0 to 960, porX is 2, so a box
        // from 100 to 200 maps to pixels 200 to 400.
        float porX = Screen.width / (fundoDireito.x - topoEsquerdo.x);
        float porY = Screen.height / (fundoDireito.y - topoEsquerdo.y);

        var origem = new Ponto();
        if (!Mac.Running)
        {
            // On the Mac the origin stays at (0,0), so nothing is added to the result.
            ClientToScreen(janelaDoJogo, ref origem);
        }

        int x0 = Mathf.RoundToInt((caixa.xMin - topoEsquerdo.x) * porX);
        int y0 = Mathf.RoundToInt((caixa.yMin - topoEsquerdo.y) * porY);
        int x1 = Mathf.RoundToInt((caixa.xMax - topoEsquerdo.x) * porX);
        int y1 = Mathf.RoundToInt((caixa.yMax - topoEsquerdo.y) * porY);
        // Width and height are taken from the rounded corners rather than from a rounded size, so
        // the right and bottom edges land exactly on the rounded corner positions.
        return new RectInt(origem.X + x0, origem.Y + y0, x1 - x0, y1 - y0);
    }
}
