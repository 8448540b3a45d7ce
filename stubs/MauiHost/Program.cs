// The app's start on this machine, with the platform head's stand-in (HostPlatform) and a text
// screen: after each step it prints the page in front and reads one command from stdin.
// Start: dotnet run --project stubs/MauiHost -- --data host-data   (commands: see Screen.Help)
using System.Collections.Concurrent;
using System.Text;
using drabeRa.Services;
using MauiHost;
using Microsoft.Maui.Controls.Internals;
using Plugin.LocalNotification;

var dataDirectory = args.SkipWhile(a => a != "--data").Skip(1).FirstOrDefault() ?? "host-data";
var host = await HostPlatform.StartAsync(Path.GetFullPath(dataDirectory));

// Dialogs wait in a queue until the loop below prints them and reads the answer.
var dialogs = new ConcurrentQueue<(string Text, string?[] Choices, TaskCompletionSource<string?> Answer)>();
Task<string?> Ask(string text, params string?[] choices)
{
    var answer = new TaskCompletionSource<string?>(TaskCreationOptions.RunContinuationsAsynchronously);
    dialogs.Enqueue((text, choices.Where(c => c is not null).ToArray(), answer));
    return answer.Task;
}
// An alert resolves to true only when its accept text is chosen. The question goes to the console
// and waits there instead of opening a native dialog.
host.Alert = async (_, a) => await Ask($"{a.Title}\n{a.Message}", a.Accept, a.Cancel) == a.Accept && a.Accept is not null;
host.ActionSheet = async (_, a) => await Ask(a.Title ?? "Auswahl", [.. a.Buttons, a.Destruction, a.Cancel]) ?? a.Cancel;
// An empty line gives null, as cancelling a MAUI prompt does. The initial value is only printed,
// not filled in, so it is not returned when nothing is typed.
host.Prompt = async (_, a) => (await Ask($"{a.Title}\n{a.Message}\n(Text eingeben, leere Zeile = {a.Cancel}; Vorgabe: {a.InitialValue})")) is { Length: > 0 } text ? text : null!;

host.Services.GetRequiredService<AppLogService>().Entries.CollectionChanged += (_, e) =>
{
    foreach (AppLogEntry entry in e.NewItems ?? Array.Empty<AppLogEntry>())
        Console.WriteLine($"  [Log {entry.Timestamp:HH:mm:ss} {entry.Level}] {entry.Source}: {entry.Message}");
};

Console.WriteLine(Screen.Help);
while (true)
{
    await host.Ui.WaitIdleAsync(500);
    if (dialogs.TryDequeue(out var dialog))
    {
        Console.WriteLine("\n*** " + dialog.Text);
        for (var i = 0; i < dialog.Choices.Length; i++)
            Console.WriteLine($"  {i + 1}) {dialog.Choices[i]}");
        Console.Write("? ");
        var reply = Console.ReadLine() ?? "";
        // A prompt takes the text; a choice its number or text, anything else the last choice (cancel).
        dialog.Answer.SetResult(
            dialog.Choices.Length == 0 ? reply
            : int.TryParse(reply, out var n) && n >= 1 && n <= dialog.Choices.Length ? dialog.Choices[n - 1]
            : dialog.Choices.Contains(reply) ? reply
            : dialog.Choices[^1]);
        continue;
    }
    Console.WriteLine(await host.Ui.InvokeAsync(() => Task.FromResult(Screen.Render(host))));
    Console.Write("> ");
    var line = Console.ReadLine();
    if (line is null || line.Trim() == "quit")
        break;
    try
    {
        var output = await host.Ui.InvokeAsync(() => Task.FromResult(Screen.Run(host, line.Trim())));
        if (output.Length > 0)
            Console.WriteLine(output);
    }
    catch (Exception ex)
    {
        Console.WriteLine("! " + ex.Message);
    }
}

/// <summary>The text screen: prints a page's visible content and carries out the commands.</summary>
public static class Screen
{
    public const string Help = """
        Befehle: tap <Name|Text>       Knopf, Toolbar-Eintrag oder antippbares Label
                 type <Name|Platzhalter> <Text>   (\n ist Enter)
                 caret <Name> <Zeile>   Schreibmarke hinter das erste Zeichen der Zeile
                 toggle <Name|Text>     Schalter oder Checkbox
                 pick <n>               Listeneintrag n oeffnen
                 item <n> <Text>        Knopf oder Kontextmenue-Eintrag in Listeneintrag n
                 back | resume | notifications | notify <n> | quit   (leere Zeile: neu zeigen)
        """;

