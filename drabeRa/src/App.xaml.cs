/*
 * Sets up the app at startup and keeps the hub connection alive across resumes. The constructor
 * installs crash reporting, initializes widget data, applies the font, theme and note-colour
 * settings, and listens for notification taps. A tapped notification yields a note id, which is
 * stored as pending on the sync service and handed to the navigation service. Only one shell
 * window is created. Window resume and activation, and app resume, all go through one throttled,
 * lock-guarded reconnect that uses the stored token and then retries opening the pending note.
 */
using drabeRa.Services;
using Plugin.LocalNotification;
using Plugin.LocalNotification.EventArgs;
using System.Reflection;

namespace drabeRa;

public partial class App : Application
{
    private readonly SettingsService _settings;
    private readonly NotesSyncService _sync;
    private readonly NotificationNavigationService _notificationNav;
    private readonly AppLogService _log;
    private readonly StickiesHubService _hub;
    private readonly CrashReportService _crashReports;
    /// <summary>
    /// Set once the shell window has been returned, so any later window request gets a placeholder.
    /// </summary>
    private bool _shellWindowCreated;
    /// <summary>
    /// Only one reconnect runs at a time, so overlapping resume events cannot start parallel
    /// ConnectAsync calls.
    /// </summary>
    private readonly SemaphoreSlim _resumeReconnectLock = new(1, 1);
    /// <summary>
    /// Starts at MinValue, so the first reconnect attempt is never throttled.
    /// </summary>
    private DateTime _lastReconnectAttemptUtc = DateTime.MinValue;

    public App(SettingsService settings, NotesSyncService sync,
               NotificationNavigationService notificationNav, AppLogService log,
               StickiesHubService hub, CrashReportService crashReports,
               WidgetDataService widgetData)
    {
        InitializeComponent();
        _settings = settings;
        _sync = sync;
        _notificationNav = notificationNav;
        _log = log;
        _hub = hub;
        _crashReports = crashReports;
        _crashReports.Install();
        widgetData.Init();
        // Queued crash reports are sent, without waiting, each time the hub reaches Connected.
        _hub.StateChanged += status =>
        {
            if (status == HubConnectionStatus.Connected)
                _ = _crashReports.SendPendingAsync();
        };
        FontSizeHelper.Apply(_settings.FontScale);
        ApplyAppTheme(_settings.AppTheme);
        NoteColorPalette.KeepNoteColorsLight = _settings.KeepNoteColorsLight;

        LocalNotificationCenter.Current.NotificationActionTapped += OnNotificationActionTapped;
    }

    protected override Window CreateWindow(IActivationState? activationState)
    {
        // A further window request returns an empty window that closes itself on the main thread
        // once it is created, so only the shell window stays open.
        if (_shellWindowCreated)
        {
            var placeholder = new Window(new ContentPage());
            placeholder.Created += (_, _) =>
                MainThread.BeginInvokeOnMainThread(() => CloseWindow(placeholder));
            return placeholder;
        }

        var shell = MauiProgram.Services.GetRequiredService<AppShell>();
        var window = new Window(shell);

        var titleBar = new TitleBar
        {
            Title            = "RALNONO Stickies",
            TrailingContent  = shell.BuildTitleBarTrailing(),
            BackgroundColor  = (Color)Resources["NavBar"],
            ForegroundColor  = Colors.White,
            HeightRequest    = 40,
        };
        foreach (var passthrough in shell.TitleBarPassthrough)
            titleBar.PassthroughElements.Add(passthrough);
        window.TitleBar = titleBar;
        MauiProgram.Services.GetRequiredService<MainWindowFrameService>().Attach(window);
        // Resumed, Activated and OnResume can all fire for one return to the app; the throttle and
        // lock collapse them into one attempt.
        window.Resumed  += (_, _) => _ = TryRestoreConnectionAfterResumeAsync("Resumed");
        window.Activated += (_, _) => _ = TryRestoreConnectionAfterResumeAsync("Activated");
        _shellWindowCreated = true;
        return window;
    }

