// Stand-in for the notes server the app signs in to and syncs with (the real one can't be had):
// the api/auth endpoints, the /stickieshub SignalR hub and an admin action, all state in memory.
// Start: dotnet run --project stubs/StickiesServer -- --urls http://127.0.0.1:5180
using StickiesServer;

var app = ServerApp.Build(args);
app.Run();
