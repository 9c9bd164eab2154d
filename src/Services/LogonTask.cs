namespace UsbPortMap.Services;

/// <summary>The scheduled task that runs "UsbPortMap.exe check" at logon, through schtasks.</summary>
public static class LogonTask
{
    private const string TaskName = "UsbPortMap-Pruefung";

    public static bool Exists() => WinTool.Run("schtasks", "/Query", "/TN", TaskName).ExitCode == 0;

    /// <summary>One minute after the user's logon, with highest rights (the program needs administrator rights).</summary>
    public static (bool Ok, string Message) Create(string exe)
    {
        var (code, output) = WinTool.Run("schtasks", "/Create", "/TN", TaskName, "/TR", $"\"{exe}\" check",
            "/SC", "ONLOGON", "/DELAY", "0001:00", "/RL", "HIGHEST", "/F");
        return (code == 0, output);
    }

    public static (bool Ok, string Message) Delete()
    {
        var (code, output) = WinTool.Run("schtasks", "/Delete", "/TN", TaskName, "/F");
        return (code == 0, output);
    }
}
