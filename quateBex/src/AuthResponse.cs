namespace quateBex;

/// <summary>
/// Answer of every api/auth call; Error also carries hints to show on success.
/// </summary>
public class AuthResponse
{
    public bool Success { get; set; }
    public string? Error { get; set; }
    public string Token { get; set; } = "";
    public string Username { get; set; } = "";
    public string? DisplayName { get; set; }
    public bool NeedsActivation { get; set; }
}
