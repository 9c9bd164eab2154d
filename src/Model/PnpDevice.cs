namespace UsbPortMap.Model;

/// <summary>Ein Gerät, wie DeviceScanner.Scan es aus dem Konfigurations-Manager liest.</summary>
public sealed class PnpDevice
{
    public required string InstanceId { get; init; }
    public bool IsPresent { get; init; }
    public string? Class { get; init; }
    public string? Parent { get; init; }
    public string? FriendlyName { get; init; }
    public string? DeviceDesc { get; init; }
    public string? BusDesc { get; init; }
    public string? Service { get; init; }
    public string? LocationInfo { get; init; }
    public string? Manufacturer { get; init; }
    public List<string> LocationPaths { get; init; } = [];
    public List<string> HardwareIds { get; init; } = [];
    public uint? Address { get; init; }
    public string? PortName { get; set; }

    public string Name => FriendlyName ?? DeviceDesc ?? InstanceId;

    /// <summary>
    /// The PCIROOT(…)#…#USB(n) path names the physical port and is the label key. An empty port's
    /// key "{hub path}#USB(p)" equals this path of a device later plugged in there, so a root hub
    /// takes its PCIROOT path too, not an ACPI one.
    /// </summary>
    public string? PreferredPath =>
        LocationPaths.FirstOrDefault(p => p.StartsWith("PCIROOT(", StringComparison.OrdinalIgnoreCase))
        ?? LocationPaths.FirstOrDefault();
}
