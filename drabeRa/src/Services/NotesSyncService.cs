/*
 * Keeps an observable list of notes in step with hub events: a full list replaces the collection,
 * single updates replace or insert by Id, and deletions remove by Id. Each change is mirrored into
 * the alarm service through fire-and-forget tasks whose failures are only logged. Init must be
 * called to subscribe to the hub before any events reach the list, and Clear empties both the list
 * and the alarms for its notes.
 */
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Linq;
using System.Threading.Tasks;
using quateBex;

namespace drabeRa.Services;

public class NotesSyncService
{
    private StickiesHubService _hub;
    private AppLogService _log;
    private AlarmNotificationService _alarms;
    private AuthService _auth;

    // Neu geteilte Notizen werden erst nach dem ersten vollstaendigen
    // AllNotes-Abruf gemeldet, damit der Start niemanden alarmiert.
    private bool _hasReceivedInitialNotes;

    public NotesSyncService(StickiesHubService hub, AppLogService log, AlarmNotificationService alarms, AuthService auth)
    {
        _hub = hub;
        _log = log;
        _alarms = alarms;
        _auth = auth;
        Notes = [];
    }

    public NoteDto? CurrentNote { get; set; }

    public ObservableCollection<NoteDto> Notes { get; }

    /// <summary>Zuletzt geoeffnete Notiz.</summary>
    public NoteDto? LastOpenedNote { get; set; }

    public Guid? PendingNotificationNoteId { get; set; }

    /// <summary>
    /// Verdrahtet die Hub-Events (NoteUpdated/NoteDeleted/AllNotesReceived/
    /// CollaborationEnded) auf die lokale Notes-Collection.
    /// </summary>
    public NotesSyncService Init()
    {
        // Calling Init more than once subscribes the handlers again, so each event would then be
        // applied several times.
        _hub.AllNotesReceived += OnAllNotesReceived;
        _hub.NoteUpdated += OnNoteUpdated;
        _hub.NoteDeleted += OnNoteDeleted;
        _hub.CollaborationEnded += OnCollaborationEnded;
        return this;
    }

    private void OnAllNotesReceived(List<NoteDto> notes)
    {
        // The full list completely replaces the local contents, dropping notes the server no
        // longer returns; the flag set afterwards enables shared-note notifications for later
        // updates.
        Notes.Clear();
        foreach (var n in notes)
            Notes.Add(n);
        _hasReceivedInitialNotes = true;
        _log.Info("SyncService", $"{notes.Count} Notizen geladen");
        // Not awaited, so the event handler returns at once; SyncAlarmsAsync logs its own
        // failures.
        _ = SyncAlarmsAsync(notes);
    }

    private void OnNoteUpdated(NoteDto note)
    {
        // Matched by Id. An existing note is replaced at the same index so its position in the
        // list stays the same, while an unknown note is inserted at the top.
        var existing = Notes.FirstOrDefault(n => n.Id == note.Id);
        var wasNew = existing == null;
        if (existing != null)
        {
            var idx = Notes.IndexOf(existing);
            Notes[idx] = note;
        }
        else
        {
            Notes.Insert(0, note);
        }

        // Only notes not yet in the list can trigger the shared-note notification; a later edit to
        // an already known shared note does not.
        if (wasNew && ShouldNotifySharedNote(note))
            _ = NotifySharedNoteAsync(note);

        // Alarms are upserted for every update, whether the note is new or already known.
        _ = UpsertAlarmAsync(note);
    }

    private void OnNoteDeleted(Guid noteId)
    {
        var note = Notes.FirstOrDefault(n => n.Id == noteId);
        // An unknown Id leaves the list unchanged, but alarm removal is still requested.
        if (note != null)
            Notes.Remove(note);

        _ = RemoveAlarmAsync(noteId);
    }

    private void OnCollaborationEnded(CollaborationEndedDto payload)
    {
        _ = NotifyCollaborationEndedAsync(payload);
    }

    public Task<NoteDto> SaveNoteAsync(NoteDto note) => _hub.SaveNoteAsync(note);

    public Task DeleteNoteAsync(Guid noteId) => _hub.DeleteNoteAsync(noteId);

