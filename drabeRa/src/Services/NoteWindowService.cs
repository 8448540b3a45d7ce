using quateBex;
using Microsoft.Extensions.DependencyInjection;
using drabeRa.Pages;
using Microsoft.Maui.ApplicationModel;
using Microsoft.Maui.Controls;
using Microsoft.Maui.Devices;
#if WINDOWS
using Microsoft.UI.Windowing;
#endif

namespace drabeRa.Services;

/// <summary>
/// Windows: jede Notiz bzw. Liste kann als eigenständiges Fenster neben der
/// Hauptansicht geöffnet werden (wie native Stickies pro Notiz ein Fenster) —
/// dauerhaft daliegende Einträge lassen sich so im Desktop pinnen. Fenster,
/// die fuer dieselbe Notiz schon offen sind, werden aktiviert statt neu
/// geoeffnet. Zuletzt je Notiz gemerkte Lage/Groesse (und Vordergrundstatus)
/// stellt sie beim erneuten Oeffnen wieder her; neue zweckmaessige Notizen
/// oeffnen immer kompakt und standardgroess.
/// </summary>
public class NoteWindowService
{
    private readonly SettingsService _settings;
    private readonly StickiesHubService _hub;
    private readonly AppLogService _log;
    /// <summary>Standardbreite: entspricht der kompakten, neuen Notiz.</summary>
    private const double DefaultWidth = 394;
    /// <summary>Hoehe des kompakten Fensters (ohne mehrzeiliges Wachstum).
    /// Unter Windows (Overlapped-Titelleiste + Fensterrand) ein kleines Stueck
    /// hoeher, damit unten nichts abgeschnitten wird — unter macOS reichen 473.</summary>
    private const double DefaultHeight = 473;

    /// <summary>
    /// On Windows the compact height grows by 16, so 473 becomes 489; other platforms keep 473.
    /// </summary>
    private static double StandardHoehe =>
        DeviceInfo.Platform == DevicePlatform.WinUI ? DefaultHeight + 16 : DefaultHeight;

    /// <summary>
    /// One entry per open note window, added on open and removed when the window is destroyed; its
    /// count also drives the cascade offset for new windows.
    /// </summary>
    private readonly List<OpenEntry> _open = [];
    private bool _hubSubscribed;

    public NoteWindowService(SettingsService settings, StickiesHubService hub, AppLogService log)
    {
        _settings = settings;
        _hub = hub;
        _log = log;
    }

    /// <summary>Mehrfachfenster benötigen Desktop-Plattformen (Mac Catalyst, Windows);
    /// auf mobilen Plattformen bleibt die normale Seitennavigation.</summary>
    public static bool IsSupported =>
        DeviceInfo.Platform == DevicePlatform.MacCatalyst || DeviceInfo.Platform == DevicePlatform.WinUI;

    /// <summary>
    /// Öffnet die Notiz in einem eigenen Fenster — oder aktiviert das Fenster,
    /// falls diese Notiz schon offen ist.
    /// </summary>
    public void OpenNote(NoteDto note)
    {
        // Subscribes to hub deletions once, on the first open, so a deleted note's window can be
        // closed; the flag keeps repeat opens from attaching the handler twice.
        if (!_hubSubscribed)
        {
            _hub.NoteDeleted += OnNoteDeleted;
            _hubSubscribed = true;
        }

        // New notes (empty id) never match an open window, so every new note gets its own window
        // even if another unsaved one is open.
        var vorhanden = note.Id == Guid.Empty
            ? null
            : _open.FirstOrDefault(e =>
                e.Page.CurrentNoteId == note.Id);
        if (vorhanden is not null)
        {
            Application.Current?.ActivateWindow(vorhanden.Window);
            return;
        }

        _log.Info("NoteWindows", $"Öffne Notiz als Fenster: {(note.Id == Guid.Empty ? "(neu)" : note.Id.ToString())}");

        // A fresh page is resolved from the container for every window and must be put into window
        // mode before the note is loaded into it.
        var page = MauiProgram.Services.GetRequiredService<NoteEditPage>();
        page.IsWindowMode = true;
        page.LoadNote(note);
        page.ShowOnTopState(IsOnTop(note.Id));

        var window = new Window(page);
        var titleBar = new TitleBar
        {
            Title = page.Title ?? "",
            // Trailing enthaelt Listenliste & Pin — die wuerden sonst ohne
            // PassthroughElements Drag- und Resize-Pervasion abfangen.
            TrailingContent = page.BuildWindowTitleBarTrailing(),
            HeightRequest = 40,
        };
        // Controls listed as passthrough stay clickable instead of being treated as part of the
        // draggable title bar.
        foreach (var element in page.TitleBarPassthrough())
            titleBar.PassthroughElements.Add(element);
        page.WindowTitleBar = titleBar;
        page.ApplyTitleBarColors();
        window.TitleBar = titleBar;

        var gespeicherteLage = TryGetSavedFrame(note.Id);
        if (gespeicherteLage is null)
        {
            // Cascades windows without a saved frame by 40 per open window, wrapping after eight:
            // with 3 open the window lands at 240,240; with 8 open it is back at 120,120.
            var versatz = 40 * (_open.Count % 8);
            gespeicherteLage = (120 + versatz, 120 + versatz, DefaultWidth, StandardHoehe);
        }
        var (x, y, width, height) = gespeicherteLage.Value;
        window.X = x;
        window.Y = y;
        window.Width = width;
        window.Height = height;
        // The on-top state is applied only once the native window exists, because the platform
        // view and its presenter are not available before that.
        window.Created += (_, _) => ApplyWindowChrome(window, gespeicherteLage.Value, page);
        // Die Titelleiste wird erst beim Oeffnen in Eigenschaften eingelesen.
        window.Created += (_, _) => MainThread.BeginInvokeOnMainThread(page.ApplyTitleBarColors);
        window.Destroying += (_, _) => OnWindowClosing(window);
        // The frame is saved on every resize and on losing focus, so position survives even if the
        // app ends without a clean close; SaveFrame ignores new notes without an id.
        window.SizeChanged += (_, _) => SaveFrame(page.CurrentNoteId, window);
        window.Deactivated += (_, _) => SaveFrame(page.CurrentNoteId, window);

        // WasNew is captured now because the page's note id may change after the first save.
        _open.Add(new OpenEntry(window, page, WasNew: note.Id == Guid.Empty));
        Application.Current?.OpenWindow(window);
    }

