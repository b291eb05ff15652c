using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Text;
using System.Text.Json;
using DRANOTRA.Core.Logging;
using DRANOTRA.Core.Localization;
using DRANOTRA.Core.Models;

namespace DRANOTRA.Core.Services
{
    /// <summary>
    /// Biblioteca de modelos de paisagismo (presets): os arquivos JSON
    /// embutidos na distribuição (Resources/Presets) e os baixados.
    /// </summary>
    public class PresetService
    {
        /// <summary>
        /// Lenient reading: property names ignore case, and comments and trailing commas are
        /// accepted in preset files.
        /// </summary>
        private static readonly JsonSerializerOptions JsonOptions = new()
        {
            PropertyNameCaseInsensitive = true,
            ReadCommentHandling = JsonCommentHandling.Skip,
            AllowTrailingCommas = true
        };

        /// <summary>
        /// Resolved from the application base directory, not the current working directory.
        /// </summary>
        public static string DefaultPresetsFolder
            => Path.Combine(AppContext.BaseDirectory, "Resources", "Presets");

        /// <summary>
        /// Presets disponíveis para aplicação: os embutidos na distribuição
        /// (Resources/Presets) mais os baixados. Deduplica por id (preset sem
        /// id nunca é agrupado); no conflito, a versão de maior número vence.
        /// </summary>
        public List<LandscapePreset> LoadAll(string? folder = null)
        {
            // An explicit folder is loaded as-is, with no deduplication and without the downloaded
            // folder.
            if (folder != null)
                return LoadFolder(folder);

            // Ids compare case-insensitively, so "Tropical" and "tropical" are the same preset.
            var byId = new Dictionary<string, LandscapePreset>(StringComparer.OrdinalIgnoreCase);
            var order = new List<string>();
            foreach (var p in LoadFolder(DefaultPresetsFolder)
                                 .Concat(LoadFolder(AppPaths.DownloadedPresetsFolder)))
            {
                // A blank id gets a fresh Guid as its key, so such presets never collide and all
                // of them are kept.
                var key = string.IsNullOrWhiteSpace(p.Id) ? Guid.NewGuid().ToString() : p.Id;
                if (!byId.TryGetValue(key, out var existing))
                {
                    byId[key] = p;
                    order.Add(key);
                }
                else if (p.Version > existing.Version)
                {
                    // Only a strictly higher version replaces the entry. Built-in files are read
                    // before downloaded ones, so on equal versions the built-in preset stays. A
                    // replaced preset keeps the position of the first one seen.
                    byId[key] = p;
                }
            }
            // Results keep the order in which each id first appeared.
            return order.Select(k => byId[k]).ToList();
        }

        private static List<LandscapePreset> LoadFolder(string folder)
        {
            var list = new List<LandscapePreset>();
            if (!Directory.Exists(folder))
                return list;

            // Sorting by path makes the load order, and so the tie winner in LoadAll, stable
            // between runs.
            foreach (var file in Directory.EnumerateFiles(folder, "*.json")
                                          .OrderBy(f => f))
            {
                try
                {
                    var json = File.ReadAllText(file);
                    var preset = JsonSerializer.Deserialize<LandscapePreset>(json, JsonOptions);
                    // A file that deserializes to null or has no layers is skipped without
                    // logging.
                    if (preset is { Layers.Count: > 0 })
                        list.Add(preset);
                }
                catch (Exception ex)
                {
                    // A failing file is logged and skipped, and loading continues with the rest.
                    AppLogService.Error("Presets", CoreText.Format("CORE_LogFalhaLerPresetFormat", Path.GetFileName(file)), ex);
                }
            }

            return list;
        }

