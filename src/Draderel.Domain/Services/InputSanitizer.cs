using System.Text.RegularExpressions;
using Draderel.Domain.Interfaces;

namespace Draderel.Domain.Services;

/// <summary>
/// Cleans user text before it is stored, searched or sent to the AI. Text is not trimmed, so it
/// can be applied while the user types.
/// </summary>
public class InputSanitizer : IInputSanitizer
{
    private static readonly Regex MarkupTag = new(@"<[^>]*>", RegexOptions.Compiled);

    /// <summary>
    /// For one-line input: drops markup tags and every control character.
    /// </summary>
    public string Sanitize(string? input)
    {
        if (string.IsNullOrEmpty(input)) return string.Empty;
        var text = MarkupTag.Replace(input, string.Empty);
        return new string(text.Where(c => !char.IsControl(c)).ToArray());
    }

    /// <summary>
    /// For prompts: keeps line breaks and tabs, drops other control characters.
    /// </summary>
    public string SanitizeForAi(string? input)
    {
        if (string.IsNullOrEmpty(input)) return string.Empty;
        return new string(input.Where(c => !char.IsControl(c) || c == '\n' || c == '\r' || c == '\t').ToArray());
    }
}
