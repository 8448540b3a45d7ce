/*
 * Drives the app end to end against a shared test server: each test starts an app through TestApp,
 * acts on its pages by tapping, typing and queuing answers for the dialogs a tap opens, and waits
 * with Until for the UI, the server store, the notification center or files to reach the expected
 * state. A second user acts through the hub connection that OtherUserAsync returns, and server
 * state is read from the fixture's store and mail outbox. All tests of the "App" collection use
 * the same ServerFixture, so each test signs in under its own user names to keep its data apart
 * from the others.
 */
using System.Net.Http.Json;
using System.Runtime.CompilerServices;
using drabeRa.Pages;
using drabeRa.Services;
using MauiHost;
using Microsoft.AspNetCore.SignalR.Client;
using Plugin.LocalNotification;
using quateBex;

namespace drabeRa.Tests;

/// <summary>One test for each job of the app, driven through its pages as a user does.</summary>
[Collection("App")]
public class JobTests(ServerFixture server)
{
    /// <summary>
    /// The notification center whose Scheduled and Delivered lists the alarm and live-sync tests
    /// inspect by the note id in ReturningData.
    /// </summary>
    private static LocalNotificationCenter Center => LocalNotificationCenter.Current;

    [Fact]
    public async Task SignIn_ConnectsAndOpensTheNotesList()
    {
        // await using disposes the app when the test ends, also when an assertion fails.
        await using var app = await TestApp.StartAsync(server);
        await app.SignInAsync(server, "anna01");
        Assert.Equal("anna01", app.Get<AuthService>().CurrentUsername);
        Assert.IsType<NotesListPage>(app.Page);
    }

    [Fact]
    public async Task Register_ActivateWithTheMailedCode_AfterSendingItAgain()
    {
        await using var app = await TestApp.StartAsync(server);
        await app.UntilPage<LoginPage>();
        await app.Tap("Neu hier? Konto erstellen");
        await app.Type("UsernameEntry", "anna02");
        await app.Type("PasswordEntry", "geheim123");
        await app.Type("EmailEntry", "anna02@example.org");
        await app.Tap("Konto erstellen");
        await app.Until(() => app.Shows("ActivationCodeEntry"), "Aktivierungsschritt");

        // Registration mailed one code and the resend mails another, so the outbox holds exactly
        // two mails for this user.
        await app.Tap("Code erneut senden");
        await app.Until(() => app.Page.FindByName<Label>("ActivationHint").Text.StartsWith("Neuer Code"), "neuer Code");
        Assert.Equal(2, server.Outbox.Mails.Count(m => m.Username == "anna02"));

        // A wrong code first, to check the rejection message, before the code read from the server
        // activates the account.
        await app.Type("ActivationCodeEntry", "falsch");
        await app.Tap("Aktivieren");
        await app.Until(() => app.Page.FindByName<Label>("ErrorLabel") is { IsVisible: true, Text: "Der Code ist falsch oder abgelaufen." }, "Code abgelehnt");

        await app.Type("ActivationCodeEntry", server.LastCode("anna02"));
        await app.Tap("Aktivieren");
        await app.UntilPage<NotesListPage>();
    }

    [Fact]
    public async Task ForgotPassword_SetsANewOneWithTheMailedCode_AndSignsIn()
    {
        await server.AccountAsync("anna03");
        await using var app = await TestApp.StartAsync(server);
        await app.UntilPage<LoginPage>();
        await app.Type("UsernameEntry", "anna03");
        await app.Tap("Passwort vergessen?");
        // The ?. and == true keep the wait false, instead of throwing, while the hint has no text
        // yet; the hint is expected to name the address the fixture gave the account.
        await app.Until(() => app.Page.FindByName<Label>("ResetHint").Text?.Contains("anna03@example.org") == true, "Hinweis");
        await app.Type("ResetCodeEntry", server.LastCode("anna03"));
        await app.Type("NewPasswordEntry", "neuesPasswort");
        await app.Tap("Passwort setzen");
        await app.UntilPage<NotesListPage>();
    }

    [Fact]
    public async Task AutoSignIn_AtTheNextStart_WithTheStoredToken()
    {
        string dataDirectory;
        // The first app is disposed before the second starts on the same data directory, so the
        // second can only sign in from what the first left there.
        await using (var first = await TestApp.StartAsync(server))
        {
            await first.SignInAsync(server, "anna04", stay: true);
            dataDirectory = first.DataDirectory;
        }
        await using var again = await TestApp.StartAsync(server, dataDirectory);
        await again.UntilPage<NotesListPage>();
        Assert.Equal("anna04", again.Get<AuthService>().CurrentUsername);
    }

