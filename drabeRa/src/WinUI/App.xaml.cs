/*
 * Windows entry point: the constructor loads App's markup, then the MAUI host calls CreateMauiApp,
 * which builds the shared app through MauiProgram.
 */
using Microsoft.UI.Dispatching;
using Microsoft.UI.Xaml;

namespace drabeRa.WinUI;

/// <summary>
/// Einstiegspunkt der WinUI-Hülle.
/// </summary>
public partial class App : Microsoft.Maui.MauiWinUIApplication
{
    public App()
    {
        InitializeComponent();
    }

    protected override Microsoft.Maui.Hosting.MauiApp CreateMauiApp() => MauiProgram.CreateMauiApp();
}
