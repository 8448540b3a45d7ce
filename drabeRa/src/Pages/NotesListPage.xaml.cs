using drabeRa.Services;
using quateBex;

namespace drabeRa.Pages;

public partial class NotesListPage : ContentPage
{
	private readonly NotesSyncService _sync;
	private readonly AuthService _auth;
	private readonly AppLogService _log;
	private readonly SettingsService _settings;
	private readonly NotificationNavigationService _notificationNav;
	private readonly NoteWindowService _noteWindows;
	private readonly StickiesHubService _hub;
	private NotesListMode _mode = NotesListMode.Active;
	private List<NoteDto> _trashNotes = new();
	private bool _refreshPending;
	private int _span;

	public NotesListPage(NotesSyncService sync, AuthService auth, AppLogService log, SettingsService settings, NotificationNavigationService notificationNav, NoteWindowService noteWindows, StickiesHubService hub)
	{
		InitializeComponent();
		_sync = sync;
		_auth = auth;
		_log = log;
		_settings = settings;
		_notificationNav = notificationNav;
		_noteWindows = noteWindows;
		_hub = hub;
		_sync.Notes.CollectionChanged += (_, _) => ScheduleRefresh();
		if (Application.Current is not null)
		{
			Application.Current.RequestedThemeChanged += (_, _) => ScheduleRefresh();
		}

		UpdateModeButtons();

		// macOS/Windows: eigene Kopfzeile mit plattformeigenem Fensterrahmen — die System-NavBar ausblenden.
		if (DeviceInfo.Platform == DevicePlatform.MacCatalyst)
		{
			Shell.SetNavBarIsVisible(this, false);
			MacHeaderRow.IsVisible = true;
			MacHeaderRow.Padding = new Thickness(105, 0, 8, 0); // Ampel-Platz
			_hub.StateChanged += OnHubStateChanged;
			OnHubStateChanged(_hub.Status);
		}
		else if (DeviceInfo.Platform == DevicePlatform.WinUI)
		{
			Shell.SetNavBarIsVisible(this, false);
		}
	}

	private void OnHubStateChanged(HubConnectionStatus status)
	{
		var (color, text) = StatusDisplay(status);
		// The hub can report state from a background thread, and header controls may only be
		// touched on the main thread.
		MainThread.BeginInvokeOnMainThread(() =>
		{
			HeaderOnlineDot.Color = color;
			HeaderOnlineLabel.Text = text;
		});
	}

	/// <summary>Punktfarbe und Text des Verbindungsstands; auch die Fenster-Titelleiste zeigt ihn so.</summary>
	internal static (Color Color, string Text) StatusDisplay(HubConnectionStatus status) => status switch
	{
		HubConnectionStatus.Connected => (Colors.LimeGreen, "Online"),
		HubConnectionStatus.Connecting => (Colors.Orange, "Verbinde"),
		HubConnectionStatus.Reconnecting => (Colors.OrangeRed, "Reconnect"),
		_ => (Colors.Red, "Offline"),
	};

	internal async void OnHeaderNewNoteClicked(object? sender, EventArgs e)
	{
		var username = _auth.CurrentUsername ?? "";
		// Without a logged-in user there is no owner to assign, so the new-note button does
		// nothing.
		if (string.IsNullOrWhiteSpace(username)) return;
		var note = new NoteDto
		{
			Id = Guid.Empty,
			OwnerId = username,
			Title = "",
			Color = "#FFEB3B",
			CreatedAt = DateTime.UtcNow,
			UpdatedAt = DateTime.UtcNow
		};
		await OpenNoteAsync(note);
	}

	internal async void OnHeaderLogClicked(object? sender, EventArgs e)
		=> await Shell.Current.GoToAsync("LogPage");

	internal async void OnHeaderSettingsClicked(object? sender, EventArgs e)
		=> await Shell.Current.GoToAsync("SettingsPage");

	// Bündelt viele kurze Änderungen zu losen Refreshes — statt pro Tastendruck/Datenevent
	// neu zu filtern und die Liste zu ersetzen (flimmert sonst sichtbar).
	private void ScheduleRefresh()
	{
		// Any number of collection, theme or search events before the main thread runs collapse
		// into one RefreshList call.
		if (_refreshPending) return;
		_refreshPending = true;
		MainThread.BeginInvokeOnMainThread(() =>
		{
			// The flag is cleared before RefreshList, so changes that arrive during the refresh
			// schedule another pass instead of being dropped.
			_refreshPending = false;
			RefreshList();
		});
	}

