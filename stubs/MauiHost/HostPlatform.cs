// Stand-in for the app's platform head (WinUI / Mac Catalyst), which can't run here: it installs
// plain platform services through the Essentials seams, runs a main-thread loop, gives Application,
// windows, Shell and pages minimal handlers with a MauiContext, and routes dialogs to delegates.
// The text screen of Program.cs and the tests drive the app through it. No screen or input device.
using System.Collections.Concurrent;
using System.Globalization;
using System.Reflection;
using System.Text.Json;
using Microsoft.Maui.Controls.Internals;
using Microsoft.Maui.Dispatching;
using Microsoft.Maui.Handlers;

namespace MauiHost;

public sealed class HostPlatform
{
    private readonly HashSet<Page> _shown = [];

    private HostPlatform(string dataDirectory)
    {
        Directory.CreateDirectory(dataDirectory);
        Install(typeof(Preferences), "SetDefault", new JsonFileSettings(Path.Combine(dataDirectory, "preferences.json")));
        // Secure storage here is a plain JSON file next to the preferences, unlike MAUI's
        // SecureStorage, which keeps values in the platform's protected key store.
        Install(typeof(SecureStorage), "SetDefault", new JsonFileSettings(Path.Combine(dataDirectory, "securestorage.json")));
        Install(typeof(FileSystem), "SetCurrent", new HostFileSystem(dataDirectory));
        Install(typeof(AppInfo), "SetCurrent", new HostAppInfo());
        Install(typeof(DeviceInfo), "SetCurrent", Device);
        Install(typeof(Clipboard), "SetDefault", Clipboard);
        DispatcherProvider.SetCurrent(Ui);
        Install(typeof(MainThread), "SetCustomImplementation", (Func<bool>)(() => Ui.IsUiThread), (Action<Action>)Ui.Enqueue);
    }

    public UiThread Ui { get; } = new();
    public HostDeviceInfo Device { get; } = new();
    public HostClipboard Clipboard { get; } = new();
    public Application App { get; private set; } = null!;
    public IServiceProvider Services { get; private set; } = null!;
    public IMauiContext Context { get; private set; } = null!;
    public Window MainWindow { get; private set; } = null!;

    /// <summary>The dialogs the app shows; the text screen asks stdin, tests answer in code.</summary>
    public Func<Page, AlertArguments, Task<bool>> Alert { get; set; } = (_, _) => Task.FromResult(false);
    public Func<Page, ActionSheetArguments, Task<string>> ActionSheet { get; set; } = (_, a) => Task.FromResult(a.Cancel);
    public Func<Page, PromptArguments, Task<string>> Prompt { get; set; } = (_, _) => Task.FromResult<string>(null!);

    /// <summary>The page in front: the last note window's page, else the Shell's current page.</summary>
    public Page? CurrentPage => App.Windows.Count > 1 ? App.Windows[^1].Page : Shell.Current?.CurrentPage;

    /// <summary>Starts the app as its platform head would: MauiProgram, the App and its first window.</summary>
    public static async Task<HostPlatform> StartAsync(string dataDirectory, DevicePlatform? platform = null)
    {
        var host = new HostPlatform(dataDirectory);
        if (platform is { } p)
            host.Device.Platform = p;
        await host.Ui.InvokeAsync(() =>
        {
            var mauiApp = drabeRa.MauiProgram.CreateMauiApp();
            host.Services = mauiApp.Services;
            host.Context = new MauiContext(new HostServices(host, mauiApp.Services));
            host.App = (Application)mauiApp.Services.GetRequiredService<IApplication>();
            host.App.Handler = new HostAppHandler(host);
            host.MainWindow = host.OpenWindow(new ActivationState(host.Context));
            return Task.CompletedTask;
        });
        await host.Ui.WaitIdleAsync();
        return host;
    }

    private static void Install(Type seam, string setter, params object[] implementation) =>
        seam.GetMethod(setter, BindingFlags.Static | BindingFlags.NonPublic | BindingFlags.Public)!.Invoke(null, implementation);

