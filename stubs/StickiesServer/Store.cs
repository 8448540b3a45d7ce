using Microsoft.AspNetCore.SignalR;
using quateBex;

namespace StickiesServer;

/// <summary>
/// The server's whole state, in memory. Hub and endpoints change it under <see cref="Lock"/>.
/// </summary>
public class Store
{
    public readonly object Lock = new();
    public readonly Dictionary<string, Account> Accounts = new(StringComparer.OrdinalIgnoreCase);
    public readonly Dictionary<Guid, StoredNote> Notes = [];
    public readonly Dictionary<Guid, Group> Groups = [];
    public readonly Dictionary<string, Invitation> Invitations = new(StringComparer.OrdinalIgnoreCase);
    public readonly Dictionary<string, (string User, HubCallerContext Context)> Connections = [];
    public readonly List<ErrorReportDto> ErrorReports = [];

    public bool AccountExists(string username)
    {
        lock (Lock) return Accounts.ContainsKey(username);
    }

    public Account? FindAccount(string username)
    {
        lock (Lock) return Accounts.GetValueOrDefault(username);
    }

    public bool AddAccount(Account account)
    {
        lock (Lock) return Accounts.TryAdd(account.Username, account);
    }

    /// <summary>
    /// Every user who sees the note: its owner, its person recipients and the members of its
    /// group recipients. A note in the trash is seen by nobody.
    /// </summary>
    public HashSet<string> Viewers(StoredNote note)
    {
        var viewers = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
        if (note.DeletedAtUtc is not null)
            return viewers;
        viewers.Add(note.OwnerId);
        foreach (var recipient in note.Recipients)
        {
            if (recipient.Art == "group")
            {
                if (Guid.TryParse(recipient.Kennung, out var groupId) && Groups.TryGetValue(groupId, out var group))
                    viewers.UnionWith(group.Members);
            }
            else if (Accounts.TryGetValue(recipient.Kennung, out var account))
            {
                viewers.Add(account.Username);
            }
        }
        return viewers;
    }

    /// <summary>The note as one user sees it: with that user's own flags and the coworkers.</summary>
    public NoteDto ToDto(StoredNote note, string user)
    {
        var flags = note.Flags.GetValueOrDefault(user);
        return new NoteDto
        {
            Id = note.Id,
            OwnerId = note.OwnerId,
            Title = note.Title,
            Text = note.Text,
            Color = note.Color,
            CreatedAt = note.CreatedAt,
            UpdatedAt = note.UpdatedAt,
            IsPinned = flags.Pinned,
            IsArchived = flags.Archived,
            AlarmAtUtc = note.AlarmAtUtc,
            Coworkers = Viewers(note).Where(v => !v.Equals(note.OwnerId, StringComparison.OrdinalIgnoreCase)).Order().ToList(),
            Recipients = note.Recipients.Select(r => new RecipientDto { Art = r.Art, Kennung = r.Kennung, Anzeige = r.Anzeige }).ToList()
        };
    }

    /// <summary>Every note the user sees, as an AllNotes push.</summary>
    public Push AllNotesFor(string user) =>
        new(user, "AllNotes", Notes.Values.Where(n => Viewers(n).Contains(user)).Select(n => ToDto(n, user)).ToList());

    /// <summary>
    /// Deletes an account with its own notes, groups, memberships and contacts; returns the pushes
    /// for the users who lose sight of notes and the account's open connections.
    /// </summary>
    public (List<Push> Pushes, List<HubCallerContext> Connections)? DeleteAccount(string username)
    {
        lock (Lock)
        {
            if (!Accounts.Remove(username, out var account))
                return null;
            var pushes = new List<Push>();
            foreach (var note in Notes.Values.Where(n => n.OwnerId.Equals(account.Username, StringComparison.OrdinalIgnoreCase)).ToList())
            {
                foreach (var viewer in Viewers(note).Where(v => v != account.Username))
                    pushes.Add(new Push(viewer, "NoteDeleted", note.Id));
                Notes.Remove(note.Id);
            }
            var affected = new HashSet<string>();
            foreach (var group in Groups.Values.Where(g => g.Members.Contains(account.Username)).ToList())
            {
                affected.UnionWith(group.Members);
                if (group.Owner == account.Username)
                    Groups.Remove(group.Id);
                else
                    group.Members.Remove(account.Username);
            }
            foreach (var other in Accounts.Values)
                other.Contacts.Remove(account.Username);
            affected.Remove(account.Username);
            pushes.AddRange(affected.Where(Accounts.ContainsKey).Select(AllNotesFor));
            var connections = Connections.Values.Where(c => c.User == account.Username).Select(c => c.Context).ToList();
            return (pushes, connections);
        }
    }
}

public record Push(string User, string Method, object Argument);

public class Account(string username, byte[] passwordHash, string displayName, string email)
{
    public string Username { get; } = username;
    public byte[] PasswordHash { get; set; } = passwordHash;
    public string DisplayName { get; } = displayName;
    public string Email { get; set; } = email;
    public bool Active { get; set; }
    public (string Code, DateTime ExpiresUtc)? ActivationCode { get; set; }
    public (string Code, DateTime ExpiresUtc)? ResetCode { get; set; }
    public HashSet<string> Contacts { get; } = new(StringComparer.OrdinalIgnoreCase);
}

public class StoredNote
{
    public Guid Id { get; init; }
    public string OwnerId { get; init; } = "";
    public string Title { get; set; } = "";
    public string Text { get; set; } = "";
    public string Color { get; set; } = "";
    public DateTime CreatedAt { get; init; }
    public DateTime UpdatedAt { get; set; }
    public DateTime? AlarmAtUtc { get; set; }
    public List<RecipientDto> Recipients { get; set; } = [];
    public DateTime? DeletedAtUtc { get; set; }
    /// <summary>Each user's own pin and archive flags.</summary>
    public Dictionary<string, (bool Pinned, bool Archived)> Flags { get; } = new(StringComparer.OrdinalIgnoreCase);
}

public class Group
{
    public Guid Id { get; init; }
    public string Name { get; set; } = "";
    public string Owner { get; init; } = "";
    /// <summary>Every member, the owner included.</summary>
    public List<string> Members { get; } = [];
}

public class Invitation
{
    public string Code { get; init; } = "";
    public string Creator { get; init; } = "";
    public Guid? GroupId { get; init; }
    public DateTime ExpiresAtUtc { get; init; }
    public bool Used { get; set; }
}
