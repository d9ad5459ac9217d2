/*
 * Updates the plugin's own assembly file from a catalog. Start runs once: it reads the catalog
 * address from the updater's own .cfg in the loader's config folder (empty turns the check off),
 * then, on a background task, reads the catalog, finds the entry with the plugin's catalog id and,
 * when its version is newer than the running one, downloads the file to a temporary file beside
 * the assembly and swaps it in, renaming the loaded file aside. The next start of the game loads
 * the new file; until then InstalledPendingRestart holds the installed version and RestartNotice
 * gives the text shown under the buttons. Every failure is one log line and leaves the plugin as
 * it was.
 */
using System;
using System.IO;
using System.Net.Http;
using System.Text.Json;
using System.Threading;
using System.Threading.Tasks;
using BepInEx;
using BepInEx.Configuration;
using BepInEx.Logging;

namespace FMActionLink.Updater
{
    /// <summary>
    /// Atualiza o arquivo do próprio plugin a partir de um catálogo; a versão nova vale no
    /// próximo início do jogo.
    /// </summary>
    public static class PluginAutoUpdater
    {
        /// <summary>
        /// The updater's own settings file, in the loader's config folder.
        /// </summary>
        private static readonly string ArquivoDeConfig = FMActionLink.FMSH.Plugin.Guid + ".updater.cfg";

        private static readonly HttpClient Http = new()
        {
            Timeout = TimeSpan.FromSeconds(30)
        };

        /// <summary>1 depois da primeira chamada de Start.</summary>
        private static int iniciado;

        /// <summary>
        /// A versão instalada à espera de reinício; null enquanto nada foi instalado.
        /// </summary>
        public static string InstalledPendingRestart { get; private set; }

        /// <summary>
        /// Returns at once; only the first call does anything.
        /// </summary>
        public static void Start(string catalogId, string version, ManualLogSource log)
        {
            if (Interlocked.Exchange(ref iniciado, 1) == 1) return;
            var caminho = Path.Combine(Paths.ConfigPath, ArquivoDeConfig);
            string endereco;
            try
            {
                endereco = new ConfigFile(caminho, true).Bind("Updater", "CatalogAddress", "",
                    "Endereço (http) do catálogo de versões. Vazio: o plugin não procura versão nova").Value;
            }
            catch (Exception ex)
            {
                log.LogWarning("[FMSH] atualizador: config nao lida (" + caminho + "): " + ex.Message);
                return;
            }
            if (string.IsNullOrWhiteSpace(endereco))
            {
                log.LogInfo("[FMSH] atualizador desligado: CatalogAddress vazio em " + caminho);
                return;
            }
            var alvo = typeof(PluginAutoUpdater).Assembly.Location;
            Task.Run(() => Atualizar(endereco.Trim(), catalogId, version, alvo, log));
        }

        /// <summary>
        /// Lê o catálogo e, havendo versão mais nova para o id, troca o arquivo alvo por ela.
        /// The catalog is a JSON array of entries, for example
        /// [{"id": "FMActionLink.FMSH.FM27", "version": "2.4.0", "url": "Plugin.dll"}],
        /// where url is absolute or relative to the catalog address.
        /// </summary>
        internal static async Task Atualizar(string endereco, string catalogId, string version, string alvo, ManualLogSource log)
        {
            var baixado = alvo + ".new";
            try
            {
                using var doc = JsonDocument.Parse(await Http.GetStringAsync(endereco));
                JsonElement? entrada = null;
                foreach (var e in doc.RootElement.EnumerateArray())
                    if (e.GetProperty("id").GetString() == catalogId) entrada = e;
                if (entrada == null)
                {
                    log.LogWarning("[FMSH] atualizador: " + catalogId + " nao esta no catalogo " + endereco);
                    return;
                }
                var nova = entrada.Value.GetProperty("version").GetString();
                log.LogInfo($"[FMSH] atualizador: catalogo tem {nova}, rodando {version}");
                // System.Version compares part by part, so 2.10.0 is newer than 2.9.0.
                if (Version.Parse(nova) <= Version.Parse(version)) return;

                var url = new Uri(new Uri(endereco), entrada.Value.GetProperty("url").GetString());
                log.LogInfo("[FMSH] atualizador: baixando " + url);
                using (var resposta = await Http.GetAsync(url))
                {
                    resposta.EnsureSuccessStatusCode();
                    await File.WriteAllBytesAsync(baixado, await resposta.Content.ReadAsByteArrayAsync());
                }
                Instalar(baixado, alvo);
                InstalledPendingRestart = nova;
                log.LogInfo($"[FMSH] atualizador: {nova} instalada em {alvo}; vale ao reiniciar o jogo");
            }
            catch (Exception ex)
            {
                log.LogWarning("[FMSH] atualizador: nada mudou -- " + ex.Message);
            }
            finally
            {
                // Só sobra o temporário quando algo falhou antes da troca.
                if (File.Exists(baixado)) File.Delete(baixado);
            }
        }

        /// <summary>
        /// The loaded file can be renamed but not overwritten, so it goes aside as ".old" and the
        /// download takes its name; if that second move fails, the old file comes back.
        /// </summary>
        private static void Instalar(string baixado, string alvo)
        {
            var antigo = alvo + ".old";
            File.Move(alvo, antigo, true);
            try
            {
                File.Move(baixado, alvo);
            }
            catch
            {
                File.Move(antigo, alvo);
                throw;
            }
        }

        /// <summary>
        /// O aviso de versão instalada, em português quando o idioma do jogo é pt e em inglês no
        /// resto; duasLinhas põe o pedido de reinício numa segunda linha.
        /// </summary>
        public static string RestartNotice(string idioma, bool duasLinhas)
        {
            // The watcher's rule: pt-BR, pt_PT and "Português" count as Portuguese; null and the rest as English.
            bool pt = FMActionLink.FMSH.TextosDoVigia.Portugues(idioma);
            var separador = duasLinhas ? "\n" : " ";
            return pt
                ? $"Versão {InstalledPendingRestart} instalada.{separador}Reinicie o jogo para usar."
                : $"Version {InstalledPendingRestart} installed.{separador}Restart the game to use it.";
        }
    }
}
