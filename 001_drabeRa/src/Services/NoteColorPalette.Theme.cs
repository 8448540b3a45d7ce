namespace drabeRa.Services;

public static partial class NoteColorPalette
{
    /// <summary>
    /// True when the app's effective theme is dark: the user's choice, else the system's.
    /// </summary>
    public static bool IsDarkTheme => Application.Current?.RequestedTheme == AppTheme.Dark;
}
