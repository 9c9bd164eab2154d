using System.IO;

namespace UsbPortMap.Services;

/// <summary>Der Datenordner und was darin liegt.</summary>
public static class AppPaths
{
    /// <summary>Settable so that the tests can point it at a temporary folder.</summary>
    public static string DataDir { get; set; } =
        Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "UsbPortMap");

    public static string SnapshotDir => Path.Combine(DataDir, "snapshots");
    public static string BackupDir => Path.Combine(DataDir, "backups");
    public static string ReferenceFile => Path.Combine(DataDir, "referenz.json");
    public static string LabelFile => Path.Combine(DataDir, "labels.json");
    public static string DesignFile => Path.Combine(DataDir, "design.txt");
    public static string LogFile => Path.Combine(DataDir, "pruefung.log");

    public static void EnsureDirs()
    {
        Directory.CreateDirectory(SnapshotDir);
        Directory.CreateDirectory(BackupDir);
    }
}
