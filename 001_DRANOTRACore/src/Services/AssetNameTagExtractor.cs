using System.Text.RegularExpressions;

namespace DRANOTRA.Core.Services
{
    /// <summary>
    /// Tags for "Gerar tags pelo nome": the words of the asset's name and category.
    /// </summary>
    public static class AssetNameTagExtractor
    {
        /// <summary>
        /// Anything but a letter separates words, and words under three letters are dropped.
        /// "Acer_palmatum_01" in "Arvores" gives "acer", "palmatum" and "arvores".
        /// </summary>
        public static List<string> ExtractTags(string name, string category) =>
            Regex.Split($"{name} {category}", @"[^\p{L}]+")
                .Where(w => w.Length >= 3)
                .Select(w => w.ToLowerInvariant())
                .Distinct()
                .ToList();
    }
}
