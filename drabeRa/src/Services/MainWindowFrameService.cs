namespace drabeRa.Services;

using System;
using System.Globalization;
using System.Linq;
using Microsoft.Maui.Devices;

/// <summary>
/// Merkt sich Lage und Groesse des Hauptfensters und stellt sie beim Start wieder her.
/// </summary>
public class MainWindowFrameService
{
    private SettingsService _settings;
    private AppLogService _log;

    // Mindestgroesse, unter der eine Messung als unbrauchbar gilt.
    private const double MinNutzbar = 200;

    public MainWindowFrameService(SettingsService settings, AppLogService log)
    {
        _settings = settings;
        _log = log;
    }

    /// <summary>
    /// Wendet die gemerkte Lage auf <c>window</c> an und sichert sie bei jeder Aenderung.
    /// </summary>
    public void Attach(Window window)
    {
        // Restoring before hooking the events avoids saving the pre-restore default size.
        Restore(window);
        // Several lifecycle events save because not every platform raises each one before the
        // window closes.
        window.SizeChanged += (_, _) => SicherSpeichern(window, "SizeChanged");
        window.Deactivated += (_, _) => SicherSpeichern(window, "Deactivated");
        window.Stopped += (_, _) => SicherSpeichern(window, "Stopped");
        window.Destroying += (_, _) => SicherSpeichern(window, "Destroying");
    }

    private void SicherSpeichern(Window window, string anlass)
    {
        // Eine verlorene Fenster-Groesse ist keines Sturzes wert.
        try
        {
            Save(window);
        }
        catch (Exception ex)
        {
            _log.Warning("MainWindow", "Lage sichern bei " + anlass + " fehlgeschlagen: " + ex.GetType().Name);
        }
    }

    /// <summary>Wendet eine gemerkte Lage an.</summary>
    private void Restore(Window window)
    {
        if (Parse(_settings.MainWindowFrame) is not { } parsed) return;
        // On Mac Catalyst the saved frame is parsed but never applied.
        if (DeviceInfo.Platform == DevicePlatform.MacCatalyst) return;
        window.X = parsed.X;
        window.Y = parsed.Y;
        window.Width = parsed.Width;
        window.Height = parsed.Height;
        _log.Info("MainWindow", $"Fensterlage wiederhergestellt: {parsed.Width:0}x{parsed.Height:0} bei {parsed.X:0}/{parsed.Y:0}");
    }

    private void Save(Window window)
    {
        double x = window.X, y = window.Y, w = window.Width, h = window.Height;
        // NaN or tiny sizes appear while a window is still being laid out or minimized and would
        // poison the stored value.
        if (h is double.NaN || w is double.NaN || h < MinNutzbar || w < MinNutzbar) return;
        if (x is double.NaN || y is double.NaN) return;
        // Invariant culture keeps the separator a dot; e.g. 12.5;40;800;600 round-trips through
        // Parse on any locale.
        var wert = string.Join(";", new[] { x, y, w, h }.Select(v => v.ToString("0.##", CultureInfo.InvariantCulture)));
        // Skipping unchanged values avoids a settings write on every SizeChanged burst.
        if (wert == _settings.MainWindowFrame) return;
        _settings.MainWindowFrame = wert;
    }

    /// <summary>Zerlegt "x;y;breite;höhe", <c>null</c> bei fehlendem/malformem.</summary>
    private static (double X, double Y, double Width, double Height)? Parse(string wert)
    {
        var teile = wert.Split(';');
        if (teile.Length != 4) return null;
        var zahlen = new double[4];
        for (var i = 0; i < 4; i++)
            if (!double.TryParse(teile[i], NumberStyles.Float, CultureInfo.InvariantCulture, out zahlen[i])) return null;
        // The same 200 minimum as Save, so stored frames below it are rejected even if written
        // elsewhere.
        if (zahlen[2] < MinNutzbar || zahlen[3] < MinNutzbar) return null;
        return (zahlen[0], zahlen[1], zahlen[2], zahlen[3]);
    }
}
