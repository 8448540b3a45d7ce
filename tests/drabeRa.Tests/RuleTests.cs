/*
 * Runs the app against the shared server fixture to check sign-in, settings migration, saving,
 * alarms, checklist editing, window frame and session rules. Each test starts its own TestApp with
 * a fresh data folder and a user name unique to that test, since every test in the "App"
 * collection shares one server and its store. Some tests write preferences or secure storage files
 * before start to steer what the app does on launch. Results are read from the UI on the main
 * thread, the server store, the app log, settings or the notification center.
 */
using System.Net.Http.Json;
using System.Text;
using drabeRa.Pages;
using drabeRa.Services;
using Microsoft.AspNetCore.Builder;
using Microsoft.AspNetCore.SignalR.Client;
using Plugin.LocalNotification;
using quateBex;

namespace drabeRa.Tests;

/// <summary>The rules, branches and error paths the jobs rest on.</summary>
[Collection("App")]
public class RuleTests(ServerFixture server)
{
    /// <summary>
    /// Builds a JWT-shaped string: the payload is base64url-encoded (padding trimmed, '+' and '/'
    /// swapped for '-' and '_') between a fixed header and a fixed signature text, so only the
    /// payload's claims vary.
    /// </summary>
    private static string Token(string payload) =>
        "e30." + Convert.ToBase64String(Encoding.UTF8.GetBytes(payload)).TrimEnd('=').Replace('+', '-').Replace('/', '_') + ".sig";

    /// <summary>
    /// Starts a new app and signs in through its login page; the caller owns and disposes the
    /// returned app.
    /// </summary>
    private static async Task<TestApp> SignedInAsync(ServerFixture server, string username)
    {
        var app = await TestApp.StartAsync(server);
        await app.SignInAsync(server, username);
        return app;
    }

    [Fact]
    public async Task SignIn_WrongPasswordIsRefused_InactiveAccountGoesToActivation()
    {
        // anna-r1 is registered and activated, while ben-r1 is only registered and never
        // confirmed, which is what sends his sign-in to the activation step.
        await server.AccountAsync("anna-r1");
        await server.Http.PostAsJsonAsync("api/auth/register", new RegisterRequest { Username = "ben-r1", Password = "geheim123", Email = "ben@example.org" });
        await using var app = await TestApp.StartAsync(server);
        await app.UntilPage<LoginPage>();

        await app.Type("UsernameEntry", "anna-r1");
        await app.Type("PasswordEntry", "falsch");
        await app.Tap("Anmelden");
        // Until polls on the main thread for up to 10 s, so the label must become visible with
        // exactly this text.
        await app.Until(() => app.Page.FindByName<Label>("ErrorLabel") is { IsVisible: true, Text: "Benutzername oder Passwort falsch" }, "abgelehnt");

        await app.Type("UsernameEntry", "ben-r1");
        await app.Type("PasswordEntry", "geheim123");
        await app.Tap("Anmelden");
        await app.Until(() => app.Shows("ActivationCodeEntry"), "Aktivierungsschritt");
        // Reaching the activation step must not count as signed in.
        Assert.False(app.Get<AuthService>().IsLoggedIn);
    }

    [Fact]
    public async Task PasswordResetRequest_ConfirmedWithoutHint_IsNoFailure()
    {
        // A second web app on a free port answers the reset request with Success and nothing else;
        // the app reaches it because its stored server_url points there.
        await using var other = WebApplication.Create(["--urls", "http://127.0.0.1:0"]);
        other.MapPost("api/auth/passwort-vergessen", () => new AuthResponse { Success = true });
        await other.StartAsync();
        await using var app = await TestApp.StartAsync(server, preferences: $$"""{"server_url":"{{other.Urls.First()}}"}""");
        // A null result means the app reports no error for a success without a hint.
        Assert.Null(await app.Get<AuthService>().RequestPasswordResetAsync("anna"));
    }

    [Theory]
    [InlineData("{\"nameid\":\"anna\",\"exp\":1700000000}", "Token ist abgelaufen")]
    [InlineData("{\"exp\":4102444800}", "Benutzername konnte nicht")]
    public async Task AutoSignIn_DropsAnExpiredToken_OrOneWithoutUser(string payload, string warning)
    {
        // The token is placed in the secure storage file before start and auto login is switched
        // on; the first payload has an exp the test expects to be past, the second has no nameid.
        var dataDirectory = TestApp.NewDataDirectory();
        await File.WriteAllTextAsync(Path.Combine(dataDirectory, "securestorage.json"), $$"""{"auth_token":"{{Token(payload)}}"}""");
        await using var app = await TestApp.StartAsync(server, dataDirectory,
            $$"""{"server_url":"{{server.Url}}","auto_login_enabled":"True","username":"anna"}""");
        await app.Until(() => app.Get<AppLogService>().Entries.Any(e => e.Message.Contains(warning)), warning);
        Assert.IsType<LoginPage>(app.Page);
        // Both the token and the stored user name must be emptied, not just the sign-in skipped.
        Assert.Equal("", await app.Get<SettingsService>().GetTokenAsync());
        Assert.Equal("", app.Get<SettingsService>().Username);
    }

