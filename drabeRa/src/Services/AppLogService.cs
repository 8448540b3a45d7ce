using System.Collections.ObjectModel;

namespace drabeRa.Services;

/// <summary>
/// App-interner Log, den die LogPage anzeigt. Entries wird nur auf dem Hauptthread
/// geaendert, weil die Seite die Sammlung beobachtet.
/// </summary>
public class AppLogService
{
    public ObservableCollection<AppLogEntry> Entries { get; } = [];

    public void Info(string source, string message) => Add(AppLogLevel.Info, source, message);

    public void Warning(string source, string message) => Add(AppLogLevel.Warning, source, message);

    public void Error(string source, string message) => Add(AppLogLevel.Error, source, message);

    private void Add(AppLogLevel level, string source, string message)
    {
        // The time is taken at the call, not when the main thread gets to the entry.
        var entry = new AppLogEntry(DateTime.Now, source, message, level);
        MainThread.BeginInvokeOnMainThread(() => Entries.Add(entry));
    }
}

/// <summary>One line of the app log.</summary>
public record AppLogEntry(DateTime Timestamp, string Source, string Message, AppLogLevel Level);
