namespace quateBex;

/// <summary>
/// A group as its member sees it; Members includes the caller.
/// </summary>
public class GroupDto
{
    public Guid Id { get; set; }
    public string Name { get; set; } = "";
    public List<string> Members { get; set; } = [];
    public bool IsOwner { get; set; }
}
