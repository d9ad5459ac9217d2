/*
 * Keeps a row of quick-action button groups beside the profile's actions box, choosing one of four
 * placements from what surrounds the box: in the Jonukas header line after the status seals,
 * absolutely placed off an FM27 banner box, loose and scaled after the last profile tab when the
 * PelriTec menus are present, or inline right after the actions button. Colocar creates the row
 * once in its home element, swaps in the given group, tags it with its box and restores name
 * order. Acompanhar is then called repeatedly to reposition or rescale the row and the extra tab.
 * The cached, throttled Jonukas lookup and the last reported text and frame are static state
 * shared by all calls, and Colocar clears the report state so the next follow-up logs again.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using UnityEngine;
using UnityEngine.UIElements;

namespace FMActionLink.FMSH
{
    /// <summary>
    /// A fileira dos botões (<c>actionlink-row</c>), posta conforme o perfil: depois dos selos na skin Jonukas,
    /// junto da caixa de Ações no cabeçalho do FM27, depois da última aba com os menus do PelriTec, ou ao lado
    /// do botão de Ações sem eles.
    /// </summary>
    internal static class FileiraCompartilhada
    {
        /// <summary>
        /// Element name that Colocar, FileiraEm, NossoGrupoEm and the follow-up code all use to
        /// find the row among direct children, so renaming it in one place only would orphan
        /// existing rows.
        /// </summary>
        public const string NomeDaFileira = "actionlink-row";
        /// <summary>
        /// Name of this module's own group inside the row; JaTemNosso looks only for this name, and
        /// Ordenar sorts every group by name with ordinal comparison.
        /// </summary>
        public const string NomeDoGrupo = "actionlink-group-000-fmsh";

        /// <summary>
        /// Matched either as an element name or as a class on a sibling of the actions box; either
        /// match counts as the PelriTec menus being present.
        /// </summary>
        private const string MarcaDaPelriTec = "header-training-dropdowns";
        private const string AbasDoPerfil = "TabButtons";
        private const float FolgaDaUltimaAba = 4f;     // px entre a última aba e a fileira
        private const float EscalaNaPelriTec = 0.85f;
        private const float EscalaMinimaNaPelriTec = 0.6f;
        private const float FolgaDosMenus = 6f;        // px entre a fileira e a caixa de menus

        private const string NomeDaAbaExtra = "fmsh-aba-player-data";
        private const string CabecalhoDoFm27 = "report-player-banner-";
        private const float FolgaAntesDoAcoes = 8f;

        private const string CabecalhoDeNaoJogador = "report-non-player-";
        private const string PerfilDaJonukas = "heft-profil";
        private const float SegundosEntreBuscasDaJonukas = 0.5f;
        private const float FolgaSemSelos = 4f;          // px entre a caixa de Ações e a fileira quando não há selo
        private static Jonukas jonukas;        // cache da última busca
        private static IntPtr caixaDaJonukas;  // a caixa de Acções a que o cache pertence
        private static IntPtr caixaBuscada;     // caixa da última busca, achasse ou não
        private static float proximaBuscaDaJonukas;

        private static bool registrouJonukas;    // uma linha única no log quando a skin Jonukas é achada
        private const float AlturaMinimaNaJonukas = 28f;
        private static string posicaoRelatada;   // última posição registrada no log (ver Relatar)
        /// <summary>
        /// Eight rounded coordinates of the last logged frame, shared by the FM27 and Jonukas
        /// branches; the Jonukas branch fills the last two slots with zeros.
        /// </summary>
        private static (int, int, int, int, int, int, int, int) quadroRelatado;
        /// <summary>
        /// Holds the four Jonukas header elements found by one lookup, kept in the static cache
        /// until the box changes or Linha or Acoes leave their panel.
        /// </summary>
        internal sealed class Jonukas
        {
            public VisualElement Cabecalho;
            public VisualElement Linha;
            public VisualElement Acoes;
            public VisualElement FitaDoAcoes;   // <c>.pf-knopf-folie</c>, ou Acoes quando ela falta
        }

        /// <summary>
        /// O perfil da skin Jonukas (<c>#heft-profil</c>) acima da caixa de Ações, ou <c>null</c> sem ele.
        /// O resultado fica em cache para a caixa em que nasceu; sem achar, a busca só se repete a cada meio segundo na mesma caixa.
        /// </summary>
        internal static Jonukas NaJonukas(VisualElement caixaDeAcoes)
        {
            if (caixaDeAcoes == null) return null;
            // The cache is reused only for the same box, compared by native pointer, and only
            // while both Linha and Acoes are still attached to a panel; otherwise it is dropped.
            if (jonukas != null && caixaDaJonukas == caixaDeAcoes.Pointer && jonukas.Linha.panel != null && jonukas.Acoes.panel != null) return jonukas;
            jonukas = null;
            var t = Time.unscaledTime;
            // Throttle: a repeat lookup on the same box is skipped until half a second of unscaled
            // time has passed since the previous one, while a different box is searched at once.
            if (t < proximaBuscaDaJonukas && caixaBuscada == caixaDeAcoes.Pointer) return null;
            proximaBuscaDaJonukas = t + SegundosEntreBuscasDaJonukas;
            caixaBuscada = caixaDeAcoes.Pointer;
            VisualElement perfil = null;
            // Walks up from the box's parent, checking the direct children of each ancestor for a
            // visible element with the profile name, and stops at the first ancestor that has one.
            for (var p = caixaDeAcoes.hierarchy.parent; p != null && perfil == null; p = p.hierarchy.parent) perfil = Filhos(p).FirstOrDefault(c => c.name == PerfilDaJonukas && c.resolvedStyle.display != DisplayStyle.None);
            // Each step of the pf-kopf, pf-lage, pf-knopf chain returns null on a null parent, so
            // a break anywhere in the chain ends up as the null check on acoes.
            var cabecalho = FilhoComClasse(perfil, "pf-kopf");
            var linha = FilhoComClasse(cabecalho, "pf-lage");
            var acoes = FilhoComClasse(linha, "pf-knopf");
            if (acoes == null) return null;
            // FitaDoAcoes falls back to Acoes itself, so callers can always read its bounds
            // without a null check.
            jonukas = new Jonukas { Cabecalho = cabecalho, Linha = linha, Acoes = acoes, FitaDoAcoes = FilhoComClasse(acoes, "pf-knopf-folie") ?? acoes };
            caixaDaJonukas = caixaDeAcoes.Pointer;
            // The flag is never reset, so the skin message is logged at most once for the life of
            // the process, however many boxes are found.
            if (!registrouJonukas)
            {
                registrouJonukas = true;
                Plugin.Registro.LogInfo("[FMSH] skin Jonukas: cabecalho proprio (#" + PerfilDaJonukas + "); os botoes vao depois dos selos de estado");
            }
            return jonukas;
        }

        /// <summary>
        /// Only direct children are checked, and the first one carrying the class wins.
        /// </summary>
        private static VisualElement FilhoComClasse(VisualElement el, string classe)
            => el == null ? null : Filhos(el).FirstOrDefault(c => c.ClassListContains(classe));

        /// <summary>A skin em que estão os nossos botões: "jonukas", "pelritec", "fm27" ou "fm26".</summary>
        internal static string SkinDosBotoes(VisualElement caixaDeAcoes)
        {
            // Order matters: Jonukas is tested first, so a Jonukas header that also has PelriTec
            // menus beside it still reports "jonukas".
            if (NaJonukas(caixaDeAcoes) != null) return "jonukas";
            // "pelritec" is chosen when the menus sit next to the box or when
            // CadeadoDosBotoes.SkinCarregada equals "pelritec"; after that, an FM27 banner above
            // the box gives "fm27", and anything else is "fm26".
            return NaPelriTec(caixaDeAcoes) || FMActionLink.Cadeado.CadeadoDosBotoes.SkinCarregada == "pelritec" ? "pelritec" : CabecalhoFm27(caixaDeAcoes) != null ? "fm27" : "fm26";
        }

        /// <summary>A fileira entre os filhos diretos da casa, ou <c>null</c>.</summary>
        internal static VisualElement FileiraEm(VisualElement casa) => Filhos(casa).FirstOrDefault(c => c.name == NomeDaFileira);

        /// <summary>
        /// O X do fim do último selo visível do cabeçalho da Jonukas; sem selo, o fim do <c>.pf-knopf</c> mais uma folga.
        /// </summary>
        internal static float FimDosSelos(Jonukas j)
        {
            // The seals are taken as the children of the pf-st-reihe element on the header line.
            var selos = FilhoComClasse(j.Linha, "pf-st-reihe");
            // Hidden seals and seals one pixel wide or narrower are skipped, so the row follows
            // the last seal that is actually drawn.
            var ultimo = selos == null ? null : Filhos(selos).LastOrDefault(c => c.resolvedStyle.display != DisplayStyle.None && c.worldBound.width > 1f);
            // With no drawn seal, the row starts 4 px after the right edge of Acoes; for example,
            // Acoes ending at x 640 gives 644.
            return ultimo?.worldBound.xMax ?? j.Acoes.worldBound.xMax + FolgaSemSelos;
        }

        /// <summary>
        /// A altura do botão de Ações; na skin da Jonukas, a da fita dos botões de ação, com um mínimo.
        /// </summary>
        internal static float AlturaDoAcoes(VisualElement botaoAcoes)
        {
            // The button's parent is taken as the actions box; a null button gives
            // NaJonukas(null), which returns null, and the height is then 0.
            var j = NaJonukas(botaoAcoes?.hierarchy.parent);
            // Under Jonukas the ribbon's layout height is used, but never less than 28 px, so a
            // ribbon 22 px tall still reports 28.
            return j == null ? (botaoAcoes?.resolvedStyle.height ?? 0) : Math.Max(j.FitaDoAcoes.layout.height, AlturaMinimaNaJonukas);
        }

        /// <summary>
        /// Deixa a fileira em position:absolute, sem as medidas das outras casas.
        /// </summary>
        private static void PrepararNaJonukas(VisualElement fileira)
        {
            // Clears the right, top, height and margins that the FM27 branch of Colocar sets, so a
            // row moved over from another placement keeps none of them; left and top are then
            // driven by Mover.
            fileira.style.position = Position.Absolute;
            fileira.style.right = StyleKeyword.Null;
            fileira.style.top = StyleKeyword.Null;
            fileira.style.height = StyleKeyword.Null;
            fileira.style.marginTop = StyleKeyword.Null;
            fileira.style.marginRight = StyleKeyword.Null;
        }

        /// <summary>
        /// Muda left/top do elemento só quando divergem mais de meio pixel.
        /// </summary>
        internal static void Mover(VisualElement el, float esquerda, float topo)
        {
            // The half-pixel tolerance avoids restyling on every follow-up call: a resolved left
            // of 100.3 against a target of 100.6 is left alone, while 100.3 against 101 is
            // rewritten.
            if (Math.Abs(el.resolvedStyle.left - esquerda) > 0.5f) el.style.left = esquerda;
            if (Math.Abs(el.resolvedStyle.top - topo) > 0.5f) el.style.top = topo;
        }

        /// <summary>
        /// Se a caixa está dentro de um cabeçalho de não-jogador do FM27 (<c>report-non-player-…</c>).
        /// </summary>
        internal static bool PerfilDeNaoJogador(VisualElement caixaDeAcoes)
        {
            // The walk starts at the box itself and uses an ordinal prefix match on the element
            // name, so case and culture never matter.
            for (var el = caixaDeAcoes; el != null; el = el.hierarchy.parent)
                if (el.name != null && el.name.StartsWith(CabecalhoDeNaoJogador, StringComparison.Ordinal)) return true;
            return false;
        }

        /// <summary>
        /// O nome da banner do perfil do FM27 (<c>report-player-banner-…</c>) acima da caixa, ou <c>null</c>.
        /// </summary>
        internal static string CabecalhoFm27(VisualElement caixaDeAcoes)
        {
            // Returns the full name of the nearest matching ancestor, starting from the box
            // itself, which Colocar also puts in its log line.
            for (var el = caixaDeAcoes; el != null; el = el.hierarchy.parent)
                if (el.name != null && el.name.StartsWith(CabecalhoDoFm27, StringComparison.Ordinal)) return el.name;
            return null;
        }

        /// <summary>O wrapper dos menus suspensos do PelriTec, irmão da caixa de Ações.</summary>
        private static VisualElement MenusDaPelriTec(VisualElement caixaDeAcoes)
        {
            // The menus are searched only among the box's siblings, so a menu element anywhere
            // deeper does not count.
            var casa = caixaDeAcoes.hierarchy.parent;
            return casa == null ? null
                : Filhos(casa).FirstOrDefault(c => c.name == MarcaDaPelriTec || c.ClassListContains(MarcaDaPelriTec));
        }

        /// <summary>Se os menus do PelriTec estão ao lado da caixa de Ações.</summary>
        internal static bool NaPelriTec(VisualElement caixaDeAcoes) => caixaDeAcoes != null && MenusDaPelriTec(caixaDeAcoes) != null;

        /// <summary>
        /// Se a tela está na skin MrTini, a dos menus do PelriTec: pela mesma regra de <see cref="SkinDosBotoes"/>, os menus ao lado
        /// da caixa ou a skin carregada, e nunca sob o cabeçalho da Jonukas.
        /// </summary>
        internal static bool NaMrTini(VisualElement caixaDeAcoes) => SkinDosBotoes(caixaDeAcoes) == "pelritec";

        /// <summary>
        /// A casa da fileira: a linha do cabeçalho na Jonukas, a própria caixa sob a banner do FM27, o pai da caixa com os menus do
        /// PelriTec, ou a própria caixa.
        /// </summary>
        private static VisualElement CasaDaFileira(VisualElement caixaDeAcoes)
        {
            // Precedence is the Jonukas header line first, then the box itself under an FM27 banner
            // (the row is placed relative to the box), then the box's parent when the PelriTec
            // menus are present, and otherwise the box itself.
            var casa = NaJonukas(caixaDeAcoes)?.Linha;
            if (casa == null)
            {
                if (MenusDaPelriTec(caixaDeAcoes) == null || CabecalhoFm27(caixaDeAcoes) != null) return caixaDeAcoes;
                casa = caixaDeAcoes.hierarchy.parent;
            }
            return casa;
        }

        /// <summary>
        /// Põe o grupo na fileira da caixa, criando a fileira na sua casa se ainda não existe, e reordena os grupos por nome.
        /// </summary>
        public static void Colocar(VisualElement caixaDeAcoes, VisualElement botaoAcoes, VisualElement grupo)
        {
            // These lookups are made before the row exists, and their results pick which of the
            // four creation branches below runs.
            var caixaDeMenus = MenusDaPelriTec(caixaDeAcoes);
            var casa = CasaDaFileira(caixaDeAcoes);
            var cabecalho = CabecalhoFm27(caixaDeAcoes);
            var naJonukas = NaJonukas(caixaDeAcoes) != null;
            // Logs the chosen placement on every call, even when the row already exists and only
            // the group is being replaced.
            Plugin.Registro.LogInfo("[FMSH] fileira: " + (naJonukas ? "Jonukas: depois dos selos de estado" : cabecalho != null ? "FM27 (" + cabecalho + "): à esquerda do Player Data" : caixaDeMenus == null ? "ao lado do Acções" : "PelriTec: depois da última aba"));
            // Clearing both report fields makes the next follow-up call log the position again,
            // even if it matches the last one logged.
            posicaoRelatada = null;
            quadroRelatado = default;
            // An existing row is reused as it is; the styling below runs only when the row is
            // first created in this home element.
            var fileira = Filhos(casa).FirstOrDefault(c => c.name == NomeDaFileira);
            if (fileira == null)
            {
                // Picking is ignored on the row itself, so only the groups inside it receive
                // pointer events.
                fileira = new VisualElement { name = NomeDaFileira, pickingMode = PickingMode.Ignore };
                fileira.style.flexDirection = FlexDirection.Row;
                fileira.style.alignItems = Align.Center;
                if (naJonukas)
                {
                    PrepararNaJonukas(fileira);
                    casa.hierarchy.Add(fileira);
                }
                else if (cabecalho != null)
                {
                    fileira.style.position = Position.Absolute;
                    // With right and top at 100% of the box, the row's right edge lines up with
                    // the box's left edge and its top with the box's bottom; the margins then push
                    // it 8 px further left and 4 px further down, and it takes the box's full
                    // height.
                    fileira.style.right = new Length(100, LengthUnit.Percent);
                    fileira.style.top = new Length(100, LengthUnit.Percent);
                    fileira.style.height = new Length(100, LengthUnit.Percent);
                    fileira.style.marginTop = 4f;
                    fileira.style.marginRight = FolgaAntesDoAcoes;
                    casa.hierarchy.Add(fileira);
                }
                else if (caixaDeMenus == null)
                {
                    // sem os menus do PelriTec, a fileira entra na própria caixa, logo depois do botão de Ações
                    caixaDeAcoes.style.flexDirection = FlexDirection.Row;
                    caixaDeAcoes.style.alignItems = Align.Center;
                    // The row goes right after the actions button, so the flex row style above
                    // places it to the button's right.
                    caixaDeAcoes.hierarchy.Insert(caixaDeAcoes.hierarchy.IndexOf(botaoAcoes) + 1, fileira);
                }
                else
                {
                    // com os menus do PelriTec, a fileira fica solta e em escala, ancorada no meio da borda esquerda
                    fileira.style.position = Position.Absolute;
                    // Starts at the largest scale of 0.85; Acompanhar later lowers it as far as
                    // 0.6 to fit before the menus.
                    fileira.style.scale = new StyleScale(new Scale(new Vector3(EscalaNaPelriTec, EscalaNaPelriTec, 1f)));
                    // A left-middle origin makes scaling keep the row's left edge and vertical
                    // center fixed, so the left and top set in Acompanhar stay valid at any scale.
                    fileira.style.transformOrigin = new TransformOrigin(new Length(0), new Length(50, LengthUnit.Percent));
                    casa.hierarchy.Add(fileira);
                }
            }
            // um grupo antigo com o mesmo nome sai por completo
            foreach (var c in Filhos(fileira).Where(c => c.name == grupo.name).ToList()) c.RemoveFromHierarchy();
            // o grupo guarda a caixa a que pertence
            grupo.userData = caixaDeAcoes;
            fileira.hierarchy.Add(grupo);
            // The new group is appended at the end, so order is restored right after adding it.
            Ordenar(fileira);
        }

        /// <summary>Se o nosso grupo já está na fileira e pertence a esta caixa.</summary>
        public static bool JaTemNosso(VisualElement caixaDeAcoes)
        {
            // Looks first in the row's current home and then in the box itself, which covers a row
            // that still sits in the box before being moved to the Jonukas line.
            var grupo = NossoGrupoEm(CasaDaFileira(caixaDeAcoes)) ?? NossoGrupoEm(caixaDeAcoes);
            // A group left over from another box fails the pointer comparison, so this returns
            // false and the caller can place it again.
            return grupo != null && grupo.userData?.Pointer == caixaDeAcoes.Pointer;
        }

        private static VisualElement NossoGrupoEm(VisualElement casa)
            => Filhos(casa).Where(c => c.name == NomeDaFileira).SelectMany(Filhos).FirstOrDefault(g => g.name == NomeDoGrupo);

        /// <summary>
        /// Chamada em todo acompanhamento da fileira: reposiciona-a conforme a skin e registra a posição quando ela muda.
        /// </summary>
        public static void Acompanhar(VisualElement caixaDeAcoes)
        {
            // Returns at once while the box is not attached to a panel, where its bounds are not
            // usable.
            if (caixaDeAcoes?.panel == null) return;
            if (NaJonukas(caixaDeAcoes) is { } jonukas) { AcompanharNaJonukas(caixaDeAcoes, jonukas); return; }
            if (CabecalhoFm27(caixaDeAcoes) != null)
            {
                // Under FM27 the row is only measured and logged here; its position comes entirely
                // from the styles Colocar set.
                var fileiraFm27 = Filhos(caixaDeAcoes).FirstOrDefault(c => c.name == NomeDaFileira)?.worldBound;
                var caixaFm27 = caixaDeAcoes.worldBound;
                // A row with NaN bounds or one pixel wide or narrower is taken as not yet laid out
                // and is not logged.
                if (fileiraFm27 is { } posFm27 && !float.IsNaN(posFm27.xMin) && posFm27.width > 1f)
                {
                    // Rounding to whole pixels means sub-pixel jitter does not produce a new log
                    // line.
                    var frame = (Round(posFm27.xMin), Round(posFm27.xMax), Round(posFm27.yMin), Round(posFm27.yMax), Round(caixaFm27.xMin), Round(caixaFm27.xMax), Round(caixaFm27.yMin), Round(caixaFm27.yMax));
                    if (frame != quadroRelatado)
                    {
                        quadroRelatado = frame;
                        Relatar($"FM27: fileira x {posFm27.xMin:0}-{posFm27.xMax:0}, y {posFm27.yMin:0}-{posFm27.yMax:0}; Acções x {caixaFm27.xMin:0}-{caixaFm27.xMax:0}, y {caixaFm27.yMin:0}-{caixaFm27.yMax:0}");
                    }
                }
                return;
            }
            var caixaDeMenus = MenusDaPelriTec(caixaDeAcoes);
            // Without the menus, only the extra tab is repositioned; the inline row follows the
            // flex layout of the box.
            if (caixaDeMenus == null) { PosicionarAbaExtra(caixaDeAcoes.hierarchy.parent, registrar: true); return; }
            var casa = caixaDeAcoes.hierarchy.parent;
            var fileira = Filhos(casa).FirstOrDefault(c => c.name == NomeDaFileira);
            var abas = Filhos(casa).FirstOrDefault(c => c.name == AbasDoPerfil);
            if (fileira == null || abas == null) { Relatar("PelriTec: sem " + (fileira == null ? "fileira" : "#TabButtons")); return; }

            var ultima = Filhos(abas).LastOrDefault(a => a.resolvedStyle.display != DisplayStyle.None && a.worldBound.width > 1f);
            if (ultima == null) { Relatar("PelriTec: nenhuma aba visível"); return; }
            var fimDaAba = ultima.worldBound;
            var caixa = caixaDeAcoes.worldBound;
            var casaNaTela = casa.worldBound;
            var alturaDaFileira = fileira.layout.height;
            // Any NaN bound means layout has not run yet, so nothing is moved on this call.
            if (float.IsNaN(fimDaAba.xMax) || float.IsNaN(caixa.yMin) || float.IsNaN(casaNaTela.xMin) || float.IsNaN(alturaDaFileira)) return;

            // com a aba extra posicionada, a fileira vai depois dela
            // When the extra tab was placed, the row follows the tab instead of the last tab in
            // TabButtons; a NaN from the tab also skips the move.
            if (PosicionarAbaExtra(casa, registrar: false) is { } abaExtra) { fimDaAba = abaExtra; if (float.IsNaN(fimDaAba.xMax)) return; }
            // Coordinates are converted from world space into the home element's space; for
            // example, a tab ending at world x 600 in a home starting at x 100 gives left 600 −
            // 100 + 4 = 504.
            var esquerda = fimDaAba.xMax - casaNaTela.xMin + FolgaDaUltimaAba;
            // For example, a box center at y 250, a home top at y 200 and a row 30 px tall give
            // top 250 − 200 − 15 = 35.
            var topo = caixa.center.y - casaNaTela.yMin - alturaDaFileira / 2f;   // centrada na altura da caixa de Ações
            if (Math.Abs(fileira.resolvedStyle.left - esquerda) > 0.5f) fileira.style.left = esquerda;
            if (Math.Abs(fileira.resolvedStyle.top - topo) > 0.5f) fileira.style.top = topo;

            var caixaDosMenus = caixaDeMenus.worldBound;
            var largura = fileira.layout.width;
            if (largura > 1f && !float.IsNaN(caixaDosMenus.xMin))
            {
                // The scale is the space left before the menus divided by the unscaled width: with
                // menus at x 900, a home at x 100, left 500 and width 400, (900 − 6 − 600) / 400 =
                // 0.735, kept between 0.6 and 0.85.
                var escala = Math.Clamp((caixaDosMenus.xMin - FolgaDosMenus - (casaNaTela.xMin + esquerda)) / largura, EscalaMinimaNaPelriTec, EscalaNaPelriTec);
                // The scale is rewritten only when it differs by more than 0.01, so small layout
                // changes do not keep restyling the row.
                if (Math.Abs(fileira.resolvedStyle.scale.value.x - escala) > 0.01f) fileira.style.scale = new StyleScale(new Scale(new Vector3(escala, escala, 1f)));
            }
            var minha = fileira.worldBound;
            // The message holds the rounded coordinates, so Relatar writes it again whenever one
            // of them moves by a whole pixel.
            Relatar($"PelriTec: última aba #{ultima.name} até x {fimDaAba.xMax:0}; menus x {caixaDosMenus.xMin:0}-{caixaDosMenus.xMax:0}; " +
                $"fileira x {minha.xMin:0}-{minha.xMax:0}, y {minha.yMin:0}-{minha.yMax:0}" +
                (minha.xMax > caixaDosMenus.xMin ? " (encosta nos menus)" : ""));
        }

        /// <summary>
        /// Na Jonukas a fileira mora na linha do cabeçalho: se ela ainda estiver na caixa de Ações, passa para a linha,
        /// e vai para depois dos selos, centrada na fita dos botões de ação.
        /// </summary>
        private static void AcompanharNaJonukas(VisualElement caixaDeAcoes, Jonukas jonukas)
        {
            var fileira = FileiraEm(caixaDeAcoes);
            // A row still in the box replaces any row already on the header line and gets the
            // absolute Jonukas styling before it is added there.
            if (fileira != null) { FileiraEm(jonukas.Linha)?.RemoveFromHierarchy(); fileira.RemoveFromHierarchy(); PrepararNaJonukas(fileira); jonukas.Linha.hierarchy.Add(fileira); }
            var f = FileiraEm(jonukas.Linha);
            if (f == null) return;
            var linha = jonukas.Linha.worldBound;
            var centro = jonukas.FitaDoAcoes.worldBound.center.y;
            var alturaDaFileira = f.layout.height;
            var fim = FimDosSelos(jonukas);
            if (float.IsNaN(linha.xMin) || float.IsNaN(centro) || float.IsNaN(alturaDaFileira) || float.IsNaN(fim)) return;
            // Left is the end of the seals in header-line coordinates, and top centers the row on
            // the ribbon of the actions buttons.
            Mover(f, fim - linha.xMin, centro - linha.yMin - alturaDaFileira / 2f);
            var posicao = f.worldBound;
            // (x1, x2, y1, y2, selosX, acoesY, 0, 0)
            var frame = (Round(posicao.xMin), Round(posicao.xMax), Round(posicao.yMin), Round(posicao.yMax), Round(fim), Round(centro), 0, 0);
            if (frame == quadroRelatado) return;
            quadroRelatado = frame;
            Relatar($"Jonukas: fileira x {posicao.xMin:0}-{posicao.xMax:0}, y {posicao.yMin:0}-{posicao.yMax:0}; selos até x {fim:0}; centro do Acções y {centro:0}");
        }

        /// <summary>
        /// Põe a aba extra (<c>#fmsh-aba-player-data</c>) depois da última aba visível de <c>#TabButtons</c>, com a folga entre as abas
        /// e a altura delas; devolve a posição da aba extra, ou <c>null</c> quando não há o que posicionar.
        /// </summary>
        private static Rect? PosicionarAbaExtra(VisualElement casa, bool registrar)
        {
            // A null home, as with a box that has no parent, has nothing to position.
            if (casa == null) return null;
            var botao = Filhos(casa).FirstOrDefault(c => c.name == NomeDaAbaExtra);
            var abas = Filhos(casa).FirstOrDefault(c => c.name == AbasDoPerfil);
            // The extra tab must already be laid out wider than one pixel, otherwise null is
            // returned and the row keeps following the last real tab.
            if (botao == null || abas == null || botao.layout.width <= 1f) return null;
            var visiveis = Filhos(abas).Where(a => a.resolvedStyle.display != DisplayStyle.None && a.worldBound.width > 1f).ToList();
            if (visiveis.Count == 0) return null;
            var ultima = visiveis[visiveis.Count - 1].worldBound;
            var caixa = casa.worldBound;
            if (float.IsNaN(ultima.xMax) || float.IsNaN(caixa.xMin)) return null;
            // a mesma folga que há entre as duas últimas abas
            var folga = visiveis.Count >= 2 ? Math.Max(0f, ultima.xMin - visiveis[visiveis.Count - 2].worldBound.xMax) : FolgaDaUltimaAba;
            var esquerda = ultima.xMax - caixa.xMin + folga;
            // The tab's top is aligned with the last visible tab, measured from the home element's
            // top.
            var topo = ultima.yMin - caixa.yMin;
            if (Math.Abs(botao.resolvedStyle.left - esquerda) > 0.5f) botao.style.left = esquerda;
            if (Math.Abs(botao.resolvedStyle.top - topo) > 0.5f) botao.style.top = topo;
            // a altura da última aba
            if (Math.Abs(botao.resolvedStyle.height - ultima.height) > 0.5f) botao.style.height = ultima.height;
            var posicao = botao.worldBound;
            // Only the no-menus path asks for this log line; the PelriTec path logs its own
            // combined line.
            if (registrar) Relatar($"aba Player Data: depois de #{visiveis[visiveis.Count - 1].name} (até x {ultima.xMax:0}), em x {posicao.xMin:0}-{posicao.xMax:0}, y {posicao.yMin:0}-{posicao.yMax:0}");
            return posicao;
        }

        /// <summary>
        /// Mapping NaN to int.MinValue gives a fixed value, so tuples compare reliably with ==,
        /// whereas NaN floats never compare equal.
        /// </summary>
        private static int Round(float v) => float.IsNaN(v) ? int.MinValue : (int)Math.Round(v);

        /// <summary>
        /// Escreve a posição no log só quando o texto muda.
        /// </summary>
        private static void Relatar(string texto)
        {
            // Compares only against the single last text, so two alternating messages are both
            // logged on each change.
            if (texto == posicaoRelatada) return;
            posicaoRelatada = texto;
            Plugin.Registro.LogInfo("[FMSH] " + texto);
        }

        // ordena os grupos da fileira pelo nome, em ordem ordinal
        private static void Ordenar(VisualElement fileira)
        {
            var filhos = Filhos(fileira).ToList();
            // With ordinal comparison, "grupo-000" sorts before "grupo-010", and uppercase letters
            // sort before lowercase.
            var esperada = filhos.OrderBy(g => g.name, StringComparer.Ordinal).ToList();
            // When the current order already matches, compared by pointer, nothing is moved, which
            // avoids needless hierarchy changes.
            if (filhos.Select(g => g.Pointer).SequenceEqual(esperada.Select(g => g.Pointer))) return;
            // Removing and re-adding each group in sorted order appends them one by one, so the
            // final child order equals the sorted list.
            foreach (var g in esperada) { g.RemoveFromHierarchy(); fileira.hierarchy.Add(g); }
        }

        private static IEnumerable<VisualElement> Filhos(VisualElement el)
        {
            var h = el.hierarchy;
            // Uses the hierarchy rather than the content container, so it sees every child, and
            // yields lazily by index, which is why callers that remove children copy the results
            // to a list first.
            for (var i = 0; i < h.childCount; i++) yield return h.ElementAt(i);
        }
    }
}
