/*
 * Drives the main window. A hardware scan, either handed in at construction or run on a background
 * thread, is turned by DeviceScanner.Build into a ScanResult that fills the USB tree and the COM
 * and audio grids. That result is then compared with a snapshot basis to fill the comparison list.
 * The fields _raw, _current and _basis are shared state: Rebuild needs _raw and RunCompare needs
 * both _basis and _current, so handlers that change them call Rebuild before RunCompare. Restore
 * and orphan removal hand their work to Restorer on a worker thread, then rescan and recompare to
 * show what still differs.
 */
using System.Collections.ObjectModel;
using System.Diagnostics;
using System.IO;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Data;
using System.Windows.Input;
using Microsoft.Win32;
using UsbPortMap.Model;
using UsbPortMap.Native;
using UsbPortMap.Services;

namespace UsbPortMap;

public partial class MainWindow : Window
{
    /// <summary>
    /// Raw scan data. It is null until a pre-scan is passed in or ScanAsync succeeds, and Rebuild
    /// does nothing while it is null.
    /// </summary>
    private RawScan? _raw;
    /// <summary>
    /// Result of the last Rebuild, built from _raw, the labels and the empty-ports checkbox.
    /// Comparing, saving, restoring and orphan removal all work from it.
    /// </summary>
    private ScanResult? _current;
    /// <summary>
    /// The basis the comparison runs against. It can be the stored reference or any snapshot file
    /// loaded for this session.
    /// </summary>
    private Snapshot? _basis;
    /// <summary>
    /// Name of the basis shown in headers. It is "Referenz" for the reference or the loaded file's
    /// name, and empty while there is no basis.
    /// </summary>
    private string _basisSource = "";
    /// <summary>
    /// Port labels keyed by port key, loaded once when the window is created and passed into every
    /// rebuild.
    /// </summary>
    private Dictionary<string, string> _labels = LabelStore.Load();
    /// <summary>
    /// Backing list of the comparison grid. The grid shows it through the filtered default view,
    /// and RunCompare clears and refills it.
    /// </summary>
    private readonly ObservableCollection<CompareItem> _compare = new();
    /// <summary>
    /// True only when the window was given pre-scanned data. InitAsync then forces the comparison
    /// tab and shows a change warning.
    /// </summary>
    private readonly bool _startedFromCheck;

    public MainWindow(RawScan? preScanned)
    {
        // Must run first, because the constructor uses named controls such as ChkHideOk,
        // CompareGrid and BtnTheme right after it.
        InitializeComponent();
        _raw = preScanned;
        _startedFromCheck = preScanned != null;

        // The filter runs for each row on every Refresh. With "hide OK" ticked, an Ok row is
        // hidden while a Missing or Changed row stays visible; unticked, every row shows.
        var view = CollectionViewSource.GetDefaultView(_compare);
        view.Filter = o => ChkHideOk.IsChecked != true || ((CompareItem)o).Status != DiffStatus.Ok;
        CompareGrid.ItemsSource = view;

        // Dunkel/Hell: Titelleiste sofort färben, sobald das HWND existiert
        SourceInitialized += (_, _) => ThemeManager.ApplyTitleBar(this);
        // Sets the button text now; the title bar can only be coloured once the window handle
        // exists.
        UpdateThemeButton();
        // Startup work waits until the window has loaded, so the scan, the log output and any
        // warning box appear in a displayed window.
        Loaded += async (_, _) => await InitAsync();
    }

    private void UpdateThemeButton()
        => BtnTheme.Content = "🌓  Design: " + ThemeManager.ModeText;

    private void BtnTheme_Click(object sender, RoutedEventArgs e)
    {
        // Switches to the next theme mode, then refreshes the label and logs whether the result is
        // dark or light.
        ThemeManager.Cycle();
        UpdateThemeButton();
        Log($"Design: {ThemeManager.ModeText} ({(ThemeManager.IsDark ? "dunkel" : "hell")})");
    }

