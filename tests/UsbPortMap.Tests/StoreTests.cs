using UsbPortMap.Model;
using UsbPortMap.Services;

namespace UsbPortMap.Tests;

/// <summary>Everything here runs in a data folder of its own.</summary>
public sealed class StoreTests : IDisposable
{
    public StoreTests()
    {
        AppPaths.DataDir = Path.Combine(Path.GetTempPath(), "UsbPortMap.Tests." + Guid.NewGuid().ToString("N"));
        AppPaths.EnsureDirs();
    }

    public void Dispose() => Directory.Delete(AppPaths.DataDir, recursive: true);

    [Fact]
    public void LogonCheck_ComparesTheSavedReferenceWithTheScan_AndFindsTheMovedComPort()
    {
        SnapshotStore.SaveAsReference(Desk.Build(Desk.Create()).ToSnapshot());
        // Plugged into port 3, the adapter came back as COM7.
        var raw = Desk.Create();
        Desk.Usb(raw, Desk.Ftdi, Desk.RootHub, Desk.RootPath, 3, "USB Serial Converter");
        Desk.Com(raw, Desk.FtdiPort, Desk.Ftdi, "COM7");

        var basis = SnapshotStore.LoadReference()!;
        var diffs = Comparer.Compare(basis, DeviceScanner.Build(raw, LabelStore.Load(), showEmptyPorts: false));

        Assert.True(Comparer.NeedsAttention(diffs));
        var com = diffs.Single(d => d.Category == "COM" && d.Status != DiffStatus.Ok);
        Assert.Equal((DiffStatus.Changed, "COM7 → COM5", true), (com.Status, com.ActionText, com.CanRestore));
        Assert.Equal(DiffStatus.Changed, diffs.Single(d => d.Category == "USB" && d.Device == "USB Serial Converter").Status);
    }

    [Fact]
    public void SaveAsReference_KeepsEarlierSnapshots_AndTheLastIsTheReference()
    {
        var first = Desk.Build(Desk.Create()).ToSnapshot();
        var raw = Desk.Create();
        raw.Audio.Clear();
        var second = Desk.Build(raw).ToSnapshot();

        var firstPath = SnapshotStore.SaveAsReference(first);
        var secondPath = SnapshotStore.SaveAsReference(second);

        Assert.NotEqual(firstPath, secondPath);
        Assert.Equal(2, Directory.GetFiles(AppPaths.SnapshotDir).Length);
        Assert.Empty(SnapshotStore.LoadReference()!.AudioEndpoints);
        // The derived texts stay out of the file.
        Assert.DoesNotContain("FlowText", File.ReadAllText(firstPath));
    }

    [Fact]
    public void LoadedSnapshot_SetAsReference_ComesBackWithItsData()
    {
        Assert.Null(SnapshotStore.LoadReference());
        var path = SnapshotStore.SaveAsReference(Desk.Build(Desk.Create()).ToSnapshot());
        File.Delete(AppPaths.ReferenceFile);

        SnapshotStore.SetReference(SnapshotStore.Load(path)!);

        var reference = SnapshotStore.LoadReference()!;
        Assert.Equal(["COM5", "COM9"], reference.ComPorts.Select(c => c.PortName));
        var speaker = Assert.Single(reference.AudioEndpoints);
        Assert.Equal(("Standard: Konsole, Multimedia", "046D"), (speaker.DefaultText, speaker.Vid));
        Assert.DoesNotContain(Comparer.Compare(reference, Desk.Build(Desk.Create())), i => i.Status != DiffStatus.Ok);
    }

    [Fact]
    public void Load_OfAFileHoldingNull_GivesNull()
    {
        var path = Path.Combine(AppPaths.SnapshotDir, "leer.json");
        File.WriteAllText(path, "null");

        Assert.Null(SnapshotStore.Load(path));
    }

    [Fact]
    public void Labels_ComeBack_FoundByAKeyThatDiffersInCase()
    {
        Assert.Empty(LabelStore.Load());
        LabelStore.Save(new Dictionary<string, string> { [Desk.RootPath + "#USB(1)"] = "Messplatz" });

        var labels = LabelStore.Load();

        Assert.Equal("Messplatz", labels[Desk.RootPath.ToLowerInvariant() + "#usb(1)"]);
        Assert.Equal("„Messplatz“ (Controller 1 › Port 1)",
            Desk.Build(Desk.Create(), labels: labels).UsbDevices.Single(u => u.InstanceId == Desk.Ftdi).PortDescription);
    }
}
