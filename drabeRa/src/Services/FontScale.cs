/*
 * Four text sizes, cast directly from SettingsPage option indexes 0 to 3.
 */
namespace drabeRa.Services;

public enum FontScale
{
    Small,
    Normal,
    Large,
    XLarge
}
