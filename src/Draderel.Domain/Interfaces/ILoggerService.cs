/*
 * Leveled logging, plus agent thoughts that listeners can also receive through an event.
 */
namespace Draderel.Domain.Interfaces;

public interface ILoggerService
{
    event Action<string>? OnAgentThought;

    void LogInfo(string message);
    void LogWarning(string message);
    void LogError(string message, Exception? ex = null);
    void LogAgentThought(string thought);
}
