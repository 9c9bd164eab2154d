using System.IO;
using UsbPortMap.Model;
using UsbPortMap.Native;

namespace UsbPortMap.Services;

/// <summary>Führt die ausgewählten Wiederherstellungen aus – immer erst nach einem Backup.</summary>
public static class Restorer
{
    private static bool Eq(string? a, string? b) => string.Equals(a, b, StringComparison.OrdinalIgnoreCase);

    public static void Execute(IReadOnlyList<IRestoreAction> actions, ScanResult current, Action<string> log)
    {
        var coms = actions.OfType<ComRenameAction>().ToList();
        Backup(coms.Select(c => c.InstanceId), current, log);

        // A port's name once all renames are done; the old number is only released where no other
        // port will hold it then, so that a swap keeps both numbers reserved.
        string nameAfter(ComPortRecord p) => coms.FirstOrDefault(c => Eq(c.InstanceId, p.InstanceId))?.NewPort ?? p.PortName;
        var renamed = new List<ComRenameAction>();
        foreach (var c in coms)
        {
            try
            {
                ComPorts.WritePortName(c.InstanceId, c.NewPort);
                var dn = CfgMgr.Locate(c.InstanceId);
                var friendly = dn == null ? null : CfgMgr.GetString(dn.Value, DevKeys.FriendlyName);
                if (friendly != null && friendly.Contains($"({c.OldPort})"))
                    CfgMgr.SetString(dn!.Value, DevKeys.FriendlyName, friendly.Replace($"({c.OldPort})", $"({c.NewPort})"));
                if (ComPorts.ParseNumber(c.NewPort) is { } newNumber) ComPorts.Claim(newNumber);
                if (ComPorts.ParseNumber(c.OldPort) is { } oldNumber
                    && !current.ComPorts.Any(p => !Eq(p.InstanceId, c.InstanceId) && Eq(nameAfter(p), c.OldPort)))
                    ComPorts.Release(oldNumber);
                renamed.Add(c);
                log($"{c.Describe()}: {c.DeviceName} umbenannt.");
            }
            catch (Exception ex) { log($"{c.Describe()}: FEHLER bei {c.DeviceName}: {ex.Message}"); }
        }

        // All renamed devices are stopped before any starts again, so that two ports can swap numbers.
        foreach (var c in renamed) RunPnpUtil(log, "/disable-device", c.InstanceId);
        foreach (var c in renamed) RunPnpUtil(log, "/enable-device", c.InstanceId);

        foreach (var a in actions.OfType<AudioRenameAction>())
        {
            try
            {
                CoreAudio.SetName(a.EndpointId, a.NewName);
                log($"Audio umbenannt: {a.Describe()}");
            }
            catch (Exception ex) { log($"Audio umbenennen {a.Describe()}: FEHLER: {ex.Message}"); }
        }

        foreach (var a in actions.OfType<AudioDefaultAction>())
        {
            try
            {
                foreach (var role in a.Roles) CoreAudio.SetDefault(a.EndpointId, role);
                log($"„{a.Name}“: {a.Describe()}");
            }
            catch (Exception ex) { log($"„{a.Name}“ als Standard setzen: FEHLER: {ex.Message}"); }
        }
    }

    public static void RemoveOrphans(IReadOnlyList<ComPortRecord> orphans, ScanResult current, Action<string> log)
    {
        Backup(orphans.Select(o => o.InstanceId), current, log);
        var removed = orphans.Where(o => RunPnpUtil(log, "/remove-device", o.InstanceId)).ToList();

        // Freeing the number is the point: release it unless a port that stays still holds it.
        foreach (var o in removed)
        {
            if (ComPorts.ParseNumber(o.PortName) is not { } number
                || current.ComPorts.Any(p => !removed.Contains(p) && Eq(p.PortName, o.PortName)))
                continue;
            try
            {
                ComPorts.Release(number);
                log($"{o.PortName} in der ComDB freigegeben.");
            }
            catch (Exception ex) { log($"{o.PortName} freigeben: FEHLER: {ex.Message}"); }
        }
    }

    /// <summary>Registry export of the COM Name Arbiter and of each device's Enum key, plus the current state.</summary>
    private static void Backup(IEnumerable<string> instanceIds, ScanResult current, Action<string> log)
    {
        var dir = Path.Combine(AppPaths.BackupDir, $"{DateTime.Now:yyyy-MM-dd_HH-mm-ss}");
        Directory.CreateDirectory(dir);
        SnapshotStore.Write(Path.Combine(dir, "zustand.json"), current.ToSnapshot());
        Export(log, ComPorts.ArbiterKey, Path.Combine(dir, "ComNameArbiter.reg"));
        foreach (var id in instanceIds)
            Export(log, $@"{ComPorts.EnumKey}\{id}", Path.Combine(dir, string.Join("_", id.Split(Path.GetInvalidFileNameChars())) + ".reg"));
        log("Backup angelegt: " + dir);
    }

    private static void Export(Action<string> log, string key, string file)
    {
        var (code, output) = WinTool.Run("reg", "export", @"HKLM\" + key, file, "/y");
        if (code != 0) log($"Registry-Export von {key} fehlgeschlagen: {output}");
    }

    /// <summary>Logs pnputil's answer; true where it succeeded (3010: a restart is needed to finish).</summary>
    private static bool RunPnpUtil(Action<string> log, string command, string instanceId)
    {
        var (code, output) = WinTool.Run("pnputil", command, instanceId);
        log($"pnputil {command} {instanceId}: {output}");
        return code is 0 or 3010;
    }
}
