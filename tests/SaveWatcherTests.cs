/*
 * Tests the save watcher's parts without the game. A session throttles evaluations and forgets
 * warnings when the save goes away. A client turns the app's status and connect answers into
 * enums. A decision picks one warning from the app state and the agenda JSON, and a text table
 * words it. The first test chains these as the plugin would: Observar on a reading, VerSituacao
 * against the fake app, Decidir with the agenda read from the documents folder and the session's
 * already-warned check, then the texts. The builders make the agenda for one save from an auto
 * snapshot item and a tracker's list of readings, and every date case is measured against the
 * fixed Hoje.
 */
using System.Net;
using System.Text;
using FMActionLink.FMSH;

namespace PluginTests;

public class SaveWatcherTests
{
    /// <summary>
    /// A fixed day keeps the due and late results independent of when the tests run.
    /// </summary>
    static readonly DateOnly Hoje = new(2026, 8, 10);

    /// <summary>O app de mentira: responde /api/status e POST /api/jogo/conectar; corpo null dá 404.</summary>
    sealed class AppDeMentira : IDisposable
    {
        readonly HttpListener http;
        public readonly int Porta;

        public AppDeMentira(string status, string conectar)
        {
            http = PluginHost.Ouvir(async c =>
            {
                // The route is chosen by path alone, so query strings are ignored, and conectar is
                // answered only for POST; a GET there gets 404.
                var corpo = c.Request.Url!.AbsolutePath switch
                {
                    "/api/status" => status,
                    "/api/jogo/conectar" when c.Request.HttpMethod == "POST" => conectar,
                    _ => null,
                };
                c.Response.StatusCode = corpo is null ? 404 : 200;
                // A 404 still writes a body, an empty one.
                await c.Response.OutputStream.WriteAsync(Encoding.UTF8.GetBytes(corpo ?? ""));
                c.Response.Close();
            }, out Porta);
        }

        public void Dispose() => http.Close();
    }

    /// <summary>
    /// Yields {"formato":1,"saves":{"&lt;save&gt;":{"auto_snapshot":…,"season_tracker":…}}}; the
    /// closing braces are appended outside, since a run of three literal braces is not allowed in a
    /// $$ raw string.
    /// </summary>
    static string Agenda(string save, string auto, string tracker) =>
        $$"""{"formato":1,"saves":{"{{save}}":{"auto_snapshot":{{auto}},"season_tracker":{{tracker}} """ + "}}}";

    /// <summary>
    /// extra is pasted in raw just before the closing brace, so it must start with its own comma.
    /// </summary>
    static string Item(string data, string ate, string extra = "") => $$"""{"data":"{{data}}","ate":"{{ate}}"{{extra}}}""";

    /// <summary>
    /// The tracker is always switched on; the readings are joined into its JSON array as given.
    /// </summary>
    static string Tracker(params string[] leituras) => $$"""{"ligado":true,"leituras":[{{string.Join(",", leituras)}}]}""";

    // Due today + pending since an earlier date, for save 42.
    static readonly string AgendaDosDois = Agenda("42",
        Item("2026-08-10", "2026-08-12", ",\"ligado\":true"), Tracker(Item("2026-08-01", "2026-08-20")));

    [Theory]
    [InlineData(true, "pt-BR", "Auto snapshot e Season Tracker pendentes", "Abrir FMSH")]
    [InlineData(false, "en", "FMSH is not connected to this save", "Connect")]
    public async Task Reading_with_app_not_connected_gives_the_box_text(bool comAgenda, string idioma, string texto, string botao)
    {
        // The app reports not connected, and conectar is null, so a connect request would get 404.
        using var app = new AppDeMentira("""{"connected":false}""", null);
        // The agenda file is written only in the first case; with no agenda the expected warning
        // is the connect one.
        var docs = Directory.CreateTempSubdirectory().FullName;
        if (comAgenda)
        {
            Directory.CreateDirectory(Path.Combine(docs, "FM Season Hub"));
            File.WriteAllText(Path.Combine(docs, "FM Season Hub", PastaDoApp.ArquivoDaAgenda), AgendaDosDois);
        }

        var sessao = new SessaoDoVigia();
        var leitura = new LeituraDoJogo(42, Hoje);
        // The reading must be accepted as a first evaluation before any warning is worked out.
        Assert.True(sessao.Observar(leitura, 10, out _));
        // The port is handed over as a delegate, so the client reads it on each call.
        var situacao = await new ClienteDoVigia(() => app.Porta, new HttpClient()).VerSituacao(leitura.IdDoSave);
        var aviso = DecisaoDoVigia.Decidir(situacao, leitura.IdDoSave, leitura.Data,
            AgendaDoVigia.Ler(PastaDoApp.LerAgenda(docs)), sessao.AvisouNaSessao);

        Assert.Equal(texto, TextosDoVigia.Aviso(aviso.Motivo, aviso.Atrasado, idioma));
        Assert.Equal(botao, TextosDoVigia.Botao(aviso.Acao, idioma));
        Directory.Delete(docs, true);
    }