    [Fact]
    public async Task ServerAddress_OldDefaultMigrates_AndChangesOnLoginPageAndInSettings()
    {
        // Starts with an older stored address; the assertion expects it to read back as the
        // current default.
        await using var app = await TestApp.StartAsync(server, preferences: """{"server_url":"http://localhost:5174"}""");
        var settings = app.Get<SettingsService>();
        Assert.Equal(SettingsService.DefaultServerUrl, settings.ServerUrl);

        await app.UntilPage<LoginPage>();
        // Queued before the tap, because tapping the server label opens a prompt that takes this
        // answer.
        app.Answers.Enqueue(server.Url);
        await app.Tap("ServerLabel");
        await app.Until(() => settings.ServerUrl == server.Url, "Adresse von der Anmeldeseite");

        await app.SignInAsync(server, "anna05");
        await app.Tap("Einstellungen");
        await app.UntilPage<SettingsPage>();
        // Typed with spaces around it; the setting is expected trimmed, and at once, without a
        // wait.
        await app.Type("ServerUrlEntry", " http://127.0.0.1:5999 ");
        Assert.Equal("http://127.0.0.1:5999", settings.ServerUrl);
    }

    [Fact]
    public async Task NotesList_PinnedFirst_SortGroupSearch_StatusBar_AndTileSize()
    {
        // Ben's note shared with Anna supplies the one note shared by others in the status bar.
        var (ben, _) = await server.OtherUserAsync("ben06");
        await using var app = await TestApp.StartAsync(server);
        await app.SignInAsync(server, "anna06");
        var sync = app.Get<NotesSyncService>();
        await sync.SaveNoteAsync(new NoteDto { Title = "Banane", Text = "gelb\nkrumm", Color = "#FFEB3B" });
        await sync.SaveNoteAsync(new NoteDto { Title = "Apfel", Text = "rot", Color = "#EF9A9A" });
        var kiwi = await sync.SaveNoteAsync(new NoteDto { Title = "Kiwi", Text = "grün" });
        // The two flags are pinned and archived, as the archive cases below use (false, true);
        // Kiwi becomes pinned.
        await sync.SetNoteFlagsAsync(kiwi.Id, true, false);
        await ben.InvokeAsync<NoteDto>("SaveNote", new NoteDto { Title = "Zitrone", Recipients = [new() { Kennung = "anna06" }] });

        List<string> Titles() => app.Tiles().Select(t => t.Title).ToList();
        // Pinned Kiwi comes first, then newest first: Zitrone was saved last, then Apfel, then
        // Banane.
        await app.Until(() => Titles().SequenceEqual(["Kiwi", "Zitrone", "Apfel", "Banane"]), "angepinnt zuerst, dann neueste");
        var apfel = app.Tiles()[2];
        Assert.Equal(NoteColorPalette.CardBackground("#EF9A9A"), apfel.Background);
        // The second tile, Ben's Zitrone, carries the shared mark.
        Assert.Equal("👥", app.Tiles()[1].Marks);
        // Counts over all four notes: one shared, shared by others also one, no alarms, one
        // pinned.
        Assert.Equal("Insgesamt: 4 | geteilt 1 (von anderen 1) | mit Alarm 0 | angepinnt 1", await app.Text("StatusBarLabel"));

        var settings = app.Get<SettingsService>();
        settings.NoteSortOrder = NoteSortOrder.TitleAsc;
        settings.NoteGrouping = NoteGrouping.MineFirst;
        await app.Type("SearchEntry", "e");
        // Search "e" matches Apfel, Banane and Zitrone but not Kiwi (Kiwi, grün); MineFirst puts
        // Anna's two by title before Ben's Zitrone.
        await app.Until(() => Titles().SequenceEqual(["Apfel", "Banane", "Zitrone"]), "Suche, meine zuerst nach Titel");
        // While searching the bar shows hits out of all, yet pinned stays 1 although Kiwi is not
        // among the hits, so the other counts cover all notes.
        Assert.Equal("Treffer: 3 von 4 | geteilt 1 (von anderen 1) | mit Alarm 0 | angepinnt 1", await app.Text("StatusBarLabel"));

        // The ✕ button clears the search before the layout checks.
        await app.Tap("✕");
        // A fixed 1000 by 800 layout gives the grid a width from which its span is derived: 3
        // columns at the default tile size, 4 at Klein.
        await app.Ui(() => app.Page.Layout(new Rect(0, 0, 1000, 800)));
        Task<int> Span() => app.Ui(() => app.Page.FindByName<GridItemsLayout>("NotesGridLayout").Span);
        Assert.Equal(3, await Span());
        await app.Tap("Einstellungen");
        await app.UntilPage<SettingsPage>();
        settings.KachelGroesse = KachelGroesse.Klein;
        // The new span is only expected once the list page is shown again.
        await app.Ui(() => Shell.Current.GoToAsync(".."));
        await app.UntilPage<NotesListPage>();
        Assert.Equal(4, await Span());
        Assert.Equal(5, await app.Ui(() => app.Page.Resources["KachelTextzeilen"]));
    }

