/*
 * Notes list grouping; SettingsPage casts its option indexes 0 to 2 directly.
 */
namespace drabeRa.Services;

public enum NoteGrouping
{
    None,
    MineFirst,
    SharedFirst
}
