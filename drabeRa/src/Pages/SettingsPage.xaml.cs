/*
 * Settings screen that shows stored preferences and writes the user's changes back to
 * SettingsService. OnAppearing fills the controls from the settings while _isLoading is set, and
 * RefreshValueLabels turns each stored choice into label text through the option arrays. Every
 * choice row opens an action sheet through AskAsync, stores the chosen index as a setting, applies
 * any immediate effect and refreshes the labels. The e-mail address is read from and written to
 * the server through the hub, and only while it is connected. Logout tears down the hub, auth and
 * sync state in turn before returning to the login route.
 */
using System;
using System.Threading.Tasks;
using drabeRa.Services;
using quateBex;
using Microsoft.Maui.ApplicationModel;
using Microsoft.Maui.Devices;

namespace drabeRa.Pages;

public partial class SettingsPage : ContentPage
{
    /// <summary>
    /// Order differs from AppThemeSetting, so ThemeIndex and the switch in OnAppThemeTapped
    /// translate between the two.
    /// </summary>
    private static readonly string[] ThemeOptions = { "Hell", "Dunkel", "Wie das System" };
    /// <summary>
    /// Index 1 means KeepNoteColorsLight is true and index 0 means false.
    /// </summary>
    private static readonly string[] NoteColorOptions = { "Angepasst (gedeckt)", "Immer hell" };
    /// <summary>
    /// Each position equals a FontScale value, because the handler casts the chosen index straight
    /// to the enum.
    /// </summary>
    private static readonly string[] FontScaleOptions = { "Klein", "Normal", "Groß", "Sehr groß" };
    /// <summary>
    /// Index 1 stands for the stored colour "#FFFFFF"; any other stored colour displays as index 0.
    /// </summary>
    private static readonly string[] NoteTextColorOptions = { "Automatisch", "Immer hell" };
    /// <summary>
    /// This array and the two below line up with NoteSortOrder, NoteGrouping and KachelGroesse in
    /// the same order, since handlers cast indexes to them and back.
    /// </summary>
    private static readonly string[] SortOrderOptions = { "Letzte Änderung", "Titel (A–Z)" };
    private static readonly string[] GroupingOptions = { "Ohne Trennung", "Meine zuerst", "Geteilte zuerst" };
    private static readonly string[] KachelGroesseOptions = { "Klein", "Mittel", "Groß" };

    private readonly SettingsService _settings;
    private readonly AuthService _auth;
    private readonly StickiesHubService _hub;
    private readonly NotesSyncService _sync;
    private readonly NoteWindowService _noteWindows;
    /// <summary>
    /// Set while OnAppearing fills the controls, so the TextChanged and Toggled events raised by
    /// that fill don't write back or clear the token.
    /// </summary>
    private bool _isLoading;

    public SettingsPage(SettingsService settings, AuthService auth, StickiesHubService hub, NotesSyncService sync, NoteWindowService noteWindows)
    {
        InitializeComponent();
        _settings = settings;
        _auth = auth;
        _hub = hub;
        _sync = sync;
        _noteWindows = noteWindows;

        // Mac Catalyst hides the Shell bar and shows the page's own header row; the return skips
        // the WinUI branch.
        if (DeviceInfo.Platform == DevicePlatform.MacCatalyst)
        {
            Shell.SetNavBarIsVisible(this, false);
            MacHeaderRow.IsVisible = true;
            return;
        }

        // WinUI uses the same header row, with 12 left and 8 right padding.
        if (DeviceInfo.Platform == DevicePlatform.WinUI)
        {
            Shell.SetNavBarIsVisible(this, false);
            MacHeaderRow.IsVisible = true;
            MacHeaderRow.Padding = new Thickness(12, 0, 8, 0);
        }
    }

    private async void OnMacBackClicked(object sender, EventArgs e)
    {
        await Shell.Current.GoToAsync("..");
    }

    private async void OnDirectoryClicked(object sender, EventArgs e)
    {
        await Shell.Current.GoToAsync("DirectoryPage");
    }

    /// <summary>
    /// Offline, the label is set at once; otherwise the address is fetched and the labels are
    /// posted to the main thread wherever the await resumes.
    /// </summary>
    private async Task LadeEmailAsync()
    {
        if (!_hub.IsConnected)
        {
            EmailValue.Text = "(offline)";
            return;
        }

        try
        {
            var adresse = await _hub.GetMyEmailAsync();
            MainThread.BeginInvokeOnMainThread(() =>
            {
                // A blank address shows "nicht hinterlegt ›" and a hint that password reset needs
                // one; otherwise the address plus an arrow.
                EmailValue.Text = string.IsNullOrWhiteSpace(adresse) ? "nicht hinterlegt ›" : adresse + "  ›";
                EmailHintLabel.Text = string.IsNullOrWhiteSpace(adresse)
                    ? "Ohne Adresse lässt sich ein vergessenes Passwort nicht zurücksetzen"
                    : "Hierhin geht der Code, wenn du dein Passwort vergisst";
            });
        }
        catch
        {
            // Any failure only replaces the value text; the hint keeps its previous wording.
            MainThread.BeginInvokeOnMainThread(() =>
            {
                EmailValue.Text = "(nicht abrufbar)";
            });
        }
    }