    [Fact]
    public async Task ArchiveAndTrashViews_RestoreAndDeleteForGood()
    {
        await using var app = await TestApp.StartAsync(server);
        await app.SignInAsync(server, "anna07");
        var sync = app.Get<NotesSyncService>();
        var archived = await sync.SaveNoteAsync(new NoteDto { Title = "Alt" });
        // Flags (false, true): archived, not pinned.
        await sync.SetNoteFlagsAsync(archived.Id, false, true);
        var restored = await sync.SaveNoteAsync(new NoteDto { Title = "Zurück" });
        var purged = await sync.SaveNoteAsync(new NoteDto { Title = "Weg" });
        await sync.DeleteNoteAsync(restored.Id);
        // Both notes go to the trash; the restored one later gets its DeletedAtUtc cleared.
        await sync.DeleteNoteAsync(purged.Id);

        // The mode menu takes the queued entry as its choice.
        app.Answers.Enqueue("Archiv");
        await app.Tap("ModeMenuButton");
        await app.Until(() => app.Tiles().Select(t => t.Title).SequenceEqual(["Alt"]), "Archiv");

        app.Answers.Enqueue("Papierkorb");
        // Until the trash arrives, no tile of the view before is left to tap.
        Assert.Empty(await app.Ui(() => { Screen.Tap(Screen.Find(app.Page, "ModeMenuButton")); return app.Tiles(); }));
        await app.Until(() => app.Tiles().Count == 2, "Papierkorb");
        app.Answers.Enqueue("Wiederherstellen");
        // The queued answer chooses the restore action for the picked tile.
        await app.Pick("Zurück");
        await app.Until(() => app.Tiles().Select(t => t.Title).SequenceEqual(["Weg"]), "wiederhergestellt");
        // Restoring clears the deletion time on the server instead of creating a new note.
        Assert.Null(server.Note(n => n.Id == restored.Id)!.DeletedAtUtc);

        // Signed out and in as another user, the trash view shows that user's trash.
        var (ben, _) = await server.OtherUserAsync("ben07");
        var bens = await ben.InvokeAsync<NoteDto>("SaveNote", new NoteDto { Title = "Bens" });
        // Ben's own note goes straight into his trash.
        await ben.InvokeAsync("DeleteNote", bens.Id);
        await app.Tap("Einstellungen");
        await app.UntilPage<SettingsPage>();
        // Confirms the sign-out question.
        app.Answers.Enqueue("Ja");
        await app.Tap("Abmelden");
        await app.UntilPage<LoginPage>();
        await app.Type("UsernameEntry", "ben07");
        await app.Type("PasswordEntry", "geheim123");
        await app.Tap("Anmelden");
        await app.UntilPage<NotesListPage>();
        await app.Until(() => app.Tiles() is [{ Title: "Bens" }], "Bens Papierkorb");

        // First answer picks the action for the tile, second confirms the deletion.
        app.Answers.Enqueue("Endgültig löschen");
        app.Answers.Enqueue("Löschen");
        await app.Pick();
        await app.Until(() => app.Tiles().Count == 0, "endgültig gelöscht");
        // Deleted for good means gone from the store, not just marked with a deletion time.
        Assert.Null(server.Note(n => n.Id == bens.Id));
    }

    [Fact]
    public async Task PinAndArchive_FromATilesContextMenu()
    {
        await using var app = await TestApp.StartAsync(server);
        await app.SignInAsync(server, "anna08");
        await app.Get<NotesSyncService>().SaveNoteAsync(new NoteDto { Title = "Kachel" });
        await app.Until(() => app.Tiles().Count == 1, "Kachel");

        // Uses the tile's context-menu entry, not the editor.
        await app.Ui(() => Screen.Tap(Screen.ItemControl(app.Page, 1, "Anpinnen")));
        // Once pinned, the tile's primary action offers to unpin.
        await app.Until(() => app.Tiles() is [{ IsPinned: true, PrimaryActionText: "Lösen" }], "angepinnt");
        await app.Ui(() => Screen.Tap(Screen.ItemControl(app.Page, 1, "Archivieren")));
        await app.Until(() => app.Tiles().Count == 0, "archiviert");
        // Flags per user hold (pinned, archived); both set, and the archived tile has left the
        // list.
        Assert.Equal((true, true), server.Note(n => n.Title == "Kachel")!.Flags["anna08"]);
    }

    [Fact]
    public async Task CreateOpenEditAndSave_OnTheShellRoute()
    {
        await using var app = await TestApp.StartAsync(server);
        await app.SignInAsync(server, "anna09");
        await app.Tap("Neue Notiz");
        await app.UntilPage<NoteEditPage>();
        await app.Type("TitleEntry", "Einkauf");
        await app.Type("TextEditor", "Milch");
        // No save is tapped: the wait expects the server to hold the note after a pause in typing.
        await app.Until(() => server.Note(n => n.OwnerId == "anna09") is { Title: "Einkauf", Text: "Milch" }, "nach der Tipp-Pause gespeichert");

        await app.Ui(() => Shell.Current.GoToAsync(".."));
        await app.Until(() => app.Tiles() is [{ Title: "Einkauf" }], "in der Liste");
        // Pick without a title opens the one tile in the list.
        await app.Pick();
        await app.UntilPage<NoteEditPage>();
        Assert.Equal("Milch", await app.Ui(() => app.Page.FindByName<Editor>("TextEditor").Text));
        await app.Type("TextEditor", "Milch, Brot");
        await app.Ui(() => Shell.Current.GoToAsync(".."));
        // The change made just before leaving must be saved when the page is left.
        await app.Until(() => server.Note(n => n.OwnerId == "anna09")!.Text == "Milch, Brot", "beim Verlassen gespeichert");
        // Reopening and saving updates the same note; a second note for this owner would fail
        // here.
        Assert.Single(server.Store.Notes.Values, n => n.OwnerId == "anna09");
    }