	protected override void OnAppearing()
	{
		base.OnAppearing();
		// Neither call is awaited. RefreshList shows the cached notes at once, and the sync result
		// arrives later through CollectionChanged. The trash is fetched again the same way, as it
		// may still hold another user's notes from before a sign-out.
		_sync.RefreshAsync();
		if (_mode == NotesListMode.Trash) _ = LoadTrashAsync();
		RefreshList();
		// The tile size may have changed in the settings: work out the span again for the size
		// the page already has.
		if (Width > 0) OnSizeAllocated(Width, Height);
		_notificationNav.TryOpenPendingNoteAsync();
	}

	//Passt die Spaltenzahl (1–6) an die verfügbare Breite an.
	protected override void OnSizeAllocated(double width, double height)
	{
		base.OnSizeAllocated(width, height);
		// Size passes with zero width can arrive during layout, and they would otherwise clamp the
		// grid to one column.
		if (width <= 0) return;
		var minColWidth = _settings.KachelZielbreite;
		// The column width follows the tile size; the figures below are for Mittel (260).
		// The first pass derives the span from width / 260 and clamps it to 1–6, e.g. 800 px gives
		// 3. Later passes keep the previous span and move it one column at a time, with a 40 px
		// band on each side. At span 3 it grows only above 1080 px (4 × 260 + 40) and shrinks only
		// below 740 px (3 × 260 − 40), so the column count does not flip back and forth near a
		// boundary.
		var span = _span > 0 ? _span : Math.Clamp((int)(width / minColWidth), 1, 6);
		while (span > 1 && width < span * minColWidth - 40) span--;
		while (span < 6 && width > (span + 1) * minColWidth + 40) span++;
		// Setting Span only on a real change avoids re-laying out the whole grid on every size
		// pass.
		if (span == _span) return;
		_span = span;
		if (NotesGridLayout.Span != span) NotesGridLayout.Span = span;
	}

	//Füllt die CollectionView aus dem aktuellen Ansichtsmodus + Suchtext.
	private void RefreshList()
	{
		var username = _auth.CurrentUsername ?? "";
		IEnumerable<NoteDto> notes = _mode switch
		{
			NotesListMode.Archive => _sync.Notes.Where(n => n.IsArchived),
			NotesListMode.Trash => _trashNotes,
			_ => _sync.Notes.Where(n => !n.IsArchived),
		};
		// Reihenfolge der Aufbereitung: Suche → Sortierung → Anpinnen.
		var allInMode = notes.ToList();
		notes = allInMode;
		// Whitespace-only search text trims to empty and filters nothing, which matches the
		// whitespace check in UpdateEmptyViewText.
		var search = SearchEntry.Text?.Trim();
		if (!string.IsNullOrEmpty(search))
			notes = notes.Where(n =>
				(n.Title?.Contains(search, StringComparison.OrdinalIgnoreCase) ?? false) ||
				(n.Text?.Contains(search, StringComparison.OrdinalIgnoreCase) ?? false));
		var sorted = ApplySorting(notes, username);
		// OrderByDescending is a stable sort, so pinned notes move to the top while keeping the
		// order from ApplySorting within each block. The trash ignores pins.
		if (_mode != NotesListMode.Trash) sorted = sorted.OrderByDescending(n => n.IsPinned);
		UpdateEmptyViewText();

		// The tile size sets the preview's line count.
		Resources["KachelTextzeilen"] = _settings.KachelTextzeilen;
		var items = sorted.Select(n => new NoteListItem(n, username, _mode)).ToList();
		NotesList.ItemsSource = items;

		// Statusleiste: Anzahl + Anteil geteilter und per Alarm terminierter Notizen.
		UpdateStatusBar(allInMode, items.Count, !string.IsNullOrEmpty(search), username);
	}

	//Statusleiste: Anzahl + Anteil geteilter und per Alarm terminierter Notizen.
	private void UpdateStatusBar(List<NoteDto> all, int shown, bool hasSearch, string currentUsername)
	{
		var parts = new List<string>();
		if (hasSearch)
			parts.Add($"Treffer: {shown} von {all.Count}");
		else
			parts.Add(_mode switch
			{
				NotesListMode.Archive => $"Im Archiv: {all.Count}",
				NotesListMode.Trash => $"Im Papierkorb: {all.Count}",
				_ => $"Insgesamt: {all.Count}"
			});

		if (_mode != NotesListMode.Trash)
		{
			var now = DateTime.UtcNow;
			// A note counts as shared if it has coworkers or belongs to someone else. The figure
			// in brackets is only the part owned by others.
			var shared = all.Count(n => n.Coworkers.Count > 0 || n.OwnerId != currentUsername);
			var mineShared = all.Count(n => n.OwnerId != currentUsername);
			var withAlarm = all.Count(n => n.AlarmAtUtc.HasValue);
			// SpecifyKind treats the stored alarm time as UTC whatever its Kind, so the comparison
			// with UtcNow is made in UTC.
			var alarmDue = all.Count(n => n.AlarmAtUtc.HasValue && DateTime.SpecifyKind(n.AlarmAtUtc.Value, DateTimeKind.Utc) < now);
			var pinned = all.Count(n => n.IsPinned);
			parts.Add(mineShared > 0 ? $"geteilt {shared} (von anderen {mineShared})" : $"geteilt {shared}");
			parts.Add(alarmDue > 0 ? $"mit Alarm {withAlarm} (fällig {alarmDue})" : $"mit Alarm {withAlarm}");
			if (pinned > 0) parts.Add($"angepinnt {pinned}");
		}

		StatusBarLabel.Text = string.Join(" | ", parts);
	}