    private async void OnEditEmailClicked(object sender, EventArgs e)
    {
        if (!_hub.IsConnected)
        {
            await DisplayAlertAsync("E-Mail-Adresse", "Dafür muss die App mit dem Server verbunden sein.", "OK");
            return;
        }

        try
        {
            var aktuell = await _hub.GetMyEmailAsync();
            // The prompt is prefilled with the current server address, limited to 120 characters,
            // using the e-mail keyboard.
            var eingabe = await DisplayPromptAsync(
                "E-Mail-Adresse",
                "Dorthin schicken wir den Code, wenn du dein Passwort vergisst.",
                "OK",
                "Cancel",
                null,
                120,
                Keyboard.Email,
                aktuell);
            if (string.IsNullOrWhiteSpace(eingabe) || eingabe.Trim() == aktuell)
                return;

            RedeemResultDto ergebnis = await _hub.SetMyEmailAsync(eingabe.Trim());
            // The server's message is shown whatever the outcome; the label is reloaded only on
            // success.
            await DisplayAlertAsync("E-Mail-Adresse", ergebnis.Message, "OK");
            if (ergebnis.Success)
                await LadeEmailAsync();
        }
        catch (Exception ex)
        {
            // The connection can drop after the check above; the server call then throws.
            await DisplayAlertAsync("E-Mail-Adresse", "Nicht geändert: " + ex.Message, "OK");
        }
    }

    /// <summary>
    /// Runs on each appearance, so returning from another page reloads every control from the
    /// settings.
    /// </summary>
    protected override void OnAppearing()
    {
        base.OnAppearing();
        _isLoading = true;
        ServerUrlEntry.Text = _settings.ServerUrl;
        // The task is discarded; LadeEmailAsync catches its own server errors.
        _ = LadeEmailAsync();
        AutoLoginSwitch.IsToggled = _settings.AutoLoginEnabled;
        ChecklistSortDoneLastSwitch.IsToggled = _settings.ChecklistSortDoneLast;
        RefreshValueLabels();
        _isLoading = false;
    }

    /// <summary>
    /// Writes the current setting of each choice into its value label, through the option arrays.
    /// </summary>
    private void RefreshValueLabels()
    {
        // ThemeIndex maps System, or any unlisted value, to position 2.
        AppThemeValue.Text = ThemeOptions[ThemeIndex(_settings.AppTheme)];
        NoteColorModeValue.Text = NoteColorOptions[_settings.KeepNoteColorsLight ? 1 : 0];
        // The stored enum value serves directly as array index, so it must lie within 0 to 3.
        FontScaleValue.Text = FontScaleOptions[(int)_settings.FontScale];
        // Compared case-insensitively, so "#ffffff" shows "Immer hell" while "#111111" shows
        // "Automatisch".
        NoteTextColorValue.Text = NoteTextColorOptions[_settings.NoteTextColor.Equals("#FFFFFF", StringComparison.OrdinalIgnoreCase) ? 1 : 0];
        SortOrderValue.Text = SortOrderOptions[(int)_settings.NoteSortOrder];
        GroupingValue.Text = GroupingOptions[(int)_settings.NoteGrouping];
        KachelGroesseValue.Text = KachelGroesseOptions[(int)_settings.KachelGroesse];
    }

    private static int ThemeIndex(AppThemeSetting theme)
    {
        switch (theme)
        {
            case AppThemeSetting.Light:
                return 0;
            case AppThemeSetting.Dark:
                return 1;
            default:
                return 2;
        }
    }

    /// <summary>
    /// DisplayActionSheetAsync returns the chosen text, or the cancel text or null; neither is in
    /// the options, so IndexOf yields -1, which callers treat as no change.
    /// </summary>
    private async Task<int> AskAsync(string title, string[] options)
    {
        var choice = await DisplayActionSheetAsync(title, "Abbrechen", null, options);
        return Array.IndexOf(options, choice);
    }

    private async void OnAppThemeTapped(object sender, EventArgs e)
    {
        var index = await AskAsync("Erscheinungsbild", ThemeOptions);
        if (index < 0)
            return;

        // Index 2 maps to System.
        var theme = index switch
        {
            0 => AppThemeSetting.Light,
            1 => AppThemeSetting.Dark,
            _ => AppThemeSetting.System
        };
        // Stored and applied at once; the apply step is skipped if the current application isn't
        // App.
        _settings.AppTheme = theme;
        (Application.Current as App)?.ApplyAppTheme(theme);
        RefreshValueLabels();
    }

