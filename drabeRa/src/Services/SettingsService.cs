namespace drabeRa.Services;

/// <summary>
/// Speichert Anwendungseinstellungen lokal in den Preferences, das Token im sicheren Speicher.
/// </summary>
public class SettingsService
{
    private const string KeyServerUrl = "server_url";
    private const string KeyFontScale = "font_scale";
    private const string KeyKachelGroesse = "kachel_groesse";
    private const string KeyUsername = "username";
    private const string KeyAutoLoginEnabled = "auto_login_enabled";
    private const string KeyNoteTextColor = "note_text_color";
    private const string KeyNoteSortOrder = "note_sort_order";
    private const string KeyNoteGrouping = "note_grouping";
    private const string KeyChecklistSortDoneLast = "checklist_sort_done_last";
    private const string KeyToken = "auth_token";
    private const string KeyTokenFallback = "auth_token_fallback";
    private const string KeyNoteWindowFrames = "note_window_frames";
    private const string KeyNoteWindowsNotOnTop = "note_windows_not_on_top";
    private const string KeyMainWindowFrame = "main_window_frame";
    private const string KeyAppTheme = "app_theme";
    private const string KeyKeepNoteColorsLight = "keep_note_colors_light";

    /// <summary>Produktive Standard-Uri. MauiProgram erhebt sie zur Basisadresse
    /// unter Windows UND macOS (Notizen-Kachel aktualisiert dann ohne weitere Einrichtung).</summary>
    public const string DefaultServerUrl = "https://notes-server.example/stickies";

    /// <summary>Frueherer Entwicklungsstandard, der — weil frisch eingetragen —
    /// in <see cref="Preferences" /> gespeichert wurde und den neuen Standard
    /// verdeckt. Ein neuerer Produktiv-Eintrag wird nie ersetzt; nur diese drei
    /// zweifelsfreien Entwicklungsformen gelten als ausgeschieden.</summary>
    public const string LegacyDefaultServerUrl = "http://localhost:5174";

    private bool _umzugVersucht;

    public string ServerUrl
    {
        get
        {
            var abgelegt = Preferences.Default.Get(KeyServerUrl, DefaultServerUrl);
            // A migrated value is written back, so later reads skip the migration.
            if (ShouldMigrateToProduction(abgelegt))
            {
                Preferences.Default.Set(KeyServerUrl, DefaultServerUrl);
                return DefaultServerUrl;
            }

            return abgelegt;
        }
        set => Preferences.Default.Set(KeyServerUrl, value);
    }

    /// <summary>Nur eindeutig ausgeschiedene Werte werden umgezogen: ein aelterer
    /// Entwicklungsstandard und Localhost. Andere Entwicklungsziele bleiben
    /// unangetastet, damit Arbeit gegen eigene Instanzen nicht ueberschrieben wird.</summary>
    private static bool ShouldMigrateToProduction(string? value)
    {
        // Empty or whitespace values count as missing and fall back to the production address.
        if (string.IsNullOrWhiteSpace(value))
        {
            return true;
        }

        if (string.Equals(value, LegacyDefaultServerUrl, StringComparison.OrdinalIgnoreCase))
        {
            return true;
        }

        // Catches the scheme-less form, with or without a trailing slash, which the Uri check
        // below would not read as localhost.
        if (value.Trim().TrimEnd('/').Equals("localhost:5174", StringComparison.OrdinalIgnoreCase))
        {
            return true;
        }

        // Any scheme or path on localhost port 5174 is migrated; other ports and hosts are left as
        // they are.
        return Uri.TryCreate(value, UriKind.Absolute, out var uri)
            && uri.Host.Equals("localhost", StringComparison.OrdinalIgnoreCase) && uri.Port == 5174;
    }

    public FontScale FontScale
    {
        get => (FontScale)Preferences.Default.Get(KeyFontScale, (int)FontScale.Normal);
        set => Preferences.Default.Set(KeyFontScale, (int)value);
    }

    public string Username
    {
        get => Preferences.Default.Get(KeyUsername, "");
        set
        {
            // An empty name removes the key instead of storing an empty string.
            if (string.IsNullOrEmpty(value))
                Preferences.Default.Remove(KeyUsername);
            else
                Preferences.Default.Set(KeyUsername, value);
        }
    }

    public bool AutoLoginEnabled
    {
        get => Preferences.Default.Get(KeyAutoLoginEnabled, false);
        set => Preferences.Default.Set(KeyAutoLoginEnabled, value);
    }

    public string NoteTextColor
    {
        get => Preferences.Default.Get(KeyNoteTextColor, "#111111");
        set => Preferences.Default.Set(KeyNoteTextColor, value);
    }

    public KachelGroesse KachelGroesse
    {
        get => (KachelGroesse)Preferences.Default.Get(KeyKachelGroesse, (int)KachelGroesse.Mittel);
        set => Preferences.Default.Set(KeyKachelGroesse, (int)value);
    }

    /// <summary>
    /// Tile width follows the tile size: small 200, large 340, anything else 260.
    /// </summary>
    public double KachelZielbreite => KachelGroesse switch
    {
        KachelGroesse.Klein => 200,
        KachelGroesse.Gross => 340,
        _ => 260
    };

