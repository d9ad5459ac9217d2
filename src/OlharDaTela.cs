/*
 * Decides when the Actions button should be searched for: during a window of SegundosProcurando
 * seconds opened by a mouse-button release, a key press or one of the game's panel events. Passo
 * runs every frame, extends the window on input, and every 2 seconds tries Prender. Prender
 * subscribes to the PanelManager's events once per manager instance, and each event goes through
 * Mudou. Until a subscription exists, searching stays on all the time.
 */
using System;
using SI.Bindable;
using SI.Core;
using UnityEngine;
using UnityEngine.InputSystem;

namespace FMActionLink.FMSH;

/// Segue as trocas de painel do jogo e os cliques e teclas do jogador, para
/// procurar o botão de Ações só logo depois deles. Só age fora do FM26.
internal static partial class OlharDaTela
{
    /// Tempo que a procura do Acoes continua depois de um clique, uma tecla ou uma troca de painel.
    private const float SegundosProcurando = 4f;
    /// <summary>
    /// False when the application's product name contains " 26". In that case Passo does nothing
    /// and Procurando stays true.
    /// </summary>
    private static readonly bool Fm27 =
        !Application.productName.Contains(" 26");
    private static float procurarAte;
    /// <summary>
    /// Time of the next subscription attempt; attempts are spaced 2 seconds apart.
    /// </summary>
    private static float proximoGancho;
    /// <summary>
    /// Native pointer of the PanelManager that already has the handlers. It is zero while none
    /// does, which keeps Procurando true.
    /// </summary>
    private static IntPtr preso;
    /// <summary>
    /// Set after a subscription error, after which Passo stops for good.
    /// </summary>
    private static bool falhou;
    /// <summary>
    /// Created once and reused, so each new PanelManager instance receives the same handler
    /// objects.
    /// </summary>
    private static PanelManager.PanelReadyDelegate aoFicarPronto;
    private static PanelManager.PanelClosedDelegate aoFechar;
    private static PanelManager.NewHighestPanelAfterClosingDelegate aoDescobrir;

    /// Se agora é hora de procurar o botão de Ações.
    public static bool Procurando =>
        !Preso || Time.unscaledTime < procurarAte;

    /// <summary>
    /// Set by Mudou and never cleared in this class; the setter is public.
    /// </summary>
    public static bool PainelMudou { get; set; }
    public static int Trocas { get; private set; }

    /// A cada quadro: olha se o jogador clicou ou apertou uma tecla e, a cada 2 segundos,
    /// tenta seguir os eventos de painel do jogo.
    public static void Passo()
    {
        if (!Fm27 || falhou)
        {
            return;
        }

        float agora = Time.unscaledTime;
        var mouse = Mouse.current;
        bool clicou = mouse != null &&
            (mouse.leftButton.wasReleasedThisFrame ||
             mouse.rightButton.wasReleasedThisFrame);
        // A missing keyboard counts as no key pressed.
        bool tecla = Keyboard.current?.anyKey.wasPressedThisFrame ?? false;
        if (clicou || tecla)
        {
            procurarAte = agora + SegundosProcurando;
        }
        if (agora < proximoGancho)
        {
            return;
        }

        proximoGancho = agora + 2f;
        Prender();
    }

    private static void Prender()
    {
        try
        {
            if (!ManualSingleton<PanelManager>.Exists())
            {
                return;
            }
            var pm = ManualSingleton<PanelManager>.Instance;
            // A manager whose pointer equals preso already has the handlers attached.
            if (pm == null || pm.Pointer == preso)
            {
                return;
            }
            aoFicarPronto ??= new Action<Panel>(_ => Mudou());
            aoFechar ??= new Action<PanelID, uint>((_, _) => Mudou());
            aoDescobrir ??= new Action<Panel>(_ => Mudou());
            pm.OnPanelReady += aoFicarPronto;
            pm.OnPanelClosed += aoFechar;
            pm.OnNewHighestPanelAfterClosing += aoDescobrir;
            preso = pm.Pointer;
            // Counts the hook itself as a change, so a search starts right away.
            Mudou();
            Plugin.Registro.LogInfo(
                "[FMSH] telas: procura o Acções só depois de uma troca de painel do jogo ou de um clique");
        }
        catch (Exception erro)
        {
            // Desiste de vez de seguir os eventos de painel, para não repetir a falha a cada 2 segundos.
            falhou = true;
            // Clearing preso leaves Procurando true from here on, because only the time window
            // depends on having a hook.
            preso = IntPtr.Zero;
            Plugin.Registro.LogWarning(
                $"[FMSH] telas: eventos de painel do jogo não seguidos ({erro.GetType().Name}: {erro.Message})");
        }
    }

    private static void Mudou()
    {
        procurarAte = Time.unscaledTime + SegundosProcurando;
        PainelMudou = true;
        Trocas++;
    }
}
