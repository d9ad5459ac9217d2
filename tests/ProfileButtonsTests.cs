using System.Collections.Concurrent;
using System.Net;
using GameStandIns;
using UnityEngine;
using UnityEngine.UIElements;

/// <summary>The profile buttons beside Actions, in each layout, and their clicks reaching the app.</summary>
[Collection("Plugin")]
public class ProfileButtonsTests
{
    /// <summary>Plays the companion app's abrir-jogador route on a free loopback port.</summary>
    private sealed class App : IDisposable
    {
        /// <summary>
        /// Set through the out parameter of Ouvir in the constructor, so it is a port that was free
        /// when the app was built.
        /// </summary>
        public readonly int Porta;
        /// <summary>
        /// Requests arrive on the listener's background task, and a BlockingCollection lets a test
        /// wait for one with TryTake and a timeout instead of polling.
        /// </summary>
        public readonly BlockingCollection<string> Pedidos = new();
        private readonly HttpListener ouvinte;

        public App()
        {
            ouvinte = PluginHost.Ouvir(c =>
            {
                var rota = c.Request.Url!.PathAndQuery;
                // Path and query are stored together, so the assertions compare the whole query
                // string, uid and acao in that order.
                if (rota.StartsWith("/api/jogo/abrir-jogador")) Pedidos.Add(rota);
                c.Response.StatusCode = rota.StartsWith("/api/jogo/abrir-jogador") ? 200 : 404;
                c.Response.Close();
                return Task.CompletedTask;
            }, out Porta);
        }

        public void Dispose() => ouvinte.Close();
    }

    /// <summary>
    /// The compiler fills in this source file's path, and the last test uses it to find the stubs
    /// folder beside the tests folder.
    /// </summary>
    private static string Aqui([System.Runtime.CompilerServices.CallerFilePath] string caminho = "") => caminho;

    private static VisualElement Achar(string nome) => Host.Document.rootVisualElement.Query(nome).ToList().FirstOrDefault();

    /// <summary>
    /// A found element counts as inserted only once it is attached to a panel; a detached element
    /// with that name has a null panel.
    /// </summary>
    private static bool Inserido() => Achar("fmsh-teste-botao")?.panel != null;

    [Fact]
    public void Click_on_the_inserted_button_sends_the_screen_uid_to_the_app()
    {
        using var app = new App();
        using var h = new PluginHost($"[App]\nTestAddress = http://127.0.0.1:{app.Porta}/\n");
        h.Run("profile 1002 plain");
        // Insertion happens on later frames, so the test runs frames until it shows up instead of
        // checking right after the command.
        Assert.True(h.Esperar(Inserido));
        h.Run("click fmsh-teste-botao-comparar");
        Assert.True(app.Pedidos.TryTake(out var pedido, 5000));
        Assert.Equal("/api/jogo/abrir-jogador?uid=1002&acao=escolher", pedido);
    }

    [Theory]
    [InlineData("key", "1002")]
    [InlineData("text", "5555")]
    public void The_id_comes_from_the_portrait_key_before_the_text(string fonte, string esperado)
    {
        using var app = new App();
        using var h = new PluginHost($"[App]\nTestAddress = http://127.0.0.1:{app.Porta}/\n");
        h.Run("profile 1002 plain both");
        Assert.True(h.Esperar(Inserido));
        ((TextElement)Achar("player-id")).text = "ID: 5555";
        if (fonte == "text") Achar("portrait").RemoveFromHierarchy();
        h.Run("click fmsh-teste-botao");
        Assert.True(app.Pedidos.TryTake(out var pedido, 5000));
        Assert.Equal($"/api/jogo/abrir-jogador?uid={esperado}&acao=perfil", pedido);
    }

    [Fact]
    public void The_Actions_word_comes_from_the_game_translation()
    {
        using var h = new PluginHost();
        h.Run("lang de-DE Aktionen", "profile 1002 plain");
        Assert.True(h.Esperar(Inserido));
        Assert.Contains(h.Log, l => l.Contains("'de-DE'") && l.Contains("'Aktionen'"));
    }

