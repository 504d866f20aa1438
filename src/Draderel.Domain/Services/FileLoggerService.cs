using Draderel.Domain.Interfaces;

namespace Draderel.Domain.Services;

/// <summary>
/// Appends timestamped lines to Draderel/Logs/logs.txt under the local application data folder,
/// the file the logger panel tails. Agent thoughts are also raised as an event.
/// </summary>
public class FileLoggerService : ILoggerService
{
    private readonly string _logFilePath;
    private readonly object _lock = new();

    public event Action<string>? OnAgentThought;

    public FileLoggerService()
    {
        string folder = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "Draderel", "Logs");
        Directory.CreateDirectory(folder);
        _logFilePath = Path.Combine(folder, "logs.txt");
    }

    public void LogInfo(string message) => Write("INFO", message);

    public void LogWarning(string message) => Write("WARN", message);

    public void LogError(string message, Exception? ex = null) =>
        Write("ERROR", ex == null ? message : $"{message} | {ex.GetType().Name}: {ex.Message}");

    public void LogAgentThought(string thought)
    {
        Write("AGENT", thought);
        OnAgentThought?.Invoke(thought);
    }

    private void Write(string level, string message)
    {
        try
        {
            lock (_lock)
            {
                File.AppendAllText(_logFilePath, $"[{DateTime.Now:yyyy-MM-dd HH:mm:ss}] [{level}] {message}{Environment.NewLine}");
            }
        }
        catch
        {
            // Logging must never break the caller.
        }
    }
}
