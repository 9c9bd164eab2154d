namespace UsbPortMap.Services;

/// <summary>
/// Restore action for an audio endpoint's name. Describe gives "„Lautsprecher 2“ → „Lautsprecher“".
/// </summary>
public sealed record AudioRenameAction(string EndpointId, string OldName, string NewName) : IRestoreAction
{
    public string Describe() => $"„{OldName}“ → „{NewName}“";
}