    [Theory]
    [InlineData("localhost:5174/", true)]
    [InlineData("https://LOCALHOST:5174/stickies", true)]
    [InlineData("   ", true)]
    [InlineData("http://localhost:5180", false)]
    public async Task ServerAddress_OnlyRetiredValuesMigrate(string stored, bool migrates)
    {
        // The retired local address in any case, with or without scheme or path, and a blank value
        // become DefaultServerUrl; the other address is kept as stored.
        await using var app = await TestApp.StartAsync(server, preferences: $$"""{"server_url":"{{stored}}"}""");
        Assert.Equal(migrates ? SettingsService.DefaultServerUrl : stored, app.Get<SettingsService>().ServerUrl);
    }

    [Fact]
    public async Task NoteSave_ByAUserWhoMayNoLonger_IsRefused_AndKeptToRetry()
    {
        // Ben shares a note with anna-r4 by naming her as recipient, so it shows up as her only
        // tile.
        var (ben, _) = await server.OtherUserAsync("ben-r4");
        await using var app = await SignedInAsync(server, "anna-r4");
        var note = await ben.InvokeAsync<NoteDto>("SaveNote", new NoteDto { Title = "Bens", Text = "alt", Recipients = [new() { Kennung = "anna-r4" }] });
        await app.Until(() => app.Tiles().Count == 1, "geteilt");
        await app.Pick();
        await app.UntilPage<NoteEditPage>();

        // Taken away on the server with no push reaching the app, as while it was offline.
        lock (server.Store.Lock) server.Store.Notes[note.Id].Recipients.Clear();
        // Typing triggers a save that the server must refuse, and the note's text on the server
        // must stay "alt".
        await app.Type("TextEditor", "neu");
        await app.Until(() => app.Get<AppLogService>().Entries.Any(e => e.Message.StartsWith("Speichern fehlgeschlagen")), "Speichern abgelehnt");
        Assert.Equal("alt", server.Note(n => n.Id == note.Id)!.Text);
    }

    [Fact]
    public async Task NewNote_LeftUntouched_IsNotSaved()
    {
        await using var app = await SignedInAsync(server, "anna-r5");
        await app.Tap("Neue Notiz");
        await app.UntilPage<NoteEditPage>();
        await app.Ui(() => Shell.Current.GoToAsync(".."));
        await app.UntilPage<NotesListPage>();
        // Absence can't be polled for, so a fixed wait lets any deferred save reach the server
        // before checking.
        await Task.Delay(1500);
        Assert.Null(server.Note(n => n.OwnerId == "anna-r5"));
    }

    [Fact]
    public async Task Alarm_InThePast_IsNotScheduled_AndRemovingOneCancelsIt()
    {
        await using var app = await SignedInAsync(server, "anna-r6");
        var sync = app.Get<NotesSyncService>();
        // One alarm lies five minutes back, the other an hour ahead.
        var past = await sync.SaveNoteAsync(new NoteDto { Title = "Vorbei", AlarmAtUtc = DateTime.UtcNow.AddMinutes(-5) });
        var ahead = await sync.SaveNoteAsync(new NoteDto { Title = "Kommt", AlarmAtUtc = DateTime.UtcNow.AddHours(1) });
        var scheduled = LocalNotificationCenter.Current;
        // Scheduled notifications are matched to notes by ReturningData holding the note id as
        // text.
        await app.Until(() => scheduled.Scheduled.Any(r => r.ReturningData == ahead.Id.ToString()), "künftiger Alarm geplant");
        Assert.DoesNotContain(scheduled.Scheduled.Concat(scheduled.Delivered), r => r.ReturningData == past.Id.ToString());

        await app.Pick("Kommt");
        await app.UntilPage<NoteEditPage>();
        // "…" opens the note's menu; removing the alarm must clear it on the server and from the
        // schedule.
        await app.Tap("…");
        await app.Tap("Alarm entfernen");
        await app.Until(() => server.Note(n => n.Id == ahead.Id)!.AlarmAtUtc is null
            && !scheduled.Scheduled.Any(r => r.ReturningData == ahead.Id.ToString()), "Alarm entfernt");
    }

