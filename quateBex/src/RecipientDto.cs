/*
 * One recipient entry whose kind defaults to "person" and whose other two strings start empty.
 */
namespace quateBex;

public class RecipientDto
{
    public string Art { get; set; } = "person";
    public string Kennung { get; set; } = "";
    public string Anzeige { get; set; } = "";
}
