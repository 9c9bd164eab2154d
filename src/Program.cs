/*
 * Entry point of the program. With "check" as the first argument in any letter case, it runs a
 * one-off comparison of a fresh scan against the reference snapshot. Otherwise it starts the app
 * normally. The check opens the main window only when Comparer reports something needing
 * attention, and hands it the raw scan so the window does not scan again. Exit codes: 0 for no
 * differences, 1 after the window closed, 2 when no reference exists, and 3 on any error.
 */
using System.IO;
using UsbPortMap.Model;
using UsbPortMap.Services;

namespace UsbPortMap;

public static class Program
{
    /// <summary>Aufrufe: (ohne Argumente) oder "check" = nur prüfen und ggf. Fenster zeigen.</summary>
    [STAThread]
    public static int Main(string[] args)
    {
        if (args.Length > 0 && args[0].Equals("check", StringComparison.OrdinalIgnoreCase))
            return Check();

        var app = new App();
        app.InitializeComponent();
        return app.Run();
    }

    /// <summary>Einmalige Prüfung (für die geplante Aufgabe bei Anmeldung). Öffnet nur bei Änderung ein Fenster, schreibt aber immer ins Protokoll.</summary>
    private static int Check()
    {
        try
        {
            // Creates the data folders before anything is logged or read.
            AppPaths.EnsureDirs();
            Log("Prüfung gestartet (Anmeldung).");

            var basis = SnapshotStore.LoadReference();
            if (basis == null)
            {
                Log("Kein Referenz-Snapshot vorhanden – Prüfung übersprungen.");
                return 2;
            }

            var raw = DeviceScanner.Scan();
            // Uses the same labels as the UI and leaves out empty ports, as a normal check does.
            var current = DeviceScanner.Build(raw, LabelStore.Load(), showEmptyPorts: false);
            var diffs = Comparer.Compare(basis, current);

            if (!Comparer.NeedsAttention(diffs))
            {
                Log("Keine Abweichungen zum Snapshot.");
                return 0;
            }

            Log($"Abweichungen gefunden: {diffs.Count(d => d.Status != DiffStatus.Ok)} – Fenster wird geöffnet.");
            var app = new App();
            app.InitializeComponent();
            // Blocks until the window closes; the window then skips its own scan and opens on the
            // comparison tab.
            app.Run(new MainWindow(raw));
            return 1;
        }
        catch (Exception ex)
        {
            // Failures are logged rather than shown, since no window exists at this point.
            Log("FEHLER bei der Prüfung: " + ex);
            return 3;
        }
    }

    private static void Log(string text)
    {
        try
        {
            File.AppendAllText(AppPaths.LogFile,
                $"[{DateTime.Now:yyyy-MM-dd HH:mm:ss}] {text}{Environment.NewLine}");
        }
        catch { /* Protokoll ist nur eine Zugabe */ }
    }
}
