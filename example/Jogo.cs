// The game's part in the example host: the panel manager, the player's profile screens in each
// layout the plugin recognises, and the typed commands that drive the game and the input.
using System.Globalization;
using FM.UI;
using GameStandIns;
using SI.Bindable;
using SI.Core;
using SI.Translation;
using SI.UI;
using UnityEngine;
using UnityEngine.InputSystem;
using UnityEngine.UIElements;

/// <summary>The game's part: the panel manager, the screens and the typed commands.</summary>
public sealed class Jogo
{
    private readonly PanelManager painéis = new();
    private VisualElement tela;
    private string layoutAtual = "plain";

    public Jogo()
    {
        // Registers this panel manager as the shared singleton instance, so anything that reaches
        // PanelManager through ManualSingleton gets this one and its Opening handler.
        ManualSingleton<PanelManager>.Instance = painéis;
        painéis.Panels.Add(new PanelID("PlayerReport"));
        // The game opens the profile of the person at that index of its table.
        painéis.Opening = (nome, parametro, valor) =>
        {
            // The opening value must hold a PersonReference, or the cast throws; its Index is a
            // position in the game's table, not a uid.
            var pessoa = (PersonReference)valor.Value;
            var uid = GameWorld.UidAtIndex(pessoa.Index);
            Console.WriteLine($"[host] jogo: Open({nome}, {parametro}, pessoa {pessoa.Index}) -> uid {uid}");
            // An index with no uid prints the line and opens nothing; otherwise the profile
            // reopens in the last layout used, with both kinds of ID.
            if (uid is { } u) AbrirPerfil(u, layoutAtual, "both");
        };
        Host.Place(Host.Document.rootVisualElement, new Rect(0, 0, Screen.width, Screen.height));
    }

    public bool Executar(string linha)
    {
        // Blank lines and lines starting with '#' are skipped without an echo, so piped scripts
        // can carry comments; only "quit" returns false and ends the host loop.
        if (linha.Length == 0 || linha.StartsWith("#")) return true;
        Console.WriteLine("[host] > " + linha);
        // Runs of spaces collapse, so "profile  7" still gives p[1] = "7"; a missing required
        // argument throws IndexOutOfRangeException, which Program's loop prints as an error.
        var p = linha.Split(' ', StringSplitOptions.RemoveEmptyEntries);
        // Gives the token at i, or padrao when the line is shorter, as with an omitted date,
        // layout or ID mode.
        string Arg(int i, string padrao = null) => p.Length > i ? p[i] : padrao;
        switch (p[0])
        {
            case "quit": return false;
            case "help":
                Console.WriteLine("[host] save ID YYYY-MM-DD | date YYYY-MM-DD | unload | people UID... | lang CODE [ACTIONS-WORD] | version V\n" +
                                  "[host] profile UID [plain|banner|sidemenus|bannermenus|custom|staff] [key|text|both] | close\n" +
                                  "[host] mouse X Y|NAME | click [X Y|NAME] | down | up | drag NAME|X Y TO-X TO-Y | scroll DY | esc\n" +
                                  "[host] wait SECONDS | tree [NAME] | shot FILE | repaints | quit");
                break;
            case "save":
                GameWorld.LoadSave(long.Parse(p[1]), DateOnly.Parse(Arg(2, DateTime.Today.ToString("yyyy-MM-dd")), CultureInfo.InvariantCulture));
                // After the load, an Inbox panel is announced as ready, the way a freshly loaded
                // save shows its first panel.
                painéis.RaisePanelReady(new Panel { ID = new PanelID("Inbox") });
                break;
            case "date": GameWorld.SetDate(DateOnly.Parse(p[1], CultureInfo.InvariantCulture)); break;
            case "unload": GameWorld.UnloadSave(); break;
            case "people": GameWorld.SetPeople(p.Skip(1).Select(uint.Parse).ToList()); break;
            case "lang":
                TranslationManager.CurrentLanguage = p[1];
                // Extra words replace that language's whole table with a single entry, id 15530,
                // the same id AbrirPerfil reads for the Actions label.
                if (p.Length > 2) TranslationManager.Tables[p[1]] = new Dictionary<int, string> { [15530] = string.Join(' ', p.Skip(2)) };
                break;
            case "version": Application.version = p[1]; break;
            case "profile":
                // The layout defaults to the last one opened and the ID mode to "both".
                AbrirPerfil(uint.Parse(p[1]), Arg(2, layoutAtual), Arg(3, "both"));
                break;
            case "close": FecharTela(); break;
            // Each input change is followed by its own Host.Frame, so a press and a release never
            // land in the same frame.
            case "mouse": Host.MouseTo(Ponto(p, 1)); Host.Frame(); break;
            case "click":
                if (p.Length > 1) { Host.MouseTo(Ponto(p, 1)); Host.Frame(); }
                // With a target, the mouse first moves there in one frame, then the button goes
                // down and up in two more.
                Host.MouseDown(); Host.Frame(); Host.MouseUp(); Host.Frame();
                break;
            case "down": Host.MouseDown(); Host.Frame(); break;
            case "up": Host.MouseUp(); Host.Frame(); break;
            case "drag":
            {
                var de = Ponto(p, 1);
                // The target comes from the last two tokens, so "drag NAME 100 50" and "drag 10 20
                // 100 50" both work, whichever form the start takes.
                var ate = new Vector2(float.Parse(p[^2], CultureInfo.InvariantCulture), float.Parse(p[^1], CultureInfo.InvariantCulture));
                Host.MouseTo(de); Host.Frame();
                Host.MouseDown(); Host.Frame();
                // Ten steps along the line, one frame each: from (0,0) to (100,50) the mouse
                // visits (10,5), (20,10) and so on, and the tenth step lands exactly on the
                // target.
                for (int i = 1; i <= 10; i++) { Host.MouseTo(Vector2.Lerp(de, ate, i / 10f)); Host.Frame(); }
                Host.MouseUp(); Host.Frame();
                break;
            }
            case "scroll": Host.Scroll(float.Parse(p[1], CultureInfo.InvariantCulture)); Host.Frame(); break;
            case "esc": Host.Key(Key.Escape); Host.Frame(); break;
            case "wait": Host.Run(double.Parse(p[1], CultureInfo.InvariantCulture)); break;
            // An unknown name makes Achar return null, and Arvore then prints nothing.
            case "tree": Arvore(p.Length > 1 ? Achar(p[1]) : Host.Document.rootVisualElement, 0); break;
            case "shot": Foto(p[1]); break;
            case "repaints": Console.WriteLine($"[host] repinturas: {Host.Repaints}"); break;
            default: Console.WriteLine("[host] comando desconhecido; help lista os comandos"); break;
        }
        return true;
    }

