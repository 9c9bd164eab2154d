/*
 * Compares a saved Snapshot with a current ScanResult in three passes, for USB devices, COM ports
 * and audio endpoints, and appends one CompareItem per saved entry to a shared list in that order.
 * Each pass keeps its own set of current records that are already matched, so a current device can
 * satisfy only one saved entry. USB and COM entries are paired through Match. Audio entries are
 * paired by endpoint ID, then by physical identity. Changed COM and audio items carry restore
 * actions and start out selected. NeedsAttention then tells whether any result asks for action.
 */
using UsbPortMap.Model;
using UsbPortMap.Native;

namespace UsbPortMap.Services;

/// <summary>Vergleicht das letzte Speicherabbild mit dem aktuellen Zustand und erzeugt
/// je Gerät Status + eine Wiederherstellung, sofern das Gerät sonst am falschen Port läge.</summary>
public static class Comparer
{
    /// <summary>
    /// Ordinal, case-insensitive comparison, so "COM3" equals "com3". Two nulls compare equal, but
    /// null never equals a non-null string.
    /// </summary>
    private static bool Eq(string? a, string? b) => string.Equals(a, b, StringComparison.OrdinalIgnoreCase);

    /// <summary>Findet das passende Gegenstück zu einem gespeicherten Gerät.
    /// Priorität: Seriennummer → Lage am physischen Port unverändert → genau ein gesteckter Treffer
    /// → ein Treffer an einem Port, den kein gleichartiges gespeichertes Gerät belegt. Andernfalls null.</summary>
    private static T? Match<T>(IUsbIdentity s, IEnumerable<T> candidates, ISet<T> used, IEnumerable<IUsbIdentity> snapSiblings)
        where T : class, IUsbIdentity
    {
        // Without a saved vendor ID there is nothing to build the pool from, so the entry stays
        // unmatched.
        if (s.Vid == null) return null;
        // The pool holds unclaimed current devices with the same VID and PID. Claimed devices are
        // excluded, so earlier saved entries win ties.
        var pool = candidates.Where(x => !used.Contains(x) && Eq(x.Vid, s.Vid) && Eq(x.Pid, s.Pid)).ToList();
        if (pool.Count == 0) return null;
        // A saved serial number decides alone. If no candidate has that serial, the result is
        // null, with no fallback to location or pool size.
        if (s.Serial != null) return pool.FirstOrDefault(x => Eq(x.Serial, s.Serial));
        var prev = pool.FirstOrDefault(x => Eq(x.LocationPath, s.LocationPath));
        if (prev != null) return prev;
        // A single remaining candidate is accepted even on another port. The caller then reports
        // it as moved.
        if (pool.Count == 1) return pool[0];
        // The entry is compared with its siblings by reference, so it does not block its own old
        // port. Example: identical devices were saved at ports A and B, and the pool now holds
        // devices at B and C. Matching the A entry finds no device at A, and B is taken by the
        // sibling, so the device at C is returned.
        var taken = snapSiblings.Where(x => x != s && Eq(x.Vid, s.Vid) && Eq(x.Pid, s.Pid))
                                .Select(x => x.LocationPath).ToHashSet(StringComparer.OrdinalIgnoreCase);
        // A candidate without a location path is never blocked. If every candidate sits on a
        // sibling's port, the result is null.
        return pool.FirstOrDefault(x => x.LocationPath == null || !taken.Contains(x.LocationPath));
    }

    /// <summary>
    /// Builds a fresh list on each call. Callers receive USB items first, then COM, then audio.
    /// </summary>
    public static List<CompareItem> Compare(Snapshot snap, ScanResult cur)
    {
        var items = new List<CompareItem>();
        CompareUsb(snap, cur, items);
        CompareCom(snap, cur, items);
        CompareAudio(snap, cur, items);
        return items;
    }

    private static void CompareUsb(Snapshot snap, ScanResult cur, List<CompareItem> items)
    {
        var used = new HashSet<UsbDeviceRecord>();
        foreach (var d in snap.UsbDevices)
        {
            // The whole saved USB list is passed as siblings, so Match can skip ports that other
            // identical saved devices still claim.
            var now = Match(d, cur.UsbDevices, used, snap.UsbDevices);
            if (now != null) used.Add(now);
            if (now == null)
            {
                items.Add(new CompareItem { Category = "USB", Status = DiffStatus.Missing,
                    Device = d.Name, Before = d.PortDescription, Now = "nicht angeschlossen",
                    ActionText = "Gerät anschließen" });
            }
            else if (Eq(now.LocationPath, d.LocationPath))
            {
                items.Add(new CompareItem { Category = "USB", Status = DiffStatus.Ok,
                    Device = d.Name, Before = d.PortDescription, Now = now.PortDescription });
            }
            else
            {
                // A USB port change only produces advice text. Unlike COM and audio, no action
                // object is attached.
                items.Add(new CompareItem { Category = "USB", Status = DiffStatus.Changed,
                    Device = d.Name, Before = d.PortDescription, Now = now.PortDescription,
                    ActionText = "Anderer Port – wieder umstecken oder COM/Audio unten wiederherstellen" });
            }
        }
        // Only the USB pass reports current devices that no saved entry claimed. The COM and audio
        // passes never produce New items.
        foreach (var extra in cur.UsbDevices.Where(c => !used.Contains(c)))
            items.Add(new CompareItem { Category = "USB", Status = DiffStatus.New,
                Device = extra.Name, Before = "—", Now = extra.PortDescription });
    }

