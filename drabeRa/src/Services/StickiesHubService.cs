using quateBex;
using Microsoft.AspNetCore.SignalR.Client;

namespace drabeRa.Services;

/// <summary>
/// Client-Service: verbindet sich mit dem StickiesHub-SignalR-Endpunkt und kapselt
/// alle Hub-Aufrufe. Echtzeitereignisse (neue/geänderte Notizen, Löschungen) werden
/// als C#-Events weiter nach oben gemeldet.
/// </summary>
public class StickiesHubService
{
    private readonly SettingsService _settings;
    private readonly AppLogService _log;
    private HubConnection? _hub;
    private readonly SemaphoreSlim _connectLock = new(1, 1);
    private bool _shouldStayConnected;

    // Liveness-Wächter: gibt die automatische Wiederverbindung von SignalR auf,
    // bliebe die App ohne erneutes StartAsync() offline. Der Wächter versucht in
    // dem Fall periodisch ein frisches ConnectAsync() mit gespeichertem Token.
    private CancellationTokenSource? _watchdogCts;

    // Gesetzt, sobald der Server die Löschung des Kontos meldet ("AccountDeleted").
    // Danach wird die Verbindung beim Schliessen endgueltig abgebaut, statt dass
    // der Wächter mit dem nun ungueltigen Token weiter verbindet.
    private bool _accountDeleted;

    // Watchdog-Intervall in Sekunden.
    private const int WatchdogIntervalSeconds = 20;

    public StickiesHubService(SettingsService settings, AppLogService log)
    {
        _settings = settings;
        _log = log;
    }

    public HubConnectionStatus Status { get; private set; }
    public bool IsConnected => _hub?.State == HubConnectionState.Connected;

    // Ereignisse (werden auf den UI-Thread umgeleitet)
    public event Action<HubConnectionStatus>? StateChanged;
    public event Action<List<NoteDto>>? AllNotesReceived;
    public event Action<NoteDto>? NoteUpdated;
    public event Action<Guid>? NoteDeleted;
    public event Action<CollaborationEndedDto>? CollaborationEnded;
    public event Action<string>? ServerError;
    // Der Server hat das Konto gelöscht. Nachricht ist direkt anzeigbar.
    public event Action<string>? AccountDeleted;
    // Der gespeicherte Token ist abgelaufen; der Wächter hat aufgegeben.
    public event Action<string>? SessionExpired;

    // ------------------------------------------------------------
    // Verbindung
    // ------------------------------------------------------------

