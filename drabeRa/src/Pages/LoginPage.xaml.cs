/*
 * Drives the sign-in screen through login, registration, emailed-code activation and password
 * reset, all on one page, by toggling which panels and buttons are visible. Each action reads the
 * entries, calls AuthService, and then shows an error, switches to a follow-up step, or connects.
 * Every path that succeeds ends in ConnectAndNavigateAsync, which connects the hub with the token
 * before leaving for the notes list. _pendingUsername carries the account between a step and its
 * follow-up, so activation, resend and reset act on the name captured earlier. LogEntryView
 * separately turns an AppLogEntry into display text and a colour.
 */
using drabeRa.Services;

namespace drabeRa.Pages;

public partial class LoginPage : ContentPage
{
    private readonly AuthService _auth;
    private readonly SettingsService _settings;
    private readonly StickiesHubService _hub;
    private readonly AppLogService _log;
    private readonly NotificationNavigationService _notificationNav;
    /// <summary>
    /// Makes auto-login run at most once per page instance, even when OnAppearing fires again after
    /// navigating back.
    /// </summary>
    private bool _autoLoginAttempted;
    /// <summary>
    /// Chooses which handler the primary button runs: false runs login, true runs registration.
    /// </summary>
    private bool _isRegisterMode = false;
    /// <summary>
    /// Holds the name from the login, registration or reset request so later steps don't re-read
    /// UsernameEntry.
    /// </summary>
    private string _pendingUsername = "";

    public LoginPage(AuthService auth, SettingsService settings, StickiesHubService hub, AppLogService log,
        NotificationNavigationService notificationNav)
    {
        InitializeComponent();
        _auth = auth;
        _settings = settings;
        _hub   = hub;
        _log = log;
        _notificationNav = notificationNav;

        // Windows: hide the navigation bar on the login page.
        if (DeviceInfo.Platform == DevicePlatform.WinUI)
            Shell.SetNavBarIsVisible(this, false);
    }

    protected override void OnAppearing()
    {
        base.OnAppearing();
        ServerLabel.Text = $"Server: {_settings.ServerUrl}  ·  ändern";
        AutoLoginCheck.IsChecked = _settings.AutoLoginEnabled;

        // Both the flag and the setting must allow it. The task is not awaited, so the page shows
        // at once and any failure stays inside TryAutoLoginAsync.
        if (!_autoLoginAttempted && _settings.AutoLoginEnabled)
        {
            _autoLoginAttempted = true;
            _ = TryAutoLoginAsync();
        }
    }

    private async Task TryAutoLoginAsync()
    {
        // Auto-login only connects if the service reports success and a non-blank token is stored.
        // If either is missing it returns quietly and leaves the manual form in place.
        var ok = await _auth.TryAutoLoginAsync();
        if (!ok) return;
        var token = await _settings.GetTokenAsync() ?? "";
        if (string.IsNullOrWhiteSpace(token)) return;
        _log.Info(nameof(LoginPage), $"Auto-Login als {_auth.CurrentUsername}");
        await ConnectAndNavigateAsync(token);
    }

    private void OnPrimaryClicked(object sender, EventArgs e)
    {
        if (_isRegisterMode) OnRegisterClicked(sender, e);
        else OnLoginClicked(sender, e);
    }

    /// <summary>
    /// The toggle button does two jobs. In the activation step it works as "Cancel", and otherwise
    /// it switches between login and register mode.
    /// </summary>
    private void OnToggleModeClicked(object sender, EventArgs e)
    {
        // "Cancel" on the activation step returns to the plain login form.
        if (ActivationPanel.IsVisible)
        {
            ActivationPanel.IsVisible = false;
            PrimaryButton.IsVisible = true;
            _isRegisterMode = true; // the toggle below flips it back to login mode
        }

        _isRegisterMode = !_isRegisterMode;
        RegistrationCodeEntry.IsVisible = _isRegisterMode;
        EmailEntry.IsVisible = _isRegisterMode;
        ActivationPanel.IsVisible = false;
        ResetPanel.IsVisible = false;
        ForgotPasswordButton.IsVisible = !_isRegisterMode;

        PrimaryButton.Text = _isRegisterMode ? "Konto erstellen" : "Anmelden";
        ModeSwitchButton.Text = _isRegisterMode ? "Zurück zur Anmeldung" : "Neu hier? Konto erstellen";
        ModeSubtitle.Text = _isRegisterMode
            ? "Neues Konto — der Aktivierungscode kommt per E-Mail"
            : "Melde dich mit deinem Konto an";
        ErrorLabel.IsVisible = false;
    }

