/*
 * Holds only a user name, which starts as an empty string.
 */
namespace quateBex;

public class ResendRequest
{
    public string Username { get; set; } = "";
}
