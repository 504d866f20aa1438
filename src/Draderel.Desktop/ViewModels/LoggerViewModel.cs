/*
 * Feeds a log panel. It keeps the ten most recent agent thoughts raised by the logger, and every
 * two seconds it reloads the last 4 KB of the log file into a text property. The event
 * subscription and the timer are both started in the constructor.
 */
using System;
using System.Collections.ObjectModel;
using System.IO;
using System.Text;
using Avalonia.Threading;
using CommunityToolkit.Mvvm.ComponentModel;
using Draderel.Domain.Interfaces;

namespace Draderel.Desktop.ViewModels;

public partial class LoggerViewModel : ObservableObject
{
    private readonly ILoggerService _logger;
    private readonly string _logFilePath;
    private const int MaxThoughts = 10;

    [ObservableProperty]
    private ObservableCollection<string> _agentThoughts = new();

    [ObservableProperty]
    private string _systemLogTail = string.Empty;

    private readonly DispatcherTimer _logTailTimer;

    public LoggerViewModel(ILoggerService logger)
    {
        _logger = logger;
        _logger.OnAgentThought += OnAgentThoughtReceived;

        // Prepare log path
        string appDataFolder = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "Draderel", "Logs");
        _logFilePath = Path.Combine(appDataFolder, "logs.txt");
        
        _logTailTimer = new DispatcherTimer
        {
            Interval = TimeSpan.FromSeconds(2)
        };
        _logTailTimer.Tick += (s, e) => ReadSystemLogTail();
        _logTailTimer.Start();

        // Reads once right away so the panel is filled before the first two-second tick.
        ReadSystemLogTail();
    }

    private void OnAgentThoughtReceived(string thought)
    {
        // Ensure UI updates occur on the UI thread
        Dispatcher.UIThread.Invoke(() =>
        {
            AgentThoughts.Add(thought);
            // Removing from index 0 drops the oldest thought, so the list never holds more than
            // MaxThoughts entries.
            if (AgentThoughts.Count > MaxThoughts)
            {
                AgentThoughts.RemoveAt(0);
            }
        });
    }

    private void ReadSystemLogTail()
    {
        try
        {
            if (!File.Exists(_logFilePath))
            {
                SystemLogTail = "Log file not found yet.";
                return;
            }

            // FileShare.ReadWrite lets the file be opened while the logger still has it open for
            // writing.
            using var fs = new FileStream(_logFilePath, FileMode.Open, FileAccess.Read, FileShare.ReadWrite);
            if (fs.Length == 0)
            {
                SystemLogTail = string.Empty;
                return;
            }

            // Read the last 4KB for the tail view
            long length = Math.Min(4096, fs.Length);
            fs.Seek(-length, SeekOrigin.End);
            
            var buffer = new byte[length];
            fs.ReadExactly(buffer, 0, (int)length);

            SystemLogTail = Encoding.UTF8.GetString(buffer);
        }
        catch
        {
            // Fail silently for real-time log polling
        }
    }
}