    public async Task ConnectAsync(string token)
    {
        await _connectLock.WaitAsync();
        try
        {
            // The previous hub is disposed first so its handlers cannot keep raising events next
            // to the new connection.
            if (_hub is not null) await _hub.DisposeAsync();

            var url = _settings.ServerUrl.TrimEnd('/') + "/stickieshub";
            _hub = new HubConnectionBuilder()
                .WithUrl(url, opt => { opt.AccessTokenProvider = () => Task.FromResult<string?>(token); })
                .WithAutomaticReconnect()
                .Build();

            _hub.On<List<NoteDto>>("AllNotes", notes =>
                MainThread.BeginInvokeOnMainThread(() => AllNotesReceived?.Invoke(notes)));
            _hub.On<NoteDto>("NoteUpdated", note =>
                MainThread.BeginInvokeOnMainThread(() => NoteUpdated?.Invoke(note)));
            _hub.On<Guid>("NoteDeleted", noteId =>
                MainThread.BeginInvokeOnMainThread(() => NoteDeleted?.Invoke(noteId)));
            _hub.On<CollaborationEndedDto>("CollaborationEnded", payload =>
                MainThread.BeginInvokeOnMainThread(() => CollaborationEnded?.Invoke(payload)));
            _hub.On<string>("Error", msg =>
                MainThread.BeginInvokeOnMainThread(() => ServerError?.Invoke(msg)));
            // This handler runs off the UI thread and sets the flag before dispatching, so the
            // Closed handler that follows already sees it.
            _hub.On<string>("AccountDeleted", msg =>
            {
                // Sofort setzen, damit das folgende Schliessen der Verbindung
                // keinen weiteren Verbindungsversuch mit dem ungueltigen Token ausloest.
                _accountDeleted = true;
                MainThread.BeginInvokeOnMainThread(() => AccountDeleted?.Invoke(msg));
            });

            _hub.Reconnecting += _ => { SetStatus(HubConnectionStatus.Reconnecting); return Task.CompletedTask; };
            _hub.Reconnected += async _ =>
            {
                SetStatus(HubConnectionStatus.Connected);
                // After an automatic reconnect the server does not send the notes again by itself,
                // so they are requested here.
                await TryRefreshAfterReconnectAsync();
            };
            // AutomaticReconnect gibt nach wenigen Versuchen auf; danach greift
            // der Wächter, solange die Verbindung gehalten werden soll.
            _hub.Closed += async _ =>
            {
                SetStatus(HubConnectionStatus.Disconnected);
                // Only a deleted account tears everything down here; any other close leaves the
                // watchdog to reconnect on a later tick.
                if (_accountDeleted)
                {
                    // Konto ist serverseitig geloescht: Verbindung und Wächter
                    // endgueltig beenden.
                    await DisconnectAsync();
                }
            };

            // Reset for every new connection, because the flag may still be set from a previous
            // account on this service.
            _accountDeleted = false;
            _shouldStayConnected = true;
            // StartWatchdog returns early if a loop already exists, so repeated calls from the
            // watchdog itself start no second loop.
            StartWatchdog();

            SetStatus(HubConnectionStatus.Connecting);
            try
            {
                // StartAsync does not retry on its own; a failure is rethrown to the caller, and
                // the watchdog retries on its next tick.
                await _hub.StartAsync();
                // Erst nach dem Verbindungsaufbau die Notizen anfordern.
                await _hub.InvokeAsync("RefreshNotes");
                // Connected is only reported once the notes request has been sent, so a failed
                // refresh leaves the status at Disconnected.
                SetStatus(HubConnectionStatus.Connected);
                _log.Info("HubService", "Verbunden");
            }
            catch (Exception ex)
            {
                // A failed refresh leaves the hub started: it is stopped, so the status holds and
                // the watchdog connects again.
                if (IsConnected) await _hub.StopAsync();
                SetStatus(HubConnectionStatus.Disconnected);
                _log.Error("HubService", $"Verbindungsfehler: {ex.Message}");
                throw;
            }
        }
        finally { _connectLock.Release(); }
    }

    public async Task DisconnectAsync()
    {
        await _connectLock.WaitAsync();
        try
        {
            // Beim expliziten Abmelden darf keine Wiederverbindung mehr ausgelöst werden.
            // Under the lock, so a running ConnectAsync cannot switch them on again afterwards,
            // and two calls do not stop the same watchdog.
            _shouldStayConnected = false;
            StopWatchdog();
            if (_hub is not null)
            {
                // The hub is stopped before it is disposed and then cleared, so IsConnected
                // becomes false and every hub call afterwards fails in EnsureConnected.
                await _hub.StopAsync();
                await _hub.DisposeAsync();
                _hub = null;
            }
            SetStatus(HubConnectionStatus.Disconnected);
        }
        finally { _connectLock.Release(); }
    }

    // ------------------------------------------------------------
    // Hub-Aufrufe
    // ------------------------------------------------------------

    public async Task<NoteDto> SaveNoteAsync(NoteDto note)
    {
        EnsureConnected();
        return await _hub!.InvokeAsync<NoteDto>("SaveNote", note);
    }

    public async Task DeleteNoteAsync(Guid noteId)
    {
        EnsureConnected();
        await _hub!.InvokeAsync("DeleteNote", noteId);
    }

    public async Task<bool> LeaveCollaborationAsync(Guid noteId)
    {
        EnsureConnected();
        return await _hub!.InvokeAsync<bool>("LeaveCollaboration", noteId);
    }

    public async Task RefreshNotesAsync()
    {
        EnsureConnected();
        await _hub!.InvokeAsync("RefreshNotes");
    }

