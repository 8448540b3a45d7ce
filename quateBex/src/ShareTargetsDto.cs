namespace quateBex;

/// <summary>
/// Whom the caller can share with: contacts (Art "person", Kennung = user name) and groups
/// (Art "group", Kennung = group id).
/// </summary>
public class ShareTargetsDto
{
    public List<RecipientDto> Targets { get; set; } = [];
}
