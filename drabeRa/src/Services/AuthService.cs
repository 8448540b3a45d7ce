/*
 * Client-side account handling against the server's auth endpoints. Login, registration, account
 * confirmation, password reset and code resend each send a JSON POST to a path built from the
 * configured server URL, and the body is read as an AuthResponse. A successful login or
 * confirmation stores the returned token and username in SettingsService and sets the in-memory
 * current user. TryAutoLoginAsync rebuilds that state at start-up by reading the stored token's
 * payload locally, and LogoutAsync clears both. HTTP and parse failures become error texts or
 * result objects rather than exceptions, so callers only inspect return values.
 */
using System;
using System.Net.Http;
using System.Net.Http.Json;
using System.Text.Json;
using System.Threading.Tasks;
using quateBex;

namespace drabeRa.Services;

public class AuthService
{
    // Einheitlicher HttpClient fuer alle Auth-Aufrufe.
    private static readonly HttpClient Http = new();

    /// <summary>
    /// Settings hold the server URL, the stored token and the remembered username; this class
    /// writes the token and username on login, confirmation, auto-login and logout.
    /// </summary>
    private SettingsService _settings;
    private AppLogService _log;

    public AuthService(SettingsService settings, AppLogService log)
    {
        _settings = settings;
        _log = log;
    }

    /// <summary>
    /// Trims trailing slashes from the server URL and leading slashes from the path so exactly one
    /// slash joins them: 'x/' with '/api/auth/login' and 'x' with 'api/auth/login' both give
    /// 'x/api/auth/login'.
    /// </summary>
    private string BuildApiUrl(string relativePath)
        => _settings.ServerUrl.TrimEnd('/') + '/' + relativePath.TrimStart('/');

    /// <summary>
    /// Set only after a successful login, confirmation or auto-login, and reset to null by
    /// LogoutAsync; registration leaves it untouched.
    /// </summary>
    public string? CurrentUsername { get; private set; }
    public string? CurrentDisplayName { get; private set; }
    /// <summary>
    /// Reflects only the in-memory username, not whether the stored token is still valid.
    /// </summary>
    public bool IsLoggedIn => !string.IsNullOrEmpty(CurrentUsername);

    /// <summary>
    /// Prueft beim App-Start, ob ein gespeicherter Token noch gueltig ist.
    /// Akzeptiert einen Token nur wenn er nicht abgelaufen ist UND der
    /// Benutzername aus dem Token gelesen werden kann.
    /// </summary>
    public async Task<bool> TryAutoLoginAsync()
    {
        var token = await _settings.GetTokenAsync();
        // A null or empty stored token means no auto-login, and nothing is cleared.
        if (string.IsNullOrEmpty(token)) return false;

        // Expiry is checked first; a token whose payload cannot be read also counts as expired and
        // takes this branch.
        if (IsTokenExpired(token))
        {
            _log.Warning("AuthService", "Auto-Login verworfen: Token ist abgelaufen.");
            // Clearing the token and username here keeps an unusable token from being tried again
            // on every start.
            await _settings.SetTokenAsync(null);
            _settings.Username = "";
            return false;
        }

        var username = ExtractUsernameFromToken(token);
        if (string.IsNullOrWhiteSpace(username))
        {
            _log.Warning("AuthService", "Auto-Login verworfen: Benutzername konnte nicht aus Token gelesen werden.");
            await _settings.SetTokenAsync(null);
            _settings.Username = "";
            return false;
        }

        // The display name is optional: a missing claim leaves CurrentDisplayName null without
        // rejecting the token.
        var displayName = ExtractDisplayNameFromToken(token);

        CurrentUsername = username;
        CurrentDisplayName = displayName;
        _settings.Username = username;
        return true;
    }

    public async Task<AuthResponse> LoginAsync(string username, string password)
    {
        try
        {
            var response = await Http.PostAsJsonAsync(BuildApiUrl("api/auth/login"),
                new LoginRequest { Username = username, Password = password });

            // The body is read before the status is checked so a server error text can be shown; a
            // body that is not JSON yields null here.
            var result = await TryReadAuthResponseAsync(response);

            if (!response.IsSuccessStatusCode)
            {
                // Kein Fehlertext im Body (z.B. 401 ohne Details) - dann
                // eine Meldung aus dem Statuscode bilden.
                var error = result?.Error;
                if (string.IsNullOrWhiteSpace(error))
                {
                    // Example: an empty 401 gives the wrong-credentials text, and an empty 500
                    // gives 'Login fehlgeschlagen (HTTP 500)'.
                    error = response.StatusCode == System.Net.HttpStatusCode.Unauthorized
                        ? "Benutzername oder Passwort falsch"
                        : $"Login fehlgeschlagen (HTTP {(int)response.StatusCode})";
                }
                // A non-success status returns here without touching the current user or the
                // stored token.
                return new AuthResponse { Success = false, Error = error };
            }
            // A success status with an unreadable or null body is still treated as a failed login.
            result ??= new AuthResponse { Success = false, Error = "Keine Antwort vom Server" };

            if (result.Success)
            {
                CurrentUsername = result.Username;
                CurrentDisplayName = result.DisplayName;
                _settings.Username = result.Username;
                await _settings.SetTokenAsync(result.Token);
                _log.Info("AuthService", "Login: " + username);
            }
            else
            {
                _log.Warning("AuthService", "Login fehlgeschlagen: " + result.Error);
            }

            return result;
        }
        catch (Exception ex)
        {
            _log.Error("AuthService", "Login-Fehler: " + ex.Message);
            // Network errors and any read failure other than JsonException end up here as a failed
            // result carrying the exception message.
            return new AuthResponse { Success = false, Error = ex.Message };
        }
    }

