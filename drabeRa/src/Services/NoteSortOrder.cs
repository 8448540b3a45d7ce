/*
 * Two sort orders, matched in order to SettingsPage's options and cast from their index.
 */
namespace drabeRa.Services;

public enum NoteSortOrder
{
    UpdatedDesc,
    TitleAsc
}
