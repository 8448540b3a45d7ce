using System.Security.Cryptography;
using Microsoft.AspNetCore.SignalR;
using quateBex;

namespace StickiesServer;

/// <summary>
/// The hub the app's StickiesHubService calls. Every method works on the Store under its lock and
/// then sends the pushes it collected: AllNotes, NoteUpdated (each user with its own flags),
/// NoteDeleted, CollaborationEnded and Error.
/// </summary>
public class StickiesHub(Store store) : Hub
{
    private static readonly TimeSpan TrashKeep = TimeSpan.FromDays(30);
    private static readonly TimeSpan InvitationLifetime = TimeSpan.FromDays(7);

    private string Caller => Context.UserIdentifier!;

    public override Task OnConnectedAsync()
    {
        lock (store.Lock) store.Connections[Context.ConnectionId] = (Caller, Context);
        return base.OnConnectedAsync();
    }

    public override Task OnDisconnectedAsync(Exception? exception)
    {
        lock (store.Lock) store.Connections.Remove(Context.ConnectionId);
        return base.OnDisconnectedAsync(exception);
    }

    public static async Task PushAsync(IHubClients<IClientProxy> clients, IEnumerable<Push> pushes)
    {
        foreach (var push in pushes)
            await clients.User(push.User).SendAsync(push.Method, push.Argument);
    }

    private Task PushAsync(IEnumerable<Push> pushes) => PushAsync(Clients, pushes);

    // ------------------------------------------------------------ Notizen

    public Task RefreshNotes()
    {
        Push push;
        lock (store.Lock) push = store.AllNotesFor(Caller);
        return PushAsync([push]);
    }

    public async Task<NoteDto> SaveNote(NoteDto dto)
    {
        NoteDto result;
        var pushes = new List<Push>();
        lock (store.Lock)
        {
            var now = DateTime.UtcNow;
            StoredNote note;
            HashSet<string> before;
            if (dto.Id == Guid.Empty)
            {
                note = new StoredNote { Id = Guid.NewGuid(), OwnerId = Caller, CreatedAt = now, Recipients = dto.Recipients };
                note.Flags[Caller] = (dto.IsPinned, dto.IsArchived);
                store.Notes[note.Id] = note;
                before = [];
            }
            else
            {
                note = SeenNote(dto.Id) ?? throw new HubException("Diese Notiz darfst du nicht bearbeiten.");
                before = store.Viewers(note);
                if (note.OwnerId == Caller)
                    note.Recipients = dto.Recipients;
            }
            note.Title = dto.Title;
            note.Text = dto.Text;
            note.Color = dto.Color;
            note.AlarmAtUtc = dto.AlarmAtUtc;
            note.UpdatedAt = now;
            var after = store.Viewers(note);
            pushes.AddRange(Updated(note, after));
            pushes.AddRange(before.Except(after).Select(user => new Push(user, "NoteDeleted", note.Id)));
            result = store.ToDto(note, Caller);
        }
        await PushAsync(pushes);
        return result;
    }

    public async Task DeleteNote(Guid noteId)
    {
        var pushes = new List<Push>();
        lock (store.Lock)
        {
            var note = SeenNote(noteId);
            if (note is null || note.OwnerId != Caller)
            {
                pushes.Add(new Push(Caller, "Error", "Nur der Eigentümer kann diese Notiz löschen."));
            }
            else
            {
                pushes.AddRange(store.Viewers(note).Select(user => new Push(user, "NoteDeleted", noteId)));
                note.DeletedAtUtc = DateTime.UtcNow;
            }
        }
        await PushAsync(pushes);
    }

    public List<NoteDto> GetDeletedNotes()
    {
        lock (store.Lock)
        {
            var since = DateTime.UtcNow - TrashKeep;
            return store.Notes.Values
                .Where(n => n.OwnerId == Caller && n.DeletedAtUtc > since)
                .Select(n => store.ToDto(n, Caller))
                .ToList();
        }
    }

    public async Task<bool> RestoreNote(Guid noteId)
    {
        var pushes = new List<Push>();
        lock (store.Lock)
        {
            if (!store.Notes.TryGetValue(noteId, out var note) || note.OwnerId != Caller || note.DeletedAtUtc is null)
                return false;
            note.DeletedAtUtc = null;
            pushes.AddRange(Updated(note, store.Viewers(note)));
        }
        await PushAsync(pushes);
        return true;
    }

