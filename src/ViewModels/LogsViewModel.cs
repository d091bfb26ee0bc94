/*
 * Builds a single console string from log entries and raw text, counting messages and errors.
 * Appends are posted to the Avalonia UI thread, so they may be called from any thread. After each
 * append, the view's scroll callback runs if AutoScroll is on. Clear resets the text and both
 * counters.
 */
using System;
using System.Collections.Concurrent;
using Avalonia.Threading;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using JalriRel.Models;

namespace JalriRel.ViewModels;

/// <summary>
/// Read-only console showing all protocol messages exchanged.
/// </summary>
public partial class LogsViewModel : ViewModelBase
{
    [ObservableProperty]
    private string _consoleText = string.Empty;

    [ObservableProperty]
    private bool _autoScroll = true;

    [ObservableProperty]
    private int _totalMessages;

    [ObservableProperty]
    private int _errorCount;

    /// <summary>Callback invoked on the UI thread to scroll the console to the end.</summary>
    public Action? RequestScrollToEnd { get; set; }

    /// <summary>
    /// Guards the text and counters inside the posted callbacks.
    /// </summary>
    private readonly object _lock = new();

    public void AppendLog(LogEntry entry)
    {
        Dispatcher.UIThread.Post(() =>
        {
            lock (_lock)
            {
                // The whole string is rebuilt on each append, so the cost grows with console
                // length.
                ConsoleText += entry.FormattedLine + Environment.NewLine;
                TotalMessages++;
                if (entry.Level == LogLevel.Error) ErrorCount++;
            }
            if (AutoScroll)
                RequestScrollToEnd?.Invoke();
        });
    }

    public void AppendRaw(string text)
    {
        Dispatcher.UIThread.Post(() =>
        {
            // Raw text adds a line but is not counted in TotalMessages or ErrorCount.
            lock (_lock) { ConsoleText += text + Environment.NewLine; }
            if (AutoScroll)
                RequestScrollToEnd?.Invoke();
        });
    }

    [RelayCommand]
    private void Clear()
    {
        // Runs directly rather than posted, since the command is invoked from the UI.
        ConsoleText = string.Empty;
        TotalMessages = 0;
        ErrorCount = 0;
    }
}
