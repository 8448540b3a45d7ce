namespace quateBex;

/// <summary>
/// A crash report as the app captures it and sends it to the server.
/// </summary>
public class ErrorReportDto
{
    public string ErrorType { get; set; } = "";
    public string Message { get; set; } = "";
    public string StackTrace { get; set; } = "";
    public string AppVersion { get; set; } = "";
    public string Platform { get; set; } = "";
    public DateTime OccurredAtUtc { get; set; }
}