    // ---------------------------------------------------------------- Start
    private async Task InitAsync()
    {
        Log("USB-Port-Zuordnung gestartet – Datenordner: " + AppPaths.DataDir);
        // The reference is loaded before scanning, so RunCompare has a basis afterwards. A read
        // failure is logged and treated as "no reference", which keeps the window usable.
        _basis = SafeLoadReference();
        _basisSource = _basis != null ? "Referenz" : "";
        UpdateReferenceText();

        // Pre-scanned data from the logon check is reused instead of scanning a second time.
        if (_raw != null) Rebuild();
        else await ScanAsync();

        // If ScanAsync failed, _current may still be null; RunCompare then returns without
        // changing anything.
        if (_basis != null)
        {
            RunCompare();
            // Nach der Anmeldeprüfung (oder bei Unstimmigkeiten) ist die Übersicht wichtiger als die Baumansicht.
            if (_startedFromCheck || Comparer.NeedsAttention(_compare))
            {
                Tabs.SelectedItem = TabCompare;
                if (_startedFromCheck)
                    MessageBox.Show(this, "Seit dem gespeicherten Snapshot hat sich die USB-Zuordnung geändert.\n\nBitte den Vergleich prüfen und bei Bedarf wiederherstellen.",
                        "USB-Port-Zuordnung", MessageBoxButton.OK, MessageBoxImage.Warning);
            }
        }
        else
        {
            CompareHeader.Text = "Noch kein Snapshot vorhanden. Wenn alles richtig zugeordnet ist: „Snapshot speichern“.";
        }
    }

    private Snapshot? SafeLoadReference()
    {
        // Any exception while reading the reference is logged and turned into null.
        try { return SnapshotStore.LoadReference(); }
        catch (Exception ex) { Log("Referenz konnte nicht gelesen werden: " + ex.Message); return null; }
    }

    // ---------------------------------------------------------------- Scan
    private async Task ScanAsync()
    {
        // Disabling the toolbar keeps a second scan or a restore from starting on half-updated
        // state. The finally block re-enables it even when the scan throws.
        SetBusy(true, "Hardware wird eingelesen …");
        try
        {
            var sw = Stopwatch.StartNew();
            // The scan runs on the thread pool so the UI stays responsive. After the await, the
            // result is assigned and shown back on the UI thread.
            _raw = await Task.Run(DeviceScanner.Scan);
            Log($"Scan abgeschlossen in {sw.ElapsedMilliseconds} ms ({_raw.Devices.Count} Geräte, {_raw.Audio.Count} Audio-Endpunkte)");
            foreach (var warning in _raw.Warnings)
                Log("WARNUNG: " + warning);
            Rebuild();
        }
        catch (Exception ex)
        {
            // The log gets the full exception text, while the message box shows only its message.
            Log("FEHLER beim Scan: " + ex);
            MessageBox.Show(this, ex.Message, "Scan fehlgeschlagen", MessageBoxButton.OK, MessageBoxImage.Error);
        }
        finally { SetBusy(false); }
    }

    private void Rebuild()
    {
        // Nothing can be built before a scan exists.
        if (_raw == null) return;
        // The result is rebuilt from the stored raw data, so label edits and the empty-ports
        // checkbox take effect without rescanning.
        _current = DeviceScanner.Build(_raw, _labels, ChkEmpty.IsChecked == true);
        UsbTree.ItemsSource  = _current.Tree;
        ComGrid.ItemsSource  = _current.ComPorts;
        AudioGrid.ItemsSource = _current.Audio;

        BuildText.Text = "Windows " + _raw.WindowsBuild;
        // Only present COM ports are counted here, although the grid also lists absent ones.
        StatusText.Text = $"Stand {_raw.Time:HH:mm:ss}: {_current.UsbDevices.Count} USB-Geräte, " +
                          $"{_current.ComPorts.Count(c => c.IsPresent)} COM-Ports, {_current.Audio.Count} Audio-Endpunkte";
        // Reading the reserved numbers may throw; the line is then left empty instead of failing
        // the rebuild. For example, reserved numbers {5, 3} are shown as "COM3, COM5".
        try
        {
            var reserved = ComPorts.GetClaimedNumbers();
            ComDbText.Text = reserved.Count > 0
                ? "In der ComDB reserviert: " + string.Join(", ", reserved.OrderBy(n => n).Select(n => $"COM{n}"))
                : "ComDB: keine Nummern reserviert";
        }
        catch { ComDbText.Text = ""; }
    }