    /// <summary>
    /// Visible text lines per tile: small 5, large 13, anything else 8.
    /// </summary>
    public int KachelTextzeilen => KachelGroesse switch
    {
        KachelGroesse.Klein => 5,
        KachelGroesse.Gross => 13,
        _ => 8
    };

    public NoteSortOrder NoteSortOrder
    {
        get => (NoteSortOrder)Preferences.Default.Get(KeyNoteSortOrder, (int)NoteSortOrder.UpdatedDesc);
        set => Preferences.Default.Set(KeyNoteSortOrder, (int)value);
    }

    public NoteGrouping NoteGrouping
    {
        get => (NoteGrouping)Preferences.Default.Get(KeyNoteGrouping, (int)NoteGrouping.None);
        set => Preferences.Default.Set(KeyNoteGrouping, (int)value);
    }

    public bool ChecklistSortDoneLast
    {
        get => Preferences.Default.Get(KeyChecklistSortDoneLast, false);
        set => Preferences.Default.Set(KeyChecklistSortDoneLast, value);
    }

    /// <summary>Farbschema der App (Command Center). Vorgabe: hell.</summary>
    public AppThemeSetting AppTheme
    {
        get => (AppThemeSetting)Preferences.Default.Get(KeyAppTheme, (int)AppThemeSetting.Light);
        set => Preferences.Default.Set(KeyAppTheme, (int)value);
    }

    /// <summary>Notizen (Stickies, Reports, Braindumps) <b>ausschliesslich</b> auf
    /// ihrer hellen Zettelfarbe zeigen — unabhaengig vom
    /// App-Farbschema. Vorgabe: aus.</summary>
    public bool KeepNoteColorsLight
    {
        get => Preferences.Default.Get(KeyKeepNoteColorsLight, false);
        set => Preferences.Default.Set(KeyKeepNoteColorsLight, value);
    }

    public string MainWindowFrame
    {
        get => Preferences.Default.Get(KeyMainWindowFrame, "");
        set => Preferences.Default.Set(KeyMainWindowFrame, value);
    }

    public string NoteWindowFrames
    {
        get => Preferences.Default.Get(KeyNoteWindowFrames, "");
        set => Preferences.Default.Set(KeyNoteWindowFrames, value);
    }

    /// <summary>Notiz-IDs, deren Fenster NICHT im Vordergrund pinnt. Standard ist
    /// AN (den Gegenstand der Notiz im Blick haben), wie bei nativen Stickies
    /// auf dem Mac. Windows selbst weiss nicht, welche Fenster pinnen —
    /// deshalb merkt die App sich die Ausnahmen.</summary>
    public string NoteWindowsNotOnTop
    {
        get => Preferences.Default.Get(KeyNoteWindowsNotOnTop, "");
        set => Preferences.Default.Set(KeyNoteWindowsNotOnTop, value);
    }

    /// <summary>
    /// Refresh-Token aus sicherem Speicher lesen. Faellt der sichere Speicher aus
    /// (z. B. MacCatalyst ohne Schluesselbundzugriff), bleibt <see cref="KeyTokenFallback" />
    /// lesbar — so wird die Anmeldung beim naechsten Start trotzdem wiederhergestellt.
    /// </summary>
    public async Task<string?> GetTokenAsync()
    {
        try
        {
            var sicher = await SecureStorage.Default.GetAsync(KeyToken);
            if (!string.IsNullOrWhiteSpace(sicher))
                return sicher;
        }
        catch
        {
            // SecureStorage auf dieser Plattform nicht verfuegbar — Ersatzspeicher nutzen.
        }

        // Reached when secure storage throws or holds no usable token.
        var ersatz = Preferences.Default.Get(KeyTokenFallback, string.Empty);

        // Token lag noch nur im Preferences-Ersatz (frueherer Fehllauf, Sandbox-Wechsel):
        // in den sicheren Speicher umziehen, sobald er verfuegbar ist.
        if (!_umzugVersucht && !string.IsNullOrWhiteSpace(ersatz))
        {
            _umzugVersucht = true;
            await SetTokenAsync(ersatz);
        }

        return ersatz;
    }

    public async Task SetTokenAsync(string? token)
    {
        // An empty token clears both stores, so a logout leaves no fallback copy behind.
        if (string.IsNullOrWhiteSpace(token))
        {
            try { SecureStorage.Default.Remove(KeyToken); } catch { /* nicht vorhanden */ }
            Preferences.Default.Remove(KeyTokenFallback);
            return;
        }

        try
        {
            await SecureStorage.Default.SetAsync(KeyToken, token);
            // SetAsync meldet auf manchen Plattformen Erfolg, ohne den Wert zu speichern
            // (MacCatalyst ohne Entitlement, Sandbox-UID-Aenderung) — nachprüfen.
            if (await SecureStorage.Default.GetAsync(KeyToken) == token)
            {
                Preferences.Default.Remove(KeyTokenFallback);
                return;
            }
        }
        catch
        {
            // SecureStorage auf dieser Plattform nicht verfuegbar — Ersatzspeicher nutzen.
        }

        Preferences.Default.Set(KeyTokenFallback, token);
    }
}
