#if WINDOWS
using Microsoft.UI;
using Microsoft.UI.Windowing;
using WinColor = global::Windows.UI.Color;
using Microsoft.UI.Xaml;

namespace drabeRa.Platforms.Windows;

/// <summary>
/// Färbt die Systemschaltflächen der Windows-Titelleiste (_ | □ X)
/// passend zur Navigationsleiste der App.
/// </summary>
internal static class WindowsTitleBarInterop
{
    private static readonly WinColor NavBar = WinColor.FromArgb(255, 0x1C, 0x3A, 0x5E);

    public static void StyleSystemButtons(Microsoft.UI.Xaml.Window native)
    {
        var titleBar = native.AppWindow?.TitleBar;
        if (titleBar == null) return;

        titleBar.ButtonBackgroundColor         = NavBar;
        titleBar.ButtonInactiveBackgroundColor = NavBar;
        titleBar.ButtonForegroundColor         = Microsoft.UI.Colors.White;
        titleBar.ButtonInactiveForegroundColor = WinColor.FromArgb(255, 0xB0, 0xC4, 0xDE);

        titleBar.ButtonHoverBackgroundColor    = WinColor.FromArgb(255, 0x2A, 0x50, 0x7A);
        titleBar.ButtonHoverForegroundColor    = Microsoft.UI.Colors.White;
        titleBar.ButtonPressedBackgroundColor  = WinColor.FromArgb(255, 0x14, 0x2C, 0x48);
        titleBar.ButtonPressedForegroundColor  = Microsoft.UI.Colors.White;
    }
}
#endif
