namespace quateBex;

/// <summary>
/// One sticky note. IsPinned and IsArchived are the caller's own flags; Coworkers (every user besides
/// the owner who sees the note) is filled by the server, Recipients is what the owner shared it with.
/// </summary>
public class NoteDto
{
    public Guid Id { get; set; }
    public string OwnerId { get; set; } = "";
    public string Title { get; set; } = "";
    public string Text { get; set; } = "";
    public string Color { get; set; } = "";
    public DateTime CreatedAt { get; set; }
    public DateTime UpdatedAt { get; set; }
    public bool IsPinned { get; set; }
    public bool IsArchived { get; set; }
    public DateTime? AlarmAtUtc { get; set; }
    public List<string> Coworkers { get; set; } = [];
    public List<RecipientDto> Recipients { get; set; } = [];
}
