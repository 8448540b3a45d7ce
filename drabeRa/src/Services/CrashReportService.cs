namespace drabeRa.Services;

using System.Text.Json;
using quateBex;
using Microsoft.Maui.ApplicationModel;
using Microsoft.Maui.Devices;
using Microsoft.Maui.Storage;

/// <summary>
/// Faengt unbehandelte Exceptions (AppDomain + UnobservedTask) ab, legt sie als JSON in
/// AppDataDirectory\crashreports ab (Sync, duerfen keine Exception werfen) und versucht
/// sie bei naechster Gelegenheit an den Server zu senden.
/// </summary>
public class CrashReportService
{
    /// <summary>
    /// Upper bound on queued report files; further crashes are dropped until uploads drain the
    /// folder.
    /// </summary>
    private const int MaxPendingFiles = 20;

    // Gleichzeitige Aufrufe von SendPendingAsync koennten dieselbe JSON-Datei
    // gleichzeitig lesen und doppelt senden.
    private readonly SemaphoreSlim _sendLock = new(1, 1);

    private static string ReportDirectory
        => Path.Combine(FileSystem.AppDataDirectory, "crashreports");

    private StickiesHubService _hub;
    private AppLogService _log;

    public CrashReportService(StickiesHubService hub, AppLogService log)
    {
        _hub  = hub;
        _log  = log;
    }

    public void Install()
    {
        AppDomain.CurrentDomain.UnhandledException += (_, e) =>
        {
            if (e.ExceptionObject is Exception ex)
                Capture(ex, "AppDomain");
        };

        TaskScheduler.UnobservedTaskException += (_, e) =>
        {
            // SetObserved after capturing keeps the unobserved task exception from escalating
            // further.
            Capture(e.Exception, "Task");
            e.SetObserved();
        };
    }

    public void Capture(Exception ex, string source)
    {
        try
        {
            // Capture runs synchronously inside crash handlers, so it uses blocking file APIs and
            // creates the folder on demand.
            Directory.CreateDirectory(ReportDirectory);

            // Flood-Schutz: faellt die Zustellung laenger aus, soll der Ordner
            // nicht volllaufen.
            if (Directory.GetFiles(ReportDirectory, "*.json").Length >= MaxPendingFiles)
                return;

            var dto = new ErrorReportDto
            {
                ErrorType   = ex.GetType().FullName ?? ex.GetType().Name,
                Message     = ex.Message,
                StackTrace  = $"[{source}] {ex.StackTrace}",
                AppVersion  = AppInfo.Current.VersionString + " (" + AppInfo.Current.BuildString + ")",
                Platform    = $"{DeviceInfo.Platform} {DeviceInfo.VersionString}",
                OccurredAtUtc = DateTime.UtcNow
            };

            // A random GUID name lets concurrent captures never collide on the same file.
            var fileName = Path.Combine(ReportDirectory, $"{Guid.NewGuid():N}.json");
            File.WriteAllText(fileName, JsonSerializer.Serialize(dto));
        }
        catch
        {
            // Absturzbericht-Schreiben darf nie eine zweite Exception werfen.
        }
    }

    public async Task SendPendingAsync()
    {
        // Without a hub connection nothing is attempted; files stay queued for a later call.
        if (!_hub.IsConnected) return;

        // Bereits ein Sende-Lauf aktiv -> ueberspringen statt denselben
        // Absturz doppelt zu melden.
        if (!await _sendLock.WaitAsync(0)) return;
        try
        {
            string[] files;
            try
            {
                // A missing folder simply means nothing has been captured yet.
                if (!Directory.Exists(ReportDirectory)) return;
                files = Directory.GetFiles(ReportDirectory, "*.json");
            }
            catch
            {
                return;
            }

            foreach (var file in files)
            {
                try
                {
                    var json  = await File.ReadAllTextAsync(file);
                    var dto   = JsonSerializer.Deserialize<ErrorReportDto>(json);
                    // A file that deserializes to null is still deleted below, so unreadable
                    // reports do not block the queue forever.
                    if (dto != null)
                        await _hub.ReportErrorAsync(dto);
                    // Deletion follows the upload, so a failed send leaves the file for the next
                    // attempt.
                    File.Delete(file);
                    _log.Info("CrashReport", "Fehlerbericht gesendet: " + dto?.ErrorType);
                }
                catch (Exception ex)
                {
                    _log.Warning("CrashReport", "Bericht " + Path.GetFileName(file) + " nicht gesendet: " + ex.Message);
                }
            }
        }
        finally
        {
            // Released in finally, including early returns, so a later call can send again.
            _sendLock.Release();
        }
    }
}
