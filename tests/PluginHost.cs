using System.Collections.Concurrent;
using System.Net;
using System.Net.Sockets;
using System.Reflection;
using System.Text;
using BepInEx;
using FMActionLink.FMSH;
using GameStandIns;

/// <summary>Tests that touch the plugin's or the stand-in engine's static state run one at a time.</summary>
[CollectionDefinition("Plugin", DisableParallelization = true)]
public class PluginCollection { }

/// <summary>
/// The example host's start as the tests drive it: a fresh home and config folder, the game of the
/// example host, the plugin created and loaded as the loader does, and the typed commands.
/// </summary>
public sealed class PluginHost : IDisposable
{
    public readonly string Pasta = Directory.CreateTempSubdirectory("plugin-").FullName;
    public readonly Jogo Jogo;
    public readonly ConcurrentQueue<string> Log = new();

    public string Documentos => Path.Combine(Pasta, "home", "Documents", "FM Season Hub");

    /// <param name="cfg">Lines of the plugin's .cfg written before the load.</param>
    public PluginHost(string cfg = null)
    {
        Host.Reset();
        GameWorld.UnloadSave();
        SI.Translation.TranslationManager.CurrentLanguage = "en-GB";
        Saindo(false);
        Environment.SetEnvironmentVariable("HOME", Path.Combine(Pasta, "home"));
        Directory.CreateDirectory(Documentos);
        Paths.ConfigPath = Path.Combine(Pasta, "config");
        Directory.CreateDirectory(Paths.ConfigPath);
        if (cfg != null) File.WriteAllText(Path.Combine(Paths.ConfigPath, "fm.actionlink.fmsh.cfg"), cfg);
        Jogo = new Jogo();
        var plugin = new Plugin();
        plugin.Log.LogEvent += (_, e) => Log.Enqueue(e.Data.ToString());
        plugin.Load();
    }

    public void Run(params string[] comandos)
    {
        foreach (var c in comandos) Jogo.Executar(c);
    }

    /// <summary>Runs frames until the condition holds, for at most the given time.</summary>
    public bool Esperar(Func<bool> condicao, double segundos = 10)
    {
        Host.Run(segundos, condicao);
        return condicao();
    }

    public int PortaDoJogo => int.Parse(System.Text.RegularExpressions.Regex.Match(
        File.ReadAllText(Path.Combine(Documentos, "porta_do_jogo.json")), "\"porta\":(\\d+)").Groups[1].Value);

    /// <summary>Sends a raw request to the game's port while frames run, and returns the raw answer.</summary>
    public string Pedir(string cru)
    {
        var tarefa = Task.Run(() =>
        {
            using var tcp = new TcpClient("127.0.0.1", PortaDoJogo);
            var s = tcp.GetStream();
            var b = Encoding.ASCII.GetBytes(cru);
            s.Write(b);
            return new StreamReader(s).ReadToEnd();
        });
        Esperar(() => tarefa.IsCompleted);
        return tarefa.Result;
    }

    /// <summary>An HTTP listener on a free loopback port; each request goes to atender.</summary>
    public static HttpListener Ouvir(Func<HttpListenerContext, Task> atender, out int porta)
    {
        porta = PortaLivre();
        var http = new HttpListener();
        http.Prefixes.Add($"http://127.0.0.1:{porta}/");
        http.Start();
        _ = Task.Run(async () =>
        {
            while (true)
            {
                HttpListenerContext c;
                try { c = await http.GetContextAsync(); } catch { return; }
                _ = atender(c);
            }
        });
        return http;
    }

    /// <summary>A loopback port nobody listens on right now.</summary>
    public static int PortaLivre()
    {
        var livre = new TcpListener(IPAddress.Loopback, 0);
        livre.Start();
        var porta = ((IPEndPoint)livre.LocalEndpoint).Port;
        livre.Stop();
        return porta;
    }

    private static void Saindo(bool valor) =>
        typeof(Vigia).GetField("saindo", BindingFlags.NonPublic | BindingFlags.Static)!.SetValue(null, valor);

    public void Dispose()
    {
        Host.Quit();
        Saindo(false);
        try { Directory.Delete(Pasta, true); } catch (IOException) { }
    }
}
