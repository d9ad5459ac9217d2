/*
 * Stores the notice keys already handled in a JSON file, so a notice is shown once across scene
 * changes and sessions. The constructor loads the file, Contem checks a key, and Marcar adds new
 * keys, trims the oldest and rewrites the file.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text.Json;

namespace FMActionLink.FMSH
{
    /// <summary>
    /// As chaves já tratadas, por máquina: um aviso não volta em toda troca de
    /// cena, numa sessão nem em outra. Limitado para o arquivo não crescer sem
    /// fim.
    /// </summary>
    internal sealed class AvisadosEmDisco
    {
        /// <summary>
        /// Above 200 keys the earliest ones are dropped first; for example, 203 keys lose their
        /// first 3.
        /// </summary>
        private const int Maximo = 200;

        private readonly string caminho;
        private readonly List<string> chaves = new();

        public AvisadosEmDisco(string caminho)
        {
            this.caminho = caminho;

            try
            {
                // A JSON null loads as an empty list; a missing file also leaves the list empty.
                if (File.Exists(caminho))
                    chaves.AddRange(JsonSerializer.Deserialize<List<string>>(File.ReadAllText(caminho)) ?? new List<string>());
            }
            catch (Exception e) when (e is IOException or JsonException or UnauthorizedAccessException)
            {
                // Arquivo ilegivel, truncado ou uma pasta no lugar: começa vazio.
                chaves.Clear();
            }
        }

        public bool Contem(string chave) => chaves.Contains(chave);

        public void Marcar(IEnumerable<string> novas)
        {
            // Keeps insertion order and skips keys that are already stored, so the trimming below
            // removes the oldest ones.
            foreach (var chave in novas.Where(c => !chaves.Contains(c)).ToList())
                chaves.Add(chave);

            if (chaves.Count > Maximo)
                chaves.RemoveRange(0, chaves.Count - Maximo);

            Salvar();
        }

        private void Salvar()
        {
            try
            {
                Directory.CreateDirectory(Path.GetDirectoryName(caminho)!);

                // Writing to a .tmp file and then moving it over the target leaves the old file
                // intact if the write fails partway.
                var tmp = caminho + ".tmp";
                File.WriteAllText(tmp, JsonSerializer.Serialize(chaves));
                File.Move(tmp, caminho, true);
            }
            catch (Exception e) when (e is IOException or UnauthorizedAccessException)
            {
                // Sem escrita vale só a memória desta sessão; no pior caso o
                // aviso volta a aparecer numa sessão seguinte.
            }
        }
    }
}
