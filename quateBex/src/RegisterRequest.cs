/*
 * Holds the fields a registration sends; every field starts as an empty string rather than null.
 */
namespace quateBex;

public class RegisterRequest
{
    public string Username { get; set; } = "";
    public string Password { get; set; } = "";
    public string DisplayName { get; set; } = "";
    public string RegistrationCode { get; set; } = "";
    public string Email { get; set; } = "";
}