        /// <summary>
        /// Confere um preset com os ativos do catálogo para aplicar.
        /// Cada espécie do preset é buscada pelo nome científico e pelos
        /// sinônimos no nome e na 1ª tag do ativo; casa com o gênero inteiro
        /// quando a espécie exata não existe no catálogo; e cai em espécies
        /// SIMILARES da mesma categoria quando o gênero também não existe.
        /// </summary>
        public PresetMatchResult Match(LandscapePreset preset, IReadOnlyList<Asset> assets)
        {
            // Índice do catálogo: nome + 1ª tag em texto normalizado, com as
            // palavras delimitadas por espaços para nunca casar trecho de
            // outra palavra.
            var index = assets.Select(a => (Asset: a, Text: BuildSearchText(a))).ToList();

            var result = new PresetMatchResult { Preset = preset };
            foreach (var layer in preset.Layers)
            {
                var layerMatch = new PresetLayerMatch { Layer = layer };
                foreach (var species in layer.Species)
                    layerMatch.Species.Add(MatchSpecies(species, index));
                result.Layers.Add(layerMatch);
            }

            // With nothing missing, the visual index is never built.
            if (result.Count(PresetMatchKind.Missing) == 0)
                return result;

            // Espécie sem nenhum ativo no catálogo: procura espécies
            // PARECIDAS — mesma categoria e visual próximo (palavras das tags).
            var visual = BuildVisualIndex(assets);

            // As espécies JÁ usadas no preset inteiro não contam como
            // candidatas: uma espécie reconhecida não pode virar também a
            // escolha similar de outra espécie do preset.
            var used = result.Layers
                .SelectMany(l => l.Species)
                .SelectMany(s => s.Assets)
                .Select(a => a.Id)
                .ToHashSet();

            // Exclusion works by species key, not by asset id, so every asset sharing a first tag
            // with any matched asset drops out, even assets never matched themselves. The pool is
            // built once for the whole preset, so two missing species may still receive the same
            // similar species.
            var usedSpeciesKeys = visual
                .Where(e => used.Contains(e.Asset.Id))
                .Select(e => e.SpeciesKey)
                .ToHashSet();
            var available = visual.Where(e => !usedSpeciesKeys.Contains(e.SpeciesKey)).ToList();

            foreach (var layerMatch in result.Layers)
            {
                for (var i = 0; i < layerMatch.Species.Count; i++)
                {
                    var species = layerMatch.Species[i];
                    if (species.Kind != PresetMatchKind.Missing)
                        continue;

                    // When no similar species reaches the minimum score, the Missing entry is
                    // kept.
                    layerMatch.Species[i] = MatchSimilar(species.Species, layerMatch.Layer, available)
                        ?? species;
                }
            }

            return result;
        }

        private static PresetSpeciesMatch MatchSpecies(PresetSpecies species, List<(Asset Asset, string Text)> index)
        {
            // Rejects are padded like search terms, so they exclude whole words or phrases only.
            var rejects = species.RejectMatches.Select(Pad).ToList();

            // 1) ESPÉCIE: nomes com gênero + epíteto no texto do ativo. O
            //    gênero sozinho traria outras espécies do mesmo gênero;
            //    espécie sem candidato exato desce para o GÊNERO.
            var specificTerms = new[] { species.ScientificName }.Concat(species.Synonyms)
                .Where(t => Normalize(t).Contains(' '))
                .Select(Pad)
                .ToList();
            // Only the first word of each name counts as genus, single-word names included.
            var genusTerms = new[] { species.ScientificName }.Concat(species.Synonyms)
                .Select(t => Normalize(t).Split(' ', StringSplitOptions.RemoveEmptyEntries).FirstOrDefault())
                .Where(g => !string.IsNullOrEmpty(g))
                .Distinct()
                .Select(g => Pad(g!))
                .ToList();

            List<Asset> Find(List<string> terms) => index
                .Where(e => terms.Any(t => e.Text.Contains(t)) && !rejects.Any(r => e.Text.Contains(r)))
                .Select(e => e.Asset)
                .OrderBy(a => a.Name, StringComparer.OrdinalIgnoreCase)
                .ToList();

            // Genus is searched only when no exact match exists. An empty genus result yields
            // Missing with an empty asset list.
            var exact = Find(specificTerms);
            if (exact.Count > 0)
                return new PresetSpeciesMatch { Species = species, Kind = PresetMatchKind.Exact, Assets = exact };

            var genus = Find(genusTerms);
            return new PresetSpeciesMatch
            {
                Species = species,
                Kind = genus.Count > 0 ? PresetMatchKind.Substitute : PresetMatchKind.Missing,
                Assets = genus
            };
        }