    [Fact]
    public async Task OnDesktop_EachNoteInItsOwnWindow_FrameAndOnTopRemembered()
    {
        // On the WinUI platform notes open in windows of their own instead of on the shell route.
        await using var app = await TestApp.StartAsync(server, platform: DevicePlatform.WinUI);
        await app.SignInAsync(server, "anna09w");
        // The ＋ button sits in the main window's title bar, among its trailing content.
        var newNote = ((Layout)((TitleBar)app.Host.MainWindow.TitleBar!).TrailingContent!).Children.OfType<Button>().First(b => b.Text == "＋");
        await app.Ui(newNote.SendClicked);
        await app.Until(() => app.Host.App.Windows.Count == 2, "Notizfenster");
        var window = app.Host.App.Windows[1];
        var page = (NoteEditPage)window.Page!;
        await app.Type("TitleEntry", "Fenster");
        // A non-empty note id means the typed title was saved and the note now has its server id.
        await app.Until(() => page.CurrentNoteId != Guid.Empty, "gespeichert");

        // Reports a new frame as the platform would after the user moves and resizes the window.
        await app.Ui(() => ((IWindow)window).FrameChanged(new Rect(300, 200, 500, 600)));
        // The note window's title bar holds exactly one button, the on-top toggle.
        var pin = ((Layout)((TitleBar)window.TitleBar!).TrailingContent!).Children.OfType<Button>().Single();
        await app.Ui(pin.SendClicked);
        await app.Ui(() => app.Host.App.CloseWindow(window));
        await app.Until(() => app.Host.App.Windows.Count == 1, "geschlossen");
        // No native window here, so on top could not be set; the new note keeps that state.
        Assert.False(app.Get<NoteWindowService>().IsOnTop(page.CurrentNoteId));

        await app.Until(() => app.Tiles().Count == 1, "in der Liste");
        await app.Pick();
        await app.Until(() => app.Host.App.Windows.Count == 2, "wieder geöffnet");
        // Reopening the note puts its window back at the frame reported before closing.
        Assert.Equal((300, 200, 500, 600), (app.Host.App.Windows[1].X, app.Host.App.Windows[1].Y, app.Host.App.Windows[1].Width, app.Host.App.Windows[1].Height));
    }

    [Fact]
    public async Task NoteOptions_ColourPinAlarmChecklistAndDelete()
    {
        await using var app = await TestApp.StartAsync(server);
        await app.SignInAsync(server, "anna10");
        await app.Tap("Neue Notiz");
        await app.UntilPage<NoteEditPage>();
        await app.Type("TitleEntry", "Liste");
        await app.Ui(() =>
        {
            var editor = app.Page.FindByName<Editor>("TextEditor");
            // Appends one character at a time to imitate typing; the expected text below shows the
            // typed 'o ' prefix turned into a box, the line after the break continued as a box,
            // and the first box checked once the cursor sits at position 1.
            foreach (var key in "o Milch\nBrot")
                editor.Text += key;
            editor.CursorPosition = 1;
        });
        Assert.Equal("☑ Milch\n☐ Brot", await app.Ui(() => app.Page.FindByName<Editor>("TextEditor").Text));

        await app.Tap("…");
        await app.Tap("Rot");
        // Rot gives the same card background as the note colour #EF9A9A.
        Assert.Equal(NoteColorPalette.CardBackground("#EF9A9A"), app.Page.BackgroundColor);
        await app.Ui(() => app.Page.FindByName<Switch>("PinSwitch").IsToggled = true);
        await app.Ui(() => app.Page.FindByName<DatePicker>("AlarmDatePicker").Date = DateTime.Today.AddDays(2));
        await app.Tap("Alarm setzen");
        // Waits until colour, alarm, checklist text and pinning are all on the server together.
        await app.Until(() => server.Note(n => n.OwnerId == "anna10") is { Color: "#EF9A9A", AlarmAtUtc: not null, Text: "☑ Milch\n☐ Brot" } note
            && note.Flags["anna10"].Pinned, "Farbe, Alarm, Text und Anheften gespeichert");
        var id = server.Note(n => n.OwnerId == "anna10")!.Id.ToString();
        // The scheduled alarm is found by the note id in ReturningData.
        await app.Until(() => Center.Scheduled.Any(r => r.ReturningData == id), "Alarm geplant");

        app.Answers.Enqueue("Löschen");
        await app.Tap("Notiz löschen");
        await app.UntilPage<NotesListPage>();
        Assert.NotNull(server.Note(n => n.OwnerId == "anna10")!.DeletedAtUtc);
        // Deleting moves the note to the trash and also removes its scheduled alarm.
        await app.Until(() => !Center.Scheduled.Any(r => r.ReturningData == id), "Alarm entfernt");
    }

