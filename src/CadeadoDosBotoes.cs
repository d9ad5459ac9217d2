/*
 * A small padlock drawn beside the profile buttons. Clicking it unlocks the buttons: while
 * unlocked each button follows the mouse when dragged, clicks on them do nothing and a hint shows
 * under the padlock. Clicking it again locks them and writes every moved position to a plain text
 * file, one "screen|skin|button=x;y" line each, as an offset from the place the game's layout
 * gives the button. The file is read once on construction, and every Passo reapplies the offsets
 * of its screen and skin to the buttons, so they come back where they were moved to across runs.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using Il2CppInterop.Runtime;
using UnityEngine;
using UnityEngine.InputSystem;
using UnityEngine.UIElements;

namespace FMActionLink.Cadeado
{
    /// <summary>
    /// O cadeado dos botões: destrancado, os botões são arrastados com o mouse e não clicam;
    /// trancado de novo, as posições vão para o arquivo, por tela, skin e botão.
    /// </summary>
    public class CadeadoDosBotoes
    {
        private const float LarguraDoCadeado = 14f;
        private const float AlturaDoCadeado = 18f;
        private static readonly Color CorDoCadeado = new Color(203 / 255f, 182 / 255f, 104 / 255f, 1f);

        /// <summary>A skin para a qual o último Passo colocou os botões.</summary>
        public static string SkinCarregada { get; private set; }

        /// <summary>Enquanto verdadeiro, os botões se arrastam e os cliques neles não valem.</summary>
        public bool Destrancado { get; private set; }

        /// <summary>O texto que aparece debaixo do cadeado enquanto ele está aberto.</summary>
        public string Dica { get; set; }

        private readonly string arquivo;
        private readonly Action<string> registrar;
        /// <summary>Deslocamento de cada botão, pela chave "tela|skin|botao".</summary>
        private readonly Dictionary<string, Vector2> posicoes = new Dictionary<string, Vector2>();
        private VisualElement cadeado;
        private TextElement dica;
        /// <summary>A chave do botão que está sendo arrastado, ou null.</summary>
        private string arrastado;
        private Vector2 mouseNoInicio, posicaoNoInicio;
        private float escalaDoArrasto = 1f;

        public CadeadoDosBotoes(string arquivo, Action<string> registrar)
        {
            this.arquivo = arquivo;
            this.registrar = registrar;
            if (!File.Exists(arquivo)) return;
            try
            {
                foreach (var linha in File.ReadAllLines(arquivo))
                {
                    if (string.IsNullOrWhiteSpace(linha)) continue;
                    // "perfil|fm26|comparar=120.5;-8": a chave até o último '=', e x;y na cultura invariante.
                    var igual = linha.LastIndexOf('=');
                    var xy = linha.Substring(igual + 1).Split(';');
                    if (igual <= 0 || xy.Length != 2) throw new FormatException("linha '" + linha + "'");
                    posicoes[linha.Substring(0, igual)] = new Vector2(
                        float.Parse(xy[0], CultureInfo.InvariantCulture), float.Parse(xy[1], CultureInfo.InvariantCulture));
                }
            }
            catch (Exception ex)
            {
                // Um arquivo ilegível não vale pela metade: os botões ficam onde o jogo os põe.
                posicoes.Clear();
                registrar("posicoes dos botoes ilegiveis em " + arquivo + ", comecando sem elas: " + ex.Message);
            }
        }

        /// <summary>A dica no idioma do jogo: português para pt ou "Português", inglês no resto.</summary>
        public static string DoIdioma(string idioma)
        {
            return FMActionLink.FMSH.TextosDoVigia.Portugues(idioma)
                ? "Arraste os botões para onde quiser; clique no cadeado para travar"
                : "Drag the buttons where you want them; click the padlock to lock";
        }

        /// <summary>
        /// Um quadro com os botões na tela: mostra o cadeado na fileira do primeiro, trata o clique nele
        /// e o arrasto, e põe cada botão na posição guardada para a tela e a skin.
        /// </summary>
        public void Passo(string tela, string skin, List<(string, VisualElement)> botoes, TextElement texto)
        {
            var primeiro = botoes.Count > 0 ? botoes[0].Item2 : null;
            if (primeiro?.panel == null) { Esconder(); return; }
            SkinCarregada = skin;
            Mostrar(primeiro.hierarchy.parent);
            var mouse = Mouse.current;
            var ponto = mouse == null ? Vector2.zero : PontoDoMouse(mouse, primeiro.panel);
            if (mouse != null && mouse.leftButton.wasPressedThisFrame && cadeado.worldBound.Contains(ponto))
                Alternar(texto);
            else if (mouse != null && Destrancado)
                Arrastar(mouse, ponto, tela, skin, botoes);
            foreach (var (nome, botao) in botoes)
            {
                posicoes.TryGetValue(Chave(tela, skin, nome), out var alvo);
                // Só reescreve o estilo quando a posição diverge mais de meio pixel.
                var atual = botao.style.translate.value;
                if (Math.Abs(atual.x.value - alvo.x) > 0.5f || Math.Abs(atual.y.value - alvo.y) > 0.5f)
                    botao.style.translate = new StyleTranslate(new Translate(new Length(alvo.x), new Length(alvo.y)));
            }
        }

        /// <summary>Esconde o cadeado e a dica, com o arrasto que houver.</summary>
        public void Esconder()
        {
            arrastado = null;
            if (cadeado != null && cadeado.resolvedStyle.display != DisplayStyle.None) cadeado.style.display = DisplayStyle.None;
        }

        private static string Chave(string tela, string skin, string botao) => tela + "|" + skin + "|" + botao;

        /// <summary>O mouse no espaço do painel: o Input System conta y de baixo para cima.</summary>
        private static Vector2 PontoDoMouse(Mouse mouse, IPanel painel)
        {
            var tela = mouse.position.ReadValue();
            return RuntimePanelUtils.ScreenToPanel(painel, new Vector2(tela.x, Screen.height - tela.y));
        }

        /// <summary>Começa, segue e termina o arrasto de um botão enquanto o cadeado está aberto.</summary>
        private void Arrastar(Mouse mouse, Vector2 ponto, string tela, string skin, List<(string, VisualElement)> botoes)
        {
            if (mouse.leftButton.wasPressedThisFrame)
            {
                // O último da lista ganha quando dois botões se sobrepõem, como o que é desenhado por cima.
                foreach (var (nome, botao) in botoes)
                {
                    if (botao.panel == null || !botao.worldBound.Contains(ponto)) continue;
                    arrastado = Chave(tela, skin, nome);
                    mouseNoInicio = ponto;
                    posicoes.TryGetValue(arrastado, out posicaoNoInicio);
                    // Dentro da fileira em escala (PelriTec), um pixel do mouse anda menos que um pixel do botão.
                    escalaDoArrasto = botao.layout.width > 1f ? botao.worldBound.width / botao.layout.width : 1f;
                }
            }
            if (arrastado == null) return;
            posicoes[arrastado] = posicaoNoInicio + (ponto - mouseNoInicio) / escalaDoArrasto;
            if (!mouse.leftButton.isPressed) arrastado = null;
        }

        /// <summary>Abre ou fecha o cadeado; ao fechar, grava as posições.</summary>
        private void Alternar(TextElement texto)
        {
            Destrancado = !Destrancado;
            arrastado = null;
            cadeado.MarkDirtyRepaint();
            // A dica usa a cor e a fonte do texto do botão do jogo, quando ele existe.
            if (texto != null)
            {
                dica.style.color = texto.resolvedStyle.color;
                dica.style.unityFontDefinition = new StyleFontDefinition(texto.resolvedStyle.unityFontDefinition);
            }
            dica.style.display = Destrancado ? DisplayStyle.Flex : DisplayStyle.None;
            if (Destrancado) return;
            try
            {
                File.WriteAllLines(arquivo, posicoes.Select(p => p.Key + "=" +
                    p.Value.x.ToString("0.#", CultureInfo.InvariantCulture) + ";" + p.Value.y.ToString("0.#", CultureInfo.InvariantCulture)));
                registrar($"posicoes dos botoes gravadas ({posicoes.Count}) em {arquivo}");
            }
            catch (Exception ex)
            {
                registrar("posicoes dos botoes nao gravadas em " + arquivo + ": " + ex.Message);
            }
        }

        /// <summary>Cria o cadeado na primeira vez e o põe na fileira dos botões, depois do último.</summary>
        private void Mostrar(VisualElement fileira)
        {
            if (cadeado == null)
            {
                // No fluxo da fileira, e não solto por cima: a fileira cresce com ele e o leva junto
                // em todo arranjo (preso à direita no FM27, em escala na PelriTec).
                cadeado = new VisualElement { name = "cadeado-dos-botoes", pickingMode = PickingMode.Position };
                cadeado.style.marginLeft = 6;
                cadeado.style.width = LarguraDoCadeado;
                cadeado.style.height = AlturaDoCadeado;
                cadeado.generateVisualContent = DelegateSupport.ConvertDelegate<Il2CppSystem.Action<MeshGenerationContext>>(
                    (Action<MeshGenerationContext>)Desenhar);
                dica = new TextElement { pickingMode = PickingMode.Ignore };
                dica.style.position = Position.Absolute;
                // Presa à direita do cadeado, a dica corre para baixo dos botões.
                dica.style.right = 0;
                dica.style.top = new Length(100, LengthUnit.Percent);
                dica.style.marginTop = 4;
                dica.style.fontSize = 11;
                dica.style.color = new Color(223 / 255f, 229 / 255f, 236 / 255f, 1f);
                dica.style.backgroundColor = new Color(5 / 255f, 9 / 255f, 14 / 255f, 0.85f);
                dica.style.paddingLeft = dica.style.paddingRight = 6;
                dica.style.paddingTop = dica.style.paddingBottom = 2;
                dica.style.whiteSpace = WhiteSpace.NoWrap;
                dica.style.display = Destrancado ? DisplayStyle.Flex : DisplayStyle.None;
                cadeado.hierarchy.Add(dica);
            }
            // Uma fileira nova (outra tela) recebe o cadeado; a antiga some com ele.
            if (cadeado.hierarchy.parent?.Pointer != fileira.Pointer) fileira.hierarchy.Add(cadeado);
            if (cadeado.resolvedStyle.display == DisplayStyle.None) cadeado.style.display = DisplayStyle.Flex;
            if (dica.text != (Dica ?? "")) dica.text = Dica ?? "";
        }

        /// <summary>O cadeado: o corpo cheio embaixo e a alça por cima, com a perna direita solta quando aberto.</summary>
        private void Desenhar(MeshGenerationContext ctx)
        {
            var r = cadeado.contentRect;
            if (r.width < 4 || r.height < 4) return;
            var p = ctx.painter2D;
            var topoDoCorpo = r.yMin + r.height * 0.45f;
            p.fillColor = CorDoCadeado;
            p.BeginPath();
            p.MoveTo(new Vector2(r.xMin, topoDoCorpo));
            p.LineTo(new Vector2(r.xMax, topoDoCorpo));
            p.LineTo(new Vector2(r.xMax, r.yMax));
            p.LineTo(new Vector2(r.xMin, r.yMax));
            p.ClosePath();
            p.Fill(FillRule.NonZero);
            var esquerda = r.xMin + r.width * 0.25f;
            var direita = r.xMax - r.width * 0.25f;
            p.lineWidth = 2f;
            p.strokeColor = CorDoCadeado;
            p.BeginPath();
            p.MoveTo(new Vector2(esquerda, topoDoCorpo));
            p.LineTo(new Vector2(esquerda, r.yMin + 1));
            p.LineTo(new Vector2(direita, r.yMin + 1));
            p.LineTo(new Vector2(direita, Destrancado ? r.yMin + r.height * 0.25f : topoDoCorpo));
            p.Stroke();
        }
    }
}