    private async void OnNoteColorModeTapped(object sender, EventArgs e)
    {
        var index = await AskAsync("Notizfarben im Dunkelmodus", NoteColorOptions);
        if (index < 0)
            return;

        _settings.KeepNoteColorsLight = index == 1;
        // The static palette flag is updated too, so note colours follow the new choice without a
        // restart.
        NoteColorPalette.KeepNoteColorsLight = _settings.KeepNoteColorsLight;

        // Keeping notes light while text is white gives light text on light notes, so the user is
        // offered "#111111", the value shown as "Automatisch".
        if (_settings.KeepNoteColorsLight && _settings.NoteTextColor.Equals("#FFFFFF", StringComparison.OrdinalIgnoreCase))
        {
            if (await DisplayAlertAsync(
                    "Schriftfarbe anpassen?",
                    "Die Schriftfarbe in Notizen steht auf Immer hell. Auf hellen Notizen ist das kaum lesbar. Auf Automatisch umstellen?",
                    "Umstellen",
                    "So lassen"))
            {
                _settings.NoteTextColor = "#111111";
            }
        }

        // Reapplies the stored theme unchanged, after the palette flag has changed.
        RefreshValueLabels();
        (Application.Current as App)?.ApplyAppTheme(_settings.AppTheme);
    }

    private async void OnKachelGroesseTapped(object sender, EventArgs e)
    {
        var index = await AskAsync("Kachelgröße in der Liste", KachelGroesseOptions);
        if (index < 0)
            return;

        _settings.KachelGroesse = (KachelGroesse)index;
        RefreshValueLabels();
    }

    private async void OnFontScaleTapped(object sender, EventArgs e)
    {
        var index = await AskAsync("Schriftgröße", FontScaleOptions);
        if (index < 0)
            return;

        var scale = (FontScale)index;
        // The new scale is applied before it is stored.
        FontSizeHelper.Apply(scale);
        _settings.FontScale = scale;
        RefreshValueLabels();
    }

    private async void OnNoteTextColorTapped(object sender, EventArgs e)
    {
        var index = await AskAsync("Schriftfarbe in Notizen", NoteTextColorOptions);
        if (index < 0)
            return;

        // "Automatisch" is stored as "#111111" and "Immer hell" as "#FFFFFF".
        _settings.NoteTextColor = index == 1 ? "#FFFFFF" : "#111111";
        RefreshValueLabels();
    }

    private async void OnSortOrderTapped(object sender, EventArgs e)
    {
        var index = await AskAsync("Sortierung", SortOrderOptions);
        if (index < 0)
            return;

        _settings.NoteSortOrder = (NoteSortOrder)index;
        RefreshValueLabels();
    }

    private async void OnGroupingTapped(object sender, EventArgs e)
    {
        var index = await AskAsync("Gruppierung", GroupingOptions);
        if (index < 0)
            return;

        _settings.NoteGrouping = (NoteGrouping)index;
        RefreshValueLabels();
    }

    private void OnServerUrlChanged(object sender, TextChangedEventArgs e)
    {
        if (_isLoading)
            return;

        // A null Text falls back to a fixed default address; any other text is stored trimmed.
        _settings.ServerUrl = ServerUrlEntry.Text?.Trim() ?? "https://stickies.example/ralnonoStickies";
    }

    private async void OnAutoLoginChanged(object sender, ToggledEventArgs e)
    {
        if (_isLoading)
            return;

        _settings.AutoLoginEnabled = e.Value;
        // Turning auto-login off also deletes the stored token; turning it back on restores none.
        if (!e.Value)
            await _settings.SetTokenAsync(null);
    }

    private void OnChecklistSortDoneLastChanged(object sender, ToggledEventArgs e)
    {
        if (_isLoading)
            return;

        _settings.ChecklistSortDoneLast = e.Value;
    }

    private async void OnHelpClicked(object sender, EventArgs e)
    {
        await Shell.Current.GoToAsync("HelpPage");
    }

    private async void OnLogoutClicked(object sender, EventArgs e)
    {
        // Falls back to "(unbekannt)" when no user name is known.
        var username = _auth.CurrentUsername ?? "(unbekannt)";
        if (!await DisplayAlertAsync("Abmelden", "Benutzer " + username + " wird abgemeldet. Fortfahren?", "Ja", "Nein"))
            return;

        // Hub, auth and sync are torn down in this order, auto-login is turned off, then the
        // absolute "//LoginPage" route replaces the navigation stack.
        await _hub.DisconnectAsync();
        await _auth.LogoutAsync();
        _sync.Clear();
        _settings.AutoLoginEnabled = false;
        await Shell.Current.GoToAsync("//LoginPage");
    }
}