     public Task<NoteDto> SetNoteFlagsAsync(Guid noteId, bool isPinned, bool isArchived)
         => _hub.SetNoteUserFlagsAsync(noteId, isPinned, isArchived);

     public Task<List<NoteDto>> GetDeletedNotesAsync() => _hub.GetDeletedNotesAsync();
     public Task<bool> RestoreNoteAsync(Guid noteId) => _hub.RestoreNoteAsync(noteId);
     public Task<bool> PurgeNoteAsync(Guid noteId) => _hub.PurgeNoteAsync(noteId);

    public async Task RefreshAsync()
    {
        try
        {
            await _hub.RefreshNotesAsync();
        }
        catch (Exception ex)
        {
            _log.Warning("SyncService", "Refresh fehlgeschlagen: " + ex.Message);
        }
    }

    public void Clear()
    {
        // Ids are captured before the list is cleared because ClearAlarmsAsync needs them
        // afterwards. Resetting the flag stops the next full load from raising shared-note
        // notifications.
        var noteIds = Notes.Select(n => n.Id).ToList();
        Notes.Clear();
        _hasReceivedInitialNotes = false;
        _ = ClearAlarmsAsync(noteIds);
    }

    // Gemeldet wird eine neue Notiz eines anderen Besitzers, in der der
    // aktuelle Nutzer als Coworker eingetragen ist.
    private bool ShouldNotifySharedNote(NoteDto note)
    {
        // Example: after the first full load, user u receives a new note owned by v that lists 'U'
        // as a coworker. The owner differs and the coworker match ignores case, so u is notified.
        // Before the first load, with no current user, or when u owns the note, nothing is sent.
        if (!_hasReceivedInitialNotes)
            return false;
        var currentUser = _auth.CurrentUsername;
        if (string.IsNullOrWhiteSpace(currentUser))
            return false;
        if (string.Equals(note.OwnerId, currentUser, StringComparison.OrdinalIgnoreCase))
            return false;
        return note.Coworkers.Any(c => string.Equals(c, currentUser, StringComparison.OrdinalIgnoreCase));
    }

    private async Task NotifySharedNoteAsync(NoteDto note)
    {
        try
        {
            await _alarms.NotifySharedNoteAsync(note);
            _log.Info("SyncService", $"Share-Benachrichtigung gesendet: {note.Id}");
        }
        catch (Exception ex)
        {
            _log.Warning("SyncService", "Share-Benachrichtigung fehlgeschlagen: " + ex.Message);
        }
    }

    /// <summary>
    /// Each of these wrappers catches and logs every exception, so the fire-and-forget calls above
    /// never leave an unobserved faulted task.
    /// </summary>
    private async Task SyncAlarmsAsync(IEnumerable<NoteDto> notes)
    {
        try
        {
            await _alarms.SyncAsync(notes);
        }
        catch (Exception ex)
        {
            _log.Warning("SyncService", "Alarm-Sync fehlgeschlagen: " + ex.Message);
        }
    }

    private async Task UpsertAlarmAsync(NoteDto note)
    {
        try
        {
            await _alarms.UpsertAsync(note);
        }
        catch (Exception ex)
        {
            _log.Warning("SyncService", "Alarm konnte nicht geplant werden: " + ex.Message);
        }
    }

    private async Task RemoveAlarmAsync(Guid noteId)
    {
        try
        {
            await _alarms.RemoveAsync(noteId);
        }
        catch (Exception ex)
        {
            _log.Warning("SyncService", "Alarm konnte nicht entfernt werden: " + ex.Message);
        }
    }

    private async Task ClearAlarmsAsync(IEnumerable<Guid> noteIds)
    {
        try
        {
            await _alarms.ClearAsync(noteIds);
        }
        catch (Exception ex)
        {
            _log.Warning("SyncService", "Alarme konnten nicht bereinigt werden: " + ex.Message);
        }
    }

    private async Task NotifyCollaborationEndedAsync(CollaborationEndedDto payload)
    {
        try
        {
            await _alarms.NotifyCollaborationEndedAsync(payload);
            _log.Info("SyncService", $"Zusammenarbeit beendet: {payload.LeftUsername} -> {payload.NoteId}");
        }
        catch (Exception ex)
        {
            _log.Warning("SyncService", "Collaboration-End Notification fehlgeschlagen: " + ex.Message);
        }
    }
}