    internal Window OpenWindow(IActivationState state)
    {
        var window = (Window)((IApplication)App).CreateWindow(state);
        window.Handler = Handler(new HostWindowHandler());
        ((IWindow)window).Created();
        ((IWindow)window).Activated();
        if (window.Page is Shell shell)
        {
            shell.Handler = Handler(new HostViewHandler());
            // Shell sends no Navigated here when it switches items; its CurrentState changes on every navigation.
            shell.PropertyChanged += (_, e) =>
            {
                if (e.PropertyName == nameof(Shell.CurrentState))
                    Ui.Enqueue(ShowCurrentPage);
            };
        }
        ShowCurrentPage();
        return window;
    }

    internal void CloseWindow(Window window)
    {
        ((IWindow)window).Deactivated();
        ((IWindow)window).Destroying();
        ShowCurrentPage();
    }

    /// <summary>
    /// What the platform's Shell renderer does: builds the current root page, gives it a handler,
    /// sends Appearing to it and Disappearing to the page left. A note window's page appears and
    /// disappears with its window, as Window itself sends it.
    /// </summary>
    private void ShowCurrentPage()
    {
        if (Shell.Current?.CurrentItem?.CurrentItem?.CurrentItem is IShellContentController content)
            content.GetOrCreateContent();
        if (CurrentPage is { } front)
            front.Handler ??= Handler(new HostViewHandler());
        var current = Shell.Current?.CurrentPage;
        foreach (var left in _shown.Where(p => p != current).ToList())
        {
            left.SendDisappearing();
            _shown.Remove(left);
        }
        if (current is null)
            return;
        _shown.Add(current);
        current.SendAppearing();
    }

    private T Handler<T>(T handler) where T : IElementHandler
    {
        handler.SetMauiContext(Context);
        return handler;
    }
}

/// <summary>The main-thread loop: queued work runs one item at a time on one thread.</summary>
public sealed class UiThread : SynchronizationContext, IDispatcher, IDispatcherProvider
{
    private readonly BlockingCollection<Action> _queue = [];
    private readonly Thread _thread;
    private int _pending;
    private long _lastWork = Environment.TickCount64;

    public UiThread()
    {
        _thread = new Thread(() =>
        {
            SetSynchronizationContext(this);
            foreach (var work in _queue.GetConsumingEnumerable())
            {
                try { work(); }
                catch (Exception ex) { Console.Error.WriteLine("[UI] " + ex); }
                finally { _lastWork = Environment.TickCount64; Interlocked.Decrement(ref _pending); }
            }
        }) { IsBackground = true, Name = "UI" };
        _thread.Start();
    }

    public bool IsUiThread => Thread.CurrentThread == _thread;

    public void Enqueue(Action work)
    {
        Interlocked.Increment(ref _pending);
        _queue.Add(work);
    }

    public override void Post(SendOrPostCallback callback, object? state) => Enqueue(() => callback(state));

    public override void Send(SendOrPostCallback callback, object? state)
    {
        if (IsUiThread) callback(state);
        else InvokeAsync(() => { callback(state); return Task.CompletedTask; }).Wait();
    }

    public override SynchronizationContext CreateCopy() => this;

    public bool IsDispatchRequired => !IsUiThread;
    public bool Dispatch(Action action) { Enqueue(action); return true; }
    public bool DispatchDelayed(TimeSpan delay, Action action) { _ = Task.Delay(delay).ContinueWith(_ => Enqueue(action)); return true; }
    public IDispatcherTimer CreateTimer() => new UiTimer(this);
    public IDispatcher? GetForCurrentThread() => this;

    /// <summary>Runs work on the loop and hands back its result or exception.</summary>
    public Task<T> InvokeAsync<T>(Func<Task<T>> work)
    {
        var done = new TaskCompletionSource<T>(TaskCreationOptions.RunContinuationsAsynchronously);
        Enqueue(async () =>
        {
            try { done.SetResult(await work()); }
            catch (Exception ex) { done.SetException(ex); }
        });
        return done.Task;
    }

    public Task InvokeAsync(Func<Task> work) => InvokeAsync(async () => { await work(); return true; });

