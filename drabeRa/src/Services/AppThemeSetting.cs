/*
 * Theme choice; its order differs from SettingsPage's options, which ThemeIndex maps.
 */
namespace drabeRa.Services;

public enum AppThemeSetting
{
    System,
    Light,
    Dark
}
