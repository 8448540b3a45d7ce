namespace quateBex;

/// <summary>
/// Body for setting a new password with the e-mailed code.
/// </summary>
public class PasswordResetRequest
{
    public string Username { get; set; } = "";
    public string Code { get; set; } = "";
    public string NewPassword { get; set; } = "";
}
