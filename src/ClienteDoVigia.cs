/*
 * Asks the companion app, on a loopback port read fresh on every call, how it stands toward the
 * game's current save, and asks it to connect, turning every HTTP outcome into an enum value
 * instead of an exception. VerSituacao and Conectar handle the transport: no port or a refused
 * connection means no app, and a cancelled request means busy. A readable body goes to the static
 * Interpretar or InterpretarConectar, which are pure, so the same body always gives the same
 * answer.
 */
using System;
using System.Net;
using System.Net.Http;
using System.Text.Json;
using System.Threading.Tasks;

namespace FMActionLink.FMSH;

/// <summary>
/// Pergunta ao FMSH se o save em que o jogo esta agora e o mesmo que o vigia conhece
/// </summary>
internal sealed class ClienteDoVigia
{
    /// <summary>
    /// Called on every request rather than once, so a port that appears or changes later is used on
    /// the next call without rebuilding this object.
    /// </summary>
    private readonly Func<int?> lerPorta;
    private readonly HttpClient http;

    public ClienteDoVigia(Func<int?> lerPorta, HttpClient http)
    {
        this.lerPorta = lerPorta;
        this.http = http;
    }

    /// <summary>
    /// A situacao do app perante o save do jogo; se o app nao responde de jeito
    /// nenhum, o app esta fechado (ninguem esta ouvindo na porta)
    /// </summary>
    public async Task<SituacaoDoApp> VerSituacao(long idDoSave)
    {
        var porta = lerPorta();
        if (porta == null)
            return SituacaoDoApp.Fechado;

        try
        {
            using var resposta = await http.GetAsync($"http://127.0.0.1:{porta}/api/status");

            // Resposta sem sucesso: app de uma versao antiga
            if (!resposta.IsSuccessStatusCode)
                return SituacaoDoApp.Antigo;

            var json = await resposta.Content.ReadAsStringAsync();
            return Interpretar(json, idDoSave);
        }
        catch (HttpRequestException)
        {
            // Connection refused: ninguem ouve na porta
            return SituacaoDoApp.Fechado;
        }
        catch (TaskCanceledException)
        {
            // O relogio estourou: situacao nenhuma esta confirmada
            return SituacaoDoApp.Ocupado;
        }
    }

    /// <summary>
    /// Manda o app mandar o Companion conectar ao jogo
    /// </summary>
    public async Task<ResultadoDeConectar> Conectar()
    {
        var porta = lerPorta();
        if (porta == null)
            return ResultadoDeConectar.SemApp;

        try
        {
            // Unlike VerSituacao, only 404 and 405 count as an old app; any other status, 500
            // included, still has its body parsed and ends as Falhou unless it carries "ok": true.
            using var resposta = await http.PostAsync($"http://127.0.0.1:{porta}/api/jogo/conectar", content: null);

            // App antigo, de quando esta rota nao existia
            if (resposta.StatusCode == HttpStatusCode.NotFound ||
                resposta.StatusCode == HttpStatusCode.MethodNotAllowed)
            {

                return ResultadoDeConectar.AppAntigo;
            }

            var json = await resposta.Content.ReadAsStringAsync();
            return InterpretarConectar(json);
        }
        catch (HttpRequestException)
        {
            // Connection refused: ninguem ouve na porta
            return ResultadoDeConectar.SemApp;
        }
        catch (TaskCanceledException)
        {
            // O relogio estourou: a ordem pode ter chegado
            return ResultadoDeConectar.Ocupado;
        }
    }

    /// <summary>
    /// Reads the status body in a fixed order: "connected" must be the literal true, then
    /// "savegame_id" must be a number, and only then is the id compared. For idDoSave 42,
    /// {"connected":true,"savegame_id":42} gives MesmoSave, adding "save_changed":true gives
    /// OutroSave, and {"connected":true} alone gives Ocupado.
    /// </summary>
    public static SituacaoDoApp Interpretar(string json, long idDoSave)
    {
        try
        {
            // A root that is not an object makes TryGetProperty throw InvalidOperationException,
            // which lands in the same catch as malformed JSON.
            using var doc = JsonDocument.Parse(json);
            var raiz = doc.RootElement;

            if (!raiz.TryGetProperty("connected", out var conectado) || conectado.ValueKind != JsonValueKind.True)
                return SituacaoDoApp.Desconectado;

            if (!raiz.TryGetProperty("savegame_id", out var idNoApp) ||
                idNoApp.ValueKind != JsonValueKind.Number)
            {
                return SituacaoDoApp.Ocupado;
            }

            var mudou = raiz.TryGetProperty("save_changed", out var mudouElemento) &&
                        mudouElemento.ValueKind == JsonValueKind.True;

            // An id that is not a whole number fitting in a long, such as 1.5, fails TryGetInt64
            // and is treated as OutroSave.
            return idNoApp.TryGetInt64(out var id) && id == idDoSave && !mudou
                ? SituacaoDoApp.MesmoSave
                : SituacaoDoApp.OutroSave;
        }
        catch (Exception ex) when (ex is JsonException or InvalidOperationException)
        {
            // O 200 chegou com algo que nao se le: resposta de app velho
            return SituacaoDoApp.Antigo;
        }
    }

    /// <summary>
    /// Only a literal true counts for each flag, so a missing flag or "ok": "true" as a string
    /// reads as off. {"ok":true,"ocupado":true} gives Ocupado, {"ok":true} gives Conectado, and
    /// {} gives Falhou.
    /// </summary>
    public static ResultadoDeConectar InterpretarConectar(string json)
    {
        try
        {
            using var doc = JsonDocument.Parse(json);
            var raiz = doc.RootElement;

            // ocupado vence o resto
            bool Ligado(string nome) => raiz.TryGetProperty(nome, out var v) && v.ValueKind == JsonValueKind.True;

            if (Ligado("ocupado"))
                return ResultadoDeConectar.Ocupado;
            if (!Ligado("ok"))
                return ResultadoDeConectar.Falhou;

            return Ligado("ja_conectado") ? ResultadoDeConectar.JaConectado : ResultadoDeConectar.Conectado;
        }
        catch (Exception ex) when (ex is JsonException or InvalidOperationException)
        {
            // Resposta que nao se le: falhou
            return ResultadoDeConectar.Falhou;
        }
    }
}