        // Texto de busca: nome + 1ª tag, cada um delimitado por espaços.
        private static string BuildSearchText(Asset asset)
        {
            var tag = asset.Metadata.Tags.FirstOrDefault() ?? string.Empty;
            // The "|" between the padded name and tag keeps a multi-word term from matching across
            // name and tag.
            return Pad(Normalize(asset.Name)) + "|" + Pad(Normalize(tag));
        }

        // Delimita as palavras por espaços para casar só palavras inteiras.
        private static string Pad(string text) => " " + Normalize(text) + " ";

        public static string Normalize(string text)
        {
            // Anything outside a-z after lowercasing and accent removal, including digits and
            // hyphens, becomes a separator. Example: "Ipê-Amarelo 2" becomes "ipe amarelo".
            var minusculas = StripAccents(text.ToLowerInvariant()).Select(c => (c >= 'a' && c <= 'z') ? c : ' ').ToArray();
            return string.Join(' ', new string(minusculas).Split(' ', StringSplitOptions.RemoveEmptyEntries));
        }

        private static string StripAccents(string text)
        {
            // FormD splits each accented letter into base letter plus combining mark, so dropping
            // the marks leaves the plain letter.
            var normalized = text.Normalize(NormalizationForm.FormD);
            var sb = new StringBuilder(normalized.Length);
            foreach (var c in normalized)
                if (CharUnicodeInfo.GetUnicodeCategory(c) != UnicodeCategory.NonSpacingMark)
                    sb.Append(c);
            return sb.ToString();
        }

        // ----- Espécies similares (fallback de Exact → Substitute → Missing) ---
        //
        // Para cada espécie ausente, escolhe os ativos disponíveis de espécie
        // PARECIDA (mesmo Tipo de Planta da camada, porte e tags de visual
        // compatíveis) e fica com as de melhor correspondência.