    [Fact]
    public async Task NoteOptions_SharingForTheOwner_LeavingForOthers()
    {
        // pushes collects what Ben's connection receives, such as note updates and ended
        // collaborations.
        var (ben, pushes) = await server.OtherUserAsync("ben10");
        await using var app = await TestApp.StartAsync(server);
        await app.SignInAsync(server, "anna10b");
        var invitation = await ben.InvokeAsync<InvitationDto>("CreateContactInvitation");
        // Redeeming Ben's contact invitation makes him a contact, so the options list him as a
        // share target.
        await app.Get<StickiesHubService>().RedeemInvitationAsync(invitation.Code);

        await app.Tap("Neue Notiz");
        await app.UntilPage<NoteEditPage>();
        await app.Type("TitleEntry", "Geteilt");
        await app.Tap("…");
        await app.Until(() => app.Shows("ben10"), "Kontakt als Ziel");
        // Checks the box that sits in the same layout as Ben's label.
        await app.Ui(() => ((Layout)((Label)Screen.Find(app.Page, "ben10")).Parent).Children.OfType<CheckBox>().Single().IsChecked = true);
        await app.Until(() => pushes.Contains("NoteUpdated Geteilt"), "Ben sieht die Notiz");
        // The owner is offered no way to leave her own note.
        Assert.False(await app.Ui(() => app.Shows("Zusammenarbeit verlassen")));

        // Ben leaves while the note is open: Anna's copy no longer names him, so her next edit does not reach him.
        var geteilt = server.Note(n => n.Title == "Geteilt")!;
        Assert.True(await ben.InvokeAsync<bool>("LeaveCollaboration", geteilt.Id));
        // Waits for Anna's local copy to drop Ben before editing, so the next save carries no
        // recipients.
        await app.Until(() => app.Get<NotesSyncService>().Notes.Single(n => n.Id == geteilt.Id).Recipients.Count == 0, "Ben ist raus");
        await app.Type("TitleEntry", "Ohne Ben");
        await app.Until(() => server.Note(n => n.Id == geteilt.Id)!.Title == "Ohne Ben", "gespeichert");
        Assert.Empty(server.Note(n => n.Id == geteilt.Id)!.Recipients);

        await ben.InvokeAsync<NoteDto>("SaveNote", new NoteDto { Title = "Von Ben", Recipients = [new() { Kennung = "anna10b" }] });
        await app.Ui(() => Shell.Current.GoToAsync(".."));
        await app.Until(() => app.Tiles().Any(t => t.Title == "Von Ben"), "Bens Notiz");
        await app.Pick("Von Ben");
        await app.UntilPage<NoteEditPage>();
        await app.Tap("…");
        // For a note shared by others, neither delete nor sharing is offered.
        Assert.False(await app.Ui(() => app.Shows("Notiz löschen") || app.Shows("Teilen mit")));
        app.Answers.Enqueue("Verlassen");
        await app.Tap("Zusammenarbeit verlassen");
        await app.UntilPage<NotesListPage>();
        await app.Until(() => pushes.Contains("CollaborationEnded anna10b") && app.Tiles().All(t => t.Title != "Von Ben"), "verlassen");
        // With Ben gone, Anna's note no longer carries the shared mark.
        Assert.Equal("", await app.Ui(() => app.Tiles().Single(t => t.Title == "Ohne Ben").Marks));
    }

    [Fact]
    public async Task LiveSync_PushesNotificationsAlarms_AndATapOpensTheNote()
    {
        var (ben, _) = await server.OtherUserAsync("ben11");
        await using var app = await TestApp.StartAsync(server);
        await app.SignInAsync(server, "anna11");
        var note = await ben.InvokeAsync<NoteDto>("SaveNote", new NoteDto
        {
            Title = "Von Ben", Text = "Hallo", AlarmAtUtc = DateTime.UtcNow.AddHours(2), Recipients = [new() { Kennung = "anna11" }]
        });
        var id = note.Id.ToString();
        await app.Until(() => app.Tiles().Any(t => t.Title == "Von Ben"), "geteilte Notiz in der Liste");
        // A shared note brings both a delivered notice and its scheduled alarm, both keyed by the
        // note id.
        await app.Until(() => Center.Delivered.Any(r => r.ReturningData == id) && Center.Scheduled.Any(r => r.ReturningData == id),
            "Hinweis auf die geteilte Notiz und ihr Alarm");

        // Resending the returned note with its id updates it instead of making another.
        note.Text = "Geändert";
        await ben.InvokeAsync<NoteDto>("SaveNote", note);
        await app.Until(() => app.Tiles().Any(t => t.Preview == "Geändert"), "Änderung live");

        // Tapping the delivered notice opens that note in the editor.
        await app.Ui(() => Center.Tap(Center.Delivered.First(r => r.ReturningData == id)));
        await app.UntilPage<NoteEditPage>();
        Assert.Equal("Von Ben", await app.Ui(() => app.Page.FindByName<Entry>("TitleEntry").Text));
        note.Text = "Neu von Ben";
        await ben.InvokeAsync<NoteDto>("SaveNote", note);
        await app.Until(() => app.Page.FindByName<Editor>("TextEditor").Text == "Neu von Ben", "offene Notiz live");
        // Deleting the open note on the server closes the editor back to the list.
        await ben.InvokeAsync("DeleteNote", note.Id);
        await app.UntilPage<NotesListPage>();

        var own = await app.Get<NotesSyncService>().SaveNoteAsync(new NoteDto { Title = "Von Anna", Recipients = [new() { Kennung = "ben11" }] });
        Assert.True(await ben.InvokeAsync<bool>("LeaveCollaboration", own.Id));
        // When a recipient leaves, the owner gets a notice titled Zusammenarbeit beendet for that
        // note.
        await app.Until(() => Center.Delivered.Any(r => r.Title == "Zusammenarbeit beendet" && r.ReturningData == own.Id.ToString()), "Hinweis: verlassen");
    }

