// Stand-in for the engine's UI layout pass: a plain flex/absolute layout. Game elements keep the
// boxes the host gives them (HostBox); the others get theirs from their inline style (absolute
// left/top/right/bottom/width/height in px or %, margins, padding) or by flowing after their
// siblings in the parent's flexDirection, sized by style, by their children or by their text.
namespace UnityEngine.UIElements
{
    internal static class Layout
    {
        private static float Px(VisualElement el, string prop, float reference, float fallback = float.NaN)
        {
            var v = el.estilo.Inline(prop) ?? (el.SheetStyle.TryGetValue(prop, out var s) ? s : null);
            return v switch
            {
                Length l => l.Px(reference),
                float f => f,
                int i => i,
                _ => fallback,
            };
        }

        private static bool Some(VisualElement el) => ResolvedStyle.Ler(el, "display", DisplayStyle.Flex) == DisplayStyle.None;
        private static bool Absoluto(VisualElement el) => ResolvedStyle.Ler(el, "position", Position.Relative) == Position.Absolute;
        /// <summary>
        /// RowReverse counts as a row and ColumnReverse as a column, but the children are still
        /// placed in their own order, while UI Toolkit reverses them.
        /// </summary>
        private static bool EmLinha(VisualElement el) => ResolvedStyle.Ler(el, "flexDirection", FlexDirection.Column) is FlexDirection.Row or FlexDirection.RowReverse;

        /// <summary>The size an element wants, from its style, its children in flow or its text.</summary>
        private static Vector2 Medir(VisualElement el, float refW, float refH)
        {
            if (Some(el)) return Vector2.zero;
            float pl = Px(el, "paddingLeft", refW, 0), pr = Px(el, "paddingRight", refW, 0);
            float pt = Px(el, "paddingTop", refH, 0), pb = Px(el, "paddingBottom", refH, 0);
            float w = Px(el, "width", refW), h = Px(el, "height", refH);
            if (!float.IsNaN(w) && !float.IsNaN(h)) return new Vector2(w, h);
            float cw = 0, ch = 0;
            var texto = el.TextoParaMedir;
            if (!string.IsNullOrEmpty(texto))
            {
                var tamanho = Px(el, "fontSize", refH, 12f);
                var linhas = texto.Split('\n');
                // Text is measured from its character count, 0.55 of the font size per character
                // and 1.3 per line, not from font metrics as in UI Toolkit; for example, "abc" at
                // 12 px measures 19.8 by 15.6.
                cw = linhas.Max(l => l.Length) * tamanho * 0.55f;
                ch = linhas.Length * tamanho * 1.3f;
            }
            bool linha = EmLinha(el);
            foreach (var f in el.filhos)
            {
                if (Absoluto(f) || Some(f)) continue;
                var m = Medir(f, float.IsNaN(w) ? refW : w, float.IsNaN(h) ? refH : h);
                float mw = m.x + Px(f, "marginLeft", refW, 0) + Px(f, "marginRight", refW, 0);
                float mh = m.y + Px(f, "marginTop", refH, 0) + Px(f, "marginBottom", refH, 0);
                if (linha) { cw += mw; ch = Math.Max(ch, mh); }
                else { ch += mh; cw = Math.Max(cw, mw); }
            }
            var maxW = Px(el, "maxWidth", refW);
            float largura = float.IsNaN(w) ? cw + pl + pr : w;
            if (!float.IsNaN(maxW)) largura = Math.Min(largura, maxW);
            return new Vector2(largura, float.IsNaN(h) ? ch + pt + pb : h);
        }

        /// <summary>Lays out the whole tree under a panel's root, the size of the screen.</summary>
        public static void Fazer(VisualElement raiz)
        {
            raiz.layoutLocal = new Rect(0, 0, Screen.width, Screen.height);
            raiz.origemNoMundo = Vector2.zero;
            raiz.escalaNoMundo = 1f;
            Filhos(raiz);
        }

        private static void Colocar(VisualElement el, VisualElement pai, Rect caixa)
        {
            el.layoutLocal = caixa;
            var translate = el.estilo.Inline("translate") is Translate t ? new Vector2(t.x.Px(caixa.width), t.y.Px(caixa.height)) : Vector2.zero;
            // Only the x factor of scale is used, for both axes, while UI Toolkit scales each axis
            // by its own factor; rotate is not read here.
            var escala = el.estilo.Inline("scale") is Scale s ? s.value.x : 1f;
            var origem = el.estilo.Inline("transformOrigin") is TransformOrigin o
                ? new Vector2(o.x.Px(caixa.width), o.y.Px(caixa.height))
                : new Vector2(caixa.width / 2f, caixa.height / 2f);
            // world(p) = parentWorld(position + translate + origin + scale * (p - origin))
            var local = caixa.position + translate + origem - origem * escala;
            el.escalaNoMundo = pai.escalaNoMundo * escala;
            el.origemNoMundo = pai.origemNoMundo + local * pai.escalaNoMundo;
            Filhos(el);
        }