        /// <summary>Vocabulário canônico dos presets. As TAGS dos ativos
        /// misturam PT e EN — este dicionário liga cada termo em português
        /// às formas inglesas.</summary>
        private static readonly Dictionary<string, string[]> EnglishTerms = new()
        {
            // Forma / cobertura
            ["baixo"] = ["low", "short", "small"],
            ["baixa"] = ["low", "short", "small"],
            ["rasteira"] = ["creeping", "low growing", "prostrate"],
            ["rasteiro"] = ["creeping", "low growing", "prostrate"],
            ["forracao"] = ["ground cover", "groundcover"],
            ["tapete"] = ["carpet", "mat"],
            ["prostrada"] = ["prostrate"],
            ["cobertura"] = ["ground cover", "groundcover"],
            ["cobertura de solo"] = ["ground cover", "groundcover"],
            ["rastejante"] = ["creeping", "trailing"],
            ["porte baixo"] = ["low growing"],
            ["medio"] = ["medium", "mid size", "medium size", "medium height"],
            ["media"] = ["medium"],
            ["porte medio"] = ["medium size"],
            ["alto"] = ["tall", "large", "very tall"],
            ["alta"] = ["tall", "large"],
            ["porte alto"] = ["tall"],
            ["muito alto"] = ["very tall"],
            ["imponente"] = ["imposing", "towering"],

            // Hábito
            ["palmeira"] = ["palm", "palm tree"],
            ["trepadeira"] = ["climber", "vine", "climbing"],
            ["graminea"] = ["grass", "ornamental grass"],
            ["grama"] = ["grass", "lawn", "turf"],
            ["capim"] = ["grass"],
            ["graminea ornamental"] = ["ornamental grass"],
            ["grama ornamental"] = ["ornamental grass"],
            ["touceira"] = ["clump", "clumping", "tussock"],
            ["arvore"] = ["tree"],
            ["arvore florida"] = ["flowering tree"],
            ["arbusto"] = ["shrub", "bush"],
            ["folhagem"] = ["foliage"],
            ["herbacea"] = ["herbaceous"],
            ["arbusto florido"] = ["flowering shrub"],
            ["samambaia"] = ["fern"],
            ["flor"] = ["flower"],
            ["flores"] = ["flowers"],
            ["florido"] = ["flowering"],
            ["florida"] = ["flowering"],

            // Adornos e características
            ["agave"] = ["agave"],
            ["ampla"] = ["wide", "broad"],
            ["arredondada"] = ["rounded"],
            ["arredondado"] = ["rounded"],
            ["avermelhada"] = ["reddish"],
            ["avermelhado"] = ["reddish"],
            ["azul"] = ["blue"],
            ["azul claro"] = ["light blue"],
            ["bordo"] = ["burgundy", "maroon"],
            ["branco"] = ["white"],
            ["bromelia"] = ["bromeliad"],
            ["compacta"] = ["compact"],
            ["compacto"] = ["compact"],
            ["copa aberta"] = ["open canopy", "open crown"],
            ["copa ampla"] = ["wide canopy", "broad canopy", "wide crown"],
            ["copa arredondada"] = ["rounded canopy", "rounded crown"],
            ["copa densa"] = ["dense canopy", "dense crown"],
            ["copa larga"] = ["wide canopy", "broad crown"],
            ["delicada"] = ["delicate"],
            ["densa"] = ["dense"],
            ["escultural"] = ["sculptural"],
            ["esguia"] = ["slender"],
            ["espalhada"] = ["spreading"],
            ["espalhado"] = ["spreading"],
            ["espinhos"] = ["thorns", "spiny", "spines"],
            ["flor azul"] = ["blue flower", "blue flowers"],
            ["flor branca"] = ["white flower", "white flowers"],
            ["flores amarelas"] = ["yellow flowers", "yellow flower"],
            ["flores azuis"] = ["blue flowers", "blue flower"],
            ["flores brancas"] = ["white flowers", "white flower"],
            ["folhagem avermelhada"] = ["reddish foliage"],
            ["folhagem colorida"] = ["colorful foliage", "variegated foliage"],
            ["folhagem fina"] = ["fine foliage"],
            ["folhagem roxa"] = ["purple foliage"],
            ["folhagem vermelha"] = ["red foliage"],
            ["folhas em leque"] = ["fan leaves", "fan shaped leaves"],
            ["folhas estreitas"] = ["narrow leaves"],
            ["leque"] = ["fan"],
            ["margarida"] = ["daisy"],
            ["palmeira alta"] = ["tall palm"],
            ["ramificado"] = ["branched", "branching"],
            ["rigida"] = ["rigid", "stiff"],
            ["roseta"] = ["rosette"],
            ["roxa"] = ["purple"],
            ["roxo"] = ["purple"],
            ["suculenta"] = ["succulent"],
            ["tufo"] = ["tuft", "tufted"],
            ["tufos"] = ["tufts", "tufted"],
            ["verde escuro"] = ["dark green"],
            ["vermelha"] = ["red"],
            ["vermelho"] = ["red"],
            ["vinho"] = ["wine", "burgundy"]
        };

        /// <summary>Variantes de um termo: ele próprio + as formas inglesas do
        /// dicionário (as tags dos ativos misturam PT e EN).</summary>
        private static string[] Variants(string term) => EnglishTerms.TryGetValue(term, out var en)
            ? en.Prepend(term).ToArray()
            : [term];

        /// <summary>
        /// Distinct removes the English forms shared by several Portuguese terms, such as "low" for
        /// both "baixo" and "baixa".
        /// </summary>
        private static string[] WithEnglish(params string[] terms) => terms
            .SelectMany(Variants)
            .Distinct()
            .ToArray();

        /// <summary>Vocabulários de porte por faixa.</summary>
        private static readonly string[] LowWords = WithEnglish(
            "baixo", "baixa", "rasteira", "rasteiro", "forracao", "tapete", "prostrada",
            "cobertura", "cobertura de solo", "rastejante", "porte baixo");
        /// <summary>
        /// "medio porte" and "baixo medio" have no dictionary entry, so only the Portuguese phrase
        /// itself is searched.
        /// </summary>
        private static readonly string[] MediumWords = WithEnglish(
            "medio", "media", "porte medio", "medio porte", "baixo medio");
        private static readonly string[] TallWords = WithEnglish(
            "alto", "alta", "porte alto", "muito alto", "imponente", "medio alto");

