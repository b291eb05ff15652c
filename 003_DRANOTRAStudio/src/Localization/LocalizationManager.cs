/*
 * Switches the app's UI language between the two supported cultures by swapping the merged WPF
 * string dictionary, and indexes the loaded strings for lookup from C#. SetLanguage also points
 * CoreText at the same language and at Get as its resolver, so core code resolves text the same
 * way. Before the first SetLanguage the index is empty, so Get falls back to application resources
 * or the key itself.
 */
using DRANOTRA.Core.Localization;
using System;
using System.Globalization;
using System.Linq;
using System.Windows;

namespace DRANOTRA.Studio.Localization;

public static class LocalizationManager
{
    public const string Portuguese = "pt-BR";
    public const string English = "en-US";
    public static string CurrentLanguage { get; private set; } = Portuguese;

    // Chave -> string da string table ATUAL (indexada). Rebuildada a cada SetLanguage.
    private static Dictionary<string, string> _strings = new();

    /// <summary>
    /// A saved value counts only if it exactly matches one of the two constants; otherwise the OS
    /// UI culture decides, so "pt-PT" gives Portuguese and "fr-FR" gives English.
    /// </summary>
    public static string ResolveLanguage(string? saved)
    {
        if (saved == English || saved == Portuguese)
        {
            return saved;
        }

        return CultureInfo.CurrentUICulture.TwoLetterISOLanguageName == "pt" ? Portuguese : English;
    }

    public static void SetLanguage(string language)
    {
        // Any value other than English, including an unknown code, becomes Portuguese.
        var normalized = language == English ? English : Portuguese;
        CurrentLanguage = normalized;
        CoreText.Language = normalized;
        CoreText.Resolver = Get;

        var uri = new Uri($"Resources/Strings/Strings.{normalized}.xaml", UriKind.Relative);
        var newDictionary = new ResourceDictionary { Source = uri };

        var mergedDictionaries = Application.Current.Resources.MergedDictionaries;
        // Removing the previous string table stops tables from piling up across calls, and keeps
        // keys missing from the new table from showing the old language's text.
        var existing = mergedDictionaries.FirstOrDefault(d => d.Source != null && d.Source.OriginalString.Contains("Resources/Strings/"));

        if (existing != null)
        {
            mergedDictionaries.Remove(existing);
        }

        mergedDictionaries.Add(newDictionary);

        // Indexa a string table recém-carregada para lookup em C#.
        _strings = newDictionary.Keys
            .OfType<string>()
            .Select(k => (Key: k, Value: newDictionary[k] as string))
            .Where(p => p.Value != null)
            .ToDictionary(p => p.Key!, p => p.Value!);
    }

    /// <summary>
    /// Looks in the index first. On a miss it reads application resources only on the UI thread,
    /// and returns the key itself off that thread or when the resource is absent or not a string.
    /// </summary>
    public static string Get(string key) =>
        _strings.TryGetValue(key, out var value)
            ? value
            : (Application.Current?.Dispatcher.CheckAccess() == true
                ? Application.Current.Resources[key] as string ?? key
                : key);

    /// <summary>
    /// String que varia por contagem ("singular|plural"); {0} recebe count formatado, os demais argumentos vêm de extra.
    /// </summary>
    public static string Plural(string key, long count, params object[] extra)
    {
        // For "{0} item|{0} itens", a count of 1 picks the first form and 0 or 2 pick the second;
        // with no '|' the first form is always used.
        var parts = Get(key).Split('|');
        var fmt = count != 1 && parts.Length > 1 ? parts[1] : parts[0];
        // The count, grouped with the current culture (1234 gives "1,234" in en-US), fills {0},
        // and the extra arguments shift to {1} onward.
        var args = extra.Prepend<object>(count.ToString("N0")).ToArray();
        return string.Format(fmt, args);
    }
}