    public bool PurgeNote(Guid noteId)
    {
        lock (store.Lock)
        {
            if (!store.Notes.TryGetValue(noteId, out var note) || note.OwnerId != Caller || note.DeletedAtUtc is null)
                return false;
            return store.Notes.Remove(noteId);
        }
    }

    public async Task<bool> LeaveCollaboration(Guid noteId)
    {
        var pushes = new List<Push>();
        lock (store.Lock)
        {
            var note = SeenNote(noteId);
            if (note is null || note.Recipients.RemoveAll(r => r.Art != "group" && r.Kennung.Equals(Caller, StringComparison.OrdinalIgnoreCase)) == 0)
                return false;
            note.Flags.Remove(Caller);
            var viewers = store.Viewers(note);
            pushes.AddRange(Updated(note, viewers));
            if (!viewers.Contains(Caller))
                pushes.Add(new Push(Caller, "NoteDeleted", noteId));
            pushes.Add(new Push(note.OwnerId, "CollaborationEnded", new CollaborationEndedDto
            {
                NoteId = noteId, NoteTitle = note.Title, LeftUsername = Caller, CreatedAtUtc = DateTime.UtcNow
            }));
        }
        await PushAsync(pushes);
        return true;
    }

    public async Task<NoteDto> SetNoteUserFlags(Guid noteId, bool isPinned, bool isArchived)
    {
        NoteDto result;
        lock (store.Lock)
        {
            var note = SeenNote(noteId) ?? throw new HubException("Diese Notiz gibt es nicht.");
            note.Flags[Caller] = (isPinned, isArchived);
            result = store.ToDto(note, Caller);
        }
        await PushAsync([new Push(Caller, "NoteUpdated", result)]);
        return result;
    }

    public void ReportError(ErrorReportDto report)
    {
        lock (store.Lock) store.ErrorReports.Add(report);
        Console.WriteLine($"[Fehlerbericht von {Caller}] {report.ErrorType}: {report.Message} ({report.AppVersion}, {report.Platform}, {report.OccurredAtUtc:u})");
    }

    // ------------------------------------------------------------ Konto

    public string GetMyEmail()
    {
        lock (store.Lock) return store.Accounts[Caller].Email;
    }

    public RedeemResultDto SetMyEmail(string email)
    {
        if (!email.Contains('@'))
            return new RedeemResultDto { Message = "Das ist keine gültige E-Mail-Adresse." };
        lock (store.Lock) store.Accounts[Caller].Email = email.Trim();
        return new RedeemResultDto { Success = true, Message = "E-Mail-Adresse gespeichert." };
    }

    public ShareTargetsDto GetShareTargets()
    {
        lock (store.Lock)
        {
            var targets = store.Accounts[Caller].Contacts
                .Where(store.Accounts.ContainsKey)
                .Select(c => new RecipientDto { Art = "person", Kennung = store.Accounts[c].Username, Anzeige = store.Accounts[c].DisplayName })
                .Concat(MyGroups().Select(g => new RecipientDto { Art = "group", Kennung = g.Id.ToString(), Anzeige = g.Name }))
                .ToList();
            return new ShareTargetsDto { Targets = targets };
        }
    }

    // ------------------------------------------------------------ Gruppen

    public List<GroupDto> GetMyGroups()
    {
        lock (store.Lock) return MyGroups().Select(ToDto).ToList();
    }

    public GroupDto? CreateGroup(string name)
    {
        if (string.IsNullOrWhiteSpace(name))
            return null;
        lock (store.Lock)
        {
            var group = new Group { Id = Guid.NewGuid(), Name = name.Trim(), Owner = Caller };
            group.Members.Add(Caller);
            store.Groups[group.Id] = group;
            return ToDto(group);
        }
    }

    public bool RenameGroup(Guid groupId, string newName)
    {
        lock (store.Lock)
        {
            if (OwnGroup(groupId) is not { } group || string.IsNullOrWhiteSpace(newName))
                return false;
            group.Name = newName.Trim();
            return true;
        }
    }

    public Task<bool> DeleteGroup(Guid groupId) =>
        ChangeGroupAsync(groupId, group => group.Owner == Caller, group => store.Groups.Remove(group.Id));

    public Task<bool> RemoveGroupMember(Guid groupId, string member) =>
        ChangeGroupAsync(groupId, group => group.Owner == Caller && member != group.Owner && group.Members.Contains(member),
            group => group.Members.Remove(member));

    public Task<bool> LeaveGroup(Guid groupId) =>
        ChangeGroupAsync(groupId, group => group.Owner != Caller && group.Members.Contains(Caller),
            group => group.Members.Remove(Caller));

