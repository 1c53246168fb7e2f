namespace IxveLix;

/// <summary>
/// The text of the user interface. Every text is written in Thai in the code and is its own key;
/// in English the pair from <see cref="En"/> is shown, and a text with no pair is shown as it is.
/// </summary>
public static class L
{
    private static readonly Dictionary<string, string> english = En.Pairs.ToDictionary(p => p.Th, p => p.En);

    /// <summary>The user interface is in English; App sets it from the stored language.</summary>
    public static bool English { get; set; }

    public static string T(string thai) => English && english.TryGetValue(thai, out var en) ? en : thai;

    public static string F(string thaiFormat, params object?[] args) => string.Format(T(thaiFormat), args);

    /// <summary>The text holds at least one character of the Thai block (U+0E00–U+0E7F).</summary>
    public static bool HasThai(string text) => text.Any(c => c is >= '\u0E00' and <= '\u0E7F');
}
