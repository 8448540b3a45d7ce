/*
 * Names the three modes a notes list can show: Active, Archive, Trash.
 */
namespace drabeRa.Pages;

public enum NotesListMode
{
    Active,
    Archive,
    Trash
}
