using UsbPortMap.Model;
using UsbPortMap.Native;
using UsbPortMap.Services;
using CoreAudioEndpoint = UsbPortMap.Native.CoreAudio.EndpointInfo;

namespace UsbPortMap.Tests;

public class CompareTests
{
    private static readonly Snapshot Before = Desk.Build(Desk.Create()).ToSnapshot();

    private static CompareItem Item(List<CompareItem> items, string category, string device) =>
        items.Single(i => i.Category == category && i.Device.Contains(device));

    [Fact]
    public void UnchangedMachine_IsAllOk()
    {
        var items = Comparer.Compare(Before, Desk.Build(Desk.Create()));

        Assert.All(items, i => Assert.Equal(DiffStatus.Ok, i.Status));
        Assert.False(Comparer.NeedsAttention(items));
    }

    [Fact]
    public void SerialDecides_EvenAtTheOldPort_AndMissingAndNewAloneNeedNoAttention()
    {
        var raw = Desk.Create();
        raw.Devices.Remove(Desk.Ftdi);
        raw.Devices.Remove(Desk.FtdiPort);
        Desk.Usb(raw, @"USB\VID_0403&PID_6001\OTHER", Desk.RootHub, Desk.RootPath, 1, "USB Serial Converter");

        var items = Comparer.Compare(Before, Desk.Build(raw));

        Assert.Equal([DiffStatus.Missing, DiffStatus.New],
            items.Where(i => i.Device == "USB Serial Converter").Select(i => i.Status));
        Assert.Equal(DiffStatus.Missing, Item(items, "COM", "COM5").Status);
        Assert.False(Comparer.NeedsAttention(items));
    }

    [Fact]
    public void DevicesWithoutSerial_UnchangedLocationWins_SingleCandidateMatches_IdenticalOnesKeepTheirPorts()
    {
        // Identical sticks without a serial: root ports 3 and 4, and port 1 of the hub.
        var root3 = (Desk.RootHub, Desk.RootPath, 3);
        var root4 = (Desk.RootHub, Desk.RootPath, 4);
        var hub1 = (Desk.Hub, Desk.RootPath + "#USB(2)", 1);
        RawScan withSticks(params (string Hub, string Path, int Port)[] ports)
        {
            var raw = Desk.Create();
            foreach (var (hub, path, port) in ports)
                Desk.Usb(raw, $@"USB\VID_0781&PID_5567\5&{path.Length}&0&{port}", hub, path, port, "Cruzer Blade");
            return raw;
        }
        var before = Desk.Build(withSticks(root3, root4)).ToSnapshot();
        List<DiffStatus> sticks(RawScan now) =>
            [.. Comparer.Compare(before, Desk.Build(now)).Where(i => i.Device == "Cruzer Blade").Select(i => i.Status)];

        // The stick from port 3 moved to the hub; the one at port 4 keeps its match.
        Assert.Equal([DiffStatus.Changed, DiffStatus.Ok], sticks(withSticks(root4, hub1)));
        // Only one stick left, elsewhere: the single candidate matches.
        Assert.Equal([DiffStatus.Changed, DiffStatus.Missing], sticks(withSticks(hub1)));
        // The stick still at port 3 is matched there, although the other one comes first.
        Assert.Equal([DiffStatus.Ok, DiffStatus.Changed], sticks(withSticks(hub1, root3)));
    }

    [Fact]
    public void ComRename_TargetHeldByAPortThatKeepsIt_IsAConflict_ASwapAsksForBoth_AnOrphanIsNamed()
    {
        CompareItem ftdiNow(Action<RawScan> change)
        {
            var raw = Desk.Create();
            Desk.Com(raw, Desk.FtdiPort, Desk.Ftdi, "COM7");
            change(raw);
            return Item(Comparer.Compare(Before, Desk.Build(raw)), "COM", "USB Serial Converter");
        }

        var conflict = ftdiNow(raw =>
        {
            Desk.Usb(raw, @"USB\VID_1A86&PID_7523\5&9&0&3", Desk.RootHub, Desk.RootPath, 3, "USB-SERIAL CH340");
            Desk.Com(raw, @"USB\VID_1A86&PID_7523&MI_00\6&9", @"USB\VID_1A86&PID_7523\5&9&0&3", "COM5");
        });
        Assert.Equal(DiffStatus.Conflict, conflict.Status);
        Assert.False(conflict.Selected || conflict.CanRestore);
        Assert.Equal("COM5 ist von „Serieller Port (COM5)“ belegt – erst dort ändern", conflict.ActionText);

        var swap = ftdiNow(raw =>
        {
            Desk.Com(raw, Desk.FtdiPort, Desk.Ftdi, "COM9");
            Desk.Com(raw, @"ACPI\PNP0501\1", @"ACPI\PNP0A08\0", "COM5");
        });
        Assert.Equal(DiffStatus.Changed, swap.Status);
        Assert.Equal("COM9 → COM5 (Tausch mit „Serieller Port (COM5)“ – beide auswählen)", swap.ActionText);

        var orphan = ftdiNow(raw => Desk.Com(raw, @"FTDIBUS\VID_0403+PID_6001+B20\0000", null, "COM5", present: false));
        Assert.True(orphan.Selected && orphan.CanRestore);
        Assert.Equal(new ComRenameAction(Desk.FtdiPort, "Serieller Port (COM7)", "COM7", "COM5"), Assert.Single(orphan.Actions));
        Assert.Equal("COM7 → COM5 – Hinweis: verwaistes Gerät „Serieller Port (COM5)“ beansprucht COM5 ebenfalls", orphan.ActionText);
    }

    [Fact]
    public void Audio_RenamedEndpoint_LostDefaultRole_EndpointRecreatedByWindows()
    {
        CompareItem speakerNow(CoreAudioEndpoint endpoint)
        {
            var raw = Desk.Create();
            raw.Audio = [endpoint];
            return Item(Comparer.Compare(Before, Desk.Build(raw)), "Audio", "Lautsprecher");
        }

        var renamed = speakerNow(Desk.Endpoint(Desk.Speaker, "Lautsprecher 2", Desk.HeadsetAudio, console: true));
        Assert.Equal((DiffStatus.Changed, true), (renamed.Status, renamed.Selected));
        Assert.Equal(new AudioRenameAction(Desk.Speaker, "Lautsprecher 2", "Lautsprecher"), Assert.Single(renamed.Actions));
        Assert.Equal("„Lautsprecher 2“ → „Lautsprecher“", renamed.ActionText);

        var lostDefault = speakerNow(Desk.Endpoint(Desk.Speaker, "Lautsprecher", Desk.HeadsetAudio));
        var roles = Assert.IsType<AudioDefaultAction>(Assert.Single(lostDefault.Actions)).Roles;
        Assert.Equal([ERole.eConsole, ERole.eMultimedia], roles);
        Assert.Equal("Standard für Wiedergabe: Konsole, Multimedia", lostDefault.ActionText);

        // A new endpoint ID at the same headset is matched through the USB device.
        var recreated = speakerNow(Desk.Endpoint("{0.0.0.00000000}.{neu}", "Lautsprecher", Desk.HeadsetAudio, console: true));
        Assert.Equal((DiffStatus.Ok, "Windows hat den Endpunkt neu angelegt"), (recreated.Status, recreated.ActionText));
    }
}