    private async void OnLoginClicked(object sender, EventArgs e)
    {
        var username = UsernameEntry.Text?.Trim() ?? "";
        var password = PasswordEntry.Text ?? "";
        if (string.IsNullOrEmpty(username) || string.IsNullOrEmpty(password))
        {
            ShowError("Bitte Benutzername und Passwort eingeben");
            return;
        }

        SetBusy(true);
        var result = await _auth.LoginAsync(username, password);
        SetBusy(false);

        if (result.Success)
        {
            await ApplyAutoLoginPreferenceAsync();
            await ConnectAndNavigateAsync(result.Token);
            return;
        }

        if (result.NeedsActivation)
        {
            // When the account is not yet activated, the user goes to the code step, and the
            // server's message becomes the hint.
            _pendingUsername = username;
            ShowActivationStep(result.Error);
            return;
        }

        ShowError(result.Error ?? "Anmeldung fehlgeschlagen");
    }

    private async void OnRegisterClicked(object sender, EventArgs e)
    {
        var username   = UsernameEntry.Text?.Trim() ?? "";
        var password   = PasswordEntry.Text ?? "";
        var email      = EmailEntry.Text?.Trim() ?? "";
        var code       = RegistrationCodeEntry.Text?.Trim() ?? "";

        if (string.IsNullOrEmpty(username) || string.IsNullOrEmpty(password))
        {
            ShowError("Bitte Benutzername und Passwort eingeben"); return;
        }
        // Only a non-empty address containing '@' passes. For example, "a@b" is accepted and "ab"
        // is rejected. The registration code entry is not checked and may be empty.
        if (string.IsNullOrEmpty(email) || !email.Contains('@'))
        {
            ShowError("Bitte eine E-Mail-Adresse eingeben — dorthin geht der Aktivierungscode"); return;
        }

        SetBusy(true);
        // The username is passed in two argument positions.
        var result = await _auth.RegisterAsync(username, password, username, code, email);
        SetBusy(false);

        if (!result.Success)
        {
            ShowError(result.Error ?? "Registrierung fehlgeschlagen");
            return;
        }

        // Registered, but the account stays inactive until the emailed code is confirmed.
        _pendingUsername = username;
        // Here result.Error is the server's message on success. If it is null or blank,
        // ShowActivationStep falls back to its default hint.
        ShowActivationStep(result.Error);
    }

    /// <summary>Switch into the "We sent a code by email" step.</summary>
    private void ShowActivationStep(string? serverMessage)
    {
        ErrorLabel.IsVisible = false;
        EmailEntry.IsVisible = false;
        RegistrationCodeEntry.IsVisible = false;
        // With the primary button hidden, the step can be left only through the activation button
        // or ModeSwitchButton, now labelled "Abbrechen".
        PrimaryButton.IsVisible = false;
        ModeSwitchButton.Text = "Abbrechen";
        ModeSubtitle.Text = "Fast fertig";
        ActivationHint.Text = string.IsNullOrWhiteSpace(serverMessage)
            ? "Wir haben dir einen Code geschickt. Er gilt 30 Minuten."
            : serverMessage;
        ResetPanel.IsVisible = false;
        ForgotPasswordButton.IsVisible = false;
        ActivationPanel.IsVisible = true;
        ActivationCodeEntry.Focus();
    }

    private async void OnActivateClicked(object sender, EventArgs e)
    {
        var code = ActivationCodeEntry.Text?.Trim() ?? "";
        if (code.Length == 0)
        {
            ShowError("Bitte den Code aus der E-Mail eingeben");
            return;
        }

        SetBusy(true);
        // This confirms the name stored by the login or registration that opened this step, not
        // the current entry text.
        var result = await _auth.ConfirmAsync(_pendingUsername, code);
        SetBusy(false);

        if (result.Success)
        {
            await ApplyAutoLoginPreferenceAsync();
            await ConnectAndNavigateAsync(result.Token);
            return;
        }

        ShowError(result.Error ?? "Der Code wurde nicht angenommen");
    }

    private async void OnForgotPasswordClicked(object sender, EventArgs e)
    {
        var username = UsernameEntry.Text?.Trim() ?? "";
        if (string.IsNullOrEmpty(username))
        {
            ShowError("Bitte zuerst den Benutzernamen eingeben — an dessen E-Mail geht der Code");
            return;
        }

        SetBusy(true);
        // The returned text is shown as the hint whatever the outcome, and the reset panel always
        // opens. No error path is taken here.
        var hint = await _auth.RequestPasswordResetAsync(username);
        SetBusy(false);

        _pendingUsername = username;
        ErrorLabel.IsVisible = false;
        ResetHint.Text = hint;
        ResetPanel.IsVisible = true;
        ForgotPasswordButton.IsVisible = false;
        ResetCodeEntry.Focus();
    }

