/*
 * Loads an embedded JSON term corpus once and looks for a game term starting at a position in a
 * text. Lengths are tried from longest to shortest. At each length an exact term wins first.
 * Otherwise the text matches when every character's listed readings include the term's syllable at
 * that position and exactly one distinct term fits.
 */
using System.Text.Json;

namespace RiftInput.Core;

internal static class GameVocabulary
{
    private static readonly Corpus Data = Load();

    /// <summary>
    /// Only terms of three or more characters with one syllable per character can be matched by
    /// reading.
    /// </summary>
    private static readonly Dictionary<int, Term[]> ByLength = Data.Terms
        .Where(t => t.Text.Length >= 3 && t.Text.Length == t.Syllables.Length)
        .GroupBy(t => t.Text.Length)
        .ToDictionary(g => g.Key, g => g.ToArray());

    private static readonly HashSet<string> Canonical = Data.Terms
        .Select(t => t.Text)
        .ToHashSet(StringComparer.Ordinal);

    private static readonly HashSet<string> Heroes = Data.Terms
        .Where(t => t.Kind is "champion" or "champion-title")
        .Select(t => t.Text)
        .ToHashSet(StringComparer.Ordinal);

    /// <summary>
    /// Descending order makes the longest match win. For example, if lengths 5 and 3 both match,
    /// the 5-character term is returned.
    /// </summary>
    private static readonly int[] Lengths = ByLength.Keys.OrderDescending().ToArray();

    internal static bool IsHero(string text) => Heroes.Contains(text);
    public static int ChampionCount => Data.ChampionCount;
    public static int TermCount => Data.Terms.Length;

    private static Corpus Load()
    {
        using Stream stream = typeof(GameVocabulary).Assembly.GetManifestResourceStream(
            "RiftInput.game-vocabulary.json") ?? throw new InvalidDataException("Vocabulary missing");
        return JsonSerializer.Deserialize<Corpus>(stream, new JsonSerializerOptions
        {
            PropertyNameCaseInsensitive = true,
        }) ?? throw new InvalidDataException("Vocabulary invalid");
    }

    public static TermRule? Match(string text, int offset)
    {
        foreach (int length in Lengths)
        {
            // Lengths that would run past the end of the text are skipped, not clipped.
            if (offset + length > text.Length) continue;
            string candidate = text[offset..(offset + length)];
            // An exact corpus term is returned unchanged as both the matched text and its
            // replacement.
            if (Canonical.Contains(candidate)) return new TermRule(candidate, candidate);
            Term? resolved = null;
            foreach (Term term in ByLength[length])
            {
                bool fits = true;
                for (int i = 0; i < length; i++)
                {
                    // A character missing from the reading table fails every term at this length.
                    if (!Data.Characters.TryGetValue(candidate[i].ToString(), out string[]? values) ||
                        !values.Contains(term.Syllables[i], StringComparer.Ordinal))
                    {
                        fits = false;
                        break;
                    }
                }
                if (!fits) continue;
                // If two terms with different text both fit, the match is ambiguous. Resolution is
                // dropped for this length and the next shorter length is tried.
                if (resolved is not null && resolved.Text != term.Text)
                {
                    resolved = null;
                    break;
                }
                resolved = term;
            }
            if (resolved is not null) return new TermRule(candidate, resolved.Text);
        }
        return null;
    }

    private sealed record Corpus(string Version, int ChampionCount, Term[] Terms,
        Dictionary<string, string[]> Characters);
    private sealed record Term(string Text, string[] Syllables, string Kind);
}
