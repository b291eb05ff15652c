namespace DRANOTRA.Core.Localization;

/// <summary>
/// Centraliza a resolucao de strings.
/// Strings de resources usam placeholders no formato .NET (ex: "{0}", "{1}").
/// </summary>
public static class CoreText
{
    /// <summary>Portugues (pt-BR).</summary>
    public const string Portuguese = "pt-BR";

    /// <summary>Ingles (en-US).</summary>
    public const string English = "en-US";

    /// <summary>Idioma ativo. Defina ao iniciar a aplicacao.</summary>
    public static string Language { get; set; } = Portuguese;

    /// <summary>Funcao que resolve a string real a partir da chave.</summary>
    public static Func<string, string>? Resolver { get; set; }

    /// <summary>
    /// This is an exact, case-sensitive match, so any other value counts as Portuguese.
    /// </summary>
    public static bool IsEnglish => Language == English;

    /// <summary>Identificador de idioma para o servidor ("pt" ou "en").</summary>
    public static string ServerLanguage => IsEnglish ? "en" : "pt";

    /// <summary>Resolve uma string pela chave. Retorna a propria chave se nao houver Resolver.</summary>
    public static string Get(string key) => Resolver?.Invoke(key) ?? key;

    /// <summary>Resolve e formata uma string com placeholders {0}, {1}, ...</summary>
    public static string Format(string key, params object?[] args) =>
        string.Format(Get(key), args);

    /// <summary>
    /// Seleciona a forma singular/plural de uma string onde variantes estao separadas por '|'
    /// (ex: "Thank you|Thank you ({0})|{0} downloads"). O primeiro placeholder e a contagem.
    /// </summary>
    public static string Plural(string key, long count, params object?[] extra)
    {
        var parts = Get(key).Split('|');
        // Only the first two variants are read. Exactly 1 picks the first; any other count,
        // including 0 and negatives, picks the second. A string without '|' serves all counts.
        var form = count != 1 && parts.Length > 1 ? parts[1] : parts[0];
        // The count becomes {0}, formatted "N0" in the current culture (1234 gives "1,234" in
        // en-US), and extra arguments become {1}, {2} and so on.
        return string.Format(form, new[] { count.ToString("N0") }.Concat(extra).ToArray());
    }
}