    private async void OnResetPasswordClicked(object sender, EventArgs e)
    {
        var code = ResetCodeEntry.Text?.Trim() ?? "";
        var newPassword = NewPasswordEntry.Text ?? "";
        if (code.Length == 0)
        {
            ShowError("Bitte den Code aus der E-Mail eingeben");
            return;
        }
        // This check runs on the client before any request. A 7-character password is rejected,
        // and an 8-character one is sent.
        if (newPassword.Length < 8)
        {
            ShowError("Das neue Passwort muss mindestens 8 Zeichen haben");
            return;
        }

        SetBusy(true);
        var error = await _auth.ResetPasswordAsync(_pendingUsername, code, newPassword);
        SetBusy(false);

        // A null return means the reset succeeded. Any non-null string is the message to show.
        if (error != null)
        {
            ShowError(error);
            return;
        }

        // Password changed -- prefill it and log in right away.
        ResetPanel.IsVisible = false;
        ForgotPasswordButton.IsVisible = true;
        UsernameEntry.Text = _pendingUsername;
        PasswordEntry.Text = newPassword;
        ErrorLabel.IsVisible = false;
        // This reuses the normal login path with the reset user and the new password now in the
        // entries, even when the username field was edited after requesting the code.
        OnLoginClicked(sender, e);
    }

    private async void OnResendClicked(object sender, EventArgs e)
    {
        SetBusy(true);
        // This resends for _pendingUsername, which is set whenever the activation step is shown.
        var error = await _auth.ResendCodeAsync(_pendingUsername);
        SetBusy(false);
        if (error == null)
            ActivationHint.Text = "Neuer Code verschickt. Sieh noch einmal in dein Postfach.";
        else
            ShowError(error);
    }

    private async void OnServerSettingsClicked(object sender, EventArgs e)
    {
        var url = await DisplayPromptAsync("Server-URL",
            "URL zum ralnonoStickiesServer:",
            initialValue: _settings.ServerUrl,
            accept: "OK",
            cancel: "Cancel");

        // A null result means the prompt was cancelled, and the URL is left unchanged. An empty
        // string is still stored after trimming.
        if (url is not null)
        {
            _settings.ServerUrl = url.Trim();
            ServerLabel.Text = $"Server: {_settings.ServerUrl}";
        }
    }

    /// <summary>
    /// The order matters: the hub must be connected before navigating to the notes list, and the
    /// pending note can only be opened after that navigation. Any exception in these steps shows
    /// the error and leaves the user on this page.
    /// </summary>
    private async Task ConnectAndNavigateAsync(string token)
    {
        SetBusy(true);
        try
        {
            await _hub.ConnectAsync(token);
            await Shell.Current.GoToAsync("//NotesListPage");
            await _notificationNav.TryOpenPendingNoteAsync();
        }
        catch (Exception ex)
        {
            ShowError($"Verbindung fehlgeschlagen: {ex.Message}");
            _log.Error(nameof(LoginPage), ex.Message);
        }
        finally
        {
            // Runs after the catch has shown its error. Because SetBusy(false) keeps an already
            // visible error, the message survives.
            SetBusy(false);
        }
    }

    private void ShowError(string message)
    {
        ErrorLabel.Text = message;
        ErrorLabel.IsVisible = true;
        // Every error shown to the user is also written to the app log as a warning.
        _log.Warning(nameof(LoginPage), message);
    }

    private void SetBusy(bool busy)
    {
        Spinner.IsRunning = busy;
        Spinner.IsVisible = busy;
        // Going busy always hides the error. Ending busy never reveals it again: an error hidden
        // by SetBusy(true) stays hidden, while one shown during the busy phase stays visible.
        ErrorLabel.IsVisible = !busy && ErrorLabel.IsVisible;
    }

    private async Task ApplyAutoLoginPreferenceAsync()
    {
        // Called only after a successful login or activation. Unchecking the box also clears the
        // stored token, so the next TryAutoLoginAsync finds no token and stops.
        _settings.AutoLoginEnabled = AutoLoginCheck.IsChecked;
        if (!AutoLoginCheck.IsChecked)
            await _settings.SetTokenAsync(null);
    }
}


/// <summary>
/// Read-only wrapper that turns an AppLogEntry into display text and a colour.
/// </summary>
public class LogEntryView
{
    private readonly AppLogEntry _entry;

    public LogEntryView(AppLogEntry entry) => _entry = entry;

    /// <summary>
    /// Formats the time of day and source, e.g. "[14:05:09] LoginPage". FullText then appends ": "
    /// and the message.
    /// </summary>
    public string Header => $"[{_entry.Timestamp:HH:mm:ss}] {_entry.Source}";
    public string Message => _entry.Message;
    public string FullText => Header + ": " + Message;

    /// <summary>
    /// Warning shows orange and Error red. Every other level falls through to green.
    /// </summary>
    public Color LevelColor => _entry.Level switch
    {
        AppLogLevel.Warning => Colors.Orange,
        AppLogLevel.Error => Colors.Red,
        _ => Colors.Green
    };
}
