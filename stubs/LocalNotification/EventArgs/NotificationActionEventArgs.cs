namespace Plugin.LocalNotification.EventArgs;

/// <summary>What a tap on a notification hands the app (part of the LocalNotification stand-in).</summary>
public class NotificationActionEventArgs : System.EventArgs
{
    public NotificationRequest? Request { get; set; }
    public string? Input { get; set; }
}
