namespace drabeRa.Services;

public static partial class NoteColorPalette
{
    /// <summary>
    /// True when the app's effective theme is dark: the user's choice, else the system's.
    /// </summary>
    public static bool IsDarkTheme => Application.Current?.RequestedTheme == AppTheme.Dark;

    /// <summary>The eight light note colours the palette maps, as the note options offer them.</summary>
    public static readonly IReadOnlyList<(string Name, string Hex)> LightColors =
    [
        ("Gelb", "#FFEB3B"), ("Grün", "#A5D6A7"), ("Blau", "#90CAF9"), ("Rosa", "#F48FB1"),
        ("Orange", "#FFCC80"), ("Türkis", "#80CBC4"), ("Rot", "#EF9A9A"), ("Grau", "#E1E1E1")
    ];
}
