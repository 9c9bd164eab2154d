/*
 * RawScan stores the measured data of one query, and ScanResult wraps it together with the
 * interpreted tree and device lists. ToSnapshot copies those lists into a Snapshot but keeps only
 * present COM ports, so saved COM entries always describe plugged devices.
 */
using UsbPortMap.Model;
using UsbPortMap.Native;

namespace UsbPortMap.Services;

/// <summary>Die Messdaten einer Abfrage. Alles Deutende gehört in ScanResult, damit
/// Speicherabbild und Ansicht dieselben Daten weiterverarbeiten.</summary>
public sealed class RawScan
{
    public DateTime Time { get; init; }
    public string WindowsBuild { get; init; } = "";
    /// <summary>
    /// The device and hub dictionaries use case-insensitive keys, so IDs that differ only in letter
    /// case share one entry.
    /// </summary>
    public Dictionary<string, PnpDevice> Devices { get; } = new(StringComparer.OrdinalIgnoreCase);
    public Dictionary<string, int?> HubPortCounts { get; } = new(StringComparer.OrdinalIgnoreCase);
    public List<CoreAudio.EndpointInfo> Audio { get; set; } = [];
    public List<string> Warnings { get; } = [];
}

public sealed class ScanResult
{
    public required RawScan Raw { get; init; }
    public List<UsbTreeNode> Tree { get; } = [];
    public List<UsbDeviceRecord> UsbDevices { get; } = [];
    public List<ComPortRecord> ComPorts { get; } = [];
    public List<AudioEndpointRecord> Audio { get; } = [];

    /// <summary>Die Messergebnisse als Speicherabbild; COM-Ports nur, soweit gesteckt.</summary>
    public Snapshot ToSnapshot() => new()
    {
        Created = Raw.Time,
        Computer = Environment.MachineName,
        WindowsBuild = Raw.WindowsBuild,
        UsbDevices = [.. UsbDevices],
        ComPorts = [.. ComPorts.Where(c => c.IsPresent)],
        AudioEndpoints = [.. Audio]
    };
}