    /// <summary>
    /// When text is null the status line is left unchanged. After a scan, SetBusy(false) therefore
    /// keeps the summary written by Rebuild.
    /// </summary>
    private void SetBusy(bool busy, string? text = null)
    {
        Toolbar.IsEnabled = !busy;
        BtnOrphans.IsEnabled = !busy;
        // A null cursor falls back to the window's default cursor.
        Cursor = busy ? Cursors.Wait : null;
        if (text != null) StatusText.Text = text;
    }

    // ---------------------------------------------------------------- Log
    private void Log(string msg)
    {
        // Touches UI controls, so it must run on the UI thread; worker code logs through
        // LogFromWorker instead.
        LogBox.AppendText($"[{DateTime.Now:HH:mm:ss}] {msg}{Environment.NewLine}");
        LogBox.ScrollToEnd();
    }

    /// <summary>Log-Ausgabe aus dem Hintergrund-Thread (z. B. während des Neustartens der COM-Geräte).</summary>
    private void LogFromWorker(string msg) => Dispatcher.Invoke(() => Log(msg));

    /// <summary>
    /// Shows the basis name, its creation time and the Windows build it was recorded under.
    /// </summary>
    private void UpdateReferenceText()
        => ReferenceText.Text = _basis == null ? "Kein Snapshot" : $"{_basisSource}: {_basis.Created:dd.MM.yyyy HH:mm} · Windows {_basis.WindowsBuild}";

    // ---------------------------------------------------------------- Vergleich
    private void RunCompare()
    {
        // A comparison needs both a basis and a current scan.
        if (_basis == null || _current == null) return;
        _compare.Clear();

        // Sortierung: erst Abweichungen, dann unveränderte Einträge; innerhalb davon COM, Audio, Rest.
        var diffs = Comparer.Compare(_basis, _current)
            .OrderBy(i => i.Status == DiffStatus.Ok ? 1 : 0)
            .ThenBy(i => i.Category switch { "COM" => 0, "Audio" => 1, _ => 2 });
        // Rows are ordered by status first, then by category. For example, a Missing audio row
        // comes before an Ok COM row.
        foreach (var item in diffs) _compare.Add(item);

        // Conflicts are counted together with changed entries.
        var changed   = _compare.Count(i => i.Status is DiffStatus.Changed or DiffStatus.Conflict);
        var missing   = _compare.Count(i => i.Status == DiffStatus.Missing);
        var restorable = _compare.Count(i => i.CanRestore);

        // When the build recorded in the basis differs from the current scan, a warning is
        // appended to the header.
        var build = _basis.WindowsBuild != _raw?.WindowsBuild
            ? $"  ⚠ Windows-Build seit dem Snapshot geändert ({_basis.WindowsBuild} → {_raw?.WindowsBuild})."
            : "";
        CompareHeader.Text = $"Vergleich mit {_basisSource} vom {_basis.Created:dd.MM.yyyy HH:mm}: " +
                             $"{changed} geändert, {missing} fehlend, {restorable} automatisch wiederherstellbar.{build}";
        Log($"Vergleich: {changed} geändert, {missing} fehlend, {restorable} wiederherstellbar");
    }