    /// <summary>
    /// Changes a group when allowed; everyone who was or is a member gets a fresh AllNotes, since
    /// they may have gained or lost sight of notes shared with the group.
    /// </summary>
    private async Task<bool> ChangeGroupAsync(Guid groupId, Func<Group, bool> allowed, Action<Group> change)
    {
        List<Push> pushes;
        lock (store.Lock)
        {
            if (!store.Groups.TryGetValue(groupId, out var group) || !allowed(group))
                return false;
            var affected = group.Members.ToList();
            change(group);
            pushes = affected.Select(store.AllNotesFor).ToList();
        }
        await PushAsync(pushes);
        return true;
    }

    // ------------------------------------------------------------ Kontakte und Einladungen

    public List<string> GetMyContacts()
    {
        lock (store.Lock) return store.Accounts[Caller].Contacts.Order().ToList();
    }

    public bool RemoveContact(string other)
    {
        lock (store.Lock)
        {
            if (!store.Accounts[Caller].Contacts.Remove(other))
                return false;
            if (store.Accounts.TryGetValue(other, out var account))
                account.Contacts.Remove(Caller);
            return true;
        }
    }

    public InvitationDto? CreateGroupInvitation(Guid groupId)
    {
        lock (store.Lock)
            return OwnGroup(groupId) is null ? null : NewInvitation(groupId);
    }

    public InvitationDto CreateContactInvitation()
    {
        lock (store.Lock) return NewInvitation(null);
    }

    public async Task<RedeemResultDto> RedeemInvitation(string code)
    {
        Push? push = null;
        string message;
        lock (store.Lock)
        {
            var invitation = store.Invitations.GetValueOrDefault(code.Trim());
            Group? group = null;
            if (invitation is null || (invitation.GroupId is { } id && !store.Groups.TryGetValue(id, out group)))
                return Refused("Diesen Code kennen wir nicht.");
            if (invitation.Used)
                return Refused("Dieser Code wurde schon eingelöst.");
            if (invitation.ExpiresAtUtc < DateTime.UtcNow)
                return Refused("Dieser Code ist abgelaufen.");
            if (invitation.Creator == Caller)
                return Refused("Das ist deine eigene Einladung.");
            invitation.Used = true;
            if (group is not null)
            {
                if (!group.Members.Contains(Caller))
                    group.Members.Add(Caller);
                push = store.AllNotesFor(Caller);
                message = $"Du bist jetzt in der Gruppe „{group.Name}\".";
            }
            else
            {
                store.Accounts[Caller].Contacts.Add(invitation.Creator);
                if (store.Accounts.TryGetValue(invitation.Creator, out var creator))
                    creator.Contacts.Add(Caller);
                message = $"Du und {invitation.Creator} seid jetzt verbunden.";
            }
        }
        if (push is not null)
            await PushAsync([push]);
        return new RedeemResultDto { Success = true, Message = message };
    }

    // ------------------------------------------------------------ (unter store.Lock)

    private StoredNote? SeenNote(Guid noteId) =>
        store.Notes.TryGetValue(noteId, out var note) && store.Viewers(note).Contains(Caller) ? note : null;

    /// <summary>NoteUpdated for each of these users, with their own flags.</summary>
    private IEnumerable<Push> Updated(StoredNote note, IEnumerable<string> users) =>
        users.Select(user => new Push(user, "NoteUpdated", store.ToDto(note, user)));

    private IEnumerable<Group> MyGroups() => store.Groups.Values.Where(g => g.Members.Contains(Caller));

    private Group? OwnGroup(Guid groupId) =>
        store.Groups.TryGetValue(groupId, out var group) && group.Owner == Caller ? group : null;

    private GroupDto ToDto(Group group) =>
        new() { Id = group.Id, Name = group.Name, Members = group.Members.ToList(), IsOwner = group.Owner == Caller };

    private InvitationDto NewInvitation(Guid? groupId)
    {
        const string alphabet = "ABCDEFGHJKLMNPQRSTUVWXYZ23456789";
        var code = RandomNumberGenerator.GetString(alphabet, 8);
        var invitation = new Invitation { Code = code, Creator = Caller, GroupId = groupId, ExpiresAtUtc = DateTime.UtcNow + InvitationLifetime };
        store.Invitations[code] = invitation;
        return new InvitationDto { Code = code, IsGroupInvitation = groupId is not null, ExpiresAtUtc = invitation.ExpiresAtUtc };
    }

    private static RedeemResultDto Refused(string message) => new() { Success = false, Message = message };
}
