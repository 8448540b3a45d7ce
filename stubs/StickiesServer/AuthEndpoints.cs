using System.Security.Cryptography;
using quateBex;

namespace StickiesServer;

/// <summary>
/// The sign-in stand-in: accounts with password, display name, e-mail address and activation
/// state. Every answer is an AuthResponse; codes go out through the MailOutbox.
/// </summary>
public static class AuthEndpoints
{
    private static readonly TimeSpan CodeLifetime = TimeSpan.FromMinutes(30);

    public static void Map(WebApplication app)
    {
        app.MapPost("api/auth/register", (RegisterRequest request, Store store, MailOutbox mail) =>
        {
            var username = request.Username.Trim();
            if (username.Length == 0 || request.Password.Length == 0)
                return Results.BadRequest(Fail("Benutzername und Passwort sind nötig."));
            if (!request.Email.Contains('@'))
                return Results.BadRequest(Fail("Bitte eine gültige E-Mail-Adresse angeben."));
            var account = new Account(username, Hash(request.Password),
                string.IsNullOrWhiteSpace(request.DisplayName) ? username : request.DisplayName.Trim(), request.Email.Trim());
            if (!store.AddAccount(account))
                return Results.Conflict(Fail("Diesen Benutzernamen gibt es schon."));
            SendCode(account, mail, activation: true);
            return Results.Ok(new AuthResponse { Success = true, Username = username, NeedsActivation = true, Error = CodeSent(account) });
        });

        app.MapPost("api/auth/login", (LoginRequest request, Store store, TokenService tokens) =>
        {
            var account = store.FindAccount(request.Username.Trim());
            if (account is null || !CryptographicOperations.FixedTimeEquals(account.PasswordHash, Hash(request.Password, account.PasswordHash)))
                return Results.Unauthorized();
            if (!account.Active)
                return Results.Ok(new AuthResponse { Username = account.Username, NeedsActivation = true,
                    Error = "Dein Konto ist noch nicht aktiviert. Gib den Code aus der E-Mail ein." });
            return Results.Ok(SignedIn(account, tokens));
        });

        app.MapPost("api/auth/confirm", (ConfirmRequest request, Store store, TokenService tokens) =>
        {
            var account = store.FindAccount(request.Username.Trim());
            if (account is null || !TakeCode(account, request.Code, activation: true))
                return Results.BadRequest(Fail("Der Code ist falsch oder abgelaufen."));
            account.Active = true;
            return Results.Ok(SignedIn(account, tokens));
        });

        app.MapPost("api/auth/resend", (ResendRequest request, Store store, MailOutbox mail) =>
        {
            var account = store.FindAccount(request.Username.Trim());
            if (account is null || account.Active)
                return Results.BadRequest(Fail("Für diesen Benutzer wartet keine Aktivierung."));
            SendCode(account, mail, activation: true);
            return Results.Ok(new AuthResponse { Success = true, Username = account.Username });
        });

        app.MapPost("api/auth/passwort-vergessen", (ResendRequest request, Store store, MailOutbox mail) =>
        {
            var account = store.FindAccount(request.Username.Trim());
            if (account is null || string.IsNullOrWhiteSpace(account.Email))
                return Results.Ok(Fail("Für diesen Benutzer ist keine E-Mail-Adresse hinterlegt."));
            SendCode(account, mail, activation: false);
            return Results.Ok(new AuthResponse { Success = true, Username = account.Username, Error = CodeSent(account) });
        });

        app.MapPost("api/auth/passwort-neu", (PasswordResetRequest request, Store store) =>
        {
            var account = store.FindAccount(request.Username.Trim());
            if (account is null || !TakeCode(account, request.Code, activation: false))
                return Results.BadRequest(Fail("Der Code ist falsch oder abgelaufen."));
            account.PasswordHash = Hash(request.NewPassword);
            return Results.Ok(new AuthResponse { Success = true, Username = account.Username });
        });
    }

    private static AuthResponse Fail(string error) => new() { Success = false, Error = error };

    private static string CodeSent(Account account) => $"Wir haben dir einen Code an {account.Email} geschickt. Er gilt 30 Minuten.";

    private static AuthResponse SignedIn(Account account, TokenService tokens) => new()
    {
        Success = true,
        Token = tokens.Create(account.Username, account.DisplayName),
        Username = account.Username,
        DisplayName = account.DisplayName
    };

    private static void SendCode(Account account, MailOutbox mail, bool activation)
    {
        var code = RandomNumberGenerator.GetInt32(0, 1_000_000).ToString("D6");
        var pending = (code, DateTime.UtcNow + CodeLifetime);
        if (activation)
            account.ActivationCode = pending;
        else
            account.ResetCode = pending;
        mail.Send(account.Email, account.Username,
            activation ? "Dein Aktivierungscode" : "Dein Code zum Zurücksetzen des Passworts",
            $"Code: {code} (gültig 30 Minuten)");
    }

    /// <summary>True when the code matches and has not expired; a code works once.</summary>
    private static bool TakeCode(Account account, string code, bool activation)
    {
        var pending = activation ? account.ActivationCode : account.ResetCode;
        if (pending is not { } p || p.Code != code.Trim() || p.ExpiresUtc < DateTime.UtcNow)
            return false;
        if (activation)
            account.ActivationCode = null;
        else
            account.ResetCode = null;
        return true;
    }

    /// <summary>PBKDF2 with a fresh salt; the salt is the first 16 bytes of the result.</summary>
    private static byte[] Hash(string password, byte[]? saltFrom = null)
    {
        var salt = saltFrom?[..16] ?? RandomNumberGenerator.GetBytes(16);
        return [.. salt, .. Rfc2898DeriveBytes.Pbkdf2(password, salt, 100_000, HashAlgorithmName.SHA256, 32)];
    }
}
