/*
 * Three plain data shapes: an invitation code with its group flag and UTC expiry, a success flag
 * with message, and a record of a user leaving a note.
 */
namespace quateBex;

public class InvitationDto
{
    public string Code { get; set; } = "";
    public bool IsGroupInvitation { get; set; }
    public DateTime ExpiresAtUtc { get; set; }
}

public class RedeemResultDto
{
    public bool Success { get; set; }
    public string Message { get; set; } = "";
}

public class CollaborationEndedDto
{
    public Guid NoteId { get; set; }
    public string NoteTitle { get; set; } = "";
    public string LeftUsername { get; set; } = "";
    public DateTime CreatedAtUtc { get; set; }
}
