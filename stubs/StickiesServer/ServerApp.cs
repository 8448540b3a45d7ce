using System.Security.Claims;
using Microsoft.AspNetCore.SignalR;
using quateBex;

namespace StickiesServer;

/// <summary>
/// Builds the server; tests start it in-process and read its MailOutbox and Store.
/// Settings: TokenLifetimeSeconds (default 7 days), AdminCode (no admin action without it).
/// </summary>
public static class ServerApp
{
    public static WebApplication Build(string[] args)
    {
        var builder = WebApplication.CreateBuilder(args);
        builder.Logging.AddFilter("Microsoft.AspNetCore", LogLevel.Warning);
        builder.Services.AddSignalR();
        builder.Services.AddSingleton<TokenService>();
        builder.Services.AddSingleton<MailOutbox>();
        builder.Services.AddSingleton<Store>();

        var app = builder.Build();
        app.UseWebSockets();

        // The hub takes the token as Bearer header or access_token query and refuses a missing,
        // bad or expired one, and one whose account is gone.
        app.Use(async (context, next) =>
        {
            if (context.Request.Path.StartsWithSegments("/stickieshub"))
            {
                var header = context.Request.Headers.Authorization.ToString();
                var token = header.StartsWith("Bearer ", StringComparison.Ordinal)
                    ? header["Bearer ".Length..]
                    : context.Request.Query["access_token"].ToString();
                var user = context.RequestServices.GetRequiredService<TokenService>().Validate(token);
                if (user is null || !context.RequestServices.GetRequiredService<Store>().AccountExists(user))
                {
                    context.Response.StatusCode = StatusCodes.Status401Unauthorized;
                    return;
                }
                context.User = new ClaimsPrincipal(new ClaimsIdentity([new Claim(ClaimTypes.NameIdentifier, user)], "Token"));
            }
            await next();
        });

        AuthEndpoints.Map(app);
        app.MapPost("api/admin/konto-loeschen", DeleteAccountAsync);
        app.MapHub<StickiesHub>("/stickieshub");
        return app;
    }

    /// <summary>
    /// Admin action: deletes the account named when Code equals the configured admin code; its
    /// connections hear AccountDeleted and are then closed.
    /// </summary>
    private static async Task<IResult> DeleteAccountAsync(AdminAktionRequest request, IConfiguration config,
        Store store, IHubContext<StickiesHub> hub)
    {
        var adminCode = config["AdminCode"];
        if (string.IsNullOrEmpty(adminCode) || request.Code != adminCode)
            return Results.Unauthorized();
        var name = request.Benutzername ?? "";
        var deleted = store.DeleteAccount(name);
        if (deleted is null)
            return Results.NotFound();
        await StickiesHub.PushAsync(hub.Clients, deleted.Value.Pushes);
        await hub.Clients.User(name).SendAsync("AccountDeleted", "Dein Konto wurde vom Administrator gelöscht.");
        foreach (var connection in deleted.Value.Connections)
            connection.Abort();
        return Results.Ok();
    }
}