    private void BtnCompare_Click(object s, RoutedEventArgs e)
    {
        // Without a basis there is nothing to compare, so the user is told instead.
        if (_basis == null) { MessageBox.Show(this, "Es gibt noch keinen Snapshot zum Vergleichen.", "Vergleich", MessageBoxButton.OK, MessageBoxImage.Information); return; }
        RunCompare();
        Tabs.SelectedItem = TabCompare;
    }

    /// <summary>
    /// Re-runs the view filter after the checkbox changes.
    /// </summary>
    private void ChkHideOk_Changed(object s, RoutedEventArgs e) => CollectionViewSource.GetDefaultView(_compare)?.Refresh();

    /// <summary>
    /// Only restorable rows are ticked; the others cannot be restored anyway.
    /// </summary>
    private void BtnSelectAll_Click(object s, RoutedEventArgs e)
    { foreach (var i in _compare.Where(i => i.CanRestore)) i.Selected = true; }

    private void BtnSelectNone_Click(object s, RoutedEventArgs e)
    { foreach (var i in _compare) i.Selected = false; }

    private async void BtnRestore_Click(object s, RoutedEventArgs e)
    {
        // A row must be both ticked and restorable to be used.
        var selected = _compare.Where(i => i.Selected && i.CanRestore).ToList();
        // _current is also required, because Restorer works against it.
        if (selected.Count == 0 || _current == null)
        {
            MessageBox.Show(this, "Keine wiederherstellbaren Einträge ausgewählt.\n\nIm Reiter „Vergleich“ die gewünschten Zeilen anhaken.",
                "Wiederherstellen", MessageBoxButton.OK, MessageBoxImage.Information);
            Tabs.SelectedItem = TabCompare;
            return;
        }

        // A row may carry several actions; they are flattened into one list in row order.
        var actions = selected.SelectMany(i => i.Actions).ToList();
        var summary = string.Join("\n", selected.Select(i => $"• [{i.Category}] {i.Device}: {i.ActionText}"));
        if (MessageBox.Show(this,
                "Folgende Änderungen werden durchgeführt:\n\n" + summary +
                "\n\nVorher wird automatisch ein Backup (Registry-Export + aktueller Zustand) im Datenordner angelegt." +
                "\nCOM-Geräte werden dabei kurz neu gestartet – offene Verbindungen vorher schließen.\n\nFortfahren?",
                "Wiederherstellen bestätigen", MessageBoxButton.YesNo, MessageBoxImage.Question) != MessageBoxResult.Yes)
            return;

        // Switches to the log tab so the worker's output is visible while it runs.
        Tabs.SelectedItem = TabLog;
        SetBusy(true, "Wiederherstellung läuft …");
        // A local copy of _current is captured, so the worker keeps using this result even if the
        // field is replaced during the await.
        var current = _current;
        try
        {
            // Restorer reports progress through LogFromWorker, which hands each message to the UI
            // thread.
            await Task.Run(() => Restorer.Execute(actions, current, LogFromWorker));
        }
        catch (Exception ex) { Log("FEHLER: " + ex); }
        finally { SetBusy(false); }

        // Windows braucht einen Moment, bis die Geräte wieder am neuen Anschluss sitzen
        await Task.Delay(1500);
        // Runs even after a caught restore failure, so the rescan and recompare show the real
        // state afterwards.
        await ScanAsync();
        RunCompare();

        // Sichtbare Erfolgsmeldung – der Protokoll-Reiter fällt sonst kaum auf, man weiß nicht, ob noch etwas zu tun ist.
        var remaining = _compare.Count(i => i.CanRestore);
        // Counts the rows still restorable after the recompare, which decides between the success
        // and warning message.
        MessageBox.Show(this,
            remaining == 0
                ? "Wiederherstellung abgeschlossen. Alles entspricht wieder dem Snapshot."
                : $"Wiederherstellung abgeschlossen, {remaining} Punkt(e) weichen noch ab – Details im Protokoll.\n\n" +
                  "Falls COM-Nummern noch nicht stimmen: Gerät einmal ab- und wieder anstecken.",
            "Wiederherstellen", MessageBoxButton.OK, remaining == 0 ? MessageBoxImage.Information : MessageBoxImage.Warning);
    }