    /// Setzt die Flags "Angeheftet" und "Archiviert" einer Notiz.
    public async Task<NoteDto> SetNoteUserFlagsAsync(Guid noteId, bool isPinned, bool isArchived)
    {
        EnsureConnected();
        return await _hub!.InvokeAsync<NoteDto>("SetNoteUserFlags", noteId, isPinned, isArchived);
    }

    public async Task<List<NoteDto>> GetDeletedNotesAsync()
    {
        EnsureConnected();
        return await _hub!.InvokeAsync<List<NoteDto>>("GetDeletedNotes");
    }

    public async Task<bool> RestoreNoteAsync(Guid noteId)
    {
        EnsureConnected();
        return await _hub!.InvokeAsync<bool>("RestoreNote", noteId);
    }

    public async Task<bool> PurgeNoteAsync(Guid noteId)
    {
        EnsureConnected();
        return await _hub!.InvokeAsync<bool>("PurgeNote", noteId);
    }

    /// Meldet einen App-Fehler an den Server.
    public async Task ReportErrorAsync(ErrorReportDto report)
    {
        EnsureConnected();
        await _hub!.InvokeAsync("ReportError", report);
    }

    public async Task<List<string>> GetKnownUsersAsync()
    {
        EnsureConnected();
        return await _hub!.InvokeAsync<List<string>>("GetKnownUsers");
    }

    public async Task<string> GetMyEmailAsync()
    {
        EnsureConnected();
        return await _hub!.InvokeAsync<string>("GetMyEmail");
    }

    public async Task<RedeemResultDto> SetMyEmailAsync(string email)
    {
        EnsureConnected();
        return await _hub!.InvokeAsync<RedeemResultDto>("SetMyEmail", email);
    }

    public async Task<ShareTargetsDto> GetShareTargetsAsync()
    {
        EnsureConnected();
        return await _hub!.InvokeAsync<ShareTargetsDto>("GetShareTargets");
    }

    public async Task<List<GroupDto>> GetMyGroupsAsync()
    {
        EnsureConnected();
        return await _hub!.InvokeAsync<List<GroupDto>>("GetMyGroups");
    }

    public async Task<GroupDto> CreateGroupAsync(string name)
    {
        EnsureConnected();
        return await _hub!.InvokeAsync<GroupDto>("CreateGroup", name);
    }

    public async Task<bool> RenameGroupAsync(Guid groupId, string newName)
    {
        EnsureConnected();
        return await _hub!.InvokeAsync<bool>("RenameGroup", groupId, newName);
    }

    public async Task<bool> LeaveGroupAsync(Guid groupId)
    {
        EnsureConnected();
        return await _hub!.InvokeAsync<bool>("LeaveGroup", groupId);
    }

    public async Task<bool> DeleteGroupAsync(Guid groupId)
    {
        EnsureConnected();
        return await _hub!.InvokeAsync<bool>("DeleteGroup", groupId);
    }

    public async Task<bool> RemoveGroupMemberAsync(Guid groupId, string member)
    {
        EnsureConnected();
        return await _hub!.InvokeAsync<bool>("RemoveGroupMember", groupId, member);
    }

    public async Task<List<string>> GetMyContactsAsync()
    {
        EnsureConnected();
        return await _hub!.InvokeAsync<List<string>>("GetMyContacts");
    }

    public async Task<bool> RemoveContactAsync(string other)
    {
        EnsureConnected();
        return await _hub!.InvokeAsync<bool>("RemoveContact", other);
    }

    public async Task<InvitationDto> CreateGroupInvitationAsync(Guid groupId)
    {
        EnsureConnected();
        return await _hub!.InvokeAsync<InvitationDto>("CreateGroupInvitation", groupId);
    }

    public async Task<InvitationDto> CreateContactInvitationAsync()
    {
        EnsureConnected();
        return await _hub!.InvokeAsync<InvitationDto>("CreateContactInvitation");
    }

    public async Task<RedeemResultDto> RedeemInvitationAsync(string code)
    {
        EnsureConnected();
        return await _hub!.InvokeAsync<RedeemResultDto>("RedeemInvitation", code);
    }

    // ------------------------------------------------------------
    private void EnsureConnected()
    {
        // IsConnected is false while connecting or reconnecting too, so calls made then throw
        // instead of waiting for the connection.
        if (!IsConnected) throw new InvalidOperationException("Nicht mit Server verbunden");
    }

