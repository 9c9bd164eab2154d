using System.ComponentModel;
using System.Runtime.InteropServices;
using System.Text.RegularExpressions;
using Microsoft.Win32;

namespace UsbPortMap.Native;

/// <summary>COM port names in the registry and the numbers reserved in the COM port database (ComDB).</summary>
public static class ComPorts
{
    public const string ArbiterKey = @"SYSTEM\CurrentControlSet\Control\COM Name Arbiter";
    public const string EnumKey = @"SYSTEM\CurrentControlSet\Enum";
    private const int ERROR_SHARING_VIOLATION = 32;
    private static readonly Regex ComRx = new(@"^COM(\d+)$", RegexOptions.IgnoreCase | RegexOptions.Compiled);

    [DllImport("msports.dll")]
    private static extern int ComDBOpen(out IntPtr hComDB);

    [DllImport("msports.dll")]
    private static extern int ComDBClose(IntPtr hComDB);

    [DllImport("msports.dll")]
    private static extern int ComDBClaimPort(IntPtr hComDB, uint comNumber, [MarshalAs(UnmanagedType.Bool)] bool forceClaim, IntPtr forced);

    [DllImport("msports.dll")]
    private static extern int ComDBReleasePort(IntPtr hComDB, uint comNumber);

    public static string? ReadPortName(string instanceId)
    {
        using var key = Registry.LocalMachine.OpenSubKey($@"{EnumKey}\{instanceId}\Device Parameters");
        return key?.GetValue("PortName") as string;
    }

    public static void WritePortName(string instanceId, string portName)
    {
        using var key = Registry.LocalMachine.OpenSubKey($@"{EnumKey}\{instanceId}\Device Parameters", writable: true)
                        ?? throw new InvalidOperationException("Schlüssel „Device Parameters“ fehlt.");
        key.SetValue("PortName", portName, RegistryValueKind.String);
    }

    /// <summary>"COM7" → 7; anything else, or null, → null.</summary>
    public static int? ParseNumber(string? name)
    {
        var m = name == null ? null : ComRx.Match(name.Trim());
        return m is { Success: true } && int.TryParse(m.Groups[1].Value, out var n) ? n : null;
    }

    /// <summary>The numbers reserved in the ComDB bitmap: bit n-1 stands for COMn.</summary>
    public static List<int> GetClaimedNumbers()
    {
        using var key = Registry.LocalMachine.OpenSubKey(ArbiterKey);
        if (key?.GetValue("ComDB") is not byte[] bits) return [];
        var numbers = new List<int>();
        for (int i = 0; i < bits.Length * 8; i++)
            if ((bits[i / 8] & (1 << (i % 8))) != 0) numbers.Add(i + 1);
        return numbers;
    }

    /// <summary>Reserves the number; one that is reserved already (e.g. in a swap) is left as it is.</summary>
    public static void Claim(int number) => WithComDb(db =>
    {
        var rc = ComDBClaimPort(db, (uint)number, false, IntPtr.Zero);
        return rc == ERROR_SHARING_VIOLATION ? 0 : rc;
    });

    public static void Release(int number) => WithComDb(db => ComDBReleasePort(db, (uint)number));

    private static void WithComDb(Func<IntPtr, int> call)
    {
        var rc = ComDBOpen(out var db);
        if (rc != 0) throw new Win32Exception(rc);
        try
        {
            rc = call(db);
            if (rc != 0) throw new Win32Exception(rc);
        }
        finally { ComDBClose(db); }
    }
}
