using System.Runtime.InteropServices;
using Microsoft.Win32.SafeHandles;

namespace UsbPortMap.Native;

/// <summary>Hubs are the devices that expose the USB hub interface; their driver reports the port count.</summary>
public static class UsbHub
{
    private static readonly Guid GUID_DEVINTERFACE_USB_HUB = new("f18a0e88-c30c-11d0-8815-00a0c906bed8");
    private const uint CM_GET_DEVICE_INTERFACE_LIST_PRESENT = 0;
    private const uint CR_SUCCESS = 0;

    // CTL_CODE(FILE_DEVICE_USB, USB_GET_NODE_INFORMATION, METHOD_BUFFERED, FILE_ANY_ACCESS)
    private const uint IOCTL_USB_GET_NODE_INFORMATION = 0x220408;
    private const uint GENERIC_WRITE = 0x40000000;
    private const uint FILE_SHARE_WRITE = 0x2;
    private const uint OPEN_EXISTING = 3;
    // USB_NODE_INFORMATION is packed: NodeType (4), then USB_HUB_DESCRIPTOR with bDescriptorLength,
    // bDescriptorType, bNumberOfPorts, …, then HubIsBusPowered.
    private const int NodeInformationSize = 76;
    private const int NumberOfPortsOffset = 6;

    [DllImport("cfgmgr32.dll", CharSet = CharSet.Unicode, EntryPoint = "CM_Get_Device_Interface_List_SizeW")]
    private static extern uint CM_Get_Device_Interface_List_Size(out uint pulLen, in Guid interfaceClassGuid, string pDeviceId, uint ulFlags);

    [DllImport("cfgmgr32.dll", CharSet = CharSet.Unicode, EntryPoint = "CM_Get_Device_Interface_ListW")]
    private static extern uint CM_Get_Device_Interface_List(in Guid interfaceClassGuid, string pDeviceId, char[] buffer, uint bufferLen, uint ulFlags);

    [DllImport("kernel32.dll", CharSet = CharSet.Unicode, EntryPoint = "CreateFileW", SetLastError = true)]
    private static extern SafeFileHandle CreateFile(string fileName, uint desiredAccess, uint shareMode, IntPtr securityAttributes,
        uint creationDisposition, uint flagsAndAttributes, IntPtr templateFile);

    [DllImport("kernel32.dll", SetLastError = true)]
    [return: MarshalAs(UnmanagedType.Bool)]
    private static extern bool DeviceIoControl(SafeFileHandle device, uint ioControlCode, byte[] inBuffer, uint inBufferSize,
        byte[] outBuffer, uint outBufferSize, out uint bytesReturned, IntPtr overlapped);

    public static bool IsHub(string instanceId) => InterfacePath(instanceId) != null;

    /// <summary>The number of ports the hub driver reports, or null where it can't be asked.</summary>
    public static int? GetPortCount(string instanceId)
    {
        var path = InterfacePath(instanceId);
        if (path == null) return null;
        using var hub = CreateFile(path, GENERIC_WRITE, FILE_SHARE_WRITE, IntPtr.Zero, OPEN_EXISTING, 0, IntPtr.Zero);
        if (hub.IsInvalid) return null;
        var info = new byte[NodeInformationSize];
        return DeviceIoControl(hub, IOCTL_USB_GET_NODE_INFORMATION, info, (uint)info.Length, info, (uint)info.Length, out _, IntPtr.Zero)
            ? info[NumberOfPortsOffset] : null;
    }

    private static string? InterfacePath(string instanceId)
    {
        if (CM_Get_Device_Interface_List_Size(out var len, GUID_DEVINTERFACE_USB_HUB, instanceId, CM_GET_DEVICE_INTERFACE_LIST_PRESENT) != CR_SUCCESS
            || len <= 1)
            return null;
        var buffer = new char[len];
        if (CM_Get_Device_Interface_List(GUID_DEVINTERFACE_USB_HUB, instanceId, buffer, len, CM_GET_DEVICE_INTERFACE_LIST_PRESENT) != CR_SUCCESS)
            return null;
        var first = new string(buffer).Split('\0')[0];
        return first.Length > 0 ? first : null;
    }
}
