/*
 * Tests of the plugin's auto-updater: a catalog and a file served on 127.0.0.1 by the test, an
 * installed file in a temp folder standing for the plugin's assembly, and the restart notice.
 */
using System.Net;
using System.Net.Sockets;
using System.Text;
using BepInEx.Logging;
using FMActionLink.Updater;

namespace PluginTests;

[Collection("Plugin")]
public sealed class UpdaterTests : IDisposable
{
    /// <summary>
    /// The catalog entry whose id matches this one is the one the updater uses.
    /// </summary>
    private const string Id = "FMActionLink.FMSH.FM27";
    private static readonly byte[] Velho = Encoding.UTF8.GetBytes("velho");
    private static readonly byte[] Novo = Encoding.UTF8.GetBytes("novo");

    /// <summary>
    /// xUnit builds a new instance for each test, so each test gets its own folder, listener and
    /// file map.
    /// </summary>
    private readonly string pasta = Directory.CreateTempSubdirectory("updater-").FullName;
    private readonly string alvo;
    private readonly HttpListener ouvinte;
    /// <summary>
    /// Servir runs on the listener's tasks, so additions are locked.
    /// </summary>
    private readonly List<string> pedidos = new();
    /// <summary>
    /// A missing path answers 404, and a null body stands for a download that is cut short.
    /// </summary>
    private readonly Dictionary<string, byte[]> arquivos = new();
    private readonly List<object> avisos = new();
    private readonly string endereco;

    public UpdaterTests()
    {
        alvo = Path.Combine(pasta, "Plugin.dll");
        File.WriteAllBytes(alvo, Velho);
        ouvinte = PluginHost.Ouvir(Servir, out var porta);
        endereco = $"http://127.0.0.1:{porta}/";
    }

    private Task Servir(HttpListenerContext c)
    {
        var caminho = c.Request.Url!.AbsolutePath;
        lock (pedidos) pedidos.Add(caminho);
        if (!arquivos.TryGetValue(caminho, out var corpo))
            c.Response.StatusCode = 404;
        else if (corpo == null)
        {
            // A download cut short: fewer bytes than announced, then the connection drops.
            c.Response.ContentLength64 = 1000;
            c.Response.OutputStream.Write(Novo);
            // Abort drops the connection after 4 of the 1000 announced bytes.
            c.Response.Abort();
            return Task.CompletedTask;
        }
        else
            c.Response.OutputStream.Write(corpo);
        c.Response.Close();
        return Task.CompletedTask;
    }

    public void Dispose()
    {
        ouvinte.Close();
        Directory.Delete(pasta, true);
    }

    private Task Atualizar(string catalogo, string rodando)
    {
        arquivos["/catalogo.json"] = Encoding.UTF8.GetBytes(catalogo);
        var log = new ManualLogSource("teste");
        // Only warnings are collected, so FalhaSemMudanca can count them.
        log.LogEvent += (_, e) => { if (e.Level == LogLevel.Warning) avisos.Add(e.Data); };
        return PluginAutoUpdater.Atualizar(endereco + "catalogo.json", Id, rodando, alvo, log);
    }

    /// <summary>A failure: one warning, and the folder holds the old file alone.</summary>
    private void FalhaSemMudanca()
    {
        Assert.Single(avisos);
        Assert.Equal(Velho, File.ReadAllBytes(alvo));
        // Neither a .old nor a .new file may be left beside the target.
        Assert.Equal(new[] { "Plugin.dll" }, Directory.GetFiles(pasta).Select(Path.GetFileName));
    }

    [Fact]
    public async Task VersaoNovaNoCatalogoEInstaladaEAvisada()
    {
        arquivos["/Plugin.dll"] = Novo;
        // The other id has a higher version and must be ignored.
        await Atualizar($$"""
            [{"id": "outro", "version": "9.0.0", "url": "outro.dll"},
             {"id": "{{Id}}", "version": "2.4.0", "url": "Plugin.dll"}]
            """, "2.3.1");

        Assert.Equal(Novo, File.ReadAllBytes(alvo));
        // The replaced file is kept as .old and the .new download is gone.
        Assert.Equal(Velho, File.ReadAllBytes(alvo + ".old"));
        Assert.False(File.Exists(alvo + ".new"));
        Assert.Equal("2.4.0", PluginAutoUpdater.InstalledPendingRestart);
        // The notice uses Portuguese for pt-BR and English for the language name English.
        Assert.Equal("Versão 2.4.0 instalada. Reinicie o jogo para usar.", PluginAutoUpdater.RestartNotice("pt-BR", false));
        Assert.Equal("Version 2.4.0 installed. Restart the game to use it.", PluginAutoUpdater.RestartNotice("English", false));
    }

    [Theory]
    [InlineData("2.3.1", "2.3.1")]
    // Compared as text, "2.9.0" would come after "2.10.0".
    [InlineData("2.10.0", "2.9.0")]
    public async Task VersaoIgualOuMaisVelhaNaoBaixaNada(string rodando, string noCatalogo)
    {
        arquivos["/Plugin.dll"] = Novo;
        await Atualizar($$"""[{"id": "{{Id}}", "version": "{{noCatalogo}}", "url": "Plugin.dll"}]""", rodando);

        // A version that is equal or older is not a failure: nothing is downloaded and no warning
        // is logged.
        Assert.DoesNotContain("/Plugin.dll", pedidos);
        Assert.Empty(avisos);
        Assert.Equal(Velho, File.ReadAllBytes(alvo));
        Assert.Single(Directory.GetFiles(pasta));
    }

    [Fact]
    public async Task IdAusenteDoCatalogoNaoBaixaNada()
    {
        arquivos["/Plugin.dll"] = Novo;
        // A missing id is a failure: it gives one warning and no download.
        await Atualizar("""[{"id": "outro", "version": "9.0.0", "url": "Plugin.dll"}]""", "2.3.1");

        Assert.DoesNotContain("/Plugin.dll", pedidos);
        FalhaSemMudanca();
    }

    [Fact]
    public async Task DownloadQueFalhaDeixaOArquivoVelho()
    {
        // The download is cut short, so the target must keep the old bytes and no partial file may
        // remain.
        arquivos["/Plugin.dll"] = null;
        await Atualizar($$"""[{"id": "{{Id}}", "version": "2.4.0", "url": "Plugin.dll"}]""", "2.3.1");

        Assert.Contains("/Plugin.dll", pedidos);
        FalhaSemMudanca();
    }
}