    [Fact]
    public async Task Settings_EachChoiceTakesEffect_ThenSignOut()
    {
        await using var app = await TestApp.StartAsync(server);
        await app.SignInAsync(server, "anna12", stay: true);
        await app.Tap("Einstellungen");
        await app.UntilPage<SettingsPage>();
        var settings = app.Get<SettingsService>();
        // Queues the choice, taps the value label to open the picker and waits until the label
        // shows it.
        async Task Choose(string valueLabel, string choice)
        {
            app.Answers.Enqueue(choice);
            await app.Tap(valueLabel);
            await app.Until(() => app.Page.FindByName<Label>(valueLabel).Text == choice, valueLabel);
        }

        await Choose("AppThemeValue", "Dunkel");
        Assert.Equal(AppTheme.Dark, app.Host.App.UserAppTheme);
        await Choose("NoteColorModeValue", "Immer hell");
        Assert.True(NoteColorPalette.KeepNoteColorsLight);
        await Choose("KachelGroesseValue", "Groß");
        await Choose("FontScaleValue", "Sehr groß");
        // Sehr groß sets the body font resource to 22.
        Assert.Equal(22.0, app.Host.App.Resources["FontSizeBody"]);
        await Choose("NoteTextColorValue", "Immer hell");
        await Choose("SortOrderValue", "Titel (A–Z)");
        await Choose("GroupingValue", "Geteilte zuerst");
        await app.Ui(() => app.Page.FindByName<Switch>("ChecklistSortDoneLastSwitch").IsToggled = true);
        // Immer hell for the note text colour is stored as #FFFFFF.
        Assert.Equal((KachelGroesse.Gross, "#FFFFFF", NoteSortOrder.TitleAsc, NoteGrouping.SharedFirst, true),
            (settings.KachelGroesse, settings.NoteTextColor, settings.NoteSortOrder, settings.NoteGrouping, settings.ChecklistSortDoneLast));

        // The address is loaded from the server after the page opens, hence the wait.
        await app.Until(() => app.Page.FindByName<Label>("EmailValue").Text.StartsWith("anna12@example.org"), "E-Mail geladen");
        app.Answers.Enqueue("neu@example.org");
        await app.Tap("EmailValue");
        await app.Until(() => server.Store.Accounts["anna12"].Email == "neu@example.org", "E-Mail geändert");
        // The connection drops while the prompt is open: the change fails with a message.
        app.Host.Prompt = async (_, _) => { await app.Get<StickiesHubService>().DisconnectAsync(); return "anna12@example.org"; };
        await app.Tap("EmailValue");
        // The failure is shown as a dialog with the field name, the refusal and the connection
        // reason.
        await app.Until(() => app.Dialogs.Contains("E-Mail-Adresse: Nicht geändert: Nicht mit Server verbunden"), "Fehler gezeigt");

        await app.Ui(() => app.Page.FindByName<Switch>("AutoLoginSwitch").IsToggled = false);
        // Turning auto sign-in off empties the stored token; .Result is read inside the wait's
        // condition.
        await app.Until(() => settings.GetTokenAsync().Result == "", "Token verworfen");
        app.Answers.Enqueue("Ja");
        await app.Tap("Abmelden");
        await app.UntilPage<LoginPage>();
        Assert.False(app.Get<AuthService>().IsLoggedIn);
    }

