/*
 * Tests the button lock: once it is clicked open, the buttons in a row can be dragged, and locking
 * it again writes their offsets per screen and skin to a text file that a later instance reads
 * back. Each test builds a row of two buttons and runs the lock's Passo every frame through a
 * Quadro component. It then drives the mouse through Host to click the lock element and drag
 * buttons. Dispose clears the static Vigia.Cadeado, resets the host and deletes the temp folder,
 * so no state carries into the next test.
 */
using System.Reflection;
using FMActionLink.Cadeado;
using FMActionLink.FMSH;
using GameStandIns;
using UnityEngine;
using UnityEngine.UIElements;

/// <summary>
/// xUnit never runs tests of one collection in parallel, and these tests share the static Host and
/// Vigia.Cadeado.
/// </summary>
[Collection("Plugin")]
public class ButtonLockTests : IDisposable
{
    /// <summary>
    /// xUnit creates a new instance for each test, so every test gets its own folder and starts
    /// with no positions file.
    /// </summary>
    private readonly string pasta = Directory.CreateTempSubdirectory("cadeado").FullName;
    private readonly List<string> log = new();
    private string Arquivo => Path.Combine(pasta, "posicoes.txt");

    public ButtonLockTests() => Host.Reset();

    public void Dispose()
    {
        Vigia.Cadeado = null;
        Host.Reset();
        Directory.Delete(pasta, true);
    }

    /// <summary>Calls the lock's Passo inside every frame, as Vigia's Update does.</summary>
    private sealed class Quadro
    {
        public Action Acao;
        private void Update() => Acao();
    }

    /// <summary>A row at (100, 100) with a profile and a compare button, 80x30 each.</summary>
    private static (VisualElement fileira, VisualElement perfil, VisualElement comparar) Fileira()
    {
        var fileira = new VisualElement();
        fileira.style.position = Position.Absolute;
        fileira.style.left = 100;
        fileira.style.top = 100;
        fileira.style.flexDirection = FlexDirection.Row;
        // ToList runs the lazy Select once, so the row holds profile then compare; in a flex row
        // the compare button starts at x = 100 + 80 = 180.
        var botoes = new[] { "perfil", "comparar" }.Select(n =>
        {
            var b = new Button { name = n };
            b.style.width = 80;
            b.style.height = 30;
            fileira.hierarchy.Add(b);
            return (VisualElement)b;
        }).ToList();
        Host.Document.rootVisualElement.hierarchy.Add(fileira);
        return (fileira, botoes[0], botoes[1]);
    }

    /// <summary>
    /// The first argument names the screen whose positions are stored, so file lines begin with
    /// "perfil|". Two frames run before the test reads any position or looks for the lock element.
    /// </summary>
    private static void Rodar(CadeadoDosBotoes cadeado, Func<string> skin, VisualElement perfil, VisualElement comparar)
    {
        Host.AddComponent(new Quadro
        {
            Acao = () => cadeado.Passo("perfil", skin(), new List<(string, VisualElement)> { ("perfil", perfil), ("comparar", comparar) }, null),
        });
        Host.Frame();
        Host.Frame();
    }

    /// <summary>
    /// Single throws unless exactly one lock element exists, so every click also checks that Passo
    /// draws one lock.
    /// </summary>
    private static Vector2 Cadeado() => Host.Document.rootVisualElement.Query("cadeado-dos-botoes").ToList().Single().worldBound.center;

    /// <summary>
    /// Move, press and release each get their own frame, so the per-frame code sees every input
    /// state.
    /// </summary>
    private static void Clicar(Vector2 p)
    {
        Host.MouseTo(p); Host.Frame();
        Host.MouseDown(); Host.Frame();
        Host.MouseUp(); Host.Frame();
    }

    private static void Arrastar(VisualElement el, Vector2 delta)
    {
        // Passing through the midpoint makes the drag move across two frames instead of jumping
        // straight to the end.
        var de = el.worldBound.center;
        Host.MouseTo(de); Host.Frame();
        Host.MouseDown(); Host.Frame();
        Host.MouseTo(de + delta / 2); Host.Frame();
        Host.MouseTo(de + delta); Host.Frame();
        Host.MouseUp(); Host.Frame();
    }

