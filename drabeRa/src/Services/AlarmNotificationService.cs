using Plugin.LocalNotification;
using quateBex;

namespace drabeRa.Services;

/// <summary>
/// Plant die Alarme der Notizen als lokale Benachrichtigungen und zeigt die
/// Hinweise zu geteilten Notizen. Jede Benachrichtigung traegt die Notiz-ID in
/// ReturningData, damit ein Antippen ueber App.OnNotificationActionTapped die Notiz oeffnet.
/// </summary>
public class AlarmNotificationService
{
    private readonly AppLogService _log;
    // Alarm ids are derived from the note id and are never negative; immediate notices count down
    // from -1, so the two never collide.
    private readonly HashSet<int> _scheduled = [];
    private int _lastNoticeId;

    public AlarmNotificationService(AppLogService log)
    {
        _log = log;
    }

    /// <summary>Ersetzt alle geplanten Alarme durch die der uebergebenen Notizen.</summary>
    public async Task SyncAsync(IEnumerable<NoteDto> notes)
    {
        CancelScheduled(_scheduled.ToList());
        foreach (var note in notes)
            await ScheduleAsync(note);
    }

    public async Task UpsertAsync(NoteDto note)
    {
        CancelScheduled([AlarmId(note.Id)]);
        await ScheduleAsync(note);
    }

    public Task RemoveAsync(Guid noteId)
    {
        CancelScheduled([AlarmId(noteId)]);
        return Task.CompletedTask;
    }

    public Task ClearAsync(IEnumerable<Guid> noteIds)
    {
        CancelScheduled(noteIds.Select(AlarmId).ToList());
        return Task.CompletedTask;
    }

    public Task NotifySharedNoteAsync(NoteDto note) =>
        ShowNowAsync(note.Id, "Neue geteilte Notiz",
            $"{note.OwnerId} teilt „{TitleOf(note.Title)}\" mit dir.");

    public Task NotifyCollaborationEndedAsync(CollaborationEndedDto payload) =>
        ShowNowAsync(payload.NoteId, "Zusammenarbeit beendet",
            $"{payload.LeftUsername} hat „{TitleOf(payload.NoteTitle)}\" verlassen.");

    private async Task ScheduleAsync(NoteDto note)
    {
        // Only alarms that still lie ahead are planned; a past alarm stays silent.
        if (note.AlarmAtUtc is not { } alarm) return;
        var alarmUtc = DateTime.SpecifyKind(alarm, DateTimeKind.Utc);
        if (alarmUtc <= DateTime.UtcNow) return;

        var id = AlarmId(note.Id);
        await LocalNotificationCenter.Current.Show(new NotificationRequest
        {
            NotificationId = id,
            Title = "Alarm: " + TitleOf(note.Title),
            Description = Preview(note.Text),
            ReturningData = note.Id.ToString(),
            Schedule = new NotificationRequestSchedule { NotifyTime = alarmUtc.ToLocalTime() }
        });
        _scheduled.Add(id);
        _log.Info("Alarm", $"Alarm geplant: {note.Id} um {alarmUtc.ToLocalTime():dd.MM.yyyy HH:mm}");
    }

    private Task ShowNowAsync(Guid noteId, string title, string description) =>
        LocalNotificationCenter.Current.Show(new NotificationRequest
        {
            NotificationId = Interlocked.Decrement(ref _lastNoticeId),
            Title = title,
            Description = description,
            ReturningData = noteId.ToString()
        });

    private void CancelScheduled(List<int> ids)
    {
        if (ids.Count == 0) return;
        LocalNotificationCenter.Current.Cancel(ids.ToArray());
        _scheduled.ExceptWith(ids);
    }

    private static int AlarmId(Guid noteId) => noteId.GetHashCode() & int.MaxValue;

    private static string TitleOf(string title) => string.IsNullOrWhiteSpace(title) ? "(Ohne Titel)" : title;

    private static string Preview(string text) =>
        text.Length > 100 ? text[..100] + "…" : text;
}
