namespace UsbPortMap.Model;

public enum NodeKind { Controller, Hub, Port, Device, Com, Audio }

/// <summary>Ein Knoten im USB-Baum; die TreeView bindet Title, Detail und Children.</summary>
public sealed class UsbTreeNode
{
    public NodeKind Kind { get; init; }
    public string Icon { get; init; } = "";
    public string Title { get; init; } = "";
    public string? Detail { get; init; }
    /// <summary>Label key of a port node; null for every other node.</summary>
    public string? PortKey { get; init; }
    public bool IsEmpty { get; init; }
    public List<UsbTreeNode> Children { get; } = [];
}