    [Theory]
    [InlineData("plain")]
    [InlineData("banner")]
    [InlineData("sidemenus")]
    [InlineData("bannermenus")]
    [InlineData("custom")]
    public void The_row_is_placed_by_layout(string layout)
    {
        using var h = new PluginHost();
        h.Run($"profile 1002 {layout}");
        // A NaN x means layout has not been computed yet, so the wait also covers the first
        // resolved position.
        Assert.True(h.Esperar(() => Inserido() && !float.IsNaN(Achar("actionlink-row").worldBound.x)));
        // The condition never holds, so this just runs frames for half a second and lets the
        // layout settle before anything is measured.
        h.Esperar(() => false, 0.5);
        var fileira = Achar("actionlink-row");
        var caixa = Achar("FrameActions").worldBound;
        var r = fileira.worldBound;
        switch (layout)
        {
            case "plain":
                Assert.Equal("FrameActions", fileira.parent.name);
                Assert.True(r.xMin >= Achar("ActionsButton").worldBound.xMax);
                break;
            case "banner":
            case "bannermenus":
                Assert.Equal("FrameActions", fileira.parent.name);
                // In both banner layouts the row must lie to the left of the FrameActions box and
                // below it.
                Assert.True(r.xMax <= caixa.xMin && r.yMin >= caixa.yMax);
                break;
            case "sidemenus":
                Assert.Equal("ReportHeader", fileira.parent.name);
                Assert.True(r.xMin >= Achar("tab-stats").worldBound.xMax && r.xMax <= Achar("header-training-dropdowns").worldBound.xMin);
                Assert.InRange(fileira.resolvedStyle.scale.value.x, 0.6f, 0.85f);
                break;
            case "custom":
                Assert.Equal("lage", fileira.parent.name);
                Assert.True(r.xMin >= Achar("selo-2").worldBound.xMax);
                break;
        }
        // Exactly one row must exist, so repeated passes of the plugin never add a second one.
        Assert.Single(Host.Document.rootVisualElement.Query("actionlink-row").ToList());
    }

    [Fact]
    public void A_staff_profile_gets_no_buttons()
    {
        using var h = new PluginHost();
        h.Run("profile 1002 staff");
        // A staff profile leaves no element to wait for, so the wait is on the log line instead,
        // with a 5 second limit.
        Assert.True(h.Esperar(() => h.Log.Any(l => l.Contains("perfil de nao jogador")), 5));
        Assert.Null(Achar("actionlink-row"));
    }

    [Fact]
    public void A_closed_app_is_launched_once_and_gets_the_newest_click()
    {
        using var app = new App();
        using var h = new PluginHost();
        var lancamentos = Path.Combine(h.Pasta, "lancamentos");
        var programas = Path.Combine(h.Pasta, "home", ".local", "share", "Programs", "FM Season Hub");
        Directory.CreateDirectory(programas);
        var exe = Path.Combine(programas, "FMSH.exe");
        // The script appends one line per launch to the lancamentos file, sleeps a second, and
        // only then writes the app's port, so both clicks happen while the port is still unknown.
        File.WriteAllText(exe, $"#!/bin/sh\necho x >> '{lancamentos}'\nsleep 1\nprintf {app.Porta} > '{Path.Combine(h.Documentos, "porta_do_app")}'\n");
        File.SetUnixFileMode(exe, (UnixFileMode)0x1ED);
        var explorer = Path.Combine(Path.GetDirectoryName(Aqui())!, "..", "stubs", "explorer");
        var path = Environment.GetEnvironmentVariable("PATH");
        // The stubs folder goes first on PATH so it wins the command lookup. PATH is process-wide,
        // so it is restored in finally.
        Environment.SetEnvironmentVariable("PATH", explorer + ":" + path);
        try
        {
            h.Run("profile 1002 plain");
            Assert.True(h.Esperar(Inserido));
            // Two clicks arrive before the app is up. Only the newer one, the compare click, may
            // be delivered, and the app may be launched only once.
            h.Run("click fmsh-teste-botao", "click fmsh-teste-botao-comparar");
            Assert.True(app.Pedidos.TryTake(out var pedido, 10000));
            Assert.Equal("/api/jogo/abrir-jogador?uid=1002&acao=escolher", pedido);
            // Nothing else arrives within 1.5 seconds, so the first click's request was never
            // sent.
            Assert.False(app.Pedidos.TryTake(out _, 1500));
            Assert.Single(File.ReadAllLines(lancamentos));
        }
        finally
        {
            Environment.SetEnvironmentVariable("PATH", path);
        }
    }
}