    private void SetStatus(HubConnectionStatus status)
    {
        Status = status;
        // Status is updated at once on the calling thread, while StateChanged runs later on the UI
        // thread; handlers may already see a newer Status.
        MainThread.BeginInvokeOnMainThread(() => StateChanged?.Invoke(status));
    }

    // ------------------------------------------------------------
    // Verbindungs-Wächter (siehe Kommentar am Feld _watchdogCts)
    // ------------------------------------------------------------

    private void StartWatchdog()
    {
        if (_watchdogCts is not null) return;
        var cts = new CancellationTokenSource();
        _watchdogCts = cts;
        // The loop runs on the thread pool and captures its own token, so a later
        // StopWatchdog/StartWatchdog pair cannot cancel a newer loop through a stale source.
        _ = Task.Run(() => WatchdogLoopAsync(cts.Token));
    }

    private void StopWatchdog()
    {
        // Cancel comes before Dispose so that a pending WaitForNextTickAsync ends with
        // OperationCanceledException.
        _watchdogCts?.Cancel();
        _watchdogCts?.Dispose();
        _watchdogCts = null;
    }

    private async Task WatchdogLoopAsync(CancellationToken ct)
    {
        using var timer = new PeriodicTimer(TimeSpan.FromSeconds(WatchdogIntervalSeconds));
        try
        {
            while (await timer.WaitForNextTickAsync(ct))
            {
                if (!_shouldStayConnected) continue;
                // Connecting and Reconnecting are skipped so the watchdog never builds a second
                // hub while SignalR or another ConnectAsync is still trying.
                if (IsConnected || Status is HubConnectionStatus.Connecting or HubConnectionStatus.Reconnecting) continue;
                var token = await _settings.GetTokenAsync();
                // With no stored token the tick is skipped rather than treated as expired, so the
                // watchdog waits for a token to appear.
                if (string.IsNullOrWhiteSpace(token)) continue;
                if (AuthService.IsTokenExpired(token))
                {
                    _log.Warning("HubService", "Wiederverbinden aufgegeben: Sitzung abgelaufen.");
                    // Setting the flag ends reconnect attempts but not the loop itself: it keeps
                    // ticking every 20 seconds and skips each tick until ConnectAsync sets the
                    // flag again.
                    _shouldStayConnected = false; // Watchdog beenden
                    MainThread.BeginInvokeOnMainThread(() =>
                        SessionExpired?.Invoke("Die Sitzung ist abgelaufen. Bitte melde dich neu an."));
                    continue;
                }
                try
                {
                    await ConnectAsync(token);
                    // The token is checked after ConnectAsync because DisconnectAsync may have
                    // stopped the watchdog while the connect waited for the lock; without this the
                    // hub would stay open after a logout.
                    if (ct.IsCancellationRequested) // während des Connects beendet/abgemeldet -> wieder abbauen
                    {
                        await DisconnectAsync();
                        continue;
                    }
                    _log.Info("HubService", "Verbindung vom Waechter zurueckgeholt");
                }
                catch (Exception ex)
                {
                    _log.Warning("HubService", $"Waechter: Verbindungsversuch fehlgeschlagen: {ex.Message}");
                    // nächster Tick versucht es erneut
                }
            }
        }
        catch (OperationCanceledException) { /* normal beim Stoppen */ }
        catch (ObjectDisposedException) { /* Timer nach Beenden entsorgt */ }
    }

    // Fordert nach einer automatischen Wiederverbindung die Notizen neu an.
    private async Task TryRefreshAfterReconnectAsync()
    {
        // Failures are only logged because this runs inside the Reconnected handler, where a
        // thrown exception would reach nobody.
        if (!IsConnected || _hub is null) return;
        try
        {
            await _hub.InvokeAsync("RefreshNotes");
            _log.Info("HubService", "Refresh nach Reconnect ausgefuehrt");
        }
        catch (Exception ex)
        {
            _log.Warning("HubService", $"Refresh nach Reconnect fehlgeschlagen: {ex.Message}");
        }
    }
}
