using System.Net.Http.Json;
using System.Reflection;
using drabeRa.Pages;
using drabeRa.Services;
using MauiHost;
using Microsoft.AspNetCore.Builder;
using Microsoft.AspNetCore.SignalR.Client;
using Plugin.LocalNotification;
using quateBex;
using StickiesServer;

[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace drabeRa.Tests;

/// <summary>The server stand-in, in the test process on 127.0.0.1 with a free port.</summary>
public sealed class ServerFixture : IAsyncLifetime
{
    public const string AdminCode = "admin-test";
    public WebApplication App { get; private set; } = null!;
    public string Url { get; private set; } = "";
    public HttpClient Http { get; private set; } = null!;
    public Store Store => App.Services.GetRequiredService<Store>();
    public MailOutbox Outbox => App.Services.GetRequiredService<MailOutbox>();

    public async Task InitializeAsync()
    {
        App = ServerApp.Build(["--urls", "http://127.0.0.1:0", "--AdminCode=" + AdminCode]);
        await App.StartAsync();
        Url = App.Urls.First();
        Http = new HttpClient { BaseAddress = new Uri(Url) };
    }

    public async Task DisposeAsync()
    {
        await App.StopAsync();
        foreach (var dataDirectory in TestApp.DataDirectories)
        {
            try { Directory.Delete(dataDirectory, recursive: true); }
            catch (IOException) { /* a late write of an ended app; the folder stays in the temp folder */ }
        }
    }

    public StoredNote? Note(Func<StoredNote, bool> match)
    {
        lock (Store.Lock) return Store.Notes.Values.FirstOrDefault(match);
    }

    public string LastCode(string username) =>
        Outbox.Mails.Last(m => m.Username == username).Body.Split(' ')[1];

    /// <summary>A new, activated account; returns its token.</summary>
    public async Task<string> AccountAsync(string username, string password = "geheim123")
    {
        await Http.PostAsJsonAsync("api/auth/register", new RegisterRequest { Username = username, Password = password, Email = username + "@example.org" });
        var confirmed = await Http.PostAsJsonAsync("api/auth/confirm", new ConfirmRequest { Username = username, Code = LastCode(username) });
        return (await confirmed.Content.ReadFromJsonAsync<AuthResponse>())!.Token;
    }

    /// <summary>Another user, signed in through a plain hub connection, who records the pushes it gets.</summary>
    public async Task<(HubConnection Hub, List<string> Pushes)> OtherUserAsync(string username)
    {
        var token = await AccountAsync(username);
        var pushes = new List<string>();
        var hub = new HubConnectionBuilder()
            .WithUrl(Url + "/stickieshub", o => o.AccessTokenProvider = () => Task.FromResult<string?>(token))
            .Build();
        hub.On<NoteDto>("NoteUpdated", n => { lock (pushes) pushes.Add("NoteUpdated " + n.Title); });
        hub.On<Guid>("NoteDeleted", id => { lock (pushes) pushes.Add("NoteDeleted " + id); });
        hub.On<CollaborationEndedDto>("CollaborationEnded", c => { lock (pushes) pushes.Add("CollaborationEnded " + c.LeftUsername); });
        await hub.StartAsync();
        return (hub, pushes);
    }
}

[CollectionDefinition("App")]
public class AppCollection : ICollectionFixture<ServerFixture>;

/// <summary>
/// The app as MauiProgram joins it, started on the platform stand-in of stubs/MauiHost with its own
/// data folder and pointed at the test server. Dialogs take their answers from <see cref="Answers"/>
/// (none left: cancel) and are noted in <see cref="Dialogs"/>.
/// </summary>
public sealed class TestApp : IAsyncDisposable
{
    private TestApp(HostPlatform host, string dataDirectory)
    {
        Host = host;
        DataDirectory = dataDirectory;
        host.Alert = (_, a) => Task.FromResult(Answer(a.Title + ": " + a.Message) == a.Accept && a.Accept is not null);
        host.ActionSheet = (_, a) => Task.FromResult(Answer(a.Title) ?? a.Cancel);
        host.Prompt = (_, a) => Task.FromResult(Answer(a.Title + ": " + a.Message)!);
    }

    public HostPlatform Host { get; }
    public string DataDirectory { get; }
    public Queue<string?> Answers { get; } = new();
    public List<string> Dialogs { get; } = [];
    public Page Page => Host.CurrentPage!;

    public static async Task<TestApp> StartAsync(ServerFixture server, string? dataDirectory = null,
        string? preferences = null, DevicePlatform? platform = null)
    {
        dataDirectory ??= NewDataDirectory();
        var preferencesFile = Path.Combine(dataDirectory, "preferences.json");
        if (!File.Exists(preferencesFile))
            await File.WriteAllTextAsync(preferencesFile, preferences ?? $$"""{"server_url":"{{server.Url}}"}""");
        var app = new TestApp(await HostPlatform.StartAsync(dataDirectory, platform), dataDirectory);
        await app.Host.Ui.WaitIdleAsync(100);
        return app;
    }

    /// <summary>The data folders made for the tests; the server fixture removes them at the end.</summary>
    public static List<string> DataDirectories { get; } = [];

    public static string NewDataDirectory()
    {
        var dataDirectory = Directory.CreateTempSubdirectory("drabeRa-test-").FullName;
        DataDirectories.Add(dataDirectory);
        return dataDirectory;
    }

    private string? Answer(string dialog)
    {
        lock (Dialogs) Dialogs.Add(dialog);
        return Answers.TryDequeue(out var answer) ? answer : null;
    }

    public T Get<T>() where T : notnull => Host.Services.GetRequiredService<T>();

    public Task<T> Ui<T>(Func<T> work) => Host.Ui.InvokeAsync(() => Task.FromResult(work()));

    public Task Ui(Action work) => Ui(() => { work(); return true; });

    public Task Tap(string key) => Ui(() => Screen.Tap(Screen.Find(Page, key)));

    public Task Type(string key, string text) => Ui(() => ((InputView)Screen.Find(Page, key)).Text = text);

    public Task<string> Text(string name) => Ui(() => Page.FindByName<Label>(name).Text ?? "");

    /// <summary>Whether the page shows a control with that name or text (call on the main thread).</summary>
    public bool Shows(string key)
    {
        try { Screen.Find(Page, key); return true; }
        catch (InvalidOperationException) { return false; }
    }

    /// <summary>The code of the last invitation a dialog showed.</summary>
    public string InvitationCode()
    {
        lock (Dialogs) return Dialogs.Last(d => d.Contains("Code: ")).Split("Code: ")[1][..8];
    }

    /// <summary>Waits, up to 10 s, until the condition holds on the main thread.</summary>
    public async Task Until(Func<bool> condition, string what)
    {
        for (var end = DateTime.UtcNow.AddSeconds(10); DateTime.UtcNow < end; await Task.Delay(50))
            if (await Ui(condition))
                return;
        Assert.Fail("Nicht erreicht: " + what);
    }

    public Task UntilPage<TPage>() where TPage : Page => Until(() => Host.CurrentPage is TPage, typeof(TPage).Name);

    public List<NoteListItem> Tiles() => (List<NoteListItem>?)((NotesListPage)Page).FindByName<CollectionView>("NotesList").ItemsSource ?? [];

    /// <summary>Taps the list's tile with that title, or the first one.</summary>
    public Task Pick(string? title = null) =>
        Ui(() => ((NotesListPage)Page).FindByName<CollectionView>("NotesList").SelectedItem = Tiles().First(t => title is null || t.Title == title));

    /// <summary>Signs in through the login page as a user made on the server.</summary>
    public async Task SignInAsync(ServerFixture server, string username, bool stay = false)
    {
        await server.AccountAsync(username);
        await UntilPage<LoginPage>();
        await Type("UsernameEntry", username);
        await Type("PasswordEntry", "geheim123");
        if (stay)
            await Ui(() => Page.FindByName<CheckBox>("AutoLoginCheck").IsChecked = true);
        await Tap("Anmelden");
        await UntilPage<NotesListPage>();
        await Until(() => Get<StickiesHubService>().IsConnected, "verbunden");
    }

    /// <summary>Ends the app as its process would: the connection closes and its handlers go.</summary>
    public async ValueTask DisposeAsync()
    {
        await Get<StickiesHubService>().DisconnectAsync();
        typeof(LocalNotificationCenter).GetField(nameof(LocalNotificationCenter.NotificationActionTapped), BindingFlags.Instance | BindingFlags.NonPublic)!
            .SetValue(LocalNotificationCenter.Current, null);
        await Host.Ui.WaitIdleAsync(50);
    }
}