	private void UpdateEmptyViewText()
	{
		var hasSearch = !string.IsNullOrWhiteSpace(SearchEntry.Text);
		EmptyViewLabel.Text = (_mode, hasSearch) switch
		{
			(_, true) => "Keine Treffer.",
			(NotesListMode.Archive, _) => "Archiv ist leer.",
			(NotesListMode.Trash, _) => "Papierkorb ist leer.\nGelöschte Notizen bleiben 30 Tage erhalten.",
			_ => "Noch keine Notizen.\nTippe oben auf +, um eine zu erstellen."
		};
	}

	/// <summary>Sortiert nach Einstellung (Datum absteigend oder Titel aufsteigend), optional zusätzlich gruppiert.</summary>
	private IEnumerable<NoteDto> ApplySorting(IEnumerable<NoteDto> notes, string currentUsername)
	{
		if (_settings.NoteGrouping == NoteGrouping.None)
		{
			return _settings.NoteSortOrder == NoteSortOrder.TitleAsc
				? notes.OrderBy(n => n.Title, StringComparer.OrdinalIgnoreCase)
				: notes.OrderByDescending(n => n.UpdatedAt);
		}

		// Key 0 sorts first. With MineFirst, the user's own notes come first. Any other grouping
		// puts notes from other owners first. The owner compare ignores case.
		var grouped = notes.OrderBy(n =>
			_settings.NoteGrouping == NoteGrouping.MineFirst
				? (n.OwnerId.Equals(currentUsername, StringComparison.OrdinalIgnoreCase) ? 0 : 1)
				: (n.OwnerId.Equals(currentUsername, StringComparison.OrdinalIgnoreCase) ? 1 : 0));
		return _settings.NoteSortOrder == NoteSortOrder.TitleAsc
			? grouped.ThenBy(n => n.Title, StringComparer.OrdinalIgnoreCase)
			: grouped.ThenByDescending(n => n.UpdatedAt);
	}

	private void OnSearchTextChanged(object? sender, TextChangedEventArgs e)
	{
		// Sofort lokal neu filtern; X-Button nur bei vorhandenem Text zeigen.
		ClearSearchButton.IsVisible = !string.IsNullOrEmpty(e.NewTextValue);
		ScheduleRefresh();
	}

	private void OnClearSearchClicked(object? sender, EventArgs e)
	{
		SearchEntry.Text = string.Empty;
		ScheduleRefresh();
	}

	private async void OnModeMenuClicked(object? sender, EventArgs e)
	{
		var choice = await DisplayActionSheetAsync("Ansicht", "Abbrechen", null, "Notizen", "Archiv", "Papierkorb");
		var newMode = choice switch
		{
			"Notizen" => NotesListMode.Active,
			"Archiv" => NotesListMode.Archive,
			"Papierkorb" => NotesListMode.Trash,
			_ => (NotesListMode?)null,
		};
		// Cancel, or picking the mode already shown, leaves the view untouched and does not reload
		// the trash.
		if (newMode.HasValue && newMode.Value != _mode) SwitchMode(newMode.Value);
	}

	private void SwitchMode(NotesListMode mode)
	{
		_mode = mode;
		UpdateModeButtons();
		// The trash is not part of _sync.Notes, so it is fetched separately. The list shows the
		// trash at once, empty until the fetch finishes, and is refreshed then.
		if (mode == NotesListMode.Trash) _ = LoadTrashAsync();
		RefreshList();
	}

	private async Task LoadTrashAsync()
	{
		// Earlier contents go at once, so no tile stands for a note that may no longer be in the trash.
		_trashNotes = new();
		try { _trashNotes = await _sync.GetDeletedNotesAsync(); }
		catch (Exception ex)
		{
			_log.Warning("NotesListPage", "Papierkorb laden fehlgeschlagen: " + ex.Message);
			await DisplayAlertAsync("Fehler", "Papierkorb laden fehlgeschlagen: " + ex.Message, "OK");
		}
		RefreshList();
	}

