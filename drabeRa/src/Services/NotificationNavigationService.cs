using quateBex;
using drabeRa.Pages;
using Microsoft.Maui.ApplicationModel;
using Microsoft.Maui.Controls;

namespace drabeRa.Services;

/// <summary>
/// Hält die Notiz zum angetippten Alarm fest, bis sie offen ist. Ohne eingeloggte
/// Session (Kaltstart) wird die Anmeldung über den normalen Navigationsweg
/// vorgeschoben — nach dem Login öffnen alle Startpfade diese Notiz.
/// </summary>
public class NotificationNavigationService
{
    private readonly NotesSyncService _sync;
    private readonly AuthService _auth;
    private readonly AppLogService _log;
    private readonly NoteWindowService _noteWindows;

    public NotificationNavigationService(
        NotesSyncService sync,
        AuthService auth,
        AppLogService log,
        NoteWindowService noteWindows)
    {
        _sync = sync;
        _auth = auth;
        _log = log;
        _noteWindows = noteWindows;
    }

    /// <summary>
    /// Öffnet die vorgemerkte Notiz, sobald die Session steht. Gibt true zurück,
    /// wenn etwas geöffnet wurde.
    /// </summary>
    public async Task<bool> TryOpenPendingNoteAsync()
    {
        var pendingId = _sync.PendingNotificationNoteId;
        // Leaves the pending id in place when not logged in, so a later call after login can still
        // open the note.
        if (pendingId is null) return false;
        if (!_auth.IsLoggedIn) return false;

        var notiz = _sync.Notes.FirstOrDefault(n => n.Id == pendingId.Value);
        if (notiz is null)
        {
            // Seite lesend neu laden: die eben erst angelegte Notiz kann bereits
            // in der Liste stehen, die Startliste aber noch leer sein.
            await _sync.RefreshAsync();
            notiz = _sync.Notes.FirstOrDefault(n => n.Id == pendingId.Value);
        }
        if (notiz is null) return false;

        // The pending id is cleared only once the note has been found, so it is opened just once.
        _sync.PendingNotificationNoteId = null;
        _sync.CurrentNote = notiz;
        _sync.LastOpenedNote = notiz;
        await MainThread.InvokeOnMainThreadAsync(async () =>
        {
            if (NoteWindowService.IsSupported)
            {
                _noteWindows.OpenNote(notiz);
                return;
            }

            // Goes to the list root first so that the edit page is pushed on top of it rather than
            // onto whatever page is current.
            await Shell.Current.GoToAsync("//NotesListPage");
            await Shell.Current.GoToAsync(nameof(NoteEditPage));
        });
        _log.Info("NotificationNav", $"Notiz aus Alarm geöffnet: {notiz.Id}");
        return true;
    }
}
