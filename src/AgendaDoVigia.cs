/*
 * Parses the watcher's schedule JSON into per-save lists of dated items and answers which items
 * are due on a given day. AgendaDoVigia.Ler walks the document once. It accepts only format 1,
 * then collects each save object's auto snapshot and season tracker readings through ItensDe and
 * Item. Items that are switched off, already saved or have bad dates are dropped. After that the
 * instance is only read, and it is queried by the save id written as an invariant-culture string;
 * each ItemDaAgenda holds one inclusive date range and builds its own key.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Text.Json;
using BepInEx.Logging;

namespace FMActionLink.FMSH {
    /// <summary>
    /// Um item da agenda do Vigia: um auto-snapshot ou uma leitura do season tracker, em vigor
    /// de <see cref="Data"/> até <see cref="Ate"/>. A chave é "auto:&lt;save&gt;:&lt;data ISO&gt;"
    /// ou "leitura:&lt;save&gt;:&lt;data ISO&gt;".
    /// </summary>
    internal sealed class ItemDaAgenda {
        public TipoDeItem Tipo { get; }
        public DateOnly Data  { get; }
        public DateOnly Ate   { get; }

        public ItemDaAgenda(TipoDeItem tipo, DateOnly data, DateOnly ate) {
            Tipo = tipo; Data = data; Ate = ate;
        }

        /// <summary>
        /// Both ends are inclusive, so an item whose Data equals Ate is due on exactly that one
        /// day.
        /// </summary>
        public bool ValeEm(DateOnly hoje) => Data <= hoje && hoje <= Ate;

        /// <summary>
        /// Every type other than AutoSnapshot gets the "leitura" prefix; for example, save 42 with
        /// an auto snapshot gives "auto:42:" followed by Data as yyyy-MM-dd.
        /// </summary>
        public string Chave(long idDoSave) =>
            $"{(Tipo == TipoDeItem.AutoSnapshot ? "auto" : "leitura")}:{idDoSave}:{Data.ToString("yyyy-MM-dd", CultureInfo.InvariantCulture)}";
    }

    /// <summary>
    /// Leitura do agenda_do_vigia.json da agenda do Vigia, no formato 1, com um mapa por save em
    /// "saves". Uma agenda de formato diferente é tratada como ausente.
    /// </summary>
    internal sealed class AgendaDoVigia {
        public const int FormatoSuportado = 1;

        /// <summary>
        /// Keyed by the save name exactly as written in the JSON, while lookups format the long id
        /// with the invariant culture, so a name such as "042" never matches id 42.
        /// </summary>
        readonly Dictionary<string, List<ItemDaAgenda>> itensPorSave;

        AgendaDoVigia(Dictionary<string, List<ItemDaAgenda>> itensPorSave) =>
            this.itensPorSave = itensPorSave;

        /// <summary>O agenda_do_vigia.json inteiro, a partir do texto. Null quando está ausente, é
        /// inválido ou está num formato que este lado não fala.</summary>
        public static AgendaDoVigia Ler(string json) {
            // Null, empty and whitespace-only text return null without parsing.
            if (string.IsNullOrWhiteSpace(json)) return null;

            try {
                using var doc = JsonDocument.Parse(json);
                var raiz = doc.RootElement;

                // A missing "formato" or any other number returns null. A non-numeric or
                // fractional "formato" makes GetInt32 throw, and the catch below also turns that
                // into null.
                if (raiz.ValueKind != JsonValueKind.Object ||
                    !raiz.TryGetProperty("formato", out var formato) ||
                    formato.GetInt32() != FormatoSuportado) return null;

                // A supported format without a "saves" object still gives an agenda, just one with
                // no entries.
                var itensPorSave = new Dictionary<string, List<ItemDaAgenda>>();

                // "saves" é um mapa por save, não uma lista.
                if (raiz.TryGetProperty("saves", out var saves) && saves.ValueKind == JsonValueKind.Object)
                    foreach (var save in saves.EnumerateObject())
                        if (save.Value.ValueKind == JsonValueKind.Object) itensPorSave[save.Name] = ItensDe(save.Value);

                return new AgendaDoVigia(itensPorSave);
            } catch (Exception e) when (e is JsonException or InvalidOperationException or FormatException) {
                return null;
            }
        }

        /// <summary>A entrada do save existe, mesmo sem item devido?</summary>
        public bool TemEntrada(long idDoSave) => itensPorSave.ContainsKey(idDoSave.ToString(CultureInfo.InvariantCulture));

        /// <summary>Os itens do save em vigor hoje. Vazio sem entrada ou sem item em vigor.</summary>
        public IReadOnlyList<ItemDaAgenda> ItensDevidos(long idDoSave, DateOnly hoje) =>
            itensPorSave.TryGetValue(idDoSave.ToString(CultureInfo.InvariantCulture), out var itens)
                ? itens.Where(i => i.ValeEm(hoje)).ToList()
                : new List<ItemDaAgenda>();

        // Só o booleano true liga; ausente ou de outro tipo, desligado.
        static bool Ligado(JsonElement elemento) =>
            elemento.TryGetProperty("ligado", out var ligado) &&
            ligado.ValueKind == JsonValueKind.True;

        /// <summary>
        /// Os itens de um save: o auto-snapshot, se ligado, e cada leitura do season tracker, se
        /// o tracker estiver ligado.
        /// </summary>
        static List<ItemDaAgenda> ItensDe(JsonElement save) {
            var itens = new List<ItemDaAgenda>();

            // The auto snapshot gives at most one item, and only when its own "ligado" is the
            // boolean true.
            if (save.TryGetProperty("auto_snapshot", out var automatico) &&
                automatico.ValueKind == JsonValueKind.Object && Ligado(automatico))
                if (Item(TipoDeItem.AutoSnapshot, automatico) is { } a) itens.Add(a);

            // Readings count only when the tracker itself is on; single readings have no "ligado"
            // check, and array entries that are not objects are skipped.
            if (save.TryGetProperty("season_tracker", out var tracker) &&
                tracker.ValueKind == JsonValueKind.Object && Ligado(tracker) &&
                tracker.TryGetProperty("leituras", out var leituras) && leituras.ValueKind == JsonValueKind.Array)
                foreach (var leitura in leituras.EnumerateArray())
                    if (leitura.ValueKind == JsonValueKind.Object)
                        if (Item(TipoDeItem.SeasonTracker, leitura) is { } l) itens.Add(l);

            return itens;
        }

        /// <summary>Null quando o item já foi salvo ("ja_salva" é um objeto), não tem "data" e
        /// "ate" no formato yyyy-MM-dd, ou "ate" vem antes de "data".
        /// </summary>
        static ItemDaAgenda Item(TipoDeItem tipo, JsonElement elemento) {
            // Any object in "ja_salva" marks the item done; null or any other kind of value leaves
            // it pending.
            if (elemento.TryGetProperty("ja_salva", out var jaSalva) && jaSalva.ValueKind == JsonValueKind.Object)
                return null;

            // A JSON null date makes GetString return null, so TryParseExact fails and only this
            // item is dropped, not the whole file.
            if (!elemento.TryGetProperty("data", out var de) || !elemento.TryGetProperty("ate", out var ate)) return null;

            // An end before the start is rejected, while equal dates are allowed.
            if (!DateOnly.TryParseExact(de.GetString(), "yyyy-MM-dd", CultureInfo.InvariantCulture, DateTimeStyles.None, out var inicio) ||
                !DateOnly.TryParseExact(ate.GetString(), "yyyy-MM-dd", CultureInfo.InvariantCulture, DateTimeStyles.None, out var fim) ||
                fim < inicio) return null;

            return new ItemDaAgenda(tipo, inicio, fim);
        }
    }
}
