/*
 * Derives note card colours from a note's light hex colour. When dark cards are in use, known
 * light colours are swapped for matching dark tones, and the header, text, meta and stroke colours
 * follow the same light or dark choice.
 */
using System;
using System.Collections.Generic;
using Microsoft.Maui.Controls;
using Microsoft.Maui.Graphics;

namespace drabeRa.Services;

public static partial class NoteColorPalette
{
    // Nutzer-Einstellung: Notizfarben auch im Dark Mode hell lassen.
    public static bool KeepNoteColorsLight { get; set; }

    private static bool UsesDarkCards => IsDarkTheme && !KeepNoteColorsLight;

    public static Color CardBackground(string lightHex)
    {
        // Blank input falls back to the default yellow. The lookup ignores case but needs the
        // exact hex form, so a colour missing from the table keeps its light value even on dark
        // cards.
        var hex = string.IsNullOrWhiteSpace(lightHex) ? "#FFEB3B" : lightHex.Trim();
        if (UsesDarkCards && DarkByLight.TryGetValue(hex, out var dark))
            hex = dark;
        return Color.TryParse(hex, out var color) ? color : Color.FromArgb("#FFEB3B");
    }

    public static Color CardText => Color.FromArgb(UsesDarkCards ? "#ECECEC" : "#212121");
    public static Color CardHeaderBackground(string lightHex)
    {
        var color = CardBackground(lightHex);
        // Dark cards get a header 18% lighter and light cards one 10% darker; a channel of 0.5
        // becomes 0.59 or 0.45.
        var factor = UsesDarkCards ? 1.18f : 0.9f;
        return Color.FromRgba(
            Math.Clamp(color.Red * factor, 0f, 1f),
            Math.Clamp(color.Green * factor, 0f, 1f),
            Math.Clamp(color.Blue * factor, 0f, 1f),
            color.Alpha);
    }
    public static Color CardMetaText => Color.FromArgb(UsesDarkCards ? "#C9C9C9" : "#555555");
    public static Color CardStroke => Color.FromArgb(UsesDarkCards ? "#33FFFFFF" : "#26000000");

    private static readonly Dictionary<string, string> DarkByLight = new(StringComparer.OrdinalIgnoreCase)
    {
        ["#FFEB3B"] = "#635C1F", ["#A5D6A7"] = "#2F4A31", ["#90CAF9"] = "#274B61",
        ["#F48FB1"] = "#5D2A3E", ["#FFCC80"] = "#684D24", ["#80CBC4"] = "#27504A",
        ["#EF9A9A"] = "#5F2B2B", ["#E1E1E1"] = "#3A3A3C"
    };
}