    /// <summary>Waits until the loop has had nothing to do for quietMs, at most maxMs.</summary>
    public async Task WaitIdleAsync(int quietMs = 300, int maxMs = 10_000)
    {
        var end = Environment.TickCount64 + maxMs;
        while (Environment.TickCount64 < end && (_pending > 0 || Environment.TickCount64 - _lastWork < quietMs))
            await Task.Delay(20);
    }

    private sealed class UiTimer(UiThread ui) : IDispatcherTimer
    {
        private Timer? _timer;
        public TimeSpan Interval { get; set; }
        public bool IsRepeating { get; set; } = true;
        public bool IsRunning => _timer is not null;
        public event EventHandler? Tick;

        public void Start()
        {
            Stop();
            _timer = new Timer(_ => ui.Enqueue(() =>
            {
                if (!IsRepeating) Stop();
                Tick?.Invoke(this, EventArgs.Empty);
            }), null, Interval, IsRepeating ? Interval : Timeout.InfiniteTimeSpan);
        }

        public void Stop()
        {
            _timer?.Dispose();
            _timer = null;
        }
    }
}

/// <summary>Preferences and secure storage alike: string values in a JSON file, kept across starts.</summary>
public sealed class JsonFileSettings(string path) : IPreferences, ISecureStorage
{
    private readonly Dictionary<string, string> _values =
        File.Exists(path) ? JsonSerializer.Deserialize<Dictionary<string, string>>(File.ReadAllText(path)) ?? [] : [];

    private static string Key(string key, string? sharedName) => sharedName is null ? key : sharedName + "/" + key;

    public bool ContainsKey(string key, string? sharedName = null) { lock (_values) return _values.ContainsKey(Key(key, sharedName)); }
    public void Remove(string key, string? sharedName = null) => Change(v => v.Remove(Key(key, sharedName)));
    /// <summary>
    /// Removes every key whatever sharedName is, unlike MAUI Preferences, which clears only the
    /// named shared store.
    /// </summary>
    public void Clear(string? sharedName = null) => Change(v => v.Clear());

    public void Set<T>(string key, T value, string? sharedName = null) =>
        Change(v => v[Key(key, sharedName)] = Convert.ToString(value, CultureInfo.InvariantCulture) ?? "");

    public T Get<T>(string key, T defaultValue, string? sharedName = null)
    {
        lock (_values)
            return _values.TryGetValue(Key(key, sharedName), out var text)
                ? (T)Convert.ChangeType(text, typeof(T), CultureInfo.InvariantCulture)
                : defaultValue;
    }

    public Task<string?> GetAsync(string key) => Task.FromResult(ContainsKey(key) ? Get<string?>(key, null) : null);
    public Task SetAsync(string key, string value) { Set(key, value); return Task.CompletedTask; }
    bool ISecureStorage.Remove(string key) { var had = ContainsKey(key); Remove(key); return had; }
    public void RemoveAll() => Clear();

    private void Change(Action<Dictionary<string, string>> change)
    {
        lock (_values)
        {
            change(_values);
            File.WriteAllText(path, JsonSerializer.Serialize(_values));
        }
    }
}

public sealed class HostFileSystem(string dataDirectory) : IFileSystem
{
    public string AppDataDirectory { get; } = dataDirectory;
    public string CacheDirectory { get; } = Directory.CreateDirectory(Path.Combine(dataDirectory, "cache")).FullName;
    /// <summary>
    /// No package file exists here and the call throws at once instead of returning a task, while
    /// MAUI opens files bundled with the app.
    /// </summary>
    public Task<Stream> OpenAppPackageFileAsync(string filename) => throw new FileNotFoundException(filename);
    public Task<bool> AppPackageFileExistsAsync(string filename) => Task.FromResult(false);
}

public sealed class HostAppInfo : IAppInfo
{
    private static readonly AssemblyName App = typeof(drabeRa.MauiProgram).Assembly.GetName();
    public string PackageName => "de.selvetro.drabeRa";
    public string Name => App.Name!;
    public string VersionString => Version.ToString(3);
    public Version Version => App.Version!;
    public string BuildString => Version.Revision.ToString(CultureInfo.InvariantCulture);
    /// <summary>
    /// Does nothing in this host, while MAUI opens the system's settings page for the app.
    /// </summary>
    public void ShowSettingsUI() { }
    /// <summary>
    /// Always Light here, whereas MAUI reports the theme the system currently asks for.
    /// </summary>
    public AppTheme RequestedTheme => AppTheme.Light;
    public AppPackagingModel PackagingModel => AppPackagingModel.Unpackaged;
    public LayoutDirection RequestedLayoutDirection => LayoutDirection.LeftToRight;
}

