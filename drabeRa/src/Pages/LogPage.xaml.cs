/*
 * Shows the entries of an injected AppLogService in a list and lets the user copy one entry or all
 * of them to the clipboard. While the page is visible it listens to the log's CollectionChanged
 * event and rebuilds its list of wrapper views on every change. Leaving the page removes that
 * handler. On Mac Catalyst and Windows the Shell navigation bar is hidden and a custom header row
 * with a back button is shown instead.
 */
using drabeRa.Services;

namespace drabeRa.Pages;

public partial class LogPage : ContentPage
{
    private readonly AppLogService _log;
    private readonly List<LogEntryView> _viewEntries = [];

    public LogPage(AppLogService log)
    {
        InitializeComponent();
        _log = log;
        if (DeviceInfo.Platform == DevicePlatform.MacCatalyst)
        {
            Shell.SetNavBarIsVisible(this, false);
            MacHeaderRow.IsVisible = true;
        }
        else if (DeviceInfo.Platform == DevicePlatform.WinUI)
        {
            Shell.SetNavBarIsVisible(this, false);
            MacHeaderRow.IsVisible = true;
            MacHeaderRow.Padding = new Thickness(12, 0, 8, 0);
        }
    }

    private async void OnMacBackClicked(object? sender, EventArgs e)
    {
        await Shell.Current.GoToAsync("..");
    }

    protected override void OnAppearing()
    {
        base.OnAppearing();
        RefreshEntries();
        // Removing before adding keeps repeated OnAppearing calls from attaching the handler
        // twice, which would rebuild the list twice per change.
        _log.Entries.CollectionChanged -= OnEntriesChanged;
        _log.Entries.CollectionChanged += OnEntriesChanged;
    }

    protected override void OnDisappearing()
    {
        base.OnDisappearing();
        _log.Entries.CollectionChanged -= OnEntriesChanged;
    }

    private void OnEntriesChanged(object? sender, System.Collections.Specialized.NotifyCollectionChangedEventArgs e)
    {
        RefreshEntries();
    }

    private void RefreshEntries()
    {
        _viewEntries.Clear();
        _viewEntries.AddRange(_log.Entries.Select(e => new LogEntryView(e)));
        // Reassigning the same List instance alone may be treated as no change, so clearing
        // ItemsSource first makes the list re-read the refreshed contents.
        LogList.ItemsSource = null;
        LogList.ItemsSource = _viewEntries;
    }

    private async void OnCopyEntryClicked(object? sender, EventArgs e)
    {
        // The row's BindingContext supplies the entry to copy; any other sender is ignored.
        if (sender is not Button btn || btn.BindingContext is not LogEntryView v) return;
        await Clipboard.Default.SetTextAsync(v.FullText);
        await DisplayAlertAsync("Kopiert", "Log-Meldung wurde in die Zwischenablage kopiert.", "OK");
    }

    private async void OnCopyAllClicked(object? sender, EventArgs e)
    {
        if (_viewEntries.Count == 0)
        {
            await DisplayAlertAsync("Leer", "Keine Log-Meldungen vorhanden.", "OK");
            return;
        }

        // Entries are joined in list order, one per line, using the platform newline.
        var text = string.Join(Environment.NewLine, _viewEntries.Select(v => v.FullText));
        await Clipboard.Default.SetTextAsync(text);
        await DisplayAlertAsync("Kopiert", "Alle Log-Meldungen wurden in die Zwischenablage kopiert.", "OK");
    }
}