    [Fact]
    public async Task Checklist_RulesOnlyAtALinesStart_DoneLastSorting_AndTheTilesSum()
    {
        await using var app = await SignedInAsync(server, "anna-r7");
        // Set before the note is made so the edit page sorts checked lines below open ones.
        app.Get<SettingsService>().ChecklistSortDoneLast = true;
        await app.Tap("Neue Notiz");
        await app.UntilPage<NoteEditPage>();
        // Typed appends one character at a time to exercise per-keystroke handling; Edit makes one
        // change on the main thread and returns the text after the page has reacted.
        string Typed(string keys)
        {
            var editor = app.Page.FindByName<Editor>("TextEditor");
            foreach (var key in keys)
                editor.Text += key;
            return editor.Text;
        }
        Task<string> Edit(Action<Editor> change) => app.Ui(() =>
        {
            var editor = app.Page.FindByName<Editor>("TextEditor");
            change(editor);
            return editor.Text;
        });
        // "o " inside a line, Enter in the middle of a box line, the caret beside no box and the caret
        // after a box whose space was deleted change nothing.
        Assert.Equal("Foto ab", await app.Ui(() => Typed("Foto ab")));
        // Replacing "☐ AB" with "☐ A\nB" acts as Enter in the middle of a box line.
        await Edit(e => e.Text = "☐ AB");
        Assert.Equal("☐ A\nB", await Edit(e => e.Text = "☐ A\nB"));
        await Edit(e => { e.Text = "☐ Milch"; e.CursorPosition = 2; });
        Assert.Equal("☐Milch", await Edit(e => { e.Text = "☐Milch"; e.CursorPosition = 1; }));
        await Edit(e => e.Text = "☐ A\n☐ B\n☐ C\nText");
        // In "☐ A\n…" position 3 is the end of line A, not beside a box, so nothing toggles;
        // position 1, right after a box, checks that line.
        Assert.Equal("☐ A\n☐ B\n☐ C\nText", await Edit(e => e.CursorPosition = 3));

        // Checking A, then B (now first): the done lines go below the open one, in order.
        Assert.Equal("☐ B\n☐ C\n☑ A\nText", await Edit(e => e.CursorPosition = 1));
        Assert.Equal("☐ C\n☑ B\n☑ A\nText", await Edit(e => e.CursorPosition = 1));

        await app.Ui(() => Shell.Current.GoToAsync(".."));
        // The tile preview leaves out checked lines and appends their count.
        await app.Until(() => app.Tiles() is [{ Preview: "☐ C\nText\n2 erledigt" }], "Summe der erledigten");
    }

    [Theory]
    [InlineData("10;20;800")]
    [InlineData("10;zwanzig;800;600")]
    [InlineData("10;20;800;150")]
    public async Task MainWindowFrame_ThatDoesNotParse_IsNotApplied(string frame)
    {
        await using var app = await TestApp.StartAsync(server, preferences: $$"""{"server_url":"{{server.Url}}","main_window_frame":"{{frame}}"}""");
        // X of 10 would show the stored frame had been applied; each value here must be refused.
        Assert.NotEqual(10, app.Host.MainWindow.X);
    }

    [Fact]
    public async Task NotificationTap_WhileSignedOut_OpensTheNoteAfterSignIn()
    {
        await using var app = await TestApp.StartAsync(server);
        await app.UntilPage<LoginPage>();
        var token = await server.AccountAsync("anna-r9");
        // The note is made by a separate hub connection, which is closed again before the tap.
        var hub = new HubConnectionBuilder().WithUrl(server.Url + "/stickieshub", o => o.AccessTokenProvider = () => Task.FromResult<string?>(token)).Build();
        await hub.StartAsync();
        var note = await hub.InvokeAsync<NoteDto>("SaveNote", new NoteDto { Title = "Aus dem Alarm" });
        await hub.DisposeAsync();

        // The tap carries the note id while no one is signed in; the note must open only after
        // sign-in.
        await app.Ui(() => LocalNotificationCenter.Current.Tap(new NotificationRequest { ReturningData = note.Id.ToString() }));
        await app.Type("UsernameEntry", "anna-r9");
        await app.Type("PasswordEntry", "geheim123");
        await app.Tap("Anmelden");
        await app.UntilPage<NoteEditPage>();
        Assert.Equal("Aus dem Alarm", await app.Ui(() => app.Page.FindByName<Entry>("TitleEntry").Text));
    }

    [Fact]
    public async Task SessionExpired_WatchdogGivesUp_AndSignsOut()
    {
        await using var app = await SignedInAsync(server, "anna-r10");
        var expired = Token("{\"nameid\":\"anna-r10\",\"exp\":1700000000}");
        var hub = app.Get<StickiesHubService>();
        await app.Get<SettingsService>().SetTokenAsync(expired);
        await Assert.ThrowsAnyAsync<Exception>(() => hub.ConnectAsync(expired));
        // Polls up to 30 s, longer than Until's 10 s, since the watchdog needs time to give up.
        for (var waited = 0; waited < 30 && app.Page is not LoginPage; waited++)
            await Task.Delay(1000);
        Assert.IsType<LoginPage>(app.Page);
        // The sign-out message is recorded by TestApp's dialog handler as title and message.
        Assert.Contains("Abgemeldet: Die Sitzung ist abgelaufen. Bitte melde dich neu an.", app.Dialogs);
        Assert.False(app.Get<AuthService>().IsLoggedIn);
    }
}
