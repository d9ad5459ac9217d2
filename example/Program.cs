// The example host: plays the plugin loader's part (creates the plugin, which gets its Log and
// Config, and calls Load) and the game's (a save, people, the language, the profile screens and
// the panel manager), runs frames at about 60 per second, and reads typed commands, one per line,
// from the keyboard or a pipe. "help" lists them.
using System.Collections.Concurrent;
using BepInEx;
using GameStandIns;
using UnityEngine;

var pasta = Directory.GetCurrentDirectory();
// The run's own home, so Documents and LocalApplicationData never touch a real profile.
var casa = Environment.GetEnvironmentVariable("EXAMPLE_HOME") ?? Path.Combine(pasta, "home");
Environment.SetEnvironmentVariable("HOME", casa);
Directory.CreateDirectory(Path.Combine(casa, "Documents", "FM Season Hub"));
Paths.ConfigPath = Environment.GetEnvironmentVariable("EXAMPLE_CONFIG") ?? Path.Combine(pasta, "BepInEx", "config");
Console.WriteLine($"[host] home {casa}; config {Paths.ConfigPath}; build {Application.version}");

var jogo = new Jogo();
var plugin = new FMActionLink.FMSH.Plugin();
plugin.Load();

var comandos = new BlockingCollection<string>();
new Thread(() =>
{
    string linha;
    while ((linha = Console.ReadLine()) != null) comandos.Add(linha);
    comandos.Add("quit");
}) { IsBackground = true }.Start();

while (true)
{
    Host.Frame();
    if (comandos.TryTake(out var comando, 16))
    {
        try
        {
            if (!jogo.Executar(comando.Trim())) break;
        }
        catch (Exception e)
        {
            Console.WriteLine("[host] erro: " + e.Message);
        }
    }
}
Host.Quit();
Console.WriteLine("[host] fim");