    /// <summary>
    /// Any setting other than Light or Dark maps to Unspecified, which leaves the theme to the
    /// system.
    /// </summary>
    public void ApplyAppTheme(AppThemeSetting theme) =>
        UserAppTheme = theme switch
        {
            AppThemeSetting.Light => AppTheme.Light,
            AppThemeSetting.Dark => AppTheme.Dark,
            _ => AppTheme.Unspecified
        };

    protected override void OnResume()
    {
        base.OnResume();
        _ = TryRestoreConnectionAfterResumeAsync("OnResume");
    }

    /// <summary>
    /// Because this is an async void event handler, every exception is caught and logged here
    /// rather than left to escape.
    /// </summary>
    private async void OnNotificationActionTapped(NotificationActionEventArgs args)
    {
        try
        {
            var noteId = TryExtractNoteId(args);
            if (noteId is null)
                return;
            // The id is stored before navigation, so the reconnect path can open the note later if
            // it cannot open now.
            _sync.PendingNotificationNoteId = noteId;
            await _notificationNav.TryOpenPendingNoteAsync();
        }
        catch (Exception ex)
        {
            _log.Error("App", $"Alarm-Tap konnte nicht verarbeitet werden: {ex.Message}");
        }
    }

    private Guid? TryExtractNoteId(NotificationActionEventArgs args)
    {
        // The action input is tried first, then Request.ReturningData read by reflection. If the
        // property is missing or not a Guid string, the tap is logged and ignored.
        if (!string.IsNullOrWhiteSpace(args.Input) && Guid.TryParse(args.Input, out var parsedInput))
            return parsedInput;

        var requestProp = args.GetType().GetProperty("Request", BindingFlags.Public | BindingFlags.Instance);
        var request = requestProp?.GetValue(args);
        if (request is not null)
        {
            var returningDataProp = request.GetType().GetProperty("ReturningData", BindingFlags.Public | BindingFlags.Instance);
            if (returningDataProp?.GetValue(request) is string returningData &&
                Guid.TryParse(returningData, out var fromRequest))
                return fromRequest;
        }

        _log.Warning("App", "Alarm-Tap empfangen, aber keine Notiz-ID gefunden.");
        return null;
    }

    private async Task TryRestoreConnectionAfterResumeAsync(string source)
    {
        // This check runs before taking the lock, so calls return at once while the hub is
        // connected or connecting.
        if (_hub.IsConnected || _hub.Status is HubConnectionStatus.Connecting or HubConnectionStatus.Reconnecting)
            return;

        // For example, after an attempt at t=0 a resume at t=3s is skipped, while one at t=6s
        // proceeds.
        if ((DateTime.UtcNow - _lastReconnectAttemptUtc).TotalSeconds < 5)
            return;

        await _resumeReconnectLock.WaitAsync();
        try
        {
            // The state is checked again under the lock, because a caller that waited may find the
            // hub already connected.
            if (_hub.IsConnected || _hub.Status is HubConnectionStatus.Connecting or HubConnectionStatus.Reconnecting)
                return;

            var token = await _settings.GetTokenAsync();
            if (string.IsNullOrWhiteSpace(token))
                return;

            // The timestamp is set only when a token exists, and before connecting, so a failed
            // connect also blocks retries for 5 seconds.
            _lastReconnectAttemptUtc = DateTime.UtcNow;
            await _hub.ConnectAsync(token);
            _log.Info("App", $"Reconnect nach Resume erfolgreich ({source})");

            // Bei Kaltstart durch Alarm-Tap bleibt die Notiz-ID ggf. als pending gespeichert.
            await _notificationNav.TryOpenPendingNoteAsync();
        }
        catch (Exception ex)
        {
            // Failures are logged and not rethrown, and the finally block always releases the
            // lock.
            _log.Warning("App", $"Reconnect nach Resume fehlgeschlagen ({source}): {ex.Message}");
        }
        finally
        {
            _resumeReconnectLock.Release();
        }
    }
}
