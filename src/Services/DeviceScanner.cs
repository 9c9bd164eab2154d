/*
 * Takes a snapshot of Plug and Play devices, USB hub port counts and audio endpoints in Scan, then
 * Build turns that snapshot into a controller/hub/port tree plus flat lists of USB devices, COM
 * ports and audio endpoints. Devices are linked only through their Parent instance ids. Build
 * makes no CfgMgr, registry or audio calls; it reads the RawScan and the label map. Inside Build
 * the tree pass runs first, because it fills the port descriptions and device nodes that the flat
 * USB, COM and audio passes read and attach to.
 */
using Microsoft.Win32;
using System.Text.RegularExpressions;
using UsbPortMap.Model;
using UsbPortMap.Native;

namespace UsbPortMap.Services;

public static class DeviceScanner
{
    /// <summary>
    /// Matches a four-hex-digit vendor and product pair joined by &amp; or +, ignoring case; for
    /// USB\VID_1a2b&amp;PID_3C4D\x groups 1 and 2 are 1a2b and 3C4D, which ParseVidPid uppercases.
    /// </summary>
    private static readonly Regex VidPidRx = new(@"VID_([0-9A-F]{4})[&+]PID_([0-9A-F]{4})", RegexOptions.IgnoreCase | RegexOptions.Compiled);

    // ---------- PHASE 1: nativ erfassen (nur CfgMgr/SetupAPI/IOCTL/WASAPI + Registry, kein WMI) ----------

    public static RawScan Scan()
    {
        var raw = new RawScan { Time = DateTime.Now, WindowsBuild = WindowsBuild() };

        foreach (var id in CfgMgr.GetAllDeviceIds())
        {
            // Ids that cannot be located are skipped entirely.
            var dn = CfgMgr.Locate(id);
            if (dn == null) continue;
            // A missing presence value counts as not present.
            var present = CfgMgr.GetBool(dn.Value, DevKeys.IsPresent) ?? false;

            var cls = CfgMgr.GetString(dn.Value, DevKeys.Class);
            var isPorts = string.Equals(cls, "Ports", StringComparison.OrdinalIgnoreCase);
            // Absent devices are dropped unless they are in the Ports class, so disconnected COM
            // ports still reach Build with IsPresent false.
            if (!present && !isPorts) continue;

            var dev = new PnpDevice
            {
                InstanceId = id,
                IsPresent = present,
                Class = cls,
                Parent = CfgMgr.GetString(dn.Value, DevKeys.Parent),
                FriendlyName = CfgMgr.GetString(dn.Value, DevKeys.FriendlyName),
                DeviceDesc = CfgMgr.GetString(dn.Value, DevKeys.DeviceDesc),
                BusDesc = CfgMgr.GetString(dn.Value, DevKeys.BusReportedDeviceDesc)?.Trim(),
                Service = CfgMgr.GetString(dn.Value, DevKeys.Service),
                LocationInfo = CfgMgr.GetString(dn.Value, DevKeys.LocationInfo),
                Manufacturer = CfgMgr.GetString(dn.Value, DevKeys.Manufacturer),
                LocationPaths = CfgMgr.GetStringList(dn.Value, DevKeys.LocationPaths),
                HardwareIds = CfgMgr.GetStringList(dn.Value, DevKeys.HardwareIds),
                Address = CfgMgr.GetUInt32(dn.Value, DevKeys.Address)
            };

            if (isPorts)
            {
                // Only Ports-class devices get a PortName; Build later selects COM ports by
                // whether ComPorts.ParseNumber accepts this name.
                dev.PortName = ComPorts.ReadPortName(id);
            }

            // Assigning through the indexer lets a repeated id replace the earlier entry instead
            // of throwing.
            raw.Devices[id] = dev;
        }

        // Hub-Portzahlen nur für USB-Geräte
        foreach (var d in raw.Devices.Values.Where(IsUsbPhysical))
        {
            // Port counts are read only for present, non-interface USB devices that UsbHub reports
            // as hubs; Build treats membership in HubPortCounts as being a hub.
            if (!UsbHub.IsHub(d.InstanceId)) continue;
            raw.HubPortCounts[d.InstanceId] = UsbHub.GetPortCount(d.InstanceId);
        }

        // If reading audio fails, the scan still returns with a warning, and raw.Audio is not
        // assigned by this call.
        try { raw.Audio = CoreAudio.GetEndpoints(); }
        catch (Exception ex)
        {
            // Fehlertoleranz: Audiogeräte sind nicht fatal
            raw.Warnings.Add("Audiogeräte konnten nicht gelesen werden: " + ex.Message);
        }

        return raw;
    }

