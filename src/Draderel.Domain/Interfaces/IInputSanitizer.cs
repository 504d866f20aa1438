/*
 * Cleans user text, with a separate variant for text bound for AI.
 */
namespace Draderel.Domain.Interfaces;

public interface IInputSanitizer
{
    string Sanitize(string? input);
    string SanitizeForAi(string? input);
}
