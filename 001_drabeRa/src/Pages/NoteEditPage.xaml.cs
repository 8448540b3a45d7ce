using System.Text.Json;
using drabeRa.Services;
using quateBex;

namespace drabeRa.Pages;

/// <summary>
/// Bearbeitet eine Notiz: per Shell-Route (Notiz aus NotesSyncService.CurrentNote) oder als
/// eigenes Fenster (NoteWindowService). Titel und Text werden nach einer Tipp-Pause und beim
/// Verlassen der Seite automatisch gespeichert.
/// </summary>
public partial class NoteEditPage : ContentPage
{
    /// <summary>Pause after the last keystroke before the note is saved.</summary>
    private const int SaveDelayMilliseconds = 1000;

    private readonly NotesSyncService _sync;
    private readonly SettingsService _settings;
    private readonly AppLogService _log;
    // One save at a time, so a new note is never created twice.
    private readonly SemaphoreSlim _saveLock = new(1, 1);
    private CancellationTokenSource? _saveDelay;
    private NoteDto? _note;
    private bool _loading;
    private bool _dirty;

    public NoteEditPage(NotesSyncService sync, SettingsService settings, AppLogService log)
    {
        InitializeComponent();
        _sync = sync;
        _settings = settings;
        _log = log;
    }

    /// <summary>Set by NoteWindowService when the page is a note window's content.</summary>
    public bool IsWindowMode { get; set; }

    /// <summary>Id of the note shown; Guid.Empty until a new note is first saved.</summary>
    public Guid CurrentNoteId => _note?.Id ?? Guid.Empty;

    /// <summary>Whether the note's window stays on top, as last shown by ShowOnTopState.</summary>
    public bool IsOnTop { get; private set; }

    /// <summary>The note window's title bar, painted in the note's colours.</summary>
    public TitleBar? WindowTitleBar { get; set; }

    public void LoadNote(NoteDto note)
    {
        // The page edits its own copy, so the list keeps the server's state until a save returns.
        _note = JsonSerializer.Deserialize<NoteDto>(JsonSerializer.Serialize(note))!;
        _loading = true;
        TitleEntry.Text = _note.Title;
        TextEditor.Text = _note.Text;
        _loading = false;
        _dirty = false;
        Title = string.IsNullOrWhiteSpace(_note.Title) ? "Neue Notiz" : _note.Title;
        ApplyColors();
    }

    protected override void OnAppearing()
    {
        base.OnAppearing();
        // On the Shell route the list hands the note over through the sync service.
        if (!IsWindowMode && _note is null && _sync.CurrentNote is { } note)
            LoadNote(note);
    }

    protected override void OnDisappearing()
    {
        base.OnDisappearing();
        _saveDelay?.Cancel();
        _ = SaveAsync();
    }

    private void OnContentChanged(object? sender, TextChangedEventArgs e)
    {
        if (_loading || _note is null)
            return;
        _dirty = true;
        ScheduleSave();
    }

    /// <summary>Saves once typing has paused; every keystroke restarts the wait.</summary>
    private async void ScheduleSave()
    {
        _saveDelay?.Cancel();
        var delay = _saveDelay = new CancellationTokenSource();
        try
        {
            await Task.Delay(SaveDelayMilliseconds, delay.Token);
        }
        catch (OperationCanceledException)
        {
            return;
        }
        await SaveAsync();
    }

    /// <summary>
    /// Saves title and text when something changed; an untouched note, a new one included, is not
    /// sent. A new note takes the id the server gives it.
    /// </summary>
    private async Task SaveAsync()
    {
        await _saveLock.WaitAsync();
        try
        {
            if (_note is null || !_dirty)
                return;
            _dirty = false;
            _note.Title = TitleEntry.Text ?? "";
            _note.Text = TextEditor.Text ?? "";
            var saved = await _sync.SaveNoteAsync(_note);
            _note.Id = saved.Id;
            Title = string.IsNullOrWhiteSpace(_note.Title) ? "Neue Notiz" : _note.Title;
            if (WindowTitleBar is not null)
                WindowTitleBar.Title = Title;
        }
        catch (Exception ex)
        {
            // Kept dirty, so the next pause or leaving the page tries again.
            _dirty = true;
            _log.Warning("NoteEditPage", "Speichern fehlgeschlagen: " + ex.Message);
        }
        finally
        {
            _saveLock.Release();
        }
    }

    private void ApplyColors()
    {
        BackgroundColor = NoteColorPalette.CardBackground(_note?.Color ?? "");
        // "Automatisch" follows the card; "Immer hell" stays white.
        var textColor = _settings.NoteTextColor.Equals("#FFFFFF", StringComparison.OrdinalIgnoreCase)
            ? Colors.White
            : NoteColorPalette.CardText;
        TitleEntry.TextColor = textColor;
        TextEditor.TextColor = textColor;
        ApplyTitleBarColors();
    }

    /// <summary>Paints the note window's title bar in the note's colours.</summary>
    public void ApplyTitleBarColors()
    {
        if (WindowTitleBar is null)
            return;
        WindowTitleBar.BackgroundColor = NoteColorPalette.CardHeaderBackground(_note?.Color ?? "");
        WindowTitleBar.ForegroundColor = NoteColorPalette.CardText;
    }

    public void ShowOnTopState(bool onTop)
    {
        IsOnTop = onTop;
    }

    public View BuildWindowTitleBarTrailing() => new HorizontalStackLayout();

    public IEnumerable<IView> TitleBarPassthrough() => [];
}
