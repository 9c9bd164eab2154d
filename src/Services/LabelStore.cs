using System.IO;
using System.Text.Json;

namespace UsbPortMap.Services;

/// <summary>Port labels: port key → name.</summary>
public static class LabelStore
{
    /// <summary>Keys compare case-insensitively, like every device key in the program.</summary>
    public static Dictionary<string, string> Load()
    {
        var labels = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
        if (!File.Exists(AppPaths.LabelFile)) return labels;
        var saved = JsonSerializer.Deserialize<Dictionary<string, string>>(File.ReadAllText(AppPaths.LabelFile));
        foreach (var (key, name) in saved ?? []) labels[key] = name;
        return labels;
    }

    public static void Save(IReadOnlyDictionary<string, string> labels)
    {
        Directory.CreateDirectory(AppPaths.DataDir);
        File.WriteAllText(AppPaths.LabelFile, JsonSerializer.Serialize(labels, SnapshotStore.Json));
    }
}
