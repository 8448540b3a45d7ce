// Stand-in for the Plugin.LocalNotification package (not served by the registry): a plain
// notification centre in memory with only what the app calls. It keeps what is scheduled and what
// was delivered, so the host can list them and raise a tap; there is no device behind it.
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Maui.Hosting;
using Plugin.LocalNotification.EventArgs;

namespace Plugin.LocalNotification;

public class NotificationRequest
{
    public int NotificationId { get; set; }
    public string Title { get; set; } = "";
    public string Description { get; set; } = "";
    public string ReturningData { get; set; } = "";
    public NotificationRequestSchedule Schedule { get; set; } = new();
}

public class NotificationRequestSchedule
{
    /// <summary>Local time to show the notification at; null shows it at once.</summary>
    public DateTime? NotifyTime { get; set; }
}

public class LocalNotificationCenter
{
    public static LocalNotificationCenter Current { get; } = new();

    private readonly List<NotificationRequest> _scheduled = [];
    private readonly List<NotificationRequest> _delivered = [];

    public event Action<NotificationActionEventArgs>? NotificationActionTapped;

    /// <summary>Shows the request now, or schedules it when its time lies ahead; a request with
    /// the same id replaces the earlier one.</summary>
    public Task<bool> Show(NotificationRequest request)
    {
        lock (_scheduled)
        {
            Remove(request.NotificationId);
            if (request.Schedule.NotifyTime > DateTime.Now)
                _scheduled.Add(request);
            else
                _delivered.Add(request);
        }
        return Task.FromResult(true);
    }

    public bool Cancel(params int[] notificationIds)
    {
        lock (_scheduled)
        {
            foreach (var id in notificationIds)
                Remove(id);
        }
        return true;
    }

    public IReadOnlyList<NotificationRequest> Scheduled
    {
        get { lock (_scheduled) { DeliverDue(); return _scheduled.ToList(); } }
    }

    public IReadOnlyList<NotificationRequest> Delivered
    {
        get { lock (_scheduled) { DeliverDue(); return _delivered.ToList(); } }
    }

    /// <summary>The user taps a delivered notification: it leaves the centre and the app hears of it.</summary>
    public void Tap(NotificationRequest request, string? input = null)
    {
        lock (_scheduled)
            _delivered.Remove(request);
        NotificationActionTapped?.Invoke(new NotificationActionEventArgs { Request = request, Input = input });
    }

    private void Remove(int id)
    {
        _scheduled.RemoveAll(r => r.NotificationId == id);
        _delivered.RemoveAll(r => r.NotificationId == id);
    }

    private void DeliverDue()
    {
        var due = _scheduled.Where(r => r.Schedule.NotifyTime <= DateTime.Now).ToList();
        foreach (var request in due)
        {
            _scheduled.Remove(request);
            _delivered.Add(request);
        }
    }
}

public static class LocalNotificationExtensions
{
    public static MauiAppBuilder UseLocalNotification(this MauiAppBuilder builder)
    {
        builder.Services.AddSingleton(LocalNotificationCenter.Current);
        return builder;
    }
}