    [Fact]
    public async Task Directory_GroupsContactsAndInvitations()
    {
        var (ben, _) = await server.OtherUserAsync("ben13");
        await using var app = await TestApp.StartAsync(server);
        await app.SignInAsync(server, "anna13");
        await app.Tap("Einstellungen");
        await app.UntilPage<SettingsPage>();
        await app.Tap("Gruppen und Kontakte");
        await app.UntilPage<DirectoryPage>();

        app.Answers.Enqueue("Büro");
        await app.Tap("Neue Gruppe");
        // Creating the group offers an invite button for it.
        await app.Until(() => app.Shows("Büro") && app.Shows("Einladen"), "Gruppe angelegt");
        await app.Tap("Einladen");
        await app.Until(() => app.Dialogs.Any(d => d.StartsWith("Einladung in „Büro")), "Einladungscode");
        // Ben redeems the code the app produced, which makes him a member.
        Assert.True((await ben.InvokeAsync<RedeemResultDto>("RedeemInvitation", app.InvitationCode())).Success);
        app.Answers.Enqueue("Team");
        await app.Tap("Umbenennen");
        await app.Until(() => app.Shows("Team") && app.Shows("mit ben13"), "umbenannt, Ben ist Mitglied");
        // First answer names the member to remove, second confirms.
        app.Answers.Enqueue("ben13");
        app.Answers.Enqueue("Entfernen");
        await app.Tap("Mitglied entfernen");
        await app.Until(() => app.Shows("nur du"), "Mitglied entfernt");
        app.Answers.Enqueue("Auflösen");
        await app.Tap("Auflösen");
        await app.Until(() => !app.Shows("Team"), "aufgelöst");

        var group = await ben.InvokeAsync<GroupDto>("CreateGroup", "Bens Gruppe");
        // Anna joins Ben's group by typing a group invitation code he created.
        await app.Type("RedeemEntry", (await ben.InvokeAsync<InvitationDto>("CreateGroupInvitation", group.Id)).Code);
        await app.Tap("Einlösen");
        await app.Until(() => app.Shows("Bens Gruppe") && app.Shows("Verlassen"), "Gruppe beigetreten");
        app.Answers.Enqueue("Verlassen");
        await app.Tap("Verlassen");
        await app.Until(() => !app.Shows("Bens Gruppe"), "Gruppe verlassen");

        await app.Tap("Person einladen");
        await app.Until(() => app.Dialogs.Any(d => d.StartsWith("Einladung als Einzelkontakt")), "Kontakt-Code");
        // Ben redeems Anna's contact code, then Anna redeems one of Ben's, so the contact exists
        // from both sides.
        Assert.True((await ben.InvokeAsync<RedeemResultDto>("RedeemInvitation", app.InvitationCode())).Success);
        await app.Type("RedeemEntry", (await ben.InvokeAsync<InvitationDto>("CreateContactInvitation")).Code);
        await app.Tap("Einlösen");
        await app.Until(() => app.Shows("ben13") && app.Shows("Entfernen"), "Kontakt da");
        app.Answers.Enqueue("Entfernen");
        await app.Tap("Entfernen");
        await app.Until(() => !app.Shows("ben13"), "Kontakt entfernt");
        // Removing the contact also leaves Ben with no contacts on the server.
        Assert.Empty(await ben.InvokeAsync<List<string>>("GetMyContacts"));
    }

    [Fact]
    public async Task AppLog_ListsEntries_CopiesOneAndAll()
    {
        await using var app = await TestApp.StartAsync(server);
        await app.SignInAsync(server, "anna14");
        await app.Tap("Log");
        await app.UntilPage<LogPage>();
        var entries = app.Get<AppLogService>().Entries;
        // The list shows as many rows as the log service holds entries.
        await app.Until(() => app.Page.FindByName<CollectionView>("LogList").ItemsSource.Cast<object>().Count() == entries.Count, "Einträge");

        await app.Ui(() => Screen.Tap(Screen.ItemControl(app.Page, 1, "Kopieren")));
        // One entry is copied as [time] source: message, the time as HH:mm:ss.
        await app.Until(() => app.Host.Clipboard.Text == $"[{entries[0].Timestamp:HH:mm:ss}] {entries[0].Source}: {entries[0].Message}", "eine kopiert");
        await app.Tap("Alles kopieren");
        // Copying all gives one line per entry, joined by Environment.NewLine.
        await app.Until(() => app.Host.Clipboard.Text!.Split(Environment.NewLine).Length == entries.Count, "alle kopiert");
    }

    [Fact]
    public async Task Help_OpensFromTheSettings()
    {
        await using var app = await TestApp.StartAsync(server);
        await app.SignInAsync(server, "anna15");
        await app.Tap("Einstellungen");
        await app.UntilPage<SettingsPage>();
        await app.Tap("Hilfe");
        await app.UntilPage<HelpPage>();
        Assert.True(await app.Ui(() => app.Shows("RALNONO Stickies - Kurzhilfe")));
    }