    public async Task<AuthResponse> RegisterAsync(string username, string password, string displayName, string registrationCode, string email)
    {
        try
        {
            var response = await Http.PostAsJsonAsync(BuildApiUrl("api/auth/register"),
                new RegisterRequest { Username = username, Password = password, DisplayName = displayName, RegistrationCode = registrationCode, Email = email });

            var result = await TryReadAuthResponseAsync(response);

            if (!response.IsSuccessStatusCode)
            {
                var error = result?.Error;
                if (string.IsNullOrWhiteSpace(error))
                {
                    // Unlike LoginAsync, a 401 gets no special text; every empty error becomes the
                    // status-code message.
                    error = $"Registrierung fehlgeschlagen (HTTP {(int)response.StatusCode})";
                }
                return new AuthResponse { Success = false, Error = error };
            }
            result ??= new AuthResponse { Success = false, Error = "Keine Antwort vom Server" };

            // Registration never logs in: even on success no token is stored and the current user
            // stays unchanged, because the account still has to be confirmed through ConfirmAsync.
            if (result.Success)
            {
                _log.Info("AuthService", "Registriert, wartet auf Aktivierung: " + username);
            }
            return result;
        }
        catch (Exception ex)
        {
            _log.Error("AuthService", "Register-Fehler: " + ex.Message);
            return new AuthResponse { Success = false, Error = ex.Message };
        }
    }

    public async Task<AuthResponse> ConfirmAsync(string username, string code)
    {
        try
        {
            var response = await Http.PostAsJsonAsync(BuildApiUrl("api/auth/confirm"),
                new ConfirmRequest { Username = username, Code = code });

            // The HTTP status is not checked here; the outcome depends only on the Success flag in
            // the body, and an unreadable body counts as a failure.
            var result = await TryReadAuthResponseAsync(response) ?? new AuthResponse { Success = false, Error = "Keine Antwort vom Server" };

            if (result.Success)
            {
                // Nach der Aktivierung liefert der Server einen Token - der
                // Client loggt sich wie nach einem Direkt-Login ein.
                CurrentUsername = result.Username;
                CurrentDisplayName = result.DisplayName;
                _settings.Username = result.Username;
                await _settings.SetTokenAsync(result.Token);
                _log.Info("AuthService", "Konto aktiviert: " + result.Username);
            }
            else
            {
                _log.Warning("AuthService", "Aktivierung fehlgeschlagen: " + result.Error);
            }

            return result;
        }
        catch (Exception ex)
        {
            _log.Error("AuthService", "Aktivierungs-Fehler: " + ex.Message);
            return new AuthResponse { Success = false, Error = ex.Message };
        }
    }

    /// <summary>
    /// Schritt 1 des Kennwort-Rueckruf-Flows: Code per E-Mail anfordern.
    /// Kein Login noetig - das Kennwort ist ja gerade weg.
    /// </summary>
    public async Task<string?> RequestPasswordResetAsync(string username)
    {
        try
        {
            var response = await Http.PostAsJsonAsync(BuildApiUrl("api/auth/passwort-vergessen"),
                new ResendRequest { Username = username });
            var result = await TryReadAuthResponseAsync(response);
            // On success the return value is the server's Error text, which may be null. On
            // failure it is that text, or a fixed fallback when no body could be read.
            return result is { Success: true } ? result.Error : result?.Error ?? "Der Server hat nicht geantwortet.";
        }
        catch (Exception ex)
        {
            _log.Error("AuthService", "Passwort-vergessen-Fehler: " + ex.Message);
            return ex.Message;
        }
    }

    /// <summary>
    /// Schritt 2: mit dem emailten Code das neue Kennwort setzen. null =
    /// Erfolg; sonst die Fehlermeldung des Servers.
    /// </summary>
    public async Task<string?> ResetPasswordAsync(string username, string code, string newPassword)
    {
        try
        {
            var response = await Http.PostAsJsonAsync(BuildApiUrl("api/auth/passwort-neu"),
                new PasswordResetRequest { Username = username, Code = code, NewPassword = newPassword });
            var result = await TryReadAuthResponseAsync(response);
            // As in ResendCodeAsync, the status code is ignored and only the body's Success flag
            // decides the outcome.
            if (result is { Success: true })
            {
                _log.Info("AuthService", "Passwort zurückgesetzt: " + username);
                return null;
            }
            return result?.Error ?? "Der Server hat nicht geantwortet.";
        }
        catch (Exception ex)
        {
            _log.Error("AuthService", "Passwort-neu-Fehler: " + ex.Message);
            return ex.Message;
        }
    }

