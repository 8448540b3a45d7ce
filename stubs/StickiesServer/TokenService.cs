/*
 * Issues and checks HMAC-SHA256-signed tokens under a key drawn anew for each instance, so tokens
 * from an earlier instance never pass Validate.
 */
using System.Buffers.Text;
using System.Security.Cryptography;
using System.Text;
using System.Text.Json;

namespace StickiesServer;

/// <summary>
/// Tokens "header.payload.signature": base64url JSON with nameid, displayName and exp (Unix
/// seconds), signed with HMAC-SHA256 under a key made at start.
/// </summary>
public class TokenService(IConfiguration config)
{
    private readonly byte[] _key = RandomNumberGenerator.GetBytes(32);
    private readonly TimeSpan _lifetime = TimeSpan.FromSeconds(config.GetValue("TokenLifetimeSeconds", 7 * 24 * 3600));

    public string Create(string username, string displayName)
    {
        var header = Encode(new { alg = "HS256", typ = "JWT" });
        var payload = Encode(new { nameid = username, displayName, exp = DateTimeOffset.UtcNow.Add(_lifetime).ToUnixTimeSeconds() });
        return header + "." + payload + "." + Sign(header + "." + payload);
    }

    /// <summary>The user name of a well-signed token that has not expired, else null.</summary>
    public string? Validate(string? token)
    {
        var parts = token?.Split('.');
        if (parts is not { Length: 3 })
            return null;
        if (!CryptographicOperations.FixedTimeEquals(Encoding.ASCII.GetBytes(Sign(parts[0] + "." + parts[1])), Encoding.ASCII.GetBytes(parts[2])))
            return null;
        try
        {
            using var payload = JsonDocument.Parse(Base64Url.DecodeFromChars(parts[1]));
            var exp = payload.RootElement.GetProperty("exp").GetInt64();
            if (DateTimeOffset.FromUnixTimeSeconds(exp) <= DateTimeOffset.UtcNow)
                return null;
            return payload.RootElement.GetProperty("nameid").GetString();
        }
        catch (Exception e) when (e is FormatException or JsonException or KeyNotFoundException or InvalidOperationException)
        {
            return null;
        }
    }

    private static string Encode(object value) => Base64Url.EncodeToString(JsonSerializer.SerializeToUtf8Bytes(value));

    private string Sign(string data) => Base64Url.EncodeToString(HMACSHA256.HashData(_key, Encoding.ASCII.GetBytes(data)));
}
