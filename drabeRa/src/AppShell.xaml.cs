/*
 * Hosts the app's pages. The constructor registers the routes of the pushed pages and hooks three
 * hub events. BuildTitleBarTrailing builds the right side of the window title bar: its status dot
 * and label follow the hub's StateChanged, and its buttons call the handlers of the NotesListPage
 * singleton taken from MauiProgram.Services. The same buttons are added to TitleBarPassthrough.
 * Session expiry and account deletion share one handler that shows an alert, signs out and returns
 * to the login route.
 */
using drabeRa.Pages;
using drabeRa.Services;

namespace drabeRa;

public partial class AppShell : Shell
{
    private readonly StickiesHubService _hub;
    private readonly AuthService _auth;
    private readonly NotesSyncService _sync;
    private readonly SettingsService _settings;
    private readonly List<IView> _titleBarPassthrough = [];

    public AppShell(StickiesHubService hub, AuthService auth, NotesSyncService sync, SettingsService settings)
    {
        InitializeComponent();
        _hub = hub;
        _auth = auth;
        _sync = sync;
        _settings = settings;

        // Pushed pages are built through DI when navigated to.
        Routing.RegisterRoute(nameof(NoteEditPage), typeof(NoteEditPage));
        Routing.RegisterRoute(nameof(LogPage), typeof(LogPage));
        Routing.RegisterRoute(nameof(SettingsPage), typeof(SettingsPage));
        Routing.RegisterRoute(nameof(HelpPage), typeof(HelpPage));
        Routing.RegisterRoute(nameof(DirectoryPage), typeof(DirectoryPage));

        // Both events pass a message and end the session the same way, while a server error only
        // shows its message.
        _hub.SessionExpired += OnSessionEnded;
        _hub.AccountDeleted += OnSessionEnded;
        _hub.ServerError += OnServerError;
    }

    /// <summary>Die Knoepfe der Titelleiste bleiben klickbar statt die Leiste zu ziehen.</summary>
    public IEnumerable<IView> TitleBarPassthrough => _titleBarPassthrough;

    /// <summary>
    /// Rechter Teil der Fenster-Titelleiste: Verbindungsstand wie in der Notizliste, dazu
    /// Neue Notiz, Log und Einstellungen ueber dieselben Handler wie die Kopfzeile der Liste.
    /// </summary>
    public View BuildTitleBarTrailing()
    {
        var dot = new BoxView { WidthRequest = 10, HeightRequest = 10, CornerRadius = 5, VerticalOptions = LayoutOptions.Center };
        var label = new Label { TextColor = Colors.White, VerticalOptions = LayoutOptions.Center };
        void ShowStatus(HubConnectionStatus status)
        {
            (dot.Color, label.Text) = NotesListPage.StatusDisplay(status);
        }
        // Each call subscribes again and appends its buttons to the passthrough list. The
        // ShowStatus call right after fills the dot and label before the first state change
        // arrives.
        _hub.StateChanged += ShowStatus;
        ShowStatus(_hub.Status);

        var buttons = new[]
        {
            TitleBarButton("＋", (s, e) => ListPage.OnHeaderNewNoteClicked(s, e)),
            TitleBarButton("Log", (s, e) => ListPage.OnHeaderLogClicked(s, e)),
            TitleBarButton("⚙", (s, e) => ListPage.OnHeaderSettingsClicked(s, e)),
        };
        _titleBarPassthrough.AddRange(buttons);

        var trailing = new HorizontalStackLayout { Spacing = 6, Padding = new Thickness(0, 0, 8, 0) };
        trailing.Children.Add(dot);
        trailing.Children.Add(label);
        foreach (var button in buttons)
            trailing.Children.Add(button);
        return trailing;
    }

    /// <summary>
    /// This is resolved on every click, and because NotesListPage is registered as a singleton it
    /// is the same page the list shows.
    /// </summary>
    private static NotesListPage ListPage => MauiProgram.Services.GetRequiredService<NotesListPage>();

    private static Button TitleBarButton(string text, EventHandler clicked)
    {
        var button = new Button { Text = text, TextColor = Colors.White, BackgroundColor = Colors.Transparent, Padding = new Thickness(8, 0) };
        button.Clicked += clicked;
        return button;
    }

    /// <summary>
    /// Sitzung abgelaufen oder Konto geloescht: Meldung zeigen, dann abmelden wie
    /// SettingsPage.OnLogoutClicked und zurueck zur Anmeldung.
    /// </summary>
    private async void OnSessionEnded(string message)
    {
        // The alert is awaited first, so the user sees the message before the connection and login
        // are torn down.
        await DisplayAlertAsync("Abgemeldet", message, "OK");
        await _hub.DisconnectAsync();
        await _auth.LogoutAsync();
        _sync.Clear();
        _settings.AutoLoginEnabled = false;
        // The absolute route replaces the navigation stack instead of pushing the login page on
        // top of it.
        await GoToAsync("//LoginPage");
    }

    private async void OnServerError(string message)
    {
        await DisplayAlertAsync("Server", message, "OK");
    }
}