    [Fact]
    public void Session_throttles_evaluations_and_resets_on_save_change()
    {
        // Traced: at 20 the same date is refused; the new date at 20 is accepted; another new date
        // at 24 falls in a pause running from 20, and at 25 the pause is over.
        var s = new SessaoDoVigia();
        var d2 = Hoje.AddDays(1);
        Assert.True(s.Observar(new(1, Hoje), 10, out var mudou)); Assert.True(mudou);
        Assert.False(s.Observar(new(1, Hoje), 20, out mudou)); Assert.False(mudou);   // same date
        Assert.True(s.Observar(new(1, d2), 20, out _));
        Assert.False(s.Observar(new(1, d2.AddDays(1)), 24, out _));                   // within the pause
        Assert.True(s.Observar(new(1, d2.AddDays(1)), 25, out _));                    // same date, once the pause ends
        // A key warned in this session survives one null reading but is cleared on the second,
        // which also reports the change.
        s.MarcarNaSessao("conectar:1");
        Assert.False(s.Observar(null, 26, out mudou)); Assert.False(mudou);           // one null is tolerated
        Assert.True(s.AvisouNaSessao("conectar:1"));
        Assert.False(s.Observar(null, 27, out mudou)); Assert.True(mudou);            // two: the save is gone
        Assert.False(s.AvisouNaSessao("conectar:1"));
        Assert.True(s.Observar(new(1, d2.AddDays(1)), 28, out mudou)); Assert.True(mudou);
        // After an accepted evaluation at 28, a different save id at 29 is evaluated at once.
        Assert.True(s.Observar(new(2, d2.AddDays(1)), 29, out mudou)); Assert.True(mudou); // another save: no pause
    }

    /// <summary>
    /// connected must be the JSON boolean true, a missing savegame_id means busy, save_changed
    /// overrides a matching id, and a body that is not an object means an old app.
    /// </summary>
    [Theory]
    [InlineData("""{"connected":false}""", SituacaoDoApp.Desconectado)]
    [InlineData("""{"connected":"true","savegame_id":42}""", SituacaoDoApp.Desconectado)]
    [InlineData("""{"connected":true}""", SituacaoDoApp.Ocupado)]
    [InlineData("""{"connected":true,"savegame_id":42}""", SituacaoDoApp.MesmoSave)]
    [InlineData("""{"connected":true,"savegame_id":42,"save_changed":true}""", SituacaoDoApp.OutroSave)]
    [InlineData("""{"connected":true,"savegame_id":7}""", SituacaoDoApp.OutroSave)]
    [InlineData("[1]", SituacaoDoApp.Antigo)]
    [InlineData("<html>", SituacaoDoApp.Antigo)]
    public void Status_body(string json, object esperada) =>
        Assert.Equal(esperada, ClienteDoVigia.Interpretar(json, 42));

    /// <summary>
    /// ok must be the boolean true; a string or a non-JSON body both count as a failure.
    /// </summary>
    [Theory]
    [InlineData("""{"ok":true}""", ResultadoDeConectar.Conectado)]
    [InlineData("""{"ok":true,"ja_conectado":true}""", ResultadoDeConectar.JaConectado)]
    [InlineData("""{"ok":true,"ocupado":true}""", ResultadoDeConectar.Ocupado)]
    [InlineData("""{"ok":"true"}""", ResultadoDeConectar.Falhou)]
    [InlineData("nada", ResultadoDeConectar.Falhou)]
    public void Connect_body(string json, object esperado) =>
        Assert.Equal(esperado, ClienteDoVigia.InterpretarConectar(json));

