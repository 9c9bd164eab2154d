namespace UsbPortMap.Services;

/// <summary>One step that Restorer carries out; Describe gives the text of the "Aktion" column.</summary>
public interface IRestoreAction
{
    string Describe();
}