    [Fact]
    public void UnlockDragLockThenANewInstanceReadsTheFileAndMovesTheButton()
    {
        var cadeado = new CadeadoDosBotoes(Arquivo, log.Add);
        var (_, perfil, comparar) = Fileira();
        Rodar(cadeado, () => "fm26", perfil, comparar);
        var lugar = comparar.worldBound.position;

        Clicar(Cadeado());
        Assert.True(cadeado.Destrancado);
        Arrastar(comparar, new Vector2(50, 40));
        Assert.Equal(lugar + new Vector2(50, 40), comparar.worldBound.position);
        Clicar(Cadeado());

        Assert.False(cadeado.Destrancado);
        // The file stores offsets from the game's layout, not absolute positions: the button moved
        // by (50, 40), so the line ends "=50;40".
        Assert.Contains("perfil|fm26|comparar=50;40", File.ReadAllLines(Arquivo));
        Assert.Equal("fm26", CadeadoDosBotoes.SkinCarregada);

        // The new row's profile button has no line in the file, so it stays at the row origin
        // (100, 100), while compare gets the stored offset.
        Host.Reset();
        var (_, perfil2, comparar2) = Fileira();
        Rodar(new CadeadoDosBotoes(Arquivo, log.Add), () => "fm26", perfil2, comparar2);
        Assert.Equal(lugar + new Vector2(50, 40), comparar2.worldBound.position);
        Assert.Equal(new Vector2(100, 100), perfil2.worldBound.position);
    }

    [Fact]
    public void ClicksOnTheProfileButtonsDoNothingWhileUnlocked()
    {
        // The compare button as Vigia makes it, with its click guarded by Vigia.Cadeado.
        var cliques = 0;
        var (fileira, perfil, _) = Fileira();
        // The private factory returns an object whose public Botao field holds the Button, with
        // the click callback already attached.
        var criar = typeof(Vigia).GetMethod("CriarBotaoFmsh", BindingFlags.Instance | BindingFlags.NonPublic);
        var bt = criar.Invoke(new Vigia(IntPtr.Zero), new object[] { fileira, "comparar", "Compare", (Action)(() => cliques++) });
        var comparar = (Button)bt.GetType().GetField("Botao").GetValue(bt);
        comparar.style.width = 80;
        comparar.style.height = 30;
        fileira.hierarchy.Add(comparar);
        // The button's click checks the static Vigia.Cadeado, so this test assigns it rather than
        // only passing the lock to Rodar.
        Vigia.Cadeado = new CadeadoDosBotoes(Arquivo, log.Add);
        Rodar(Vigia.Cadeado, () => "fm26", perfil, comparar);

        Clicar(Cadeado());
        // While the lock is open a click is taken as part of editing, so the counter must stay at
        // 0 until the lock closes again.
        Clicar(comparar.worldBound.center);
        Assert.Equal(0, cliques);
        Clicar(Cadeado());
        Clicar(comparar.worldBound.center);
        Assert.Equal(1, cliques);
    }

    [Fact]
    public void EachSkinKeepsItsOwnPositions()
    {
        var skin = "fm26";
        var cadeado = new CadeadoDosBotoes(Arquivo, log.Add);
        var (_, perfil, comparar) = Fileira();
        Rodar(cadeado, () => skin, perfil, comparar);
        var lugar = perfil.worldBound.position;
        Clicar(Cadeado());
        Arrastar(perfil, new Vector2(-30, 20));
        // The lambda reads this variable, so the next frame switches skin. The new skin has no
        // stored offset, so the profile returns to where the game put it.
        skin = "pelritec";
        Host.Frame();
        Assert.Equal(lugar, perfil.worldBound.position);
        Arrastar(perfil, new Vector2(10, 0));
        Clicar(Cadeado());

        // Each skin gets its own line; the lines are sorted because their order in the file is not
        // fixed.
        Assert.Equal(new[] { "perfil|fm26|perfil=-30;20", "perfil|pelritec|perfil=10;0" }, File.ReadAllLines(Arquivo).OrderBy(l => l));
        skin = "fm26";
        Host.Frame();
        Assert.Equal(lugar + new Vector2(-30, 20), perfil.worldBound.position);
    }

    [Fact]
    public void AnUnreadableFileIsLoggedOnceAndTheButtonsStayWhereTheGamePutsThem()
    {
        File.WriteAllLines(Arquivo, new[] { "perfil|fm26|comparar=50;40", "perfil|fm26|perfil=abc;1" });
        var cadeado = new CadeadoDosBotoes(Arquivo, log.Add);
        var (_, perfil, comparar) = Fileira();
        Rodar(cadeado, () => "fm26", perfil, comparar);

        Assert.Single(log);
        // The whole file is rejected, even its valid line, so compare stays at 100 + 80 = 180. The
        // error is logged once although Passo runs every frame.
        Assert.Equal(new Vector2(180, 100), comparar.worldBound.position);
    }
}