        /// <summary>
        /// Distance in MatchSimilar subtracts these underlying values, so Low, Medium and Tall must
        /// stay consecutive and in this order.
        /// </summary>
        private enum SizeClass { Unknown, Low, Medium, Tall }

        private sealed class VisualEntry
        {
            public required Asset Asset { get; init; }
            public required string SpeciesKey { get; init; }   // 1ª tag normalizada
            public required string SpeciesLabel { get; init; } // nome para exibição
            public required string Text { get; init; }
            public required SizeClass Size { get; init; }
        }

        /// <summary>Busca de palavra delimitada (os textos são normalizados e
        /// sem acento): "rosa" casa " rosa alba " mas nunca "rosas".</summary>
        internal static bool ContainsWord(string text, string term) => text.Contains($" {term} ");

        /// <summary>
        /// Counts how many distinct vocabulary words occur, not how often they occur.
        /// </summary>
        private static int CountWords(string text, string[] words) => words.Count(w => ContainsWord(text, w));

        /// <summary>
        /// This caps species groups, not assets. Each kept group brings all of its assets.
        /// </summary>
        private const int MaxSimilarSpecies = 3;

        /// <summary>Score mínimo de um candidato similar: 8 quando a espécie
        /// não tem vocabulário visual; 11,5 quando tem.</summary>
        private static double MinSimilarScore(int lookCount)
        {
            if (lookCount <= 0) return 8.0;

            return 11.5;
        }

        private static List<VisualEntry> BuildVisualIndex(IReadOnlyList<Asset> assets)
        {
            var index = new List<VisualEntry>(assets.Count);
            foreach (var asset in assets)
            {
                // 1ª tag = espécie (chave do agrupamento); as demais são as
                // características usadas na comparação visual.
                var tags = asset.Metadata.Tags.Select(Normalize).Where(t => t.Length > 0).ToList();
                // An asset needs a species tag plus at least one feature tag to be compared
                // visually.
                if (tags.Count < 2)
                    continue;

                // Each feature tag is padded and separated by "|", so a multi-word term never
                // matches across two tags.
                var text = $"|{string.Join("|", tags.Skip(1).Select(t => $" {t} "))}|";
                var low = CountWords(text, LowWords);
                var medium = CountWords(text, MediumWords);
                var tall = CountWords(text, TallWords);
                var size = SizeClass.Unknown;
                if (low + medium + tall > 0)
                    size = low >= medium && low >= tall ? SizeClass.Low : tall > medium ? SizeClass.Tall : SizeClass.Medium;

                index.Add(new VisualEntry
                {
                    Asset = asset,
                    SpeciesKey = tags[0],
                    SpeciesLabel = asset.Metadata.Tags.First(t => Normalize(t).Length > 0).Trim(),
                    Text = text,
                    Size = size
                });
            }

            return index;
        }

        /// <summary>Porte exigido pela espécie do preset, pelo campo Altura (m).</summary>
        private static SizeClass TargetSize(PresetSpecies species)
        {
            if (species.HeightM.Count == 0)
                return SizeClass.Unknown;

            // Several heights are averaged. Example: [0.4, 1.0] averages 0.7, which is Medium.
            // Below 0.6 is Low, and 3 or more is Tall.
            var height = species.HeightM.Average();
            return height < 0.6 ? SizeClass.Low : height < 3 ? SizeClass.Medium : SizeClass.Tall;
        }

