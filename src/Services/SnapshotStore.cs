using System.IO;
using System.Text.Json;
using UsbPortMap.Model;

namespace UsbPortMap.Services;

/// <summary>
/// Snapshots as JSON: every saved one stays in snapshots/, and a copy of the current reference lies
/// in the data folder.
/// </summary>
public static class SnapshotStore
{
    internal static readonly JsonSerializerOptions Json = new() { WriteIndented = true };

    /// <summary>Saves a new time-stamped file and makes it the reference; returns the file's path.</summary>
    public static string SaveAsReference(Snapshot snap)
    {
        Directory.CreateDirectory(AppPaths.SnapshotDir);
        var name = $"snapshot_{DateTime.Now:yyyy-MM-dd_HH-mm-ss}";
        var path = Path.Combine(AppPaths.SnapshotDir, name + ".json");
        // Two saves in the same second must not overwrite each other.
        for (int n = 2; File.Exists(path); n++)
            path = Path.Combine(AppPaths.SnapshotDir, $"{name}_{n}.json");
        Write(path, snap);
        SetReference(snap);
        return path;
    }

    public static void SetReference(Snapshot snap) => Write(AppPaths.ReferenceFile, snap);

    public static Snapshot? LoadReference() =>
        File.Exists(AppPaths.ReferenceFile) ? Load(AppPaths.ReferenceFile) : null;

    /// <summary>Null for a file holding JSON null; a broken file throws.</summary>
    public static Snapshot? Load(string path) =>
        JsonSerializer.Deserialize<Snapshot>(File.ReadAllText(path), Json);

    public static void Write(string path, Snapshot snap)
    {
        Directory.CreateDirectory(Path.GetDirectoryName(path)!);
        File.WriteAllText(path, JsonSerializer.Serialize(snap, Json));
    }
}
