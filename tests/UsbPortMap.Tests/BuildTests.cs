using UsbPortMap.Model;

namespace UsbPortMap.Tests;

public class BuildTests
{
    private static List<UsbTreeNode> Ports(UsbTreeNode hub) => hub.Children.Where(n => n.Kind == NodeKind.Port).ToList();

    [Fact]
    public void UsbTree_ShowsControllerHubsPortsAndWhatHangsOnTheDevices()
    {
        var result = Desk.Build(Desk.Create());

        var controller = Assert.Single(result.Tree);
        Assert.Equal("Controller 1: Intel USB 3.1 eXtensible-Hostcontroller", controller.Title);
        var root = Assert.Single(controller.Children);
        Assert.Equal("Root-Hub: USB-Root-Hub (USB 3.0)", root.Title);
        // Empty ports 3 and 4 are left out unless asked for.
        Assert.Equal(["Port 1", "Port 2"], Ports(root).Select(p => p.Title));

        var ftdi = Assert.Single(Ports(root)[0].Children);
        Assert.Equal("VID 0403 / PID 6001  ·  S/N A10K1234  ·  Funktionen: Serieller Port (COM5)", ftdi.Detail);
        Assert.Equal(NodeKind.Com, Assert.Single(ftdi.Children).Kind);

        var headset = Assert.Single(Ports(Ports(root)[1].Children[0])[0].Children);
        var audio = Assert.Single(headset.Children);
        Assert.Equal("Wiedergabe: Lautsprecher  [Standard: Konsole, Multimedia]", audio.Title);
        Assert.Equal("aktiv", audio.Detail);
    }

    [Fact]
    public void UsbTree_EmptyPortsWhenAsked_AndAHubThatReportsFewerPortsThanItsChildsAddress()
    {
        var root = Desk.Build(Desk.Create(), showEmptyPorts: true).Tree[0].Children[0];

        Assert.Equal(4, Ports(root).Count);
        var empty = Ports(root)[2];
        Assert.True(empty.IsEmpty);
        Assert.Equal("frei", empty.Detail);
        // The key of an empty port equals the path of a device later plugged into it.
        Assert.Equal(Desk.RootPath + "#USB(3)", empty.PortKey);

        // Reports two ports, but the headset sits at address 4.
        var hub = Ports(root)[1].Children[0];
        Assert.Equal(["Port 1", "Port 2", "Port 3", "Port 4"], Ports(hub).Select(p => p.Title));
        Assert.False(Ports(hub)[3].IsEmpty);
    }

    [Fact]
    public void PortLabel_ShowsInThePortTitleAndTheDevicesPortDescription()
    {
        var labels = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase) { [Desk.RootPath + "#USB(1)"] = "Messplatz" };

        var result = Desk.Build(Desk.Create(), labels: labels);

        Assert.Equal("Port 1  „Messplatz“", Ports(result.Tree[0].Children[0])[0].Title);
        var ftdi = result.UsbDevices.Single(u => u.InstanceId == Desk.Ftdi);
        Assert.Equal("„Messplatz“ (Controller 1 › Port 1)", ftdi.PortDescription);
        Assert.Equal("Controller 1 › Port 2 › Port 4", result.UsbDevices.Single(u => u.InstanceId == Desk.Headset).PortDescription);
    }

    [Fact]
    public void ComList_LinksThroughTheParentChain_ListsUnpluggedPortsUnlinked_SortedByNumber()
    {
        var result = Desk.Build(Desk.Create());

        Assert.Equal(["COM5", "COM9", "COM10"], result.ComPorts.Select(c => c.PortName));
        var ftdi = result.ComPorts[0];
        Assert.Equal((Desk.Ftdi, "USB Serial Converter", "A10K1234"), (ftdi.UsbInstanceId, ftdi.UsbName, ftdi.Serial));
        Assert.Equal(Desk.RootPath + "#USB(1)", ftdi.LocationPath);
        Assert.Equal(["COM5"], result.UsbDevices.Single(u => u.InstanceId == Desk.Ftdi).ComPorts);

        Assert.Equal("kein USB-Gerät", result.ComPorts[1].PortDescription);
        var orphan = result.ComPorts[2];
        Assert.False(orphan.IsPresent);
        Assert.Null(orphan.UsbInstanceId);
        Assert.Equal(("0403", "6001", "—"), (orphan.Vid, orphan.Pid, orphan.PortDescription));

        // The snapshot keeps the plugged-in ports only.
        Assert.Equal(["COM5", "COM9"], result.ToSnapshot().ComPorts.Select(c => c.PortName));
    }

    [Fact]
    public void AudioEndpoint_IsLinkedToTheUsbDeviceAboveItsAudioDevice()
    {
        var raw = Desk.Create();
        raw.Audio.Add(Desk.Endpoint("{0.0.0.00000000}.{intern}", "Realtek Lautsprecher", @"HDAUDIO\FUNC_01\4&1"));

        var result = Desk.Build(raw);

        var usb = result.Audio.Single(a => a.EndpointId == Desk.Speaker);
        Assert.Equal((Desk.Headset, "046D", "0A44"), (usb.UsbInstanceId, usb.Vid, usb.Pid));
        Assert.Equal(["Lautsprecher"], result.UsbDevices.Single(u => u.InstanceId == Desk.Headset).AudioEndpoints);
        var intern = result.Audio.Single(a => a.EndpointId != Desk.Speaker);
        Assert.Equal(("intern / nicht USB", ""), (intern.PortDescription, intern.DefaultText));
    }
}