    /// <summary>neuen Code per E-Mail anfordern. null = erfolgreich.</summary>
    public async Task<string?> ResendCodeAsync(string username)
    {
        try
        {
            var response = await Http.PostAsJsonAsync(BuildApiUrl("api/auth/resend"),
                new ResendRequest { Username = username });
            var result = await TryReadAuthResponseAsync(response);
            return result is { Success: true } ? null : (result?.Error ?? "Der Server hat nicht geantwortet.");
        }
        catch (Exception ex)
        {
            // This is the only call here that logs nothing on an exception; it just returns the
            // message.
            return ex.Message;
        }
    }

    public async Task LogoutAsync()
    {
        // In-memory state is cleared before the awaited settings write, so IsLoggedIn is already
        // false while the token is being removed.
        CurrentUsername = null;
        CurrentDisplayName = null;
        _settings.Username = "";
        await _settings.SetTokenAsync(null);
        _log.Info("AuthService", "Logout");
    }

    private static async Task<AuthResponse?> TryReadAuthResponseAsync(HttpResponseMessage response)
    {
        try
        {
            // A literal JSON null body also yields null here, and callers treat that the same as
            // an unreadable body.
            return await response.Content.ReadFromJsonAsync<AuthResponse>();
        }
        catch(JsonException)
        {
            // Kein JSON-Fehlerkoerper (z.B. leere 401) - der Aufrufer
            // produziert eine saubere Meldung aus dem Statuscode.
            return null;
        }
    }

    /// <summary>
    /// Prueft das exp-Claim des JWT (Standardformat, base64url-kodiert im
    /// zweiten Segment). Ein malformer Token gilt als abgelaufen.
    /// </summary>
    public static bool IsTokenExpired(string token)
    {
        // A token whose payload cannot be split, decoded or parsed counts as expired.
        using var doc = TryReadTokenPayload(token);
        if (doc == null) return true;
        if (!doc.RootElement.TryGetProperty("exp", out var expProp))
            return false; // kein exp-Claim -> als gueltig behandeln
        // An exp that is a string, or that does not fit a 64-bit integer (a fractional value, for
        // example), also counts as expired.
        if (expProp.ValueKind != JsonValueKind.Number || !expProp.TryGetInt64(out var expUnix))
            return true;
        var expiry = DateTimeOffset.FromUnixTimeSeconds(expUnix);
        // exp is in Unix seconds; an exp equal to the current second already counts as expired.
        return expiry <= DateTimeOffset.UtcNow;
    }

    /// <summary>
    /// Returns null when the payload cannot be read or none of the listed claims holds a string,
    /// and TryAutoLoginAsync then rejects the token.
    /// </summary>
    private static string? ExtractUsernameFromToken(string token)
    {
        using var doc = TryReadTokenPayload(token);
        if (doc == null) return null;

        // .NET JWT-Lib legt das nameid-Claim unter diesem langen URI ab;
        // Fallback aufs einfache "nameid" oder "sub" falls der Server das
        // mal so ausgibt.
        foreach (var claimName in new[]
        {
            "http://schemas.xmlsoap.org/ws/2005/05/identity/claims/nameidentifier",
            "nameid",
            "sub"
        })
        {
            // Claims are tried in the listed order and the first string value wins, even if it is
            // empty; a non-string value under a name is skipped.
            if (doc.RootElement.TryGetProperty(claimName, out var val)
                && val.ValueKind == JsonValueKind.String)
            {
                return val.GetString();
            }
        }

        return null;
    }

    private static string? ExtractDisplayNameFromToken(string token)
    {
        using var doc = TryReadTokenPayload(token);
        if (doc == null) return null;
        return doc.RootElement.TryGetProperty("displayName", out var v) && v.ValueKind == JsonValueKind.String
            ? v.GetString()
            : null;
    }

    /// <summary>
    /// The caller must dispose the returned JsonDocument, and each caller does so with using. The
    /// payload is the second dot-separated segment; fewer than two segments, bad Base64URL or
    /// invalid JSON all give null, because every exception is caught.
    /// </summary>
    private static JsonDocument? TryReadTokenPayload(string token)
    {
        try
        {
            var parts = token.Split('.');
            if (parts.Length < 2) return null;
            var payloadBytes = Base64UrlDecode(parts[1]);
            return JsonDocument.Parse(payloadBytes);
        }
        catch
        {
            return null;
        }
    }

    // JWT nutzt Base64URL ohne Padding - Convert.FromBase64String verlangt
    // aber die Zeichen + und / sowie ein Vielfaches von 4 Zeichen.
    private static byte[] Base64UrlDecode(string input)
    {
        // Example: 'ab-_' becomes 'ab+/'. A 6-character segment gets '==' and a 7-character one
        // gets '=', so both reach 8 characters. A length with remainder 1 is left as is and
        // Convert throws, which TryReadTokenPayload turns into null.
        var s = input.Replace('-', '+').Replace('_', '/');
        switch (s.Length % 4)
        {
            case 2: s += "=="; break;
            case 3: s += "="; break;
        }
        return Convert.FromBase64String(s);
    }
}