    [Fact]
    public async Task CrashReports_KeptAsFilesOffline_SentOnceConnected()
    {
        await using var app = await TestApp.StartAsync(server);
        var folder = Path.Combine(app.DataDirectory, "crashreports");
        // Repeats dropping a failing task and forcing collection and finalizers, because an
        // unobserved task exception is reported only when its task is finalized; it ends once a
        // report file exists, which must happen before sign-in.
        await app.Until(() =>
        {
            DropFailingTask();
            GC.Collect();
            GC.WaitForPendingFinalizers();
            return Directory.Exists(folder) && Directory.GetFiles(folder).Length > 0;
        }, "Bericht als Datei");

        await app.SignInAsync(server, "anna16");
        // After sign-in the stored reports are sent and their files removed.
        await app.Until(() => Directory.GetFiles(folder).Length == 0, "Berichte gesendet");
        lock (server.Store.Lock)
            Assert.Contains(server.Store.ErrorReports, r => r.Message.Contains("Absturz-Test") && r.StackTrace.StartsWith("[Task]"));
    }

    /// <summary>
    /// Kept out of line so no local in the waiting lambda holds the dropped task and it can be
    /// collected.
    /// </summary>
    [MethodImpl(MethodImplOptions.NoInlining)]
    private static void DropFailingTask() => Task.Run(() => throw new InvalidOperationException("Absturz-Test"));

    [Fact]
    public async Task WidgetFile_HoldsPinnedFirst_WithoutArchived()
    {
        await using var app = await TestApp.StartAsync(server);
        await app.SignInAsync(server, "anna17");
        var sync = app.Get<NotesSyncService>();
        // The expected preview a b shows line breaks and runs of spaces collapsed to one space and
        // the ends trimmed.
        await sync.SaveNoteAsync(new NoteDto { Title = "Neu", Text = "a\n\n  b " });
        var pinned = await sync.SaveNoteAsync(new NoteDto { Title = "Oben" });
        await sync.SetNoteFlagsAsync(pinned.Id, true, false);
        var archived = await sync.SaveNoteAsync(new NoteDto { Title = "Archiv" });
        await sync.SetNoteFlagsAsync(archived.Id, false, true);

        var file = Path.Combine(app.DataDirectory, WidgetDataService.FileName);
        List<WidgetDataService.WidgetNote> notes = [];
        // The file is read again on each try, since it may be missing or half written; a read
        // error counts as not yet.
        await app.Until(() =>
        {
            try { notes = System.Text.Json.JsonSerializer.Deserialize<List<WidgetDataService.WidgetNote>>(File.ReadAllText(file))!; }
            catch (Exception e) when (e is IOException or System.Text.Json.JsonException) { return false; }
            // Pinned Oben first, then Neu; the archived note is left out.
            return notes.Select(n => n.Title).SequenceEqual(["Oben", "Neu"]);
        }, "Widget-Datei: angeheftet zuerst, ohne Archiv");
        Assert.Equal("a b", notes[1].Preview);
    }

    [Fact]
    public async Task MainWindowFrame_RememberedForTheNextStart()
    {
        string dataDirectory;
        await using (var first = await TestApp.StartAsync(server))
        {
            dataDirectory = first.DataDirectory;
            await first.Ui(() => ((IWindow)first.Host.MainWindow).FrameChanged(new Rect(12.5, 40, 800, 600)));
            // The frame is stored as x;y;width;height, keeping the fraction 12.5.
            Assert.Equal("12.5;40;800;600", first.Get<SettingsService>().MainWindowFrame);
        }
        await using var again = await TestApp.StartAsync(server, dataDirectory);
        var window = again.Host.MainWindow;
        Assert.Equal((12.5, 40, 800, 600), (window.X, window.Y, window.Width, window.Height));
    }

    [Fact]
    public async Task ConnectionUpkeep_ResumeReconnects_ServerErrorShown_DeletedAccountSignedOut()
    {
        var (ben, _) = await server.OtherUserAsync("ben19");
        await using var app = await TestApp.StartAsync(server);
        await app.SignInAsync(server, "anna19", stay: true);
        var hub = app.Get<StickiesHubService>();

        await hub.DisconnectAsync();
        // Resuming the window is expected to reconnect the hub that was dropped before.
        await app.Ui(() => ((IWindow)app.Host.MainWindow).Resumed());
        await app.Until(() => hub.IsConnected, "nach Resume wieder verbunden");

        var bens = await ben.InvokeAsync<NoteDto>("SaveNote", new NoteDto { Title = "Bens", Recipients = [new() { Kennung = "anna19" }] });
        // Anna is only a recipient of Ben's note, so the server refuses her delete and the app
        // shows its message.
        await app.Get<NotesSyncService>().DeleteNoteAsync(bens.Id);
        await app.Until(() => app.Dialogs.Contains("Server: Nur der Eigentümer kann diese Notiz löschen."), "Serverfehler gezeigt");

        // Deleting the account through the admin endpoint signs the app out, shows why and drops
        // the connection.
        var response = await server.Http.PostAsJsonAsync("api/admin/konto-loeschen",
            new AdminAktionRequest { Benutzername = "anna19", Code = ServerFixture.AdminCode });
        response.EnsureSuccessStatusCode();
        await app.UntilPage<LoginPage>();
        Assert.Contains("Abgemeldet: Dein Konto wurde vom Administrator gelöscht.", app.Dialogs);
        Assert.False(app.Get<AuthService>().IsLoggedIn);
        Assert.False(hub.IsConnected);
    }
}