    private async void BtnOrphans_Click(object s, RoutedEventArgs e)
    {
        if (_current == null) return;
        // Orphans are COM entries whose device is not present.
        var orphans = _current.ComPorts.Where(c => !c.IsPresent).ToList();
        if (orphans.Count == 0)
        {
            MessageBox.Show(this, "Keine verwaisten COM-Geräte gefunden.", "Verwaiste Geräte", MessageBoxButton.OK, MessageBoxImage.Information);
            return;
        }

        var names = string.Join("\n", orphans.Select(o => $"• {o.PortName} – {o.Name}"));
        if (MessageBox.Show(this,
                "Diese Geräte sind nicht angeschlossen, reservieren aber ihre COM-Nummer:\n\n" + names +
                "\n\nSie werden mit „pnputil /remove-device“ entfernt (vorher Backup). Steckt man ein solches Gerät später wieder an, installiert Windows es neu und vergibt ggf. eine neue Nummer.\n\nEntfernen?",
                "Verwaiste COM-Geräte entfernen", MessageBoxButton.YesNo, MessageBoxImage.Warning) != MessageBoxResult.Yes)
            return;

        Tabs.SelectedItem = TabLog;
        SetBusy(true, "Verwaiste Geräte werden entfernt …");
        // Captured into a local for the worker, as in the restore path.
        var current = _current;
        try { await Task.Run(() => Restorer.RemoveOrphans(orphans, current, LogFromWorker)); }
        catch (Exception ex) { Log("FEHLER: " + ex); }
        finally { SetBusy(false); }

        // Rescans and recompares right away; unlike restore, there is no wait first.
        await ScanAsync();
        RunCompare();
    }

    // ---------------------------------------------------------------- Toolbar
    private void BtnSave_Click(object s, RoutedEventArgs e)
    {
        // There is nothing to save before a scan.
        if (_current == null) return;
        // Confirmation is asked only when replacing an existing basis; the first snapshot is saved
        // without asking.
        if (_basis != null &&
            MessageBox.Show(this, "Den aktuellen Zustand als neue Referenz speichern?\n\nDer bisherige Snapshot bleibt im Ordner „snapshots“ erhalten.",
                "Snapshot speichern", MessageBoxButton.YesNo, MessageBoxImage.Question) != MessageBoxResult.Yes)
            return;

        var snap = _current.ToSnapshot();
        var path = SnapshotStore.SaveAsReference(snap);
        // The saved snapshot becomes the basis at once, so the recompare below runs against what
        // was just stored.
        _basis = snap;
        _basisSource = "Referenz";
        UpdateReferenceText();
        Log("Snapshot gespeichert: " + path);
        RunCompare();
        MessageBox.Show(this, $"Snapshot gespeichert und als Referenz festgelegt.\n\n" +
            $"{snap.UsbDevices.Count} USB-Geräte, {snap.ComPorts.Count} COM-Ports, {snap.AudioEndpoints.Count} Audio-Endpunkte.",
            "Snapshot speichern", MessageBoxButton.OK, MessageBoxImage.Information);
    }

