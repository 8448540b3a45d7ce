/*
 * Pairs a user name with a code, both starting as empty strings.
 */
namespace quateBex;

public class ConfirmRequest
{
    public string Username { get; set; } = "";
    public string Code { get; set; } = "";
}