    /// <summary>A point given as "X Y" or as the name of an element (its centre).</summary>
    private static Vector2 Ponto(string[] p, int i)
    {
        // A first token that parses as a number is read as X, with the next token as Y; anything
        // else is looked up as an element name, so a name that parses as a number counts as a
        // coordinate.
        if (float.TryParse(p[i], NumberStyles.Float, CultureInfo.InvariantCulture, out var x))
            return new Vector2(x, float.Parse(p[i + 1], CultureInfo.InvariantCulture));
        var el = Achar(p[i]) ?? throw new InvalidOperationException("sem elemento " + p[i]);
        return el.worldBound.center;
    }

    private static VisualElement Achar(string nome) =>
        Host.SceneObjects.OfType<UIDocument>().Where(d => d).SelectMany(d => d.rootVisualElement.Query(nome).ToList()).FirstOrDefault();

    private void FecharTela()
    {
        // With no screen open nothing happens, and no PanelClosed event is raised.
        if (tela == null) return;
        tela.RemoveFromHierarchy();
        tela = null;
        painéis.RaisePanelClosed(new PanelID("PlayerReport"));
    }

    /// <summary>
    /// The player's profile screen in one of the layouts the game and its skins give it: the header
    /// with portrait, name and "ID:" text, the profile tabs, the actions box with its Actions
    /// button, and the body.
    /// </summary>
    private void AbrirPerfil(uint uid, string layout, string id)
    {
        // Closing first keeps at most one profile screen, and a reopen raises PlayerReport closed
        // before it is raised ready again.
        FecharTela();
        // Remembered so that later opens through the panel manager, and profile commands without a
        // layout, reuse this layout.
        layoutAtual = layout;
        string acoes = new TranslationID(15530, "Actions").TranslatedString;
        tela = Caixa("PlayerProfileScreen", new Rect(0, 0, 1920, 1080));
        // The banner header (also under the custom header) holds the actions box higher up, so
        // the Player Data button hanging under it stays inside the header.
        var banner = layout is "banner" or "custom" or "bannermenus";
        // Banner-style layouts get the banner header, "staff" gets the non-player header, and
        // every other layout gets ReportHeader.
        var cabecalho = Caixa(banner ? "report-player-banner-main" : layout == "staff" ? "report-non-player-header" : "ReportHeader", new Rect(0, 60, 1920, 200));
        tela.Add(cabecalho);
        // "key" shows only the portrait, "text" only the "ID:" label, and "both" shows both.
        if (id is "key" or "both")
            cabecalho.Add(new SI.UI.Image { name = "portrait", m_imageAddressableID = $"person/{uid}", HostBox = new Rect(20, 80, 120, 120) });
        var nome = new Label($"Player {uid}") { name = "player-name", HostBox = new Rect(160, 80, 400, 30) };
        cabecalho.Add(nome);
        if (id is "text" or "both") cabecalho.Add(new Label($"ID: {uid}") { name = "player-id", HostBox = new Rect(160, 115, 200, 20) });

        // Banner layouts put the tabs and the actions box at y 150 instead of 210.
        var abas = Caixa("TabButtons", new Rect(160, banner ? 150 : 210, 700, 40));
        abas.style.flexDirection = FlexDirection.Row;
        foreach (var (t, i) in new[] { "Profile", "Contract", "Transfer", "Stats" }.Select((t, i) => (t, i)))
        {
            var envoltorio = new VisualElement { name = "tab-" + t.ToLowerInvariant() };
            envoltorio.SheetStyle["width"] = 150f;
            envoltorio.SheetStyle["height"] = 40f;
            envoltorio.SheetStyle["marginRight"] = 10f;
            var pilula = new VisualElement { name = "navigation-tab", pickingMode = PickingMode.Position };
            // Only the first tab, Profile, carries the active class.
            pilula.AddToClassList(i == 0 ? "navigation-tab-default-default--active-true" : "navigation-tab-default-default--active-false");
            pilula.Add(new Label(t) { name = "navigation-tab-title-text" });
            envoltorio.Add(pilula);
            abas.Add(envoltorio);
        }
        cabecalho.Add(abas);

        var caixaDeAcoes = Caixa("FrameActions", new Rect(1500, banner ? 150 : 210, 380, 40));
        var botaoAcoes = new VisualElement { name = "ActionsButton", pickingMode = PickingMode.Position };
        botaoAcoes.SheetStyle["width"] = 110f;
        botaoAcoes.SheetStyle["height"] = 40f;
        botaoAcoes.AddToClassList("actions-button");
        botaoAcoes.Add(new SIGradient { name = "gradient", m_startColour = new Color(0.2f, 0.3f, 0.5f), m_endColour = new Color(0.1f, 0.1f, 0.2f) });
        botaoAcoes.Add(new TextElement { text = acoes, name = "actions-text" });
        caixaDeAcoes.Add(botaoAcoes);
        cabecalho.Add(caixaDeAcoes);
        // The menu layouts shrink the actions box and move it to x 900, and the training dropdowns
        // take its old place at x 1500.
        if (layout is "sidemenus" or "bannermenus")
        {
            caixaDeAcoes.HostBox = new Rect(900, banner ? 150 : 210, 120, 40);
            cabecalho.Add(Caixa("header-training-dropdowns", new Rect(1500, banner ? 150 : 210, 380, 40)));
        }
        var corpo = Caixa("ReportBody", new Rect(0, 260, 1920, 820));
        corpo.Add(new Label($"attributes of player {uid}") { name = "body-text", HostBox = new Rect(40, 300, 600, 30) });
        corpo.Add(Caixa("body-card", new Rect(40, 350, 900, 600)));
        tela.Add(corpo);
        if (layout == "custom")
        {
            // The skin's own profile over the game's: its header pf-kopf > pf-lage > pf-knopf (the
            // Actions ribbon) and the status seals, and its body below.
            var perfil = Caixa("heft-profil", new Rect(0, 60, 1920, 1020));
            var kopf = Caixa("kopf", new Rect(0, 60, 1920, 200), "pf-kopf");
            var lage = Caixa("lage", new Rect(0, 200, 1920, 50), "pf-lage");
            var knopf = Caixa("knopf", new Rect(1300, 205, 120, 40), "pf-knopf");
            knopf.Add(Caixa("folie", new Rect(1300, 209, 120, 32), "pf-knopf-folie"));
            knopf.Add(new Label(acoes) { name = "knopf-text", HostBox = new Rect(1310, 212, 100, 20) });
            var selos = Caixa("selos", new Rect(1430, 210, 100, 30), "pf-st-reihe");
            selos.Add(Caixa("selo-1", new Rect(1430, 210, 30, 30)));
            selos.Add(Caixa("selo-2", new Rect(1465, 210, 30, 30)));
            lage.Add(knopf);
            lage.Add(selos);
            kopf.Add(lage);
            perfil.Add(kopf);
            perfil.Add(Caixa("pf-body", new Rect(0, 260, 1920, 820)));
            tela.Add(perfil);
        }
        // The screen is attached and laid out before PlayerReport is announced ready, so element
        // bounds are already placed when the ready event is raised.
        Host.Document.rootVisualElement.Add(tela);
        Host.Layout();
        painéis.RaisePanelReady(new Panel { ID = new PanelID("PlayerReport") });
        Console.WriteLine($"[host] tela do jogador {uid} ({layout}, id por {id})");
    }

