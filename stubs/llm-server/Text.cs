// Part of the stand-in for a local Ollama host: the plain word and sentence helpers its replies
// are computed with.
using System.Text.RegularExpressions;

namespace LlmServer;

public static class Text
{
    private static readonly Regex WordPattern = new(@"[\p{L}\p{N}]+(?:['’-][\p{L}\p{N}]+)*");

    private static readonly HashSet<string> StopWords = new(StringComparer.Ordinal)
    {
        "the", "and", "but", "for", "with", "from", "into", "about", "are", "was", "were", "been",
        "being", "its", "this", "that", "these", "those", "there", "their", "them", "they", "our",
        "you", "your", "she", "his", "her", "not", "can", "could", "would", "should", "will", "may",
        "might", "does", "did", "has", "have", "had", "then", "than", "also", "only", "just", "more",
        "most", "very", "what", "which", "who", "whom", "when", "where", "why", "how", "all", "any",
        "each", "other", "some", "use", "using", "please", "tell", "give", "provide", "here", "per",
        "via", "etc", "one", "two", "such", "both", "between", "while", "over", "under", "after",
        "before", "see", "out", "off", "let", "get", "make", "like", "well", "yet", "nor"
    };

    private static readonly HashSet<string> NegationWords = new(StringComparer.Ordinal)
    {
        "not", "no", "never", "none", "nor", "neither", "cannot", "fail", "fails", "failed",
        "failure", "lack", "lacks", "lacking", "without", "ineffective", "contrary", "unable",
        "insufficient", "poor", "poorly", "worse"
    };

    public static IEnumerable<string> Words(string text) =>
        WordPattern.Matches(text).Select(m => m.Value.ToLowerInvariant());

    /// <summary>Words of three letters or more that carry meaning: no stop words, no numbers.</summary>
    public static bool IsContentWord(string word) =>
        word.Length >= 3 && !StopWords.Contains(word) && !word.Any(char.IsDigit);

    public static bool IsNegation(string word) => NegationWords.Contains(word) || word.EndsWith("n't");

    /// <summary>
    /// A crude stem so that word forms meet: "z" read as "s", a plural "s" dropped, cut to six
    /// letters ("analyze"/"analysis" → "analys", "papers" → "paper").
    /// </summary>
    public static string Stem(string word)
    {
        word = word.Replace('z', 's');
        if (word.Length > 4 && word.EndsWith('s')) word = word[..^1];
        return word.Length > 6 ? word[..6] : word;
    }

    public static List<string> Stems(string text) =>
        Words(text).Where(IsContentWord).Select(Stem).Distinct().ToList();

    public static List<string> Sentences(string text) =>
        Regex.Split(text, @"(?<=[.!?])\s+|\n+").Select(s => s.Trim()).Where(s => s.Length > 0).ToList();

    /// <summary>The most frequent content words (seen at least twice), most frequent first.</summary>
    public static List<string> KeyTerms(string text, int count) =>
        Words(text).Where(IsContentWord)
            .GroupBy(Stem)
            .Where(g => g.Count() >= 2)
            .OrderByDescending(g => g.Count())
            .Take(count)
            .Select(g => g.First())
            .ToList();

    public static string Shorten(string text, int max = 300) =>
        text.Length <= max ? text : text[..max].TrimEnd() + "…";
}