        /// <summary>Tags que a camada EXIGE — candidato sem nenhuma delas é
        /// de outra categoria.</summary>
        private static string[] TypeTerms(PresetLayer layer)
        {
            // Role keywords take precedence over the plant type, checked in this order and as
            // substrings of the normalized role. An unrecognised type returns no terms, which
            // disables the category filter.
            var role = Normalize(layer.Role);
            if (role.Contains("palmeira")) return WithEnglish("palmeira");
            if (role.Contains("trepadeira")) return WithEnglish("trepadeira");
            if (role.Contains("graminea")) return WithEnglish("graminea", "grama", "capim", "graminea ornamental", "grama ornamental", "touceira");
            if (role.Contains("gramado")) return WithEnglish("grama", "graminea", "tapete", "rasteira", "cobertura");

            return layer.EffectivePlantType switch
            {
                "arvores" => WithEnglish("arvore", "palmeira", "arvore florida"),
                "arbustos" => WithEnglish("arbusto", "folhagem", "herbacea", "arbusto florido", "samambaia"),
                "flores" => WithEnglish("flor", "flores", "florido", "florida", "arbusto florido"),
                "cobertura" => WithEnglish("forracao", "rasteira", "rasteiro", "cobertura", "cobertura de solo", "tapete"),
                _ => [],
            };
        }

        private static PresetSpeciesMatch? MatchSimilar(PresetSpecies species, PresetLayer layer, List<VisualEntry> index)
        {
            var typeTerms = TypeTerms(layer);
            // Cada termo conta UMA vez, mesmo repetido no preset.
            var look = species.Look.Select(Normalize).Where(t => t.Length > 0).Distinct().ToList();
            var sizeClass = TargetSize(species);
            var rejects = species.RejectMatches.Select(Normalize).Where(t => t.Length > 0).ToList();

            var scored = new List<(VisualEntry Entry, double Score)>();
            foreach (var entry in index)
            {
                // A reject here is a plain substring of the species key, not a whole word as in
                // MatchSpecies.
                if (rejects.Any(r => entry.SpeciesKey.Contains(r)))
                    continue;

                // Categoria inegociável: o Tipo de Planta do candidato tem de
                // casar com a camada.
                var typeMatches = typeTerms.Count(t => ContainsWord(entry.Text, t));
                if (typeTerms.Length > 0 && typeMatches == 0)
                    continue;

                // The base is 3 plus up to 3 for category hits (3..6). Size adds +4 for the same
                // class, 0 for adjacent, -6 for two steps apart. Example with one look term: 3 + 2
                // type hits + 4 same size + 2.5 = 11.5, which just passes. With one type hit the
                // score is 10.5 and the group is dropped.
                double score = 3 + Math.Min(typeMatches, 3);

                // Porte é preferência, não exigência: mesmo porte ganha
                // bônus, porte adjacente fica neutro e porte distante perde.
                if (sizeClass != SizeClass.Unknown && entry.Size != SizeClass.Unknown)
                {
                    var distance = Math.Abs((int)sizeClass - (int)entry.Size);
                    score += distance == 1 ? 0 : (distance == 0 ? 4 : -6);
                }

                // Each look term adds 2.5 at most once, however many of its variants are present.
                score += 2.5 * look.Count(t => Variants(t).Any(v => ContainsWord(entry.Text, v)));

                scored.Add((entry, score));
            }

            // A species group scores as its best asset. Ties go to the group with more assets,
            // then to the label. All assets of the kept groups are returned, best first.
            var groups = scored.GroupBy(s => s.Entry.SpeciesKey)
                .Select(g => (
                    Label: g.First().Entry.SpeciesLabel,
                    Score: g.Max(s => s.Score),
                    Assets: g.OrderByDescending(s => s.Score).ThenBy(s => s.Entry.Asset.Name, StringComparer.OrdinalIgnoreCase).Select(s => s.Entry.Asset).ToList()))
                .Where(g => g.Score >= MinSimilarScore(look.Count))
                .OrderByDescending(g => g.Score).ThenByDescending(g => g.Assets.Count).ThenBy(g => g.Label, StringComparer.OrdinalIgnoreCase)
                .Take(MaxSimilarSpecies)
                .ToList();

            if (groups.Count == 0)
                return null;

            return new PresetSpeciesMatch
            {
                Species = species,
                Kind = PresetMatchKind.Similar,
                Assets = groups.SelectMany(g => g.Assets).ToList(),
                SimilarSpecies = groups.Select(g => g.Label).ToList()
            };
        }
    }
}
