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
    private readonly AuthService _auth;
    private readonly StickiesHubService _hub;
    private readonly NoteWindowService _noteWindows;
    private readonly Button _onTopButton = new() { Text = "📌", BackgroundColor = Colors.Transparent, Padding = new Thickness(8, 0) };
    // One save at a time, so a new note is never created twice.
    private readonly SemaphoreSlim _saveLock = new(1, 1);
    private CancellationTokenSource? _saveDelay;
    private NoteDto? _note;
    private bool _loading;
    private bool _dirty;
    private bool _closing;

    public NoteEditPage(NotesSyncService sync, SettingsService settings, AppLogService log, AuthService auth,
        StickiesHubService hub, NoteWindowService noteWindows)
    {
        InitializeComponent();
        _sync = sync;
        _settings = settings;
        _log = log;
        _auth = auth;
        _hub = hub;
        _noteWindows = noteWindows;
        _onTopButton.Clicked += OnOnTopClicked;
        TextEditor.PropertyChanged += (_, e) =>
        {
            if (e.PropertyName == nameof(Editor.CursorPosition))
                OnCaretMoved();
        };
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
        ShowTitle();
        ApplyColors();
    }

    protected override void OnAppearing()
    {
        base.OnAppearing();
        // On the Shell route the list hands the note over through the sync service.
        if (!IsWindowMode && _note is null && _sync.CurrentNote is { } note)
            LoadNote(note);
        // While shown the page follows its note's pushes; a closed page no longer listens.
        _hub.NoteUpdated += OnNoteUpdated;
        _hub.NoteDeleted += OnNoteDeleted;
    }

    protected override void OnDisappearing()
    {
        base.OnDisappearing();
        _hub.NoteUpdated -= OnNoteUpdated;
        _hub.NoteDeleted -= OnNoteDeleted;
        _saveDelay?.Cancel();
        _ = SaveAsync();
    }

    /// <summary>
    /// Another device's or user's edit of the note shown becomes the page's copy, unless typing
    /// waits to be saved (that wins). The page's own save echo shows nothing new and is left alone.
    /// </summary>
    private void OnNoteUpdated(NoteDto pushed)
    {
        if (_note is null || pushed.Id != _note.Id || _dirty || Shown(pushed) == Shown(_note))
            return;
        LoadNote(pushed);
    }

    private static string Shown(NoteDto note) => JsonSerializer.Serialize(new
    {
        note.Title, note.Text, note.Color, note.IsPinned, note.IsArchived, note.AlarmAtUtc,
        Recipients = note.Recipients.Select(r => r.Art + ":" + r.Kennung.ToLowerInvariant())
    });

    /// <summary>The note deleted elsewhere: the Shell route goes back; note windows are closed by NoteWindowService.</summary>
    private void OnNoteDeleted(Guid noteId)
    {
        if (!IsWindowMode && noteId == CurrentNoteId)
            _ = CloseAsync();
    }

    private void OnContentChanged(object? sender, TextChangedEventArgs e)
    {
        if (_loading || _note is null)
            return;
        if (sender == TextEditor && Checklist.AfterTyping(e.OldTextValue ?? "", e.NewTextValue ?? "") is { } typed)
            Rewrite(typed.Text, typed.Caret);
        _dirty = true;
        ScheduleSave();
    }

    /// <summary>Putting the caret on a checkbox toggles it.</summary>
    private void OnCaretMoved()
    {
        if (_loading || _note is null)
            return;
        var caret = TextEditor.CursorPosition;
        if (Checklist.ToggleAt(TextEditor.Text ?? "", caret, _settings.ChecklistSortDoneLast) is not { } toggled)
            return;
        Rewrite(toggled, Math.Min(caret + 1, toggled.Length));
        _dirty = true;
        ScheduleSave();
    }

    /// <summary>Replaces the editor's text from a checklist rule without running the rules again.</summary>
    private void Rewrite(string text, int caret)
    {
        _loading = true;
        TextEditor.Text = text;
        TextEditor.CursorPosition = caret;
        _loading = false;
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

    /// <summary>Saves at once, also when only an option changed; a new note gets its id this way.</summary>
    private Task SaveNowAsync()
    {
        _saveDelay?.Cancel();
        _dirty = true;
        return SaveAsync();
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
            ShowTitle();
            // A new note can now be deleted.
            if (OptionsPanel.IsVisible)
                ShowOptionState();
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

    private void ShowTitle()
    {
        Title = string.IsNullOrWhiteSpace(_note?.Title) ? "Neue Notiz" : _note.Title;
        if (WindowTitleBar is not null)
            WindowTitleBar.Title = Title;
    }

    /// <summary>The note's alarm in local time, as the options show and pick it.</summary>
    private DateTime? LocalAlarm =>
        _note?.AlarmAtUtc is { } utc ? DateTime.SpecifyKind(utc, DateTimeKind.Utc).ToLocalTime() : null;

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
        _onTopButton.Opacity = onTop ? 1 : 0.4;
    }

    /// <summary>The note window's title bar: the pin that keeps the window on top.</summary>
    public View BuildWindowTitleBarTrailing() => new HorizontalStackLayout { Children = { _onTopButton } };

    public IEnumerable<IView> TitleBarPassthrough() => [_onTopButton];

    private async void OnOnTopClicked(object? sender, EventArgs e)
    {
        if (Window is null)
            return;
        var wanted = !IsOnTop;
        var gesetzt = await _noteWindows.SetOnTopAsync(Window, CurrentNoteId, wanted);
        ShowOnTopState(gesetzt ? wanted : IsOnTop);
    }

    // ------------------------------------------------------------
    // Optionen
    // ------------------------------------------------------------

    private bool IsOwner => _note is not null
        && (_note.Id == Guid.Empty || string.Equals(_note.OwnerId, _auth.CurrentUsername, StringComparison.OrdinalIgnoreCase));

    private async void OnOptionsClicked(object? sender, EventArgs e)
    {
        if (_note is null)
            return;
        _loading = true;
        PinSwitch.IsToggled = _note.IsPinned;
        ArchiveSwitch.IsToggled = _note.IsArchived;
        var alarm = LocalAlarm ?? DateTime.Now.AddHours(1);
        AlarmDatePicker.Date = alarm.Date;
        AlarmTimePicker.Time = new TimeSpan(alarm.Hour, alarm.Minute, 0);
        _loading = false;
        ShowOptionState();
        SharePanel.IsVisible = IsOwner;
        OptionsPanel.IsVisible = true;
        if (IsOwner)
            await LoadShareTargetsAsync();
    }

    private void OnOptionsCloseClicked(object? sender, EventArgs e) => OptionsPanel.IsVisible = false;

    /// <summary>Colour marks, alarm text and the buttons that depend on owner and id.</summary>
    private void ShowOptionState()
    {
        ColorRow.Children.Clear();
        foreach (var (name, hex) in NoteColorPalette.LightColors)
        {
            var chosen = string.Equals(_note!.Color, hex, StringComparison.OrdinalIgnoreCase);
            var swatch = new Button
            {
                Text = chosen ? "✓ " + name : name,
                BackgroundColor = NoteColorPalette.CardBackground(hex),
                TextColor = NoteColorPalette.CardText,
                Margin = new Thickness(0, 0, 6, 6)
            };
            swatch.Clicked += async (_, _) => await SetColorAsync(hex);
            ColorRow.Children.Add(swatch);
        }
        AlarmLabel.Text = LocalAlarm is { } alarm ? "Alarm am " + alarm.ToString("dd.MM.yyyy HH:mm") : "Kein Alarm gesetzt";
        RemoveAlarmButton.IsVisible = LocalAlarm is not null;
        LeaveButton.IsVisible = !IsOwner;
        DeleteButton.IsVisible = IsOwner && _note.Id != Guid.Empty;
    }

    private async Task SetColorAsync(string hex)
    {
        _note!.Color = hex;
        ApplyColors();
        ShowOptionState();
        await SaveNowAsync();
    }

    private async void OnFlagsToggled(object? sender, ToggledEventArgs e)
    {
        if (_loading || _note is null)
            return;
        try
        {
            if (_note.Id == Guid.Empty)
                await SaveNowAsync();
            var saved = await _sync.SetNoteFlagsAsync(_note.Id, PinSwitch.IsToggled, ArchiveSwitch.IsToggled);
            _note.IsPinned = saved.IsPinned;
            _note.IsArchived = saved.IsArchived;
        }
        catch (Exception ex)
        {
            await DisplayAlertAsync("Fehler", "Änderung fehlgeschlagen: " + ex.Message, "OK");
        }
    }

    /// <summary>Contacts and groups to share with, each on or off; owner only.</summary>
    private async Task LoadShareTargetsAsync()
    {
        ShareTargetsLayout.Children.Clear();
        try
        {
            var targets = (await _hub.GetShareTargetsAsync()).Targets;
            if (targets.Count == 0)
                ShareTargetsLayout.Children.Add(new Label { Text = "Noch keine Kontakte oder Gruppen.", TextColor = Colors.Gray });
            foreach (var target in targets)
            {
                var box = new CheckBox { IsChecked = _note!.Recipients.Any(r => SameTarget(r, target)) };
                box.CheckedChanged += async (_, e) => await SetSharedAsync(target, e.Value);
                ShareTargetsLayout.Children.Add(new HorizontalStackLayout
                {
                    Children = { box, new Label { Text = (target.Art == "group" ? "👥 " : "") + target.Anzeige, VerticalOptions = LayoutOptions.Center } }
                });
            }
        }
        catch (Exception ex)
        {
            ShareTargetsLayout.Children.Add(new Label { Text = "Nicht abrufbar: " + ex.Message, TextColor = Colors.Gray });
        }
    }

    private static bool SameTarget(RecipientDto a, RecipientDto b) =>
        a.Art == b.Art && string.Equals(a.Kennung, b.Kennung, StringComparison.OrdinalIgnoreCase);

    private async Task SetSharedAsync(RecipientDto target, bool shared)
    {
        _note!.Recipients.RemoveAll(r => SameTarget(r, target));
        if (shared)
            _note.Recipients.Add(target);
        await SaveNowAsync();
    }

    private async void OnSetAlarmClicked(object? sender, EventArgs e)
    {
        var local = (AlarmDatePicker.Date ?? DateTime.Today).Date + (AlarmTimePicker.Time ?? TimeSpan.Zero);
        _note!.AlarmAtUtc = DateTime.SpecifyKind(local, DateTimeKind.Local).ToUniversalTime();
        ShowOptionState();
        await SaveNowAsync();
    }

    private async void OnRemoveAlarmClicked(object? sender, EventArgs e)
    {
        _note!.AlarmAtUtc = null;
        ShowOptionState();
        await SaveNowAsync();
    }

    private async void OnLeaveClicked(object? sender, EventArgs e)
    {
        if (!await DisplayAlertAsync("Zusammenarbeit verlassen",
                $"„{Title}\" verlassen? Die Notiz verschwindet dann von deinen Geräten.", "Verlassen", "Abbrechen"))
            return;
        try
        {
            if (!await _hub.LeaveCollaborationAsync(_note!.Id))
            {
                await DisplayAlertAsync("Zusammenarbeit verlassen", "Das hat der Server abgelehnt.", "OK");
                return;
            }
            await CloseAsync();
        }
        catch (Exception ex)
        {
            await DisplayAlertAsync("Fehler", "Verlassen fehlgeschlagen: " + ex.Message, "OK");
        }
    }

    private async void OnDeleteClicked(object? sender, EventArgs e)
    {
        if (!await DisplayAlertAsync("Notiz löschen",
                $"„{Title}\" löschen? Sie liegt danach 30 Tage im Papierkorb.", "Löschen", "Abbrechen"))
            return;
        try
        {
            await _sync.DeleteNoteAsync(_note!.Id);
            await CloseAsync();
        }
        catch (Exception ex)
        {
            await DisplayAlertAsync("Fehler", "Löschen fehlgeschlagen: " + ex.Message, "OK");
        }
    }

    /// <summary>After leaving or deleting: nothing more to save; the window closes, or the route goes back.</summary>
    private async Task CloseAsync()
    {
        // Once: the note's own NoteDeleted push can arrive before or after the call returns.
        if (_closing)
            return;
        _closing = true;
        _saveDelay?.Cancel();
        _dirty = false;
        if (IsWindowMode)
        {
            if (Window is { } window && Application.Current?.Windows.Contains(window) == true)
                Application.Current.CloseWindow(window);
            return;
        }
        await Shell.Current.GoToAsync("..");
    }
}
