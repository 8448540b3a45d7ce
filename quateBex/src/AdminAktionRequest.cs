/*
 * Request data with three nullable fields: a user name, a code and a group id, so any may be left
 * unset.
 */
namespace quateBex;

public class AdminAktionRequest
{
    public string? Benutzername { get; set; }
    public string? Code { get; set; }
    public Guid? GruppeId { get; set; }
}