    /// <summary>
    /// Three transports: no port known, a refused connection, and an app answering 404 on both
    /// routes, which counts as an old app.
    /// </summary>
    [Fact]
    public async Task Transport_failures_map_to_no_app_and_old_app()
    {
        var http = new HttpClient();
        var semPorta = new ClienteDoVigia(() => null, http);
        // PortaLivre releases the port before returning, so a connection to it is refused while
        // nothing else has taken it.
        var livre = PluginHost.PortaLivre();
        var recusa = new ClienteDoVigia(() => livre, http);
        Assert.Equal(SituacaoDoApp.Fechado, await semPorta.VerSituacao(1));
        Assert.Equal(SituacaoDoApp.Fechado, await recusa.VerSituacao(1));
        Assert.Equal(ResultadoDeConectar.SemApp, await recusa.Conectar());
        using var velho = new AppDeMentira(null, null);
        var antigo = new ClienteDoVigia(() => velho.Porta, http);
        Assert.Equal(SituacaoDoApp.Antigo, await antigo.VerSituacao(1));
        Assert.Equal(ResultadoDeConectar.AppAntigo, await antigo.Conectar());
    }

    /// <summary>
    /// These four app states give no warning even with an agenda that has two items due.
    /// </summary>
    [Theory]
    [InlineData(SituacaoDoApp.Fechado)]
    [InlineData(SituacaoDoApp.Antigo)]
    [InlineData(SituacaoDoApp.Ocupado)]
    [InlineData(SituacaoDoApp.OutroSave)]
    public void Decision_is_silent_unless_disconnected_or_same_save(object app) =>
        Assert.Null(DecisaoDoVigia.Decidir((SituacaoDoApp)app, 42, Hoje, AgendaDoVigia.Ler(AgendaDosDois), _ => false));

    [Fact]
    public void Decision_branches_pick_one_reason_each()
    {
        AgendaDoVigia agenda(string auto, string tracker) => AgendaDoVigia.Ler(Agenda("42", auto, tracker));
        var hojeAuto = Item("2026-08-10", "2026-08-10", ",\"ligado\":true");
        var desligado = """{"ligado":false}""";
        // avisadas.Contains serves as the already-warned check, so each call lists the keys taken
        // as warned.
        Aviso Decidir(AgendaDoVigia a, params string[] avisadas) =>
            DecisaoDoVigia.Decidir(SituacaoDoApp.Desconectado, 42, Hoje, a, avisadas.Contains);

        // With no agenda the warning is to connect, keyed per session; once the key conectar:42
        // counts as warned, no warning is left.
        var conectar = Decidir(null);
        Assert.Equal((AcaoDoAviso.Conectar, MotivoDoAviso.NaoConectado), (conectar.Acao, conectar.Motivo));
        Assert.True(DecisaoDoVigia.EhChaveDeSessao(Assert.Single(conectar.Chaves)));
        Assert.Null(Decidir(null, "conectar:42"));

        // The auto item is due today and the tracker is off, so the single reason is the missing
        // snapshot. It is not late, and its key is built from the save and the item's date.
        var auto = Decidir(agenda(hojeAuto, desligado));
        Assert.Equal((AcaoDoAviso.AbrirFmsh, MotivoDoAviso.FaltaAutoSnapshot, false), (auto.Acao, auto.Motivo, auto.Atrasado));
        Assert.Equal("auto:42:2026-08-10", Assert.Single(auto.Chaves));
        Assert.False(DecisaoDoVigia.EhChaveDeSessao(auto.Chaves[0]));

        // The acknowledged auto item drops out: only the late reading is left.
        var leitura = Decidir(AgendaDoVigia.Ler(AgendaDosDois), "auto:42:2026-08-10");
        // The tracker reading began before today, so it counts as late, and its key uses the
        // reading's start date.
        Assert.Equal((MotivoDoAviso.FaltaCheckup, true), (leitura.Motivo, leitura.Atrasado));
        Assert.Equal("leitura:42:2026-08-01", Assert.Single(leitura.Chaves));

        // With neither item warned, both are due, and the combined reason carries both keys.
        var dois = Decidir(AgendaDoVigia.Ler(AgendaDosDois));
        Assert.Equal((MotivoDoAviso.FaltamOsDois, 2), (dois.Motivo, dois.Chaves.Count));
        // Each reason has its own text.
        Assert.Equal(4, new[] { conectar, auto, leitura, dois }.Select(a => TextosDoVigia.Aviso(a.Motivo, false, "pt_PT")).Distinct().Count());
    }

