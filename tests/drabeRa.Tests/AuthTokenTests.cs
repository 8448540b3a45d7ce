/*
 * Checks how the app reads the exp claim of a stored token, without any real signature.
 */
using System.Text;
using drabeRa.Services;

namespace drabeRa.Tests;

public class AuthTokenTests
{
    /// <summary>
    /// Builds a three-part token with a fixed header and a dummy signature, base64url-encoding the
    /// payload by dropping padding and swapping '+' and '/' for '-' and '_'; the expected results
    /// show the signature is never checked.
    /// </summary>
    private static string Token(string payloadJson) =>
        "e30." + Convert.ToBase64String(Encoding.UTF8.GetBytes(payloadJson)).TrimEnd('=').Replace('+', '-').Replace('/', '_') + ".sig";

    [Fact]
    public void TokenExpiry_FollowsExpClaim_AndUnreadableTokensCountAsExpired()
    {
        var now = DateTimeOffset.UtcNow.ToUnixTimeSeconds();
        Assert.False(AuthService.IsTokenExpired(Token($"{{\"nameid\":\"anna\",\"exp\":{now + 3600}}}")));
        Assert.True(AuthService.IsTokenExpired(Token($"{{\"nameid\":\"anna\",\"exp\":{now - 1}}}")));
        // No exp claim: treated as valid; a non-integer exp or an unreadable payload: expired.
        Assert.False(AuthService.IsTokenExpired(Token("{\"nameid\":\"anna\"}")));
        Assert.True(AuthService.IsTokenExpired(Token("{\"exp\":\"morgen\"}")));
        Assert.True(AuthService.IsTokenExpired("kein-token"));
        Assert.True(AuthService.IsTokenExpired("a.%%%.c"));
    }
}