    private void BtnLoad_Click(object s, RoutedEventArgs e)
    {
        var dlg = new OpenFileDialog
        {
            InitialDirectory = AppPaths.SnapshotDir,
            Filter = "Snapshot (*.json)|*.json",
            Title  = "Snapshot laden"
        };
        // Returns when the dialog is cancelled.
        if (dlg.ShowDialog(this) != true) return;
        try
        {
            // A null result is turned into an exception, so it reaches the same error box as a
            // failed read.
            var snap = SnapshotStore.Load(dlg.FileName) ?? throw new InvalidDataException("Datei ist leer.");
            _basis = snap;
            // The loaded file is the basis for this session only. It becomes the reference for the
            // logon check only if the user agrees.
            _basisSource = Path.GetFileName(dlg.FileName);
            if (MessageBox.Show(this,
                    "Diesen Snapshot auch als Referenz für die automatische Prüfung festlegen?",
                    "Snapshot laden", MessageBoxButton.YesNo, MessageBoxImage.Question) == MessageBoxResult.Yes)
            {
                SnapshotStore.SetReference(snap);
                _basisSource = "Referenz";
            }
            UpdateReferenceText();
            Log("Snapshot geladen: " + dlg.FileName);
            RunCompare();
            Tabs.SelectedItem = TabCompare;
        }
        catch (Exception ex)
        {
            MessageBox.Show(this, ex.Message, "Snapshot konnte nicht geladen werden", MessageBoxButton.OK, MessageBoxImage.Error);
        }
    }

    /// <summary>
    /// Scans, then compares; RunCompare does nothing when there is no basis.
    /// </summary>
    private async void BtnScan_Click(object s, RoutedEventArgs e) { await ScanAsync(); RunCompare(); }

    /// <summary>
    /// Re-filters the existing scan without touching the hardware.
    /// </summary>
    private void ChkEmpty_Changed(object s, RoutedEventArgs e) => Rebuild();

    /// <summary>
    /// Opens the data folder in Explorer.
    /// </summary>
    private void BtnFolder_Click(object s, RoutedEventArgs e)
        => Process.Start(new ProcessStartInfo("explorer.exe", AppPaths.DataDir) { UseShellExecute = true });

    private void BtnTask_Click(object s, RoutedEventArgs e)
    {
        // Falls back to an empty path when the process path is unknown.
        var exe = Environment.ProcessPath ?? "";
        // Works as a toggle: an existing task can only be removed here, and the method returns
        // afterwards.
        if (LogonTask.Exists())
        {
            if (MessageBox.Show(this, "Die automatische Prüfung bei Anmeldung ist eingerichtet (Aufgabe „UsbPortMap-Pruefung“).\n\nEntfernen?",
                    "Prüfung bei Anmeldung", MessageBoxButton.YesNo, MessageBoxImage.Question) == MessageBoxResult.Yes)
            {
                var (ok, msg) = LogonTask.Delete();
                Log(ok ? "Geplante Aufgabe entfernt." : "Entfernen fehlgeschlagen: " + msg);
            }
            return;
        }

        // Checks whether the path contains a known sync-folder name or a \bin\ segment. A match
        // only adds a warning; creating the task is still allowed.
        var inSyncOrBuildFolder = exe.Contains("Nextcloud", StringComparison.OrdinalIgnoreCase) ||
                      exe.Contains("\\bin\\", StringComparison.OrdinalIgnoreCase);
        var warning = inSyncOrBuildFolder
            ? "\n\n⚠ Die EXE liegt in einem Sync- bzw. Build-Ordner. Besser vorher an einen festen Ort kopieren (z. B. C:\\Tools\\UsbPortMap\\) und von dort einrichten."
            : "";
        if (MessageBox.Show(this, "Eine geplante Aufgabe anlegen, die 1 Minute nach jeder Anmeldung die USB-Zuordnung mit der Referenz vergleicht?\n\nDas Fenster öffnet sich nur, wenn sich etwas geändert hat (z. B. nach einem Windows-Update).\n\nProgramm: " + exe + warning,
                "Prüfung bei Anmeldung", MessageBoxButton.YesNo, MessageBoxImage.Question) != MessageBoxResult.Yes)
            return;

        // On failure, the returned note is logged and shown as the error text.
        var (created, note) = LogonTask.Create(exe);
        Log(created ? "Geplante Aufgabe „UsbPortMap-Pruefung“ angelegt." : "Anlegen fehlgeschlagen: " + note);
        MessageBox.Show(this, created ? "Eingerichtet." : note, "Prüfung bei Anmeldung",
            MessageBoxButton.OK, created ? MessageBoxImage.Information : MessageBoxImage.Error);
    }

