using UsbPortMap.Model;
using UsbPortMap.Native;

namespace UsbPortMap.Services;

/// <summary>
/// Restore action for the default roles an endpoint has lost. Describe gives
/// "Standard für Wiedergabe: Konsole, Multimedia".
/// </summary>
public sealed record AudioDefaultAction(string EndpointId, string Name, string FlowText, List<ERole> Roles) : IRestoreAction
{
    public string Describe() => $"Standard für {FlowText}: {AudioEndpointRecord.RoleNames(Roles)}";
}
