/*
 * Writes the five named font-size resources into the application's resource dictionary from a
 * fixed table. The row is chosen by the requested FontScale, and every value is scaled up on
 * MacCatalyst.
 */
using Microsoft.Maui.Controls;
using Microsoft.Maui.Devices;

namespace drabeRa.Services;

public static class FontSizeHelper
{
    // Basis-Groessen [Small, Body, Subheading, Heading, Title] pro FontScale
    // Small, Medium, Large, ExtraLarge
    private static readonly (double Small, double Body, double Subheading, double Heading, double Title)[] Sizes =
    [
        (11, 13, 15, 22, 26), // Small
        (13, 16, 18, 26, 31), // Medium
        (15, 19, 22, 31, 37), // Large
        (18, 22, 26, 36, 43), // ExtraLarge
    ];

    public static void Apply(FontScale scale)
    {
        var resources = Application.Current?.Resources;
        if (resources == null) return;

        // The row is picked by the numeric value of scale, so the table order must follow
        // FontScale, and a value outside 0–3 throws. Example: Large is row 2 with Body 19, which
        // becomes 21.85 on MacCatalyst.
        var (small, body, subheading, heading, title) = Sizes[(int)scale];
        var platformFactor = GetPlatformFactor();

        resources["FontSizeSmall"]      = small      * platformFactor;
        resources["FontSizeBody"]       = body       * platformFactor;
        resources["FontSizeSubheading"] = subheading * platformFactor;
        resources["FontSizeHeading"]    = heading    * platformFactor;
        resources["FontSizeTitle"]      = title      * platformFactor;
    }

    private static double GetPlatformFactor()
        => DeviceInfo.Platform == DevicePlatform.MacCatalyst ? 1.15 : 1.0;
}
