namespace StickiesServer;

/// <summary>
/// The mail stand-in: each mail is a line on stdout and an entry here, where tests read it.
/// </summary>
public class MailOutbox
{
    private readonly List<Mail> _mails = [];

    public IReadOnlyList<Mail> Mails
    {
        get { lock (_mails) return _mails.ToList(); }
    }

    public void Send(string to, string username, string subject, string body)
    {
        lock (_mails)
            _mails.Add(new Mail(to, username, subject, body));
        Console.WriteLine($"[Mail an {to} für {username}] {subject}: {body}");
    }
}

public record Mail(string To, string Username, string Subject, string Body);
