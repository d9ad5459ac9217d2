/*
 * The on-screen half of the Player Data page. ManterPainel runs every frame while the page is on:
 * it lays our panel over the profile body under the header, in the page's background colour for
 * the skin, hides the body's own elements beneath it and keeps a notice saying why no image has
 * arrived yet, until the first painted frame replaces it. A panel that lost its panel (the game
 * rebuilt the body) is dropped and laid again. AcompanharNaJonukas turns the header button into a
 * copy of the Jonukas actions button and keeps it after the row of buttons on the header line.
 */
using System;
using UnityEngine;
using UnityEngine.UIElements;

namespace FMActionLink.FMSH;

internal static partial class PlayerDataNoJogo
{
    private static readonly Color CorDoAviso = new(223f / 255f, 229f / 255f, 236f / 255f, 1f);

    /// <summary>
    /// Needs the header and its laid-out bottom. The panel goes into the header's parent just before
    /// the header, so the header and anything hanging from it (our button) stay drawn above it, and
    /// the body's elements after the header are hidden instead.
    /// </summary>
    private static void ManterPainel()
    {
        var cabecalho = Cabecalho();
        var corpo = cabecalho?.hierarchy.parent;
        if (corpo?.panel == null) return;
        // The same area AreaDoCorpo measures: from the header's bottom to the body's, at least 50 px.
        var topo = cabecalho!.worldBound.yMax - corpo.worldBound.yMin;
        if (float.IsNaN(topo) || !(corpo.worldBound.yMax - cabecalho.worldBound.yMax >= 50f)) return;
        // Um painel solto (o jogo refez o corpo) ou noutro corpo sai, devolvendo o que escondeu.
        if (painel != null && (painel.panel == null || painel.hierarchy.parent?.Pointer != corpo.Pointer)) RemoverPainel();
        if (painel == null) CriarPainel(corpo, cabecalho, topo);
        else if (Math.Abs(painel.resolvedStyle.top - topo) > 0.5f) painel.style.top = topo;
        var fundo = FundoDaSkin(skinDaPagina);
        if (painel!.style.backgroundColor.value != fundo) painel.style.backgroundColor = fundo;
        EsconderDoCorpo(corpo, cabecalho.worldBound.yMax);
        var texto = pintouDesdeQueLigou ? "" : TextoDoAviso();
        if (aviso!.text != texto) aviso.text = texto;
    }

    private static void CriarPainel(VisualElement corpo, VisualElement cabecalho, float topo)
    {
        painel = new VisualElement { name = NomeDoPainel, pickingMode = PickingMode.Position };
        painel.style.position = Position.Absolute;
        painel.style.left = 0f;
        painel.style.right = 0f;
        painel.style.bottom = 0f;
        painel.style.top = topo;
        // The notice sits in the middle of the panel.
        painel.style.alignItems = Align.Center;
        painel.style.justifyContent = Justify.Center;
        aviso = new Label("") { pickingMode = PickingMode.Ignore };
        aviso.style.color = CorDoAviso;
        aviso.style.fontSize = 16f;
        painel.hierarchy.Add(aviso);
        corpo.hierarchy.Insert(corpo.hierarchy.IndexOf(cabecalho), painel);
        // A frame already painted for this switch-on (the page reopened, or the screen changed)
        // shows at once.
        if (pintouDesdeQueLigou && textura != null) MostrarTextura();
        Plugin.Registro.LogInfo($"[FMSH] player data no jogo: painel sobre o corpo #{corpo.name}, abaixo de #{cabecalho.name} (y {cabecalho.worldBound.yMax:0}-{corpo.worldBound.yMax:0})");
    }

    /// <summary>
    /// Hides every child of the body that starts below the header (other than the panel), once
    /// each; elements the game adds later are caught on the next frame.
    /// </summary>
    private static void EsconderDoCorpo(VisualElement corpo, float fimDoCabecalho)
    {
        for (var i = 0; i < corpo.hierarchy.childCount; i++)
        {
            var el = corpo.hierarchy.ElementAt(i);
            if (el.Pointer == painel!.Pointer || el.worldBound.yMin < fimDoCabecalho - 2f) continue;
            if (escondidos.Exists(e => e.el.Pointer == el.Pointer)) continue;
            escondidos.Add((el, el.style.visibility));
            el.style.visibility = Visibility.Hidden;
        }
    }

    private static Color FundoDaSkin(string? skin) => skin switch
    {
        "mrtini" => FundoNaMrTini,
        "ctrl26" => FundoNaCtrl26,
        "fm27" => FundoNoFm27,
        _ => FundoDaPagina,
    };

    /// <summary>
    /// Why there is no image yet: the app's answer when it refused the browser, the app being
    /// opened or absent, the connection under way, or the page loading.
    /// </summary>
    private static string TextoDoAviso()
    {
        if (navegador != null) return "Loading the player's page…";
        return NavegadorDoJogo.MotivoSemNavegador switch
        {
            "versao" => "Update the app to see Player Data here",
            "navegador" => "The app could not open its browser",
            _ => portaDoApp != null ? "Connecting to the app…" : abriuOApp ? "Opening the app…" : "The app is not open",
        };
    }

    /// <summary>
    /// On the Jonukas header the button lives on the header line: the first call swaps the copy of
    /// the FM27 actions button for a copy of the Jonukas one, and every call keeps it FolgaNaJonukas
    /// after the row of buttons (after the seals while there is no row), centred on the ribbon.
    /// </summary>
    private static void AcompanharNaJonukas(FileiraCompartilhada.Jonukas jonukas)
    {
        if (botaoNoCabecalho!.hierarchy.parent?.Pointer != jonukas.Linha.Pointer)
        {
            botaoNoCabecalho.RemoveFromHierarchy();
            botaoNoCabecalho = BotaoDaJonukas(jonukas.Acoes);
            jonukas.Linha.hierarchy.Add(botaoNoCabecalho);
            Plugin.Registro.LogInfo("[FMSH] player data no jogo: botao na linha do cabecalho da Jonukas, depois da fileira");
        }
        var linha = jonukas.Linha.worldBound;
        var depois = FileiraCompartilhada.FileiraEm(jonukas.Linha)?.worldBound.xMax ?? FileiraCompartilhada.FimDosSelos(jonukas);
        var centro = jonukas.FitaDoAcoes.worldBound.center.y;
        var altura = botaoNoCabecalho.layout.height;
        if (float.IsNaN(linha.xMin) || float.IsNaN(depois) || float.IsNaN(centro) || float.IsNaN(altura)) return;
        FileiraCompartilhada.Mover(botaoNoCabecalho, depois + FolgaNaJonukas - linha.xMin, centro - linha.yMin - altura / 2f);
    }
}
