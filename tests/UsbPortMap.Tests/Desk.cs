using UsbPortMap.Model;
using UsbPortMap.Native;
using UsbPortMap.Services;

namespace UsbPortMap.Tests;

/// <summary>
/// Builds the input as DeviceScanner.Scan fills it: a controller with a root hub of four ports; at
/// port 1 an FTDI adapter (COM5), at port 2 a hub that reports two ports but has a headset at port 4.
/// Beside them an internal COM9 and an unplugged FTDI that still holds COM10.
/// </summary>
internal static class Desk
{
    public const string RootHub = @"USB\ROOT_HUB30\4&2B8F0E2B&0&0";
    public const string RootPath = "PCIROOT(0)#PCI(1400)#USBROOT(0)";
    public const string Ftdi = @"USB\VID_0403&PID_6001\A10K1234";
    public const string FtdiPort = @"FTDIBUS\VID_0403+PID_6001+A10K1234A\0000";
    public const string Hub = @"USB\VID_05E3&PID_0610\5&1A2B3C&0&2";
    public const string Headset = @"USB\VID_046D&PID_0A44\6&3C4D&0&4";
    public const string HeadsetAudio = @"USB\VID_046D&PID_0A44&MI_00\7&5E6F&0&0000";
    public const string Speaker = "{0.0.0.00000000}.{11111111-2222-3333-4444-555555555555}";

    public static RawScan Create()
    {
        var raw = new RawScan { Time = new DateTime(2026, 12, 1, 8, 0, 0), WindowsBuild = "24H2 (Build 26100.2605)" };
        Add(raw, @"PCI\VEN_8086&DEV_A36D\3&11583659&0&A0", null, "PCIROOT(0)#PCI(1400)", name: "Intel USB 3.1 eXtensible-Hostcontroller");
        Add(raw, RootHub, @"PCI\VEN_8086&DEV_A36D\3&11583659&0&A0", RootPath, name: "USB-Root-Hub (USB 3.0)");
        raw.HubPortCounts[RootHub] = 4;
        Usb(raw, Ftdi, RootHub, RootPath, 1, "USB Serial Converter");
        Com(raw, FtdiPort, Ftdi, "COM5");
        Usb(raw, Hub, RootHub, RootPath, 2, "Generic USB Hub");
        raw.HubPortCounts[Hub] = 2;
        Usb(raw, Headset, Hub, RootPath + "#USB(2)", 4, "Logitech USB Headset");
        Add(raw, HeadsetAudio, Headset, name: "USB-Audiogerät");
        Com(raw, @"ACPI\PNP0501\1", @"ACPI\PNP0A08\0", "COM9");
        Com(raw, @"FTDIBUS\VID_0403+PID_6001+B20\0000", null, "COM10", present: false);
        raw.Audio = [Endpoint(Speaker, "Lautsprecher", HeadsetAudio, console: true)];
        return raw;
    }

    public static PnpDevice Add(RawScan raw, string id, string? parent, string? path = null, uint? address = null,
        string? name = null, bool present = true, string? portName = null)
    {
        var d = new PnpDevice
        {
            InstanceId = id, Parent = parent, IsPresent = present, FriendlyName = name, Address = address,
            LocationPaths = path == null ? [] : [path], PortName = portName
        };
        raw.Devices[id] = d;
        return d;
    }

    /// <summary>A USB device at port p of a hub, with the location path Windows gives it.</summary>
    public static PnpDevice Usb(RawScan raw, string id, string hub, string hubPath, int port, string name) =>
        Add(raw, id, hub, $"{hubPath}#USB({port})", (uint)port, name);

    public static PnpDevice Com(RawScan raw, string id, string? parent, string port, bool present = true) =>
        Add(raw, id, parent, name: $"Serieller Port ({port})", present: present, portName: port);

    public static CoreAudio.EndpointInfo Endpoint(string id, string name, string? device, bool console = false) => new()
    {
        Id = id, Flow = 0, State = 1, Name = name, FullName = name + " (Headset)", AudioDeviceInstanceId = device,
        FormFactor = 5, DefaultConsole = console, DefaultMultimedia = console
    };

    public static ScanResult Build(RawScan raw, bool showEmptyPorts = false, Dictionary<string, string>? labels = null) =>
        DeviceScanner.Build(raw, labels ?? new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase), showEmptyPorts);
}