    public static string Render(HostPlatform host)
    {
        var page = host.CurrentPage;
        if (page is null)
            return "(keine Seite)";
        var text = new StringBuilder($"\n===== {page.Title ?? page.GetType().Name} =====\n");
        if (Shell.GetNavBarIsVisible(page) && page.ToolbarItems.Count > 0)
            text.AppendLine("Toolbar: " + string.Join("  ", page.ToolbarItems.Select(t => $"[{t.Text}]")));
        if (page is ContentPage { Content: { } content })
            Walk(content, text, 0);
        return text.ToString();
    }

    private static void Walk(Element element, StringBuilder text, int depth)
    {
        if (element is VisualElement { IsVisible: false })
            return;
        var indent = new string(' ', depth * 2);
        if (element is CollectionView list)
        {
            var items = (list.ItemsSource as System.Collections.IEnumerable)?.Cast<object>().ToList() ?? [];
            if (items.Count == 0 && list.EmptyView is View empty)
                Walk(empty, text, depth);
            for (var i = 0; i < items.Count; i++)
                text.AppendLine($"{indent}{i + 1}. " + string.Join(" | ", Leaves(ItemView(list, items[i])).Select(Describe).Where(d => d.Length > 0)));
            return;
        }
        // A row (horizontal layout, or a grid of one row) shows on one line.
        if (element is HorizontalStackLayout || element is Grid { RowDefinitions.Count: <= 1 })
        {
            var line = string.Join("  ", Leaves(element).Select(Describe).Where(d => d.Length > 0));
            if (line.Length > 0)
                text.AppendLine(indent + line);
            return;
        }
        var own = Describe(element);
        if (own.Length > 0)
            text.AppendLine(indent + own);
        foreach (var child in ((IVisualTreeElement)element).GetVisualChildren().OfType<Element>())
            Walk(child, text, element is Layout ? depth : depth + 1);
    }

    private static IEnumerable<Element> Leaves(Element element)
    {
        if (element is VisualElement { IsVisible: false })
            yield break;
        var children = ((IVisualTreeElement)element).GetVisualChildren().OfType<Element>().ToList();
        if (children.Count == 0 || element is Entry or Editor or Button or Label)
        {
            yield return element;
            yield break;
        }
        foreach (var leaf in children.SelectMany(Leaves))
            yield return leaf;
    }

    private static string Describe(Element element)
    {
        var name = string.IsNullOrEmpty(element.StyleId) ? "" : element.StyleId + ":";
        return element switch
        {
            Label { Text: null or "" } => "",
            Label label when label.GestureRecognizers.Count > 0 => $"<{name}{label.Text}>",
            Label label => label.MaxLines > 0 ? string.Join(" / ", label.Text.Split('\n').Take(label.MaxLines)) : label.Text.Replace("\n", " / "),
            Entry entry => $"{name}[{(string.IsNullOrEmpty(entry.Text) ? "(" + entry.Placeholder + ")" : entry.IsPassword ? "*****" : entry.Text)}]",
            Editor editor => $"{name}[{(string.IsNullOrEmpty(editor.Text) ? "(" + editor.Placeholder + ")" : editor.Text.Replace("\n", " / "))}]",
            Button button => $"[ {button.Text} ]",
            DatePicker date => $"{name}[{date.Date:dd.MM.yyyy}]",
            TimePicker time => $"{name}[{time.Time:hh\\:mm}]",
            Switch toggle => $"{name}({(toggle.IsToggled ? "an" : "aus")})",
            CheckBox check => $"{name}[{(check.IsChecked ? "x" : " ")}]",
            _ => ""
        };
    }

    private static View ItemView(CollectionView list, object item)
    {
        var view = (View)list.ItemTemplate.CreateContent();
        view.BindingContext = item;
        return view;
    }

    private static IEnumerable<Element> All(Element element) =>
        element is VisualElement { IsVisible: false }
            ? []
            : ((IVisualTreeElement)element).GetVisualChildren().OfType<Element>().SelectMany(All).Prepend(element);

    /// <summary>A visible control by x:Name, text or placeholder, or a toolbar item by text.</summary>
    public static object Find(Page page, string key) =>
        (page is ContentPage { Content: { } content }
            ? All(content).FirstOrDefault(e => e.StyleId == key)
              ?? All(content).FirstOrDefault(e => e is Button b && b.Text == key || e is Label l && l.Text == key
                  || e is InputView i && i.Placeholder == key)
            : null)
        ?? (object?)page.ToolbarItems.FirstOrDefault(t => t.Text == key)
        ?? throw new InvalidOperationException($"\"{key}\" ist hier nicht zu sehen.");