        private static void Filhos(VisualElement el)
        {
            var caixa = el.layoutLocal;
            float W = caixa.width, H = caixa.height;
            float pl = Px(el, "paddingLeft", W, 0), pr = Px(el, "paddingRight", W, 0);
            float pt = Px(el, "paddingTop", H, 0), pb = Px(el, "paddingBottom", H, 0);
            float cw = W - pl - pr, ch = H - pt - pb;
            bool linha = EmLinha(el);
            var alinhar = ResolvedStyle.Ler(el, "alignItems", Align.Stretch);
            var justificar = ResolvedStyle.Ler(el, "justifyContent", Justify.FlexStart);

            var fluxo = new List<(VisualElement f, Vector2 tamanho)>();
            foreach (var f in el.filhos)
            {
                if (f.HostBox is { } fixa)
                {
                    f.esquerdaCalculada = f.topoCalculado = float.NaN;
                    Colocar(f, el, new Rect((fixa.x - el.origemNoMundo.x) / el.escalaNoMundo, (fixa.y - el.origemNoMundo.y) / el.escalaNoMundo, fixa.width, fixa.height));
                    continue;
                }
                if (Some(f)) { f.layoutLocal = new Rect(0, 0, 0, 0); f.origemNoMundo = el.origemNoMundo; Esvaziar(f); continue; }
                if (Absoluto(f)) { Absoluta(f, el, W, H); continue; }
                fluxo.Add((f, Medir(f, cw, ch)));
            }

            float total = fluxo.Sum(x => (linha ? x.tamanho.x + Px(x.f, "marginLeft", cw, 0) + Px(x.f, "marginRight", cw, 0) : x.tamanho.y + Px(x.f, "marginTop", ch, 0) + Px(x.f, "marginBottom", ch, 0)));
            // Only Center and FlexEnd move the start; SpaceBetween, SpaceAround and SpaceEvenly
            // pack from the start. flexGrow, flexShrink and wrapping are never applied, so
            // children keep their measured sizes even when they overflow.
            float cursor = justificar switch
            {
                Justify.Center => ((linha ? cw : ch) - total) / 2f,
                Justify.FlexEnd => (linha ? cw : ch) - total,
                _ => 0f,
            };
            foreach (var (f, tamanho) in fluxo)
            {
                float ml = Px(f, "marginLeft", cw, 0), mr = Px(f, "marginRight", cw, 0), mt = Px(f, "marginTop", ch, 0), mb = Px(f, "marginBottom", ch, 0);
                float w = tamanho.x, h = tamanho.y, x, y;
                if (linha)
                {
                    x = pl + cursor + ml;
                    cursor += ml + w + mr;
                    if (alinhar == Align.Stretch && float.IsNaN(Px(f, "height", ch))) h = ch - mt - mb;
                    y = pt + alinhar switch { Align.Center => (ch - h - mt - mb) / 2f + mt, Align.FlexEnd => ch - h - mb, _ => mt };
                }
                else
                {
                    y = pt + cursor + mt;
                    cursor += mt + h + mb;
                    if (alinhar == Align.Stretch && float.IsNaN(Px(f, "width", cw))) w = cw - ml - mr;
                    x = pl + alinhar switch { Align.Center => (cw - w - ml - mr) / 2f + ml, Align.FlexEnd => cw - w - mr, _ => ml };
                }
                // position: relative with left/top shifts the box from its place in the flow
                var dx = Px(f, "left", cw, 0);
                var dy = Px(f, "top", ch, 0);
                f.esquerdaCalculada = dx;
                f.topoCalculado = dy;
                Colocar(f, el, new Rect(x + dx, y + dy, w, h));
            }
        }

        private static void Absoluta(VisualElement f, VisualElement pai, float W, float H)
        {
            var m = Medir(f, W, H);
            float left = Px(f, "left", W), right = Px(f, "right", W), top = Px(f, "top", H), bottom = Px(f, "bottom", H);
            float w = Px(f, "width", W), h = Px(f, "height", H);
            float ml = Px(f, "marginLeft", W, 0), mr = Px(f, "marginRight", W, 0), mt = Px(f, "marginTop", H, 0), mb = Px(f, "marginBottom", H, 0);
            if (float.IsNaN(w)) w = !float.IsNaN(left) && !float.IsNaN(right) ? W - left - right - ml - mr : m.x;
            if (float.IsNaN(h)) h = !float.IsNaN(top) && !float.IsNaN(bottom) ? H - top - bottom - mt - mb : m.y;
            var maxW = Px(f, "maxWidth", W);
            if (!float.IsNaN(maxW)) w = Math.Min(w, maxW);
            float x = !float.IsNaN(left) ? left + ml : !float.IsNaN(right) ? W - right - mr - w : ml;
            float y = !float.IsNaN(top) ? top + mt : !float.IsNaN(bottom) ? H - bottom - mb - h : mt;
            f.esquerdaCalculada = float.IsNaN(left) ? x - ml : left;
            f.topoCalculado = float.IsNaN(top) ? y - mt : top;
            Colocar(f, pai, new Rect(x, y, w, h));
        }

        private static void Esvaziar(VisualElement el)
        {
            foreach (var f in el.filhos)
            {
                f.layoutLocal = new Rect(0, 0, 0, 0);
                f.origemNoMundo = el.origemNoMundo;
                Esvaziar(f);
            }
        }
    }
}