    private static void CompareCom(Snapshot snap, ScanResult cur, List<CompareItem> items)
    {
        // Only present ports are matching candidates. Absent ports are consulted again only for
        // the orphan hint in step 2.
        var presentNow = cur.ComPorts.Where(c => c.IsPresent).ToList();
        var used = new HashSet<ComPortRecord>();

        // 1. Schritt: Zuordnung; wo der Port nicht stimmt, entsteht eine Umbenennung.
        var changed = new List<(CompareItem item, ComRenameAction act)>();
        foreach (var s in snap.ComPorts)
        {
            // Saved ports without a vendor ID match only a present port with the same InstanceId.
            var now = s.Vid != null
                ? Match(s, presentNow, used, snap.ComPorts)
                : presentNow.FirstOrDefault(x => !used.Contains(x) && Eq(x.InstanceId, s.InstanceId));
            if (now != null) used.Add(now);
            if (now == null)
            {
                items.Add(new CompareItem { Category = "COM", Status = DiffStatus.Missing,
                    Device = s.PortName + " – " + (s.UsbName ?? s.Name),
                    Before = s.PortName + " an " + s.PortDescription, Now = "nicht angeschlossen",
                    ActionText = "Gerät anschließen und erneut vergleichen" });
            }
            else if (Eq(now.PortName, s.PortName))
            {
                items.Add(new CompareItem { Category = "COM", Status = DiffStatus.Ok,
                    Device = s.PortName + " – " + (now.UsbName ?? now.Name),
                    Before = s.PortName + " an " + s.PortDescription,
                    Now = now.PortName + " an " + now.PortDescription });
            }
            else
            {
                // The rename is built from the current device's instance ID, its name, its current
                // port name and the saved port name.
                var act = new ComRenameAction(now.InstanceId, now.Name, now.PortName, s.PortName);
                var it = new CompareItem
                {
                    Category = "COM", Status = DiffStatus.Changed,
                    Device = now.UsbName ?? now.Name,
                    Before = s.PortName + " an " + s.PortDescription,
                    Now = now.PortName + " an " + now.PortDescription,
                    ActionText = act.Describe(),
                    Selected = true
                };
                it.Actions.Add(act);
                items.Add(it);
                changed.Add((it, act));
            }
        }

        // 2. Schritt: Ist der Zielport von einem gesteckten Gerät belegt, das selbst nicht umbenannt wird,
        //    entsteht ein Konflikt; wird es ebenfalls umbenannt, ist es ein Tausch. Verwaiste, nicht
        //    gesteckte Geräte mit demselben Port werden als Hinweis genannt.
        var occupied = changed.Select(p => p.act.InstanceId)
                              .ToHashSet(StringComparer.OrdinalIgnoreCase);
        // Example: a saved COM3 is now COM5, and COM3 belongs to another present device. If that
        // device is not renamed itself, the item becomes a Conflict and is deselected. If it is
        // being moved elsewhere, the item is a swap and stays selected.
        foreach (var (it, act) in changed)
        {
            var owner = presentNow.FirstOrDefault(x => Eq(x.PortName, act.NewPort)
                                                       && !Eq(x.InstanceId, act.InstanceId));
            // occupied holds the instance IDs of all devices that step 1 renames, so an owner
            // found in it will release the port.
            if (owner != null && !occupied.Contains(owner.InstanceId))
            {
                it.Status = DiffStatus.Conflict;
                it.Selected = false;
                it.ActionText = $"{act.NewPort} ist von „{owner.Name}“ belegt – erst dort ändern";
            }
            else if (owner != null)
            {
                it.ActionText += $" (Tausch mit „{owner.Name}“ – beide auswählen)";
            }
            // An absent port record with the target name only adds a hint. Conflict items skip the
            // hint, because their text was already replaced.
            var stray = cur.ComPorts.FirstOrDefault(x => !x.IsPresent && Eq(x.PortName, act.NewPort));
            if (stray != null && it.Status != DiffStatus.Conflict)
                it.ActionText += $" – Hinweis: verwaistes Gerät „{stray.Name}“ beansprucht {act.NewPort} ebenfalls";
        }
    }

