/*
 * Records a COM port rename for one device; Describe shows old and new port.
 */
namespace UsbPortMap.Services;

public sealed record ComRenameAction(string InstanceId, string DeviceName, string OldPort, string NewPort) : IRestoreAction
{
    public string Describe() => OldPort + " → " + NewPort;
}
