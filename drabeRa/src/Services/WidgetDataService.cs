using quateBex;
using System.Text.Json;

namespace drabeRa.Services;

/// <summary>
/// Schreibt einen kompakten Notiz-Auszug in den App-Datenordner
/// (widget-notes.json), aus dem das Widget seine Daten liest.
/// Wird bei jeder Änderung der Notizen neu geschrieben.
/// </summary>
public class WidgetDataService
{
    private readonly NotesSyncService    _sync;
    private readonly AppLogService       _log;
    private const  int                   MaxNotes         = 8;
    private const  int                   MaxPreviewLength = 120;

    public const   string                FileName         = "widget-notes.json";

    private bool _writePending;
    // A write that starts while another runs waits for it, so two never overwrite each other.
    private readonly SemaphoreSlim _writeLock = new(1, 1);

    public WidgetDataService(NotesSyncService sync, AuthService auth, AppLogService log)
    {
        _sync = sync;
        _log  = log;
    }

    public void Init()
    {
        // Jede Änderung an der Notizliste (Sync, Anlegen, Verschieben, …)
        // löst einen verzögerten Schreib-Auftrag aus.
        _sync.Notes.CollectionChanged += (_, _) => ScheduleWrite();
    }

    private void ScheduleWrite()
    {
        // Coalesces bursts of collection changes into one write; the flag is cleared before the
        // write starts, so changes during a running write queue another one.
        if (_writePending) return;
        _writePending = true;
        MainThread.BeginInvokeOnMainThread(() =>
        {
            _writePending = false;
            _ = WriteAsync();
        });
    }

    public async Task WriteAsync()
    {
        try
        {
            // Pinned notes come first, then newest by UpdatedAt; archived notes never appear, and
            // at most MaxNotes (8) are kept.
            var notes = _sync.Notes
                .Where(n => !n.IsArchived)
                .OrderByDescending(n => n.IsPinned)
                .ThenByDescending(n => n.UpdatedAt)
                .Take(MaxNotes)
                .Select(n => new WidgetNote(
                    Id:       n.Id.ToString(),
                    Title:    string.IsNullOrWhiteSpace(n.Title) ? "(Ohne Titel)" : n.Title,
                    Preview:  BuildPreview(n.Text),
                    Color:    n.Color,
                    IsPinned: n.IsPinned))
                .ToList();

            string json = JsonSerializer.Serialize(notes);
            await _writeLock.WaitAsync();
            try
            {
                // A failure on any path abandons the remaining paths; the catch only logs it.
                foreach (string path in TargetPaths())
                {
                    await File.WriteAllTextAsync(path, json);
                }
            }
            finally
            {
                _writeLock.Release();
            }
        }
        catch (Exception ex)
        {
            _log.Warning("WidgetData", "Widget-Daten nicht geschrieben: " + ex.Message);
        }
    }

    /// <summary>
    /// Zieldatei im App-Datenordner.
    /// </summary>
    private IEnumerable<string> TargetPaths()
    {
        yield return Path.Combine(FileSystem.AppDataDirectory, FileName);
#if MACCATALYST || IOS
        // The widget extension reads the shared App Group container.
        if (AppGroupBridge.ContainerPath() is { } container)
            yield return Path.Combine(container, FileName);
#endif
    }

    /// <summary>
    /// Convert note text to a short single-line plain-text preview for the widget.
    /// </summary>
    private static string BuildPreview(string text)
    {
        // Null, empty or whitespace-only text yields an empty preview rather than null.
        if (string.IsNullOrWhiteSpace(text)) return string.Empty;

        // Unifies CRLF and lone CR to LF, then drops blank and whitespace-only lines, so
        // "a\r\n\r\n  b " becomes "a b".
        var lines = text
            .Replace("\r\n", "\n", StringComparison.Ordinal)
            .Replace('\r', '\n')
            .Split('\n', StringSplitOptions.RemoveEmptyEntries)
            .Select(l => l.Trim())
            .Where(l => l.Length > 0);

        string flat = string.Join(" ", lines);
        // Cuts to the first 120 characters and appends an ellipsis, so a longer preview is 121
        // characters; a cut may split a surrogate pair.
        return flat.Length > MaxPreviewLength
            ? flat[..MaxPreviewLength] + "…"
            : flat;
    }

    // JSON-Nutzlast, die vom Widget gelesen wird.
    public record WidgetNote(string Id, string Title, string Preview, string Color, bool IsPinned);
}