public sealed class HostDeviceInfo : IDeviceInfo
{
    /// <summary>
    /// Model and manufacturer are fixed texts in this host, where MAUI reads them from the device.
    /// </summary>
    public string Model => "MauiHost";
    public string Manufacturer => "drabeRa";
    public string Name => Environment.MachineName;
    public string VersionString => Version.ToString();
    public Version Version => Environment.OSVersion.Version;
    /// <summary>Unknown, so the app takes its Shell-route paths; tests may set WinUI.</summary>
    public DevicePlatform Platform { get; set; } = DevicePlatform.Unknown;
    public DeviceIdiom Idiom => DeviceIdiom.Desktop;
    public DeviceType DeviceType => DeviceType.Virtual;
}

public sealed class HostClipboard : IClipboard
{
    public string? Text { get; private set; }
    public bool HasText => !string.IsNullOrEmpty(Text);
    public event EventHandler<EventArgs>? ClipboardContentChanged;
    /// <summary>
    /// Keeps the text only in this object's memory, so nothing reaches the system clipboard that
    /// MAUI's Clipboard writes to.
    /// </summary>
    public Task SetTextAsync(string? text) { Text = text; ClipboardContentChanged?.Invoke(this, EventArgs.Empty); return Task.CompletedTask; }
    public Task<string?> GetTextAsync() => Task.FromResult(Text);
}

/// <summary>The app's services, plus the dialog delegates under the keys MAUI asks for.</summary>
internal sealed class HostServices(HostPlatform host, IServiceProvider app) : IKeyedServiceProvider
{
    public object? GetService(Type serviceType) => app.GetService(serviceType);

    // MAUI takes the dialog services once, when the window is set up; they call the host's current delegates.
    public object? GetKeyedService(Type serviceType, object? serviceKey) => serviceKey switch
    {
        "Microsoft.Maui.Controls.DisplayAlert" => (Func<Page, AlertArguments, Task<bool>>)((page, a) => host.Alert(page, a)),
        "Microsoft.Maui.Controls.DisplayActionSheet" => (Func<Page, ActionSheetArguments, Task<string>>)((page, a) => host.ActionSheet(page, a)),
        "Microsoft.Maui.Controls.DisplayPrompt" => (Func<Page, PromptArguments, Task<string>>)((page, a) => host.Prompt(page, a)),
        _ => (app as IKeyedServiceProvider)?.GetKeyedService(serviceType, serviceKey)
    };

    public object GetRequiredKeyedService(Type serviceType, object? serviceKey) =>
        GetKeyedService(serviceType, serviceKey) ?? throw new InvalidOperationException($"No service {serviceType} for {serviceKey}");
}

internal sealed class HostAppHandler(HostPlatform host) : ElementHandler<IApplication, object>(
    new PropertyMapper<IApplication, HostAppHandler>(),
    new CommandMapper<IApplication, HostAppHandler>
    {
        [nameof(IApplication.OpenWindow)] = (h, _, request) =>
            h.Host.OpenWindow(new ActivationState(h.Host.Context, ((OpenWindowRequest)request!).State ?? new PersistedState())),
        [nameof(IApplication.CloseWindow)] = (h, _, window) => h.Host.CloseWindow((Window)window!),
        [nameof(IApplication.ActivateWindow)] = (_, _, window) => ((IWindow)window!).Activated(),
    })
{
    public HostPlatform Host { get; } = host;
    protected override object CreatePlatformElement() => new();
}

internal sealed class HostWindowHandler() : ElementHandler<IWindow, object>(new PropertyMapper<IWindow, HostWindowHandler>())
{
    protected override object CreatePlatformElement() => new();
}

internal sealed class HostViewHandler() : ViewHandler<IView, object>(new PropertyMapper<IView, HostViewHandler>())
{
    protected override object CreatePlatformView() => new();
}