    private static VisualElement Caixa(string nome, Rect caixa, string classe = null)
    {
        // HostBox gives the element a fixed rectangle in screen space; it does not come from flex
        // layout.
        var el = new VisualElement { name = nome, HostBox = caixa };
        if (classe != null) el.AddToClassList(classe);
        return el;
    }

    private static void Arvore(VisualElement el, int nivel)
    {
        if (el == null) return;
        var texto = el is TextElement t ? $" \"{t.text}\"" : "";
        // Classes come back as an Il2Cpp list, so they are read by index up to Count, not with
        // foreach.
        var lista = (Il2CppSystem.Collections.Generic.List<string>)el.GetClasses();
        var classes = string.Concat(Enumerable.Range(0, lista.Count).Select(i => "." + lista[i]));
        var r = el.worldBound;
        // Each line is indented by two spaces per level and shows the type, #name, .classes, any
        // quoted text and the world rectangle rounded to whole pixels.
        Console.WriteLine($"[host] {new string(' ', nivel * 2)}{el.GetType().Name} #{el.name}{classes}{texto} [{r.x:0},{r.y:0} {r.width:0}x{r.height:0}]" +
                          (el.resolvedStyle.display == DisplayStyle.None ? " (display none)" : "") + (!el.visible ? " (hidden)" : ""));
        // Walks hierarchy children, so elements added through hierarchy.Add, such as the padlock's
        // hint, also appear.
        for (int i = 0; i < el.hierarchy.childCount; i++) Arvore(el.hierarchy.ElementAt(i), nivel + 1);
    }

