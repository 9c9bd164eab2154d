using System.Text.Json.Serialization;
using UsbPortMap.Native;

namespace UsbPortMap.Model;

/// <summary>What Comparer matches a saved device by.</summary>
public interface IUsbIdentity
{
    string? Vid { get; }
    string? Pid { get; }
    string? Serial { get; }
    string? LocationPath { get; }
}

// The records are classes with reference identity: Comparer keeps sets of them, and two identical
// devices must stay two.

public sealed class UsbDeviceRecord : IUsbIdentity
{
    public string InstanceId { get; init; } = "";
    public string Name { get; init; } = "";
    public string? Vid { get; init; }
    public string? Pid { get; init; }
    public string? Serial { get; init; }
    public string? LocationPath { get; init; }
    public string PortDescription { get; init; } = "";
    public List<string> ComPorts { get; init; } = [];
    public List<string> AudioEndpoints { get; init; } = [];
}

public sealed class ComPortRecord : IUsbIdentity
{
    public string InstanceId { get; init; } = "";
    public string Name { get; init; } = "";
    public string PortName { get; init; } = "";
    public string? UsbInstanceId { get; init; }
    public string? UsbName { get; init; }
    public string? Vid { get; init; }
    public string? Pid { get; init; }
    public string? Serial { get; init; }
    public string? LocationPath { get; init; }
    public string PortDescription { get; init; } = "";
    public bool IsPresent { get; init; }
}

public sealed class AudioEndpointRecord
{
    public string EndpointId { get; init; } = "";
    /// <summary>0 = Wiedergabe, 1 = Aufnahme (EDataFlow).</summary>
    public int Flow { get; init; }
    /// <summary>DEVICE_STATE_* of the MMDevice API.</summary>
    public uint State { get; init; }
    public string Name { get; init; } = "";
    public string FullName { get; init; } = "";
    public string? AdapterName { get; init; }
    public string? AudioDeviceInstanceId { get; init; }
    public string? UsbInstanceId { get; init; }
    public string? Vid { get; init; }
    public string? Pid { get; init; }
    public string? Serial { get; init; }
    public string? LocationPath { get; init; }
    public string PortDescription { get; init; } = "";
    public uint? FormFactor { get; init; }
    public string? JackSubType { get; init; }
    public bool DefaultConsole { get; init; }
    public bool DefaultMultimedia { get; init; }
    public bool DefaultCommunications { get; init; }

    [JsonIgnore] public string FlowText => Flow == 0 ? "Wiedergabe" : "Aufnahme";

    [JsonIgnore]
    public string DefaultText
    {
        get
        {
            var roles = new List<ERole>();
            if (DefaultConsole) roles.Add(ERole.eConsole);
            if (DefaultMultimedia) roles.Add(ERole.eMultimedia);
            if (DefaultCommunications) roles.Add(ERole.eCommunications);
            return roles.Count == 0 ? "" : "Standard: " + RoleNames(roles);
        }
    }

    [JsonIgnore]
    public string StateText => State switch
    {
        1 => "aktiv",
        2 => "deaktiviert",
        4 => "nicht vorhanden",
        8 => "nicht angeschlossen",
        _ => "Status " + State
    };

    public static string RoleNames(IEnumerable<ERole> roles) =>
        string.Join(", ", roles.Select(r => r switch
        {
            ERole.eConsole => "Konsole",
            ERole.eMultimedia => "Multimedia",
            _ => "Kommunikation"
        }));
}

public sealed class Snapshot
{
    public DateTime Created { get; init; }
    public string Computer { get; init; } = "";
    public string WindowsBuild { get; init; } = "";
    public List<UsbDeviceRecord> UsbDevices { get; init; } = [];
    public List<ComPortRecord> ComPorts { get; init; } = [];
    public List<AudioEndpointRecord> AudioEndpoints { get; init; } = [];
}
