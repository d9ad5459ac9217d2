/*
 * Starts the plugin through PluginHost, speaks raw HTTP to the port it opens and checks each
 * reply's status and JSON body. Host.Run commands set up the game state before each request: the
 * people list, the loaded save, unloading it, or the game version.
 */
using BepInEx;
using UnityEngine;

/// <summary>Start, the game's port (GET /estado, POST /abrir-jogador) and quit, through the example host.</summary>
[Collection("Plugin")]
public class GamePortTests
{
    /// <summary>
    /// The body begins after the first blank line; the + 4 skips the "\r\n\r\n" separator itself.
    /// </summary>
    private static string Corpo(string resposta) => resposta[(resposta.IndexOf("\r\n\r\n") + 4)..];

    [Fact]
    public void Start_writes_the_five_settings_and_the_port_reports_the_save()
    {
        using var h = new PluginHost();
        var cfg = File.ReadAllText(Path.Combine(Paths.ConfigPath, "fm.actionlink.fmsh.cfg"));
        // Line endings are normalised and "\n" is appended, so each setting must match a whole
        // line; "TestAddress = " therefore means an empty value.
        foreach (var ajuste in new[] { "AbrirSozinho = false", "Skin = auto", "Animation = true", "BackgroundOnly = false", "TestAddress = " })
            Assert.Contains(ajuste + "\n", cfg.ReplaceLineEndings("\n"));
        Assert.Contains(h.Log, l => l.EndsWith("carregado"));
        // The plugin may take any of these ten ports, so the test reads the one it got from
        // PluginHost.
        Assert.InRange(h.PortaDoJogo, 47615, 47624);

        Assert.Contains("\"save\":null", Corpo(h.Pedir("GET /estado HTTP/1.1\r\n\r\n")));
        h.Run("save 42 2026-07-01");
        Assert.Contains("\"versao\":\"2.3.1\",\"save\":42", Corpo(h.Pedir("GET /estado HTTP/1.1\r\n\r\n")));
    }

    [Fact]
    public void Open_player_through_the_port_opens_that_profile()
    {
        using var h = new PluginHost();
        // Indexes are zero-based, so uid 1003, third in the list, answers with indice 2.
        h.Run("people 1001 1002 1003", "save 42 2026-07-01");
        var resposta = h.Pedir("POST /abrir-jogador?uid=1003&save=42 HTTP/1.1\r\nContent-Length: 0\r\n\r\n");
        Assert.Equal("{\"ok\":true,\"indice\":2}", Corpo(resposta));
        var id = GameStandIns.Host.Document.rootVisualElement.Query("player-id").ToList().Single();
        Assert.Equal("ID: 1003", ((UnityEngine.UIElements.TextElement)id).text);
    }

    [Theory]
    [InlineData("POST /abrir-jogador?uid=0 HTTP/1.1\r\n\r\n", "400", "uid_invalido")]
    [InlineData("POST /abrir-jogador?uid=abc HTTP/1.1\r\n\r\n", "400", "uid_invalido")]
    [InlineData("POST /abrir-jogador HTTP/1.1\r\n\r\n", "400", "uid_invalido")]
    [InlineData("POST /abrir-jogador?uid=1002&save=7 HTTP/1.1\r\n\r\n", "200", "outro_save")]
    [InlineData("POST /abrir-jogador?uid=999 HTTP/1.1\r\n\r\n", "200", "nao_encontrado")]
    [InlineData("POST /abrir-jogador?uid=1002 HTTP/1.1\r\nOrigin: http://example.com\r\n\r\n", "403", "origem_recusada")]
    [InlineData("GET /abrir-jogador?uid=1002 HTTP/1.1\r\n\r\n", "405", "metodo_errado")]
    [InlineData("GET /x HTTP/1.1\r\n\r\n", "404", "rota_desconhecida")]
    [InlineData("BLAH\r\n\r\n", "400", "pedido_invalido")]
    [InlineData("POST /abrir-jogador?uid=1002 HTTP/1.1\r\n\r\n", "200", "sem_save", "unload")]
    [InlineData("POST /abrir-jogador?uid=1002 HTTP/1.1\r\n\r\n", "200", "build_desconhecida", "version 26.1.0")]
    public void Port_refuses(string pedido, string codigo, string motivo, string antes = "people 1001 1002 1003")
    {
        using var h = new PluginHost();
        // The optional last command runs after the save is loaded. "unload" drops the save and
        // "version" switches to an unknown build; the default only repeats the people list.
        h.Run("people 1001 1002 1003", "save 42 2026-07-01", antes);
        try
        {
            var resposta = h.Pedir(pedido);
            Assert.StartsWith("HTTP/1.1 " + codigo, resposta);
            Assert.Equal("{\"ok\":false,\"motivo\":\"" + motivo + "\"}", Corpo(resposta));
        }
        finally
        {
            // The "version" row changes the static Application.version, so it is put back to the
            // known build even when an assertion fails.
            Application.version = GameStandIns.GameWorld.Build;
        }
    }

    [Fact]
    public void Quit_closes_the_port_and_deletes_its_file()
    {
        // No using here: the test reads the port and the file path first, quits the game and only
        // then disposes the host itself.
        var h = new PluginHost();
        var porta = h.PortaDoJogo;
        var arquivo = Path.Combine(h.Documentos, "porta_do_jogo.json");
        GameStandIns.Host.Quit();
        Assert.False(File.Exists(arquivo));
        // Wait wraps the refused connection in an AggregateException, which shows the port no
        // longer listens.
        Assert.Throws<AggregateException>(() => new System.Net.Sockets.TcpClient().ConnectAsync("127.0.0.1", porta).Wait(2000));
        Assert.Contains(h.Log, l => l.Contains("o jogo vai fechar"));
        h.Dispose();
    }
}