    /// <summary>
    /// Setzt das Vordergrund-Pinnen eines Fensters (Win32 HWND_TOPMOST).
    /// Merkt den Zustand je Notiz, damit ein spaeter neu geoeffnetes Fenster
    /// den zuletzt gewaehlten Stand uebernimmt.
    /// </summary>
    public async Task<bool> SetOnTopAsync(Window window, Guid noteId, bool onTop)
    {
        var gesetzt = await ApplyOnTopAsync(window, onTop);
        _log.Info("NoteWindows", $"Vordergrund {(onTop ? "an" : "aus")}: {(gesetzt ? "gesetzt" : "NICHT gesetzt")}");
        if (gesetzt)
            RememberOnTop(noteId, onTop);
        return gesetzt;
    }

    /// <summary>Liegt das Fenster einer Notiz standardmaessig im Vordergrund?
    /// Neue Notizen ja, gemerkte nach dem letzten bewusst gewaehlten Stand.</summary>
    public bool IsOnTop(Guid noteId) =>
        noteId == Guid.Empty || !ParseNotOnTop().Contains(noteId);

    private static Task<bool> ApplyOnTopAsync(Window window, bool onTop)
    {
        // Succeeds only when the native window is a WinUI window with an overlapped presenter
        // or a Mac Catalyst window whose NSWindow was found; otherwise it reports false and
        // nothing is stored.
#if WINDOWS
        if (window.Handler?.PlatformView is Microsoft.UI.Xaml.Window winWindow &&
            winWindow.AppWindow?.Presenter is OverlappedPresenter presenter)
        {
            presenter.IsAlwaysOnTop = onTop;
            return Task.FromResult(true);
        }
#elif MACCATALYST
        if (window.Handler?.PlatformView is UIKit.UIWindow macWindow)
            return drabeRa.Platforms.MacCatalyst.MacWindowInterop.SetFloatingAsync(macWindow, onTop);
#endif
        return Task.FromResult(false);
    }

    /// <summary>
    /// Vordergrund-Stand beim Oeffnen wiederherstellen. Ein frueh nach dem
    /// Anzeigen gesetzter Stand (wie bei Pin-Antippen) wird unter Windows
    /// verworfen — deshalb erst spaet, wenn das Fenster sicher sichtbar ist.
    /// </summary>
    private async Task ApplyInitialOnTopAsync(Window window, NoteEditPage page)
    {
        if (!page.IsOnTop)
            return;
        var gesetzt = await ApplyOnTopAsync(window, true);
        // Bei Fehlschlag spaeter auch dem Pin-Antippen den richtigen Toggle-Wert geben:
        // Checked=false signalisiert dem Toolbar-Button "wieder einschalten".
        if (!gesetzt)
        {
            _log.Info("NoteWindows", "Vordergrund beim Oeffnen NICHT gesetzt");
            page.ShowOnTopState(false);
        }
    }

    private void RememberOnTop(Guid noteId, bool onTop)
    {
        if (noteId == Guid.Empty) return;
        var ausnahmen = ParseNotOnTop();
        // Returns early when the stored state already matches, avoiding a needless write to
        // preferences.
        if (onTop == !ausnahmen.Contains(noteId)) return;
        if (onTop) ausnahmen.Remove(noteId);
        else ausnahmen.Add(noteId);
        while (ausnahmen.Count > 200) ausnahmen.RemoveAt(0); // alte Eintraege raus
        _settings.NoteWindowsNotOnTop = string.Join("\n", ausnahmen);
    }

