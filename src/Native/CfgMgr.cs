using System.Runtime.InteropServices;
using System.Text;

namespace UsbPortMap.Native;

/// <summary>The configuration manager (cfgmgr32.dll): device IDs, devnodes and their properties.</summary>
public static class CfgMgr
{
    private const uint CR_SUCCESS = 0;
    private const uint CR_BUFFER_SMALL = 0x1A;
    private const uint CM_GETIDLIST_FILTER_NONE = 0;
    private const uint CM_LOCATE_DEVNODE_PHANTOM = 1;

    private const uint DEVPROP_TYPE_UINT32 = 0x07;
    private const uint DEVPROP_TYPE_BOOLEAN = 0x11;
    private const uint DEVPROP_TYPE_STRING = 0x12;
    private const uint DEVPROP_TYPE_STRING_LIST = 0x2012;

    [DllImport("cfgmgr32.dll", CharSet = CharSet.Unicode, EntryPoint = "CM_Get_Device_ID_List_SizeW")]
    private static extern uint CM_Get_Device_ID_List_Size(out uint pulLen, string? pszFilter, uint ulFlags);

    [DllImport("cfgmgr32.dll", CharSet = CharSet.Unicode, EntryPoint = "CM_Get_Device_ID_ListW")]
    private static extern uint CM_Get_Device_ID_List(string? pszFilter, char[] buffer, uint bufferLen, uint ulFlags);

    [DllImport("cfgmgr32.dll", CharSet = CharSet.Unicode, EntryPoint = "CM_Locate_DevNodeW")]
    private static extern uint CM_Locate_DevNode(out uint pdnDevInst, string pDeviceId, uint ulFlags);

    [DllImport("cfgmgr32.dll", EntryPoint = "CM_Get_DevNode_PropertyW")]
    private static extern uint CM_Get_DevNode_Property(uint dnDevInst, in PropKey propertyKey, out uint propertyType,
        byte[]? propertyBuffer, ref uint propertyBufferSize, uint ulFlags);

    [DllImport("cfgmgr32.dll", EntryPoint = "CM_Set_DevNode_PropertyW")]
    private static extern uint CM_Set_DevNode_Property(uint dnDevInst, in PropKey propertyKey, uint propertyType,
        byte[] propertyBuffer, uint propertyBufferSize, uint ulFlags);

    /// <summary>Every device instance ID, present or not.</summary>
    public static List<string> GetAllDeviceIds()
    {
        while (true)
        {
            Check(CM_Get_Device_ID_List_Size(out var len, null, CM_GETIDLIST_FILTER_NONE), "CM_Get_Device_ID_List_Size");
            var buffer = new char[len];
            var cr = CM_Get_Device_ID_List(null, buffer, len, CM_GETIDLIST_FILTER_NONE);
            // A device that arrives between the two calls makes the list longer: ask again.
            if (cr == CR_BUFFER_SMALL) continue;
            Check(cr, "CM_Get_Device_ID_List");
            return SplitMultiSz(new string(buffer));
        }
    }

    /// <summary>The devnode, also for a device that is not present (phantom), so that unplugged COM ports are found.</summary>
    public static uint? Locate(string instanceId) =>
        CM_Locate_DevNode(out var dn, instanceId, CM_LOCATE_DEVNODE_PHANTOM) == CR_SUCCESS ? dn : null;

    public static bool? GetBool(uint devInst, PropKey key) =>
        Get(devInst, key, DEVPROP_TYPE_BOOLEAN) is { Length: > 0 } b ? b[0] != 0 : null;

    public static string? GetString(uint devInst, PropKey key) =>
        Get(devInst, key, DEVPROP_TYPE_STRING) is { } b ? SplitMultiSz(Encoding.Unicode.GetString(b)).FirstOrDefault() : null;

    public static List<string> GetStringList(uint devInst, PropKey key) =>
        Get(devInst, key, DEVPROP_TYPE_STRING_LIST) is { } b ? SplitMultiSz(Encoding.Unicode.GetString(b)) : [];

    public static uint? GetUInt32(uint devInst, PropKey key) =>
        Get(devInst, key, DEVPROP_TYPE_UINT32) is { Length: >= 4 } b ? BitConverter.ToUInt32(b) : null;

    /// <summary>Writes a string property, such as the FriendlyName of a renamed COM port.</summary>
    public static void SetString(uint devInst, PropKey key, string value)
    {
        var data = Encoding.Unicode.GetBytes(value + "\0");
        Check(CM_Set_DevNode_Property(devInst, key, DEVPROP_TYPE_STRING, data, (uint)data.Length, 0), "CM_Set_DevNode_Property");
    }

    /// <summary>The raw value, or null where it is missing or of another type.</summary>
    private static byte[]? Get(uint devInst, PropKey key, uint expectedType)
    {
        uint size = 0;
        var cr = CM_Get_DevNode_Property(devInst, key, out var type, null, ref size, 0);
        if (cr != CR_BUFFER_SMALL || type != expectedType) return null;
        var buffer = new byte[size];
        cr = CM_Get_DevNode_Property(devInst, key, out type, buffer, ref size, 0);
        return cr == CR_SUCCESS && type == expectedType ? buffer : null;
    }

    private static List<string> SplitMultiSz(string s) => [.. s.Split('\0', StringSplitOptions.RemoveEmptyEntries)];

    private static void Check(uint cr, string function)
    {
        if (cr != CR_SUCCESS) throw new InvalidOperationException($"{function} fehlgeschlagen (CONFIGRET 0x{cr:X}).");
    }
}