	private void UpdateModeButtons()
	{
		var isActive = _mode == NotesListMode.Active;
		ModeMenuButton.Text = _mode switch
		{
			NotesListMode.Archive => "Archiv ▾",
			NotesListMode.Trash => "Papierkorb ▾",
			_ => "🗂"
		};
		ModeMenuButton.BackgroundColor = isActive ? Colors.Transparent : (Color)Application.Current!.Resources["Primary"];
		ModeMenuButton.TextColor = isActive ? NoteColorPalette.IsDarkTheme ? Color.FromArgb("#C9C9C9") : Color.FromArgb("#555555") : Colors.White;
	}

	private async void OnNoteSelected(object? sender, SelectionChangedEventArgs e)
	{
		if (e.CurrentSelection.FirstOrDefault() is not NoteListItem item) return;
		// Clearing the selection lets the same card be tapped again, since SelectionChanged fires
		// only when the selection changes.
		NotesList.SelectedItem = null;
		if (_mode == NotesListMode.Trash) { await HandleTrashItemAsync(item); return; }
		await OpenNoteAsync(item.OriginalNote);
	}

	private async Task HandleTrashItemAsync(NoteListItem item)
	{
		var action = await DisplayActionSheetAsync(item.Title, "Abbrechen", null, "Wiederherstellen", "Endgültig löschen");
		if (action == "Wiederherstellen") await RestoreNoteAsync(item);
		else if (action == "Endgültig löschen") await PurgeNoteAsync(item);
	}

	private async Task RestoreNoteAsync(NoteListItem item)
	{
		try
		{
			await _sync.RestoreNoteAsync(item.Id);
			// Trash entries live only in _trashNotes, so they are removed here locally rather than
			// waiting for a sync event.
			_trashNotes.RemoveAll(n => n.Id == item.Id);
			RefreshList();
		}
		catch (Exception ex) { await DisplayAlertAsync("Fehler", "Wiederherstellen fehlgeschlagen: " + ex.Message, "OK"); }
	}

	private async Task PurgeNoteAsync(NoteListItem item)
	{
		if (!await DisplayAlertAsync("Endgültig löschen", $"\"{item.Title}\" unwiderruflich löschen?", "Löschen", "Abbrechen")) return;
		try
		{
			await _sync.PurgeNoteAsync(item.Id);
			_trashNotes.RemoveAll(n => n.Id == item.Id);
			RefreshList();
		}
		catch (Exception ex) { await DisplayAlertAsync("Fehler", "Löschen fehlgeschlagen: " + ex.Message, "OK"); }
	}

	private async void OnPrimaryActionMenuClicked(object? sender, EventArgs e)
	{
		if (sender is MenuFlyoutItem { CommandParameter: NoteListItem item })
		{
			if (_mode == NotesListMode.Trash) await RestoreNoteAsync(item);
			else await SetFlagsAsync(item, !item.IsPinned, item.IsArchived);
		}
	}

	private async void OnSecondaryActionMenuClicked(object? sender, EventArgs e)
	{
		if (sender is MenuFlyoutItem { CommandParameter: NoteListItem item })
		{
			if (_mode == NotesListMode.Trash) await PurgeNoteAsync(item);
			else await SetFlagsAsync(item, item.IsPinned, !item.IsArchived);
		}
	}

	private async Task SetFlagsAsync(NoteListItem item, bool isPinned, bool isArchived)
	{
		// No RefreshList call here; the cards redraw only when _sync.Notes raises
		// CollectionChanged or another trigger schedules a refresh.
		try { await _sync.SetNoteFlagsAsync(item.Id, isPinned, isArchived); }
		catch (Exception ex) { await DisplayAlertAsync("Fehler", "Änderung fehlgeschlagen: " + ex.Message, "OK"); }
	}

	private async Task OpenNoteAsync(NoteDto note)
	{
		try
		{
			// Wo unterstützt: jede Notiz in einem eigenen Fenster (NoteWindowService),
			// sonst wird die Shell-Route genutzt.
			if (NoteWindowService.IsSupported)
			{
				_noteWindows.OpenNote(note);
			}
			else
			{
				// The editor page reads the note from the sync service, so both fields must be set
				// before navigating.
				_sync.CurrentNote = note;
				_sync.LastOpenedNote = note;
				await Shell.Current.GoToAsync("NoteEditPage");
				_log.Info("NotesListPage", "Notiz per Shell-Route geöffnet");
			}
		}
		catch (Exception ex)
		{
			_log.Error("NotesListPage", "Notiz konnte nicht geöffnet werden: " + ex.Message);
			await DisplayAlertAsync("Fehler", "Notiz konnte nicht geöffnet werden: " + ex.Message, "OK");
		}
	}
}