    /// <summary>Saves the image the Player Data panel shows: the JPEG it loaded, or its BGRA pixels as a BMP.</summary>
    private static void Foto(string arquivo)
    {
        var painel = Achar("fmsh-player-data");
        // A missing panel, or a panel without a background texture, leaves textura null.
        var textura = painel?.style.backgroundImage.value.texture;
        if (textura == null) { Console.WriteLine("[host] o painel não mostra imagem"); return; }
        // Encoded bytes are written unchanged; only a texture without them is wrapped as a BMP.
        if (textura.EncodedData != null) File.WriteAllBytes(arquivo, textura.EncodedData);
        else File.WriteAllBytes(arquivo, Bmp(textura.RawData, textura.width, textura.height));
        Console.WriteLine($"[host] imagem {textura.width}x{textura.height} gravada em {arquivo}");
    }

    /// <summary>A 32-bit BMP; a positive height keeps the texture's rows bottom-up.</summary>
    private static byte[] Bmp(byte[] bgra, int w, int h)
    {
        var saida = new MemoryStream();
        var b = new BinaryWriter(saida);
        // File header: "BM", the total size, a reserved zero and the pixel offset 54, which is the
        // 14-byte file header plus the 40-byte info header; 20000 pixel bytes give a size of
        // 20054.
        b.Write((byte)'B'); b.Write((byte)'M'); b.Write(54 + bgra.Length); b.Write(0); b.Write(54);
        // Info header: its own size 40, the width, a positive height, one plane, 32 bits per
        // pixel, no compression, and the pixel byte count.
        b.Write(40); b.Write(w); b.Write(h); b.Write((short)1); b.Write((short)32); b.Write(0); b.Write(bgra.Length);
        // The two resolution fields, followed by zero colours in the palette and zero important
        // colours.
        b.Write(2835); b.Write(2835); b.Write(0); b.Write(0);
        b.Write(bgra);
        return saida.ToArray();
    }
}