    private static void CompareAudio(Snapshot snap, ScanResult cur, List<CompareItem> items)
    {
        var used = new HashSet<AudioEndpointRecord>();
        foreach (var s in snap.AudioEndpoints)
        {
            // An unchanged endpoint ID is the strongest match and is tried before any physical
            // comparison.
            var now = cur.Audio.FirstOrDefault(x => !used.Contains(x) && Eq(x.EndpointId, s.EndpointId));
            var recreated = false;
            if (now == null)
            {
                // Endpunkt-ID nicht mehr vorhanden: nur zuordnen, wenn Richtung und physischer
                // Anschluss passen; bei mehreren Treffern bevorzugt gleicher Typ und Name.
                var candidates = cur.Audio.Where(x => !used.Contains(x) && x.Flow == s.Flow && SamePhysical(s, x)).ToList();
                // Form factor and jack subtype narrow the candidates only when several remain. If
                // none share the kind, all candidates are kept.
                if (candidates.Count > 1)
                {
                    var byKind = candidates.Where(x => x.FormFactor == s.FormFactor && Eq(x.JackSubType, s.JackSubType)).ToList();
                    if (byKind.Count > 0) candidates = byKind;
                }
                // A candidate with the saved name is preferred; otherwise the first remaining
                // candidate is taken.
                now = candidates.FirstOrDefault(x => Eq(x.Name, s.Name)) ?? candidates.FirstOrDefault();
                recreated = now != null;
            }
            if (now != null) used.Add(now);

            var group = s.FlowText + ": " + s.Name;
            if (now == null)
            {
                items.Add(new CompareItem { Category = "Audio", Status = DiffStatus.Missing,
                    Device = group, Before = s.FullName + " an " + s.PortDescription,
                    Now = "nicht gefunden", ActionText = "Gerät anschließen und erneut vergleichen" });
                continue;
            }

            var it = new CompareItem { Category = "Audio", Device = group,
                Before = Summary(s), Now = Summary(now) };
            var notes = new List<string>();
            if (recreated) notes.Add("Windows hat den Endpunkt neu angelegt");
            // A rename back is proposed only when a saved name exists and differs from the current
            // one.
            if (!string.IsNullOrEmpty(s.Name) && !Eq(now.Name, s.Name))
                it.Actions.Add(new AudioRenameAction(now.EndpointId, now.Name, s.Name));
            var roles = new List<ERole>();
            // Only roles that the saved endpoint held and the current one lost are restored. Extra
            // default roles on the current endpoint are left alone.
            if (s.DefaultConsole && !now.DefaultConsole) roles.Add(ERole.eConsole);
            if (s.DefaultMultimedia && !now.DefaultMultimedia) roles.Add(ERole.eMultimedia);
            if (s.DefaultCommunications && !now.DefaultCommunications) roles.Add(ERole.eCommunications);
            if (roles.Count > 0) it.Actions.Add(new AudioDefaultAction(now.EndpointId, s.Name, s.FlowText, roles));
            notes.AddRange(it.Actions.Select(a => a.Describe()));
            it.ActionText = string.Join(" · ", notes);
            // A changed location path alone also yields Changed, but with no actions the item
            // stays unselected.
            it.Status = it.Actions.Count > 0 || !Eq(s.LocationPath, now.LocationPath)
                ? DiffStatus.Changed : DiffStatus.Ok;
            it.Selected = it.Actions.Count > 0;
            items.Add(it);
        }
    }

    /// <summary>
    /// The default text is appended in brackets only when it is non-empty.
    /// </summary>
    private static string Summary(AudioEndpointRecord a) =>
        $"„{a.Name}“{(a.DefaultText.Length > 0 ? " [" + a.DefaultText + "]" : "")} an {a.PortDescription}";

    private static bool SamePhysical(AudioEndpointRecord s, AudioEndpointRecord x)
    {
        // A saved serial is required to match; without one, VID and PID are enough.
        if (s.Vid != null)  // USB-Audio: Geräteidentität übersteht den Porttausch; Seriennummer entscheidet
            return Eq(s.Vid, x.Vid) && Eq(s.Pid, x.Pid) && (s.Serial == null || Eq(s.Serial, x.Serial));
        // Without a vendor ID, both endpoints must share the same non-null audio device instance
        // ID, so a saved null never matches.
        return s.AudioDeviceInstanceId != null && Eq(s.AudioDeviceInstanceId, x.AudioDeviceInstanceId);
    }

    /// <summary>
    /// Missing and New items do not count, so unplugged or extra devices alone never require
    /// attention.
    /// </summary>
    public static bool NeedsAttention(IEnumerable<CompareItem> items) =>
        items.Any(i => i.Status == DiffStatus.Changed || i.Status == DiffStatus.Conflict);
}