    /// <summary>
    /// Only formato given as the number 1 is accepted; a missing saves object is still accepted.
    /// </summary>
    [Theory]
    [InlineData("""{"formato":2,"saves":{}}""", false)]
    [InlineData("""{"formato":"1"}""", false)]
    [InlineData("""{"saves":{}}""", false)]
    [InlineData("{", false)]
    [InlineData("""{"formato":1}""", true)]
    public void Agenda_accepts_only_format_1(string json, bool le) =>
        Assert.Equal(le, AgendaDoVigia.Ler(json) is not null);

    /// <summary>
    /// An item is due when Hoje lies between data and ate, both inclusive. A ja_salva object
    /// excludes it, while ja_salva null does not.
    /// </summary>
    [Theory]
    [InlineData("42", "2026-08-10", "2026-08-10", "", true)]             // both ends inclusive
    [InlineData("42", "2026-08-11", "2026-08-20", "", false)]            // not yet
    [InlineData("42", "2026-08-01", "2026-08-09", "", false)]            // over
    [InlineData("42", "2026-08-12", "2026-08-01", "", false)]            // end before start
    [InlineData("42", "10/08/2026", "2026-08-12", "", false)]            // not yyyy-MM-dd
    [InlineData("42", "2026-08-01", "2026-08-20", ",\"ja_salva\":{}", false)]
    [InlineData("42", "2026-08-01", "2026-08-20", ",\"ja_salva\":null", true)]
    [InlineData("042", "2026-08-01", "2026-08-20", "", false)]           // save key compared as written
    public void Agenda_dates_and_saved_items(string save, string data, string ate, string extra, bool devido)
    {
        // auto_snapshot is null, so at most the tracker's one reading can be due.
        var agenda = AgendaDoVigia.Ler(Agenda(save, "null", Tracker(Item(data, ate, extra))));
        Assert.Equal(devido, agenda.ItensDevidos(42, Hoje).Count == 1);
    }

    /// <summary>
    /// The auto item counts only when ligado is the boolean true, and a tracker entry that is not
    /// an object, such as the 3, is skipped.
    /// </summary>
    [Theory]
    [InlineData("""{"ligado":true,"data":"2026-08-10","ate":"2026-08-10"}""", """{"ligado":false,"leituras":[{"data":"2026-08-10","ate":"2026-08-10"}]}""", TipoDeItem.AutoSnapshot)]
    [InlineData("""{"ligado":"true","data":"2026-08-10","ate":"2026-08-10"}""", """{"ligado":true,"leituras":[{"data":"2026-08-10","ate":"2026-08-10"},3]}""", TipoDeItem.SeasonTracker)]
    public void Agenda_switches(string auto, string tracker, object unico) =>
        Assert.Equal(unico, Assert.Single(AgendaDoVigia.Ler(Agenda("42", auto, tracker)).ItensDevidos(42, Hoje)).Tipo);

    [Fact]
    public void Warned_file_trims_oldest_and_survives_a_broken_file()
    {
        // The sub folder does not exist beforehand; the test expects Marcar to create it.
        var pasta = Directory.CreateTempSubdirectory().FullName;
        var caminho = Path.Combine(pasta, "sub", "avisados.json");
        var disco = new AvisadosEmDisco(caminho);
        disco.Marcar(Enumerable.Range(0, 150).Select(i => "k" + i));
        // After the second call 203 distinct keys have been marked; losing k2 while keeping k3 and
        // k202 fits keeping the newest 200.
        disco.Marcar(Enumerable.Range(100, 103).Select(i => "k" + i));   // 50 repeated, 53 new: 203
        var relido = new AvisadosEmDisco(caminho);
        Assert.False(relido.Contem("k2"));
        Assert.True(relido.Contem("k3") && relido.Contem("k202"));

        // Cut-off JSON: loading must give an empty set without throwing, and a later Marcar must
        // still leave a readable file.
        File.WriteAllText(caminho, "[\"k1\",");
        var quebrado = new AvisadosEmDisco(caminho);
        Assert.False(quebrado.Contem("k1"));
        quebrado.Marcar(new[] { "nova" });
        Assert.True(new AvisadosEmDisco(caminho).Contem("nova"));
        Directory.Delete(pasta, true);
    }
}