    // ---------------------------------------------------------------- USB-Baum + Labels
    /// <summary>Vordergrundsuche (Right-Click trifft das TextBlock-Innere, nicht immer das Element).</summary>
    private void UsbTree_PreviewMouseRightButtonDown(object sender, MouseButtonEventArgs e)
    {
        // Walks up the visual tree from the clicked element to its TreeViewItem and selects it, so
        // the context menu acts on the clicked node rather than on the old selection.
        DependencyObject? src = e.OriginalSource as DependencyObject;
        while (src != null && src is not TreeViewItem)
            src = System.Windows.Media.VisualTreeHelper.GetParent(src);
        if (src is TreeViewItem tvi) { tvi.IsSelected = true; tvi.Focus(); }
    }

    private UsbTreeNode? SelectedPort()
    {
        // Returns null when nothing, or no tree node, is selected.
        if (UsbTree.SelectedItem is not UsbTreeNode node) return null;
        if (node.Kind == NodeKind.Port) return node;
        // Auswahl war ein Gerät → nächstgelegenen Port darüber suchen
        return FindParentPort(_current?.Tree ?? new(), node);
    }

    /// <summary>
    /// Depth-first search where lastPort carries the nearest Port above the current node. For
    /// example, in Hub &gt; Port A &gt; Device X, searching for X returns A, and searching for A
    /// returns A itself. Returns null if the target is absent or has no Port above it.
    /// </summary>
    private static UsbTreeNode? FindParentPort(IEnumerable<UsbTreeNode> nodes, UsbTreeNode target, UsbTreeNode? lastPort = null)
    {
        foreach (var n in nodes)
        {
            var port = n.Kind == NodeKind.Port ? n : lastPort;
            // Matches by reference, so only the selected node object counts, not an equal-looking
            // one.
            if (ReferenceEquals(n, target)) return port;
            var hit = FindParentPort(n.Children, target, port);
            if (hit != null) return hit;
        }
        return null;
    }

    private void MenuLabel_Click(object s, RoutedEventArgs e)
    {
        var port = SelectedPort();
        // Ports without a port key are rejected as well, because labels are stored under that key.
        if (port?.PortKey == null) { MessageBox.Show(this, "Bitte einen Port (oder ein Gerät an einem Port) auswählen.", "Port benennen"); return; }

        // Pre-fills the dialog with the existing label, or with empty text when there is none.
        _labels.TryGetValue(port.PortKey, out var current);
        var dlg = new InputDialog("Port benennen", "Name für diesen Anschluss:\n" + port.PortKey, current ?? "") { Owner = this };
        if (dlg.ShowDialog() != true) return;

        // An empty entry deletes the label instead of storing an empty one.
        if (string.IsNullOrEmpty(dlg.Value)) _labels.Remove(port.PortKey);
        else _labels[port.PortKey] = dlg.Value;
        // Rebuild replaces _current, which the comparison is built from, so RunCompare must follow
        // it.
        LabelStore.Save(_labels);
        Rebuild();
        RunCompare();
    }

    private void MenuUnlabel_Click(object s, RoutedEventArgs e)
    {
        var port = SelectedPort();
        if (port?.PortKey == null) return;
        // Saves and refreshes only if a label actually existed.
        if (_labels.Remove(port.PortKey))
        {
            LabelStore.Save(_labels);
            Rebuild();
            RunCompare();
        }
    }

    private void MenuCopy_Click(object s, RoutedEventArgs e)
    {
        // Copies the title, with the detail appended after two spaces when present.
        if (UsbTree.SelectedItem is UsbTreeNode n)
            Clipboard.SetText(string.IsNullOrEmpty(n.Detail) ? n.Title : n.Title + "  " + n.Detail);
    }
}