    public static string WindowsBuild()
    {
        try
        {
            // Any exception while reading the registry falls back to
            // Environment.OSVersion.VersionString.
            using var k = Registry.LocalMachine.OpenSubKey(@"SOFTWARE\Microsoft\Windows NT\CurrentVersion");
            string? disp = k?.GetValue("DisplayVersion") as string; // "24H2"
            string? build = k?.GetValue("CurrentBuild") as string;
            object? ubr = k?.GetValue("UBR");
            // Missing key or values render as empty text; for example, without DisplayVersion the
            // result is "(Build <build>.<ubr>)" once Trim drops the leading space.
            return $"{disp} (Build {build}.{ubr})".Trim();
        }
        catch { return Environment.OSVersion.VersionString; }
    }

    /// <summary>
    /// Present, instance id starting with USB\, and no &amp;MI_ segment, so interface children of a
    /// composite device do not count.
    /// </summary>
    private static bool IsUsbPhysical(PnpDevice d) =>
        d.IsPresent && d.InstanceId.StartsWith(@"USB\", StringComparison.OrdinalIgnoreCase)
        && !d.InstanceId.Contains("&MI_", StringComparison.OrdinalIgnoreCase);

    /// <summary>
    /// A hub counts as a root hub when its parent is missing or is not itself a USB\ device.
    /// </summary>
    private static bool IsRootHub(RawScan raw, PnpDevice d) =>
        raw.HubPortCounts.ContainsKey(d.InstanceId)
        && (d.Parent == null || !d.Parent.StartsWith(@"USB\", StringComparison.OrdinalIgnoreCase));

    private static PnpDevice? FindUsbPhysical(RawScan raw, string? id)
    {
        // Walks up the Parent chain from id; the 32-step guard ends the loop on a cyclic or very
        // deep chain.
        for (int guard = 0; id != null && guard < 32; guard++)
        {
            // An id not found in the scan ends the search with null.
            if (!raw.Devices.TryGetValue(id, out var dev)) return null;
            // The hub check runs before IsUsbPhysical, so a hub is never returned even though its
            // id starts with USB\.
            if (raw.HubPortCounts.ContainsKey(dev.InstanceId)) return null; // stieg über Hub in die Breite
            if (IsUsbPhysical(dev)) return dev;
            id = dev.Parent;
        }
        return null;
    }

    /// <summary>
    /// Returns the first source that matches, uppercased; null sources are skipped, and no match in
    /// any source gives (null, null).
    /// </summary>
    private static (string? Vid, string? Pid) ParseVidPid(params string?[] sources)
    {
        foreach (var s in sources)
        {
            if (s == null) continue;
            var m = VidPidRx.Match(s);
            if (m.Success) return (m.Groups[1].Value.ToUpperInvariant(), m.Groups[2].Value.ToUpperInvariant());
        }
        return (null, null);
    }

    // Instance-Path USB\VID_07D1&PID_4003\5&2187a&0&10 → letztes Segment (leer/generiert ignorieren)
    private static string? ParseSerial(string instanceId)
    {
        // With no backslash, LastIndexOf is -1 and the whole id is taken.
        string s = instanceId[(instanceId.LastIndexOf('\\') + 1)..];
        // Segments containing & count as generated and are rejected; USB\VID_1234&PID_5678\AB12
        // yields AB12.
        return s.Length > 0 && !s.Contains('&') ? s : null;
    }

    // ---------- PHASE 2: Baum + Index aufbauen (pure) ----------

    public static ScanResult Build(RawScan raw, IReadOnlyDictionary<string, string> labels, bool showEmptyPorts)
    {
        var res = new ScanResult { Raw = raw };

        // Only present devices enter the tree and the flat USB list; absent COM ports are picked
        // up later from raw.Devices.
        var devices = raw.Devices.Values.Where(d => d.IsPresent).ToList();
        // Groups children by parent id, ignoring case; indexing the lookup with an id that has no
        // children yields an empty sequence.
        var childrenOf = devices.Where(d => d.Parent != null)
            .ToLookup(d => d.Parent!, StringComparer.OrdinalIgnoreCase);

        // Both maps are filled during the tree pass and read by the flat passes below: device id
        // to port chain text, and device id to tree node.
        var portDesc = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
        var deviceNodes = new Dictionary<string, UsbTreeNode>(StringComparer.OrdinalIgnoreCase);

        // With label Dock for key, chain "Controller 1 › Port 2" becomes „Dock“ (Controller 1 ›
        // Port 2); blank or missing labels leave the chain unchanged.
        string labelChain(string baseChain, string? key) =>
            key != null && labels.TryGetValue(key, out var l) && !string.IsNullOrWhiteSpace(l) ? $"„{l}“ ({baseChain})" : baseChain;

        // Baum: Root-Hubs = "physisch", deren Parent kein USB\ ist (echte Controller)
        var roots = devices.Where(d => IsRootHub(raw, d)).OrderBy(d => d.PreferredPath, StringComparer.OrdinalIgnoreCase).ToList();
        // Controller numbers follow the PreferredPath order of root hubs.
        for (int i = 0; i < roots.Count; i++)
        {
            var r = roots[i];
            // Takes the title from the root hub's parent name, or the fallback text when that
            // parent is missing or not in the scan.
            var ctlParentName = r.Parent != null && raw.Devices.TryGetValue(r.Parent, out var cp) ? cp.Name : "USB-Controller";
            var ctlNode = new UsbTreeNode
            {
                Kind = NodeKind.Controller,
                Icon = "🖥",
                Title = $"Controller {i + 1}: {ctlParentName}",
                Detail = r.PreferredPath
            };
            ctlNode.Children.Add(BuildHub(r, $"Controller {i + 1}"));
            res.Tree.Add(ctlNode);
        }

        // Recurses into BuildHub for children with a port count and into BuildDevice for all
        // others, passing the chain text down.
        UsbTreeNode BuildHub(PnpDevice hub, string chain)
        {
            var isRoot = IsRootHub(raw, hub);
            var hubNode = new UsbTreeNode
            {
                Kind = NodeKind.Hub,
                Icon = "🔀",
                Title = isRoot ? "Root-Hub: " + hub.Name : "Hub: " + (hub.BusDesc ?? hub.Name),
                Detail = hub.InstanceId
            };
            var children = childrenOf[hub.InstanceId].ToList();

            // A hub without an entry leaves reported null.
            raw.HubPortCounts.TryGetValue(hub.InstanceId, out var reported);
            int seenMax = children.Where(c => c.Address != null).Select(c => (int)c.Address!.Value).DefaultIfEmpty(0).Max();
            // Uses the larger of the reported count and the highest child Address; reported 4 with
            // a child at address 6 gives 6 ports, and no report and no addressed children give 0.
            int ports = Math.Max(reported ?? 0, seenMax);

            string hubId = hub.PreferredPath ?? hub.InstanceId;
            for (int p = 1; p <= ports; p++)
            {
                // Only the first child with address p is placed on that port.
                var dc = children.FirstOrDefault(c => c.Address == (uint)p);
                // Empty ports get a key built from the hub path and port number, so labels can
                // also be stored for ports with nothing plugged in.
                string key = dc?.PreferredPath ?? $"{hubId}#USB({p})";
                if (dc == null && !showEmptyPorts) continue;

                string pc = $"{chain} › Port {p}";
                string lbl = labels.TryGetValue(key, out var l) && !string.IsNullOrWhiteSpace(l) ? "  „" + l + "“" : "";

                var portNode = new UsbTreeNode
                {
                    Kind = NodeKind.Port,
                    Icon = dc == null ? "○" : "●",
                    Title = $"Port {p}{lbl}",
                    Detail = dc == null ? "frei" : null,
                    PortKey = key,
                    IsEmpty = dc == null
                };
                if (dc != null)
                {
                    // Records the labelled chain so the flat lists can show where this device is
                    // plugged in.
                    portDesc[dc.InstanceId] = labelChain(pc, key);
                    // A child with a port count becomes a nested hub, and the chain extends
                    // through it.
                    if (raw.HubPortCounts.ContainsKey(dc.InstanceId))
                        portNode.Children.Add(BuildHub(dc, pc));
                    else
                        portNode.Children.Add(BuildDevice(dc));
                }
                hubNode.Children.Add(portNode);
            }

            // Geräte auf Ports jenseits der gemeldeten Grösse anhängen
            foreach (var c in children.Where(c => c.Address == null || c.Address.Value > ports))
            {
                // Children with no Address, or one above the port count, are attached directly
                // under the hub with an unknown port marker.
                portDesc[c.InstanceId] = labelChain(chain + " › Port ?", c.PreferredPath);
                hubNode.Children.Add(raw.HubPortCounts.ContainsKey(c.InstanceId) ? BuildHub(c, chain + " › Port ?") : BuildDevice(c));
            }
            return hubNode;
        }

        UsbTreeNode BuildDevice(PnpDevice dev)
        {
            // VID/PID and serial come from the instance id alone here.
            var (vid, pid) = ParseVidPid(dev.InstanceId);
            string? serial = ParseSerial(dev.InstanceId);
            // Lists the distinct names of the device's child nodes.
            var funcs = childrenOf[dev.InstanceId].Select(c => c.Name).Distinct().ToList();
            var det = new List<string>();
            if (vid != null) det.Add("VID " + vid + " / PID " + pid);
            if (serial != null) det.Add("S/N " + serial);
            if (funcs.Count > 0) det.Add("Funktionen: " + string.Join(", ", funcs));

            var node = new UsbTreeNode
            {
                Kind = NodeKind.Device,
                Icon = "🔌",
                Title = dev.BusDesc ?? dev.Name,
                Detail = string.Join("  ·  ", det)
            };
            // Registering the node lets COM ports and audio endpoints be attached beneath it
            // later.
            deviceNodes[dev.InstanceId] = node;
            return node;
        }

        // device-first-Flachliste
        var flatUsb = devices.Where(d => IsUsbPhysical(d) && !raw.HubPortCounts.ContainsKey(d.InstanceId)).ToList();
        // Covers present physical USB devices that are not hubs; any device not reached from a
        // root hub gets "unbekannt".
        foreach (var u in flatUsb)
        {
            var (vid, pid) = ParseVidPid(u.InstanceId);
            res.UsbDevices.Add(new UsbDeviceRecord
            {
                InstanceId = u.InstanceId,
                Name = u.BusDesc ?? u.Name,
                Vid = vid, Pid = pid,
                Serial = ParseSerial(u.InstanceId),
                LocationPath = u.PreferredPath,
                PortDescription = portDesc.GetValueOrDefault(u.InstanceId, "unbekannt")
            });
        }
        // Maps instance id to record, so COM ports and audio endpoints can be matched back to
        // their USB device.
        var usbByInstance = res.UsbDevices.ToDictionary(u => u.InstanceId, StringComparer.OrdinalIgnoreCase);

        // COM-Ports
        foreach (var cp in raw.Devices.Values.Where(d => ComPorts.ParseNumber(d.PortName) != null))
        {
            // Absent COM ports skip the parent walk; present ones climb to the nearest physical
            // USB device.
            var usbDev = cp.IsPresent ? FindUsbPhysical(raw, cp.Parent) : null;
            // When no USB device was found, the lookup uses an empty key and finds nothing, so rec
            // stays null.
            usbByInstance.TryGetValue(usbDev?.InstanceId ?? "", out var rec);
            (string? vid, string? pid) = rec != null ? (rec.Vid, rec.Pid) : ParseVidPid([cp.InstanceId, .. cp.HardwareIds]);
            // VID/PID come from the USB record when one matched, otherwise from the first match in
            // the port's instance id and then its hardware ids.
            var comRec = new ComPortRecord
            {
                InstanceId = cp.InstanceId,
                Name = cp.Name,
                PortName = cp.PortName!,
                UsbInstanceId = rec?.InstanceId,
                UsbName = rec?.Name,
                Vid = vid, Pid = pid,
                Serial = rec?.Serial,
                LocationPath = rec?.LocationPath ?? cp.PreferredPath,
                PortDescription = rec?.PortDescription ?? (cp.IsPresent ? "kein USB-Gerät" : "—"),
                IsPresent = cp.IsPresent
            };
            res.ComPorts.Add(comRec);
            // A linked port is added to its USB record and, when that device has a tree node,
            // shown beneath it.
            if (rec != null)
            {
                rec.ComPorts.Add(comRec.PortName);
                if (deviceNodes.TryGetValue(rec.InstanceId, out var n))
                    n.Children.Add(new UsbTreeNode { Kind = NodeKind.Com, Icon = "⇄", Title = comRec.PortName + "  –  " + comRec.Name });
            }
        }
        // Sorts by the number ParseNumber extracts rather than alphabetically.
        res.ComPorts.Sort((a, b) => (ComPorts.ParseNumber(a.PortName) ?? 0).CompareTo(ComPorts.ParseNumber(b.PortName) ?? 0));

        // Audio
        foreach (var ep in raw.Audio)
        {
            // Unlike COM ports, endpoints are walked without a presence check; an endpoint with no
            // USB ancestor gets the internal text.
            var usbDev = FindUsbPhysical(raw, ep.AudioDeviceInstanceId);
            usbByInstance.TryGetValue(usbDev?.InstanceId ?? "", out var rec);
            var a = new AudioEndpointRecord
            {
                EndpointId = ep.Id, Flow = ep.Flow, State = ep.State,
                Name = ep.Name ?? "", FullName = ep.FullName ?? ep.Name ?? "",
                AdapterName = ep.Adapter, AudioDeviceInstanceId = ep.AudioDeviceInstanceId,
                UsbInstanceId = rec?.InstanceId, Vid = rec?.Vid, Pid = rec?.Pid, Serial = rec?.Serial,
                LocationPath = rec?.LocationPath,
                PortDescription = rec?.PortDescription ?? "intern / nicht USB",
                FormFactor = ep.FormFactor, JackSubType = ep.JackSubType,
                DefaultConsole = ep.DefaultConsole, DefaultMultimedia = ep.DefaultMultimedia, DefaultCommunications = ep.DefaultCommunications
            };
            res.Audio.Add(a);
            if (rec != null)
            {
                rec.AudioEndpoints.Add(a.Name);
                if (deviceNodes.TryGetValue(rec.InstanceId, out var n))
                {
                    // Default roles appear in brackets only when DefaultText is non-empty.
                    string def = a.DefaultText.Length > 0 ? "  [" + a.DefaultText + "]" : "";
                    // Flow 0 gets the speaker icon; every other flow gets the microphone.
                    n.Children.Add(new UsbTreeNode
                    {
                        Kind = NodeKind.Audio,
                        Icon = a.Flow == 0 ? "🔊" : "🎤",
                        Title = a.FlowText + ": " + a.Name + def,
                        Detail = a.StateText
                    });
                }
            }
        }
        // Orders by Flow first, then by name in the current culture, ignoring case.
        res.Audio.Sort((x, y) => x.Flow != y.Flow ? x.Flow.CompareTo(y.Flow) : string.Compare(x.Name, y.Name, StringComparison.CurrentCultureIgnoreCase));

        return res;
    }
}