    /// <summary>
    /// Unparseable lines are skipped, so a corrupted setting only loses those entries and the note
    /// falls back to on-top.
    /// </summary>
    private List<Guid> ParseNotOnTop() =>
        _settings.NoteWindowsNotOnTop
            .Split('\n', StringSplitOptions.RemoveEmptyEntries)
            .Select(line => Guid.TryParse(line, out var id) ? id : Guid.Empty)
            .Where(id => id != Guid.Empty)
            .ToList();

    private void OnNoteDeleted(Guid noteId)
    {
        var vorhanden = _open.FirstOrDefault(e => e.Page.CurrentNoteId == noteId);
        if (vorhanden is not null)
            Application.Current?.CloseWindow(vorhanden.Window);
    }

    /// <summary>
    /// Nach dem Erzeugen des Fensters den gemerkten Vordergrund-Stand anwenden.
    /// </summary>
    private void ApplyWindowChrome(Window window, (double X, double Y, double Width, double Height) frame, NoteEditPage page)
    {
#if MACCATALYST
        if (window.Handler?.PlatformView is UIKit.UIWindow macWindow)
            drabeRa.Platforms.MacCatalyst.MacWindowInterop.SetFrame(macWindow, frame.X, frame.Y, frame.Width, frame.Height);
#endif
        MainThread.BeginInvokeOnMainThread(async () =>
        {
            await ApplyInitialOnTopAsync(window, page);
        });
    }

    private void OnWindowClosing(Window window)
    {
        // Matches by reference because several entries can belong to notes without an id.
        var eintrag = _open.FirstOrDefault(e => ReferenceEquals(e.Window, window));
        if (eintrag is null) return;
        _open.Remove(eintrag);
        SaveFrame(eintrag.Page.CurrentNoteId, window);
        // Ungespeichert verworfene neue Notizen nehmen ihren Pin-Stand mit.
        if (eintrag.WasNew)
            RememberOnTop(eintrag.Page.CurrentNoteId, eintrag.Page.IsOnTop);
    }

    private void SaveFrame(Guid noteId, Window window)
    {
        if (noteId == Guid.Empty) return;
        var x = window.X;
        var y = window.Y;
        var width = window.Width;
        var height = window.Height;
        // Minimierte Windows-Fenster melden NaN — nichts Sinnvolles zu merken.
        if (double.IsNaN(x) || double.IsNaN(y) || double.IsNaN(width) || double.IsNaN(height)
            || width <= 0 || height <= 0)
            return;
        var frames = ParseFrames();
        frames[noteId] = (x, y, width, height);
        // Keeps at most 100 frames and removes from the front in dictionary enumeration order.
        while (frames.Count > 100)
            frames.Remove(frames.Keys.First()); // älteste Einträge verwerfen
        // Stored as one line per note, "id=x,y,w,h", with values rounded to whole numbers, e.g.
        // "…=120,160,394,489".
        _settings.NoteWindowFrames = string.Join("\n",
            frames.Select(kv =>
                $"{kv.Key}={kv.Value.X:F0},{kv.Value.Y:F0},{kv.Value.Width:F0},{kv.Value.Height:F0}"));
        _log.Info("NoteWindows", $"Fensterlage gemerkt: {noteId}");
    }

    private (double X, double Y, double Width, double Height)? TryGetSavedFrame(Guid noteId)
    {
        if (noteId == Guid.Empty) return null;
        return ParseFrames().TryGetValue(noteId, out var frame) ? frame : null;
    }

    private Dictionary<Guid, (double X, double Y, double Width, double Height)> ParseFrames()
    {
        var dict = new Dictionary<Guid, (double X, double Y, double Width, double Height)>();
        foreach (var zeile in _settings.NoteWindowFrames.Split('\n', StringSplitOptions.RemoveEmptyEntries))
        {
            // Lines without exactly one '=' or exactly four values are skipped instead of failing
            // the whole parse.
            var teile = zeile.Split('=', StringSplitOptions.None);
            if (teile.Length != 2 || !Guid.TryParse(teile[0], out var id)) continue;
            var werte = teile[1].Split(',', StringSplitOptions.None);
            if (werte.Length != 4) continue;
            // Parses with the current culture; a line whose values don't parse is dropped
            // entirely.
            if (double.TryParse(werte[0], out var x) && double.TryParse(werte[1], out var y)
                && double.TryParse(werte[2], out var w) && double.TryParse(werte[3], out var h))
                dict[id] = (x, y, w, h);
        }
        return dict;
    }

    private sealed record OpenEntry(Window Window, NoteEditPage Page, bool WasNew);
}