    /// <summary>Taps a button, toolbar item, menu item or antippbares Label.</summary>
    public static void Tap(object control)
    {
        switch (control)
        {
            case Button button: button.SendClicked(); break;
            case MenuItem item: ((IMenuItemController)item).Activate(); break;
            case View view when view.GestureRecognizers.OfType<TapGestureRecognizer>().FirstOrDefault() is { } tap:
                typeof(TapGestureRecognizer).GetMethod("SendTapped", System.Reflection.BindingFlags.Instance | System.Reflection.BindingFlags.NonPublic)!
                    .Invoke(tap, [view, null]);
                break;
            default: throw new InvalidOperationException("Das laesst sich nicht antippen.");
        }
    }

    /// <summary>Button or context-menu entry with the given text in list item n (1-based).</summary>
    public static object ItemControl(Page page, int n, string text)
    {
        var (list, listItem) = ListItem(page, n);
        var view = ItemView(list, listItem);
        return All(view).OfType<Button>().FirstOrDefault(b => b.Text == text)
            ?? (object?)All(view).Select(FlyoutBase.GetContextFlyout).OfType<MenuFlyout>().SelectMany(m => m).OfType<MenuFlyoutItem>().FirstOrDefault(m => m.Text == text)
            ?? throw new InvalidOperationException($"\"{text}\" gibt es in Eintrag {n} nicht.");
    }

    /// <summary>The page's list and its item n (1-based).</summary>
    private static (CollectionView List, object Item) ListItem(Page page, int n)
    {
        var list = All(((ContentPage)page).Content).OfType<CollectionView>().First();
        return (list, ((System.Collections.IEnumerable)list.ItemsSource).Cast<object>().ElementAt(n - 1));
    }

    public static string Run(HostPlatform host, string line)
    {
        var page = host.CurrentPage ?? throw new InvalidOperationException("Keine Seite.");
        var (command, rest) = line.IndexOf(' ') is var space and > 0 ? (line[..space], line[(space + 1)..]) : (line, "");
        switch (command)
        {
            case "":
                return "";
            case "tap":
                Tap(Find(page, rest));
                return "";
            case "type":
                var parts = rest.Split(' ', 2);
                var typed = parts.Length > 1 ? parts[1].Replace("\\n", "\n") : "";
                switch (Find(page, parts[0]))
                {
                    case DatePicker date: date.Date = DateTime.ParseExact(typed, "dd.MM.yyyy", null); break;
                    case TimePicker time: time.Time = TimeSpan.Parse(typed); break;
                    case InputView input:
                        // Typed one character at a time, as a keyboard does; "\n" is Enter.
                        input.Text = "";
                        foreach (var character in typed)
                            input.Text += character;
                        break;
                }
                return "";
            case "caret":
                // The caret right after the first character of line n, where a checkbox sits.
                var (editor, lineNumber) = ((Editor)Find(page, rest.Split(' ')[0]), int.Parse(rest.Split(' ')[1]));
                editor.CursorPosition = string.Join("\n", (editor.Text ?? "").Split('\n').Take(lineNumber - 1)).Length + (lineNumber > 1 ? 2 : 1);
                return "";
            case "toggle":
                var control = Find(page, rest);
                // A label names the switch or check box beside it.
                if (control is Label { Parent: Layout row })
                    control = row.Children.First(c => c is Switch or CheckBox);
                switch (control)
                {
                    case Switch toggle: toggle.IsToggled = !toggle.IsToggled; break;
                    case CheckBox check: check.IsChecked = !check.IsChecked; break;
                }
                return "";
            case "pick":
                var (list, picked) = ListItem(page, int.Parse(rest));
                list.SelectedItem = picked;
                return "";
            case "item":
                var item = rest.Split(' ', 2);
                Tap(ItemControl(page, int.Parse(item[0]), item[1]));
                return "";
            case "back":
                if (host.App.Windows.Count > 1)
                    host.App.CloseWindow(host.App.Windows[^1]);
                else
                    _ = Shell.Current.GoToAsync("..");
                return "";
            case "resume":
                ((IWindow)host.MainWindow).Resumed();
                return "";
            case "notifications":
                var delivered = LocalNotificationCenter.Current.Delivered;
                return string.Join("\n", delivered.Select((r, i) => $"{i + 1}. {r.Title}: {r.Description}")
                    .Concat(LocalNotificationCenter.Current.Scheduled.Select(r => $"   geplant {r.Schedule.NotifyTime:dd.MM.yyyy HH:mm}: {r.Title}"))
                    .DefaultIfEmpty("(keine Benachrichtigungen)"));
            case "notify":
                LocalNotificationCenter.Current.Tap(LocalNotificationCenter.Current.Delivered[int.Parse(rest) - 1]);
                return "";
            default:
                return Help;
        }
    }
}
