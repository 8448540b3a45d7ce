using drabeRa.Controls;
using drabeRa.Pages;
using drabeRa.Services;
using Plugin.LocalNotification;
#if WINDOWS
using drabeRa.Platforms.Windows;
using Microsoft.Maui.LifecycleEvents;
#endif

namespace drabeRa;

public static class MauiProgram
{
    /// <summary>
    /// Der Dienst-Container der laufenden App, fuer Stellen ohne Konstruktor-Injektion
    /// (App.CreateWindow, NoteWindowService).
    /// </summary>
    public static IServiceProvider Services { get; private set; } = null!;

    public static MauiApp CreateMauiApp()
    {
        var builder = MauiApp.CreateBuilder();
        builder
            .UseMauiApp<App>()
            .UseLocalNotification();

#if WINDOWS
        TableAwareEditor.RegisterHandlerMappings();
        builder.ConfigureLifecycleEvents(events =>
            events.AddWindows(windows => windows.OnWindowCreated(WindowsTitleBarInterop.StyleSystemButtons)));
#endif

        var services = builder.Services;
        services.AddSingleton<AppLogService>();
        services.AddSingleton<SettingsService>();
        services.AddSingleton<AuthService>();
        services.AddSingleton<StickiesHubService>();
        services.AddSingleton<AlarmNotificationService>();
        services.AddSingleton(sp => ActivatorUtilities.CreateInstance<NotesSyncService>(sp).Init());
        services.AddSingleton<NotificationNavigationService>();
        services.AddSingleton<NoteWindowService>();
        services.AddSingleton<MainWindowFrameService>();
        services.AddSingleton<CrashReportService>();
        services.AddSingleton<WidgetDataService>();

        services.AddSingleton<AppShell>();
        services.AddSingleton<LoginPage>();
        services.AddSingleton<NotesListPage>();
        services.AddSingleton<SettingsPage>();
        services.AddSingleton<LogPage>();
        services.AddSingleton<HelpPage>();
        services.AddSingleton<DirectoryPage>();
        // Each note window takes a page of its own.
        services.AddTransient<NoteEditPage>();

        var app = builder.Build();
        Services = app.Services;
        return app;
    }
}
