using System.Management;
using System.Security.Cryptography;
using System.Text;
using Microsoft.Win32;
using BelveVan.Core.Scanning;
using BelveVan.Shared;

namespace BelveVan.Core.Modules;

/// <summary>
/// Hardware identifier hashing and spoofing detection.
/// </summary>
/// <remarks>
/// Many cheats ship HWID spoofers that wipe motherboard/disk serials and change the MAC address. Users
/// often hit their own edge cases (e.g. VM disk serials). The findings here are low-confidence by design —
/// this module contributes signal, it does not decide.
/// </remarks>
public sealed class HardwareIdModule : IScanModule
{
    private const string Salt = "belvevan-hwid-v1:";
    private const string NetClass = @"SYSTEM\CurrentControlSet\Control\Class\{4d36e972-e325-11ce-bfc1-08002be10318}";

    private static readonly string[] Placeholders =
        ["to be filled by o.e.m.", "default string", "system serial number", "base board serial number",
         "not applicable", "none", "n/a", "na", "0", "00000000", "0000000000", "123456789", "1234567890",
         "serial", "invalid", "oem", "chassis serial number"];

    private static readonly string[] PlaceholderUuids =
        ["00000000-0000-0000-0000-000000000000", "FFFFFFFF-FFFF-FFFF-FFFF-FFFFFFFFFFFF",
         "03000200-0400-0500-0006-000700080009"];

    // PnP class → human readable group
    private static readonly Dictionary<string, string> DeviceGroups = new(StringComparer.OrdinalIgnoreCase)
    {
        ["Keyboard"] = "Keyboards", ["Mouse"] = "Mice & pointing", ["HIDClass"] = "Input / HID",
        ["XnaComposite"] = "Game controllers", ["USB"] = "USB", ["WPD"] = "Portable devices",
        ["DiskDrive"] = "Storage", ["CDROM"] = "Storage", ["Monitor"] = "Monitors",
        ["Display"] = "Graphics", ["Net"] = "Network", ["Bluetooth"] = "Bluetooth",
        ["MEDIA"] = "Audio", ["AudioEndpoint"] = "Audio", ["Camera"] = "Cameras",
        ["Image"] = "Cameras", ["Ports"] = "COM / serial ports",
    };

    // internal hub / controller / virtual entries that aren't user-facing devices
    private static readonly string[] NoiseNames =
        ["Root Hub", "Host Controller", "USB Composite", "Generic USB Hub",
         "USB Input Device", "WAN Miniport",
         "Microsoft Kernel Debug", "Teredo", "Virtual"];

    public string Name => "HardwareIds";
    public string Description => "Hashing hardware identifiers and checking for HWID spoofing";
    public bool RequiresElevation => false;

    public Task RunAsync(ScanContext context, ModuleRun run, CancellationToken ct)
    {
        var ids = context.System.HardwareIds;
        var suspects = new List<string>();

        // -- SMBIOS / system UUID -------------------------------------------------------------
        void Add(string kind, string? raw, string? label)
        {
            run.Examined();
            var value = raw?.Trim();
            if (string.IsNullOrEmpty(value))
            {
                // "empty" is a sentinel, not a hash. HashOf always returns 24 hex characters, so
                // the two can't collide.
                ids.Add(new HardwareIdentifier { Kind = kind, Hash = "empty", Label = label, Suspect = true });
                // The suspect text starts with the kind, and the label follows in parentheses. The
                // evaluation below depends on this prefix, and on the disk model being inside the
                // text.
                suspects.Add($"{kind}{(label == null ? "" : $" ({label})")}: empty");
                return;
            }

            // The all-zero/all-F UUID list applies only to SmbiosUuid. Other kinds are judged only
            // by the generic placeholder rules.
            var placeholder = IsPlaceholder(value)
                              || (kind == "SmbiosUuid" && PlaceholderUuids.Contains(value, StringComparer.OrdinalIgnoreCase));
            // A placeholder value is still hashed and stored, but marked Suspect, so it is never
            // picked as the stable HardwareId.
            ids.Add(new HardwareIdentifier { Kind = kind, Hash = HashOf(kind, value), Label = label, Suspect = placeholder });
            if (placeholder) suspects.Add($"{kind}{(label == null ? "" : $" ({label})")}: placeholder value");
        }

        Query("SELECT UUID FROM Win32_ComputerSystemProduct", o =>
            Add("SmbiosUuid", o["UUID"]?.ToString(), null), run);

        Query("SELECT SerialNumber, Manufacturer, Product FROM Win32_BaseBoard", o =>
            Add("BaseboardSerial", o["SerialNumber"]?.ToString(),
                $"{o["Manufacturer"]} {o["Product"]}".Trim()), run);

        Query("SELECT SerialNumber FROM Win32_BIOS", o =>
            Add("BiosSerial", o["SerialNumber"]?.ToString(), null), run);

        var diskSerials = new List<string>();
        Query("SELECT SerialNumber, Model, InterfaceType FROM Win32_DiskDrive", o =>
        {
            // USB disks are dropped before Add, so they are neither counted as examined nor
            // hashed, and they never reach the duplicate check.
            if (o["InterfaceType"]?.ToString() == "USB") return; // removable disks legitimately share odd serials
            var serial = o["SerialNumber"]?.ToString()?.Trim();
            // Only non-blank serials go into the duplicate list. This keeps several empty disks
            // from being counted as one shared serial.
            if (!string.IsNullOrEmpty(serial)) diskSerials.Add(serial);
            Add("DiskSerial", serial, o["Model"]?.ToString());
        }, run);

        // physical adapters only; root-enumerated (software) adapters are skipped
        var macs = new List<(string Mac, string Name, string Pnp)>();
        // PhysicalAdapter = TRUE still admits some software adapters. The ROOT\ check below
        // removes the rest.
        Query("SELECT MACAddress, Name, PNPDeviceID FROM Win32_NetworkAdapter WHERE PhysicalAdapter = TRUE", o =>
        {
            var mac = o["MACAddress"]?.ToString();
            var pnp = o["PNPDeviceID"]?.ToString();
            if (string.IsNullOrEmpty(mac) || pnp?.StartsWith(@"ROOT\", StringComparison.OrdinalIgnoreCase) == true)
                return; // no link address, or a virtual adapter on a software root
            // The MAC is kept raw here. HashOf normalizes it separately when it is stored.
            macs.Add((mac, o["Name"]?.ToString() ?? "", pnp!));
            Add("MacAddress", mac, o["Name"]?.ToString());
        }, run);

        // monitor serials come from the WmiMonitorID class in root\wmi (root\cimv2 doesn't have it)
        Query("SELECT SerialNumberID, UserFriendlyName FROM WmiMonitorID", o =>
            Add("MonitorSerial", DecodeWmiString(o["SerialNumberID"]), DecodeWmiString(o["UserFriendlyName"])),
            run, scope: @"root\wmi");

        // - Evaluation ---------------------------------------------------------------------

        // Placeholder values = strong signal (packaged/cheap systems legitimately DO have blank serials, but
        // the suspicious pattern is: serial present AND something else faked). Motherboard serials are NOT
        // that grade — most budget/self-built boards ship zeroed or generic OEM serials (e.g. OEM20160930)
        // without cheating at all. Those are reported as context only; the real spoofer signals are the disk,
        // MAC and connected-device findings below.
        var placeholderCount = suspects.Count(s => (s.StartsWith("DiskSerial", StringComparison.Ordinal) && !IsLogicalDisk(s))
                                                   || s.StartsWith("MacAddress", StringComparison.Ordinal));
        // A single blank or placeholder identifier never produces a finding. At least two are
        // needed.
        if (suspects.Count >= 2)
        {
            Severity sev; int impact;
            // Severity table: a disk/MAC suspect plus 3 or more suspects in total gives
            // Critical/40. A disk/MAC suspect with 2 in total gives Suspicious/25. Board, BIOS,
            // UUID or monitor suspects alone give Info/10.
            if (placeholderCount >= 1 && suspects.Count >= 3) { sev = Severity.Critical; impact = 40; }
            else if (placeholderCount >= 1) { sev = Severity.Medium; impact = 25; }
            else { sev = Severity.Info; impact = 10; }

            run.Report(FindingCategory.Hardware, sev, EvidenceKind.Configuration, impact,
                "Blank or placeholder hardware identifiers",
                placeholderCount >= 1
                    ? "Disk or network identifiers are empty or placeholders. HWID spoofers blank or replace these values to dodge hardware bans."
                    : "Motherboard / BIOS identifiers are OEM placeholders. This is normal on many budget and self-built PCs; listed for context.",
                metadata: suspects.Select((s, i) => (s, i)).ToDictionary(x => "#" + (x.i + 1).ToString("00"), x => x.s),
                subject: "spoof:placeholder");
        }

        // Grouping ignores case, so "abc123" and "ABC123" on two disks count as one duplicate
        // serial.
        var duplicates = diskSerials.GroupBy(s => s, StringComparer.OrdinalIgnoreCase)
            .Where(g => g.Count() > 1).Select(g => g.Key).ToList();
        if (duplicates.Count > 0)
        {
            // identical placeholder serials come from cheap drives and RAID setups; identical real serials
            // point to overwritten values.
            var placeholder = duplicates.All(IsPlaceholder);
            run.Report(FindingCategory.Hardware, placeholder ? Severity.Info : Severity.Medium,
                EvidenceKind.Configuration, placeholder ? 10 : 30,
                "Several disks report the same serial number",
                placeholder
                    ? "Several disks report the same placeholder serial. Some cheap drives and RAID setups do this; listed for context."
                    : "Physical disks normally have unique serials. Identical serials on different disks can mean the serials were overwritten by a spoofer.",
                metadata: new Dictionary<string, string> { ["disks"] = diskSerials.Count.ToString(), ["duplicateCount"] = duplicates.Count.ToString() },
                subject: "spoof:disk");
        }

        CheckMacOverrides(run, macs);
        CollectConnectedDevices(context, run);

        // stable per-device hash used by scan history: the genuine (non-placeholder) SMBIOS UUID
        context.System.HardwareId ??= ids.FirstOrDefault(i => i.Kind == "SmbiosUuid" && !i.Suspect)?.Hash;
        return Task.CompletedTask;
    }

    /// <summary>
    /// Adapter MAC addresses that were overridden or locally administered.
    /// </summary>
    private static void CheckMacOverrides(ModuleRun run, List<(string Mac, string Name, string Pnp)> macs)
    {
        // 1) Override written to the driver ("Locally Administered Address") — the reliable artifact
        using (var classKey = Reg.Open(RegistryHive.LocalMachine, NetClass))
        if (classKey is not null)
        {
            // Adapter instances are four-digit subkeys such as "0001". Non-numeric siblings such
            // as "Properties" are skipped.
            foreach (var sub in classKey.GetSubKeyNames().Where(n => n.All(char.IsDigit)))
            {
                using var adapterKey = classKey.OpenSubKey(sub);
                // A missing subkey (adapterKey null) yields null here and is skipped, so adapterKey is
                // non-null below.
                if (string.IsNullOrWhiteSpace(adapterKey?.GetValue("NetworkAddress")?.ToString())) continue;
                var desc = adapterKey.GetValue("DriverDesc")?.ToString() ?? sub;
                // Virtual adapters legitimately carry a NetworkAddress override, so they are not
                // reported.
                if (IsVirtualAdapter(desc)) continue;

                run.Report(FindingCategory.Hardware, Severity.Medium, EvidenceKind.Configuration, 30,
                    $"MAC address manually overridden on \"{desc}\"",
                    "The adapter is configured to use a custom MAC address instead of its hardware address. Some users do this for privacy, but it is also a standard step of HWID spoofers.",
                    path: $@"HKLM\SYSTEM\CurrentControlSet\Control\Class\{{4d36e972-e325-11ce-bfc1-08002be10318}}\{sub}",
                    metadata: new Dictionary<string, string> { ["adapter"] = desc },
                    subject: "spoof:mac");
            }
        }

        // 2) Fallback: the 2nd hex char of a MAC is 2/6/A/E when the address is locally administered.
        // Wi-Fi (often randomized by the manufacturer) and virtual adapters are skipped.
        foreach (var (mac, name, pnp) in macs)
        {
            // "00-1A-2B…" and "00:1A:2B…" both reduce to "001A2B…", so hex[1] is always the second
            // hex digit of the first octet.
            var hex = mac.Replace(":", "").Replace("-", "");
            // 2/6/A/E as the second digit means bit 1 of the first octet is set, which is the
            // locally administered bit. Example: "02-…" is flagged, "00-…" is not.
            if (hex.Length < 2 || "26AEae".IndexOf(hex[1]) < 0) continue;
            if (name.Contains("Wi-Fi", StringComparison.OrdinalIgnoreCase) ||
                name.Contains("Wireless", StringComparison.OrdinalIgnoreCase) ||
                name.Contains("WLAN", StringComparison.OrdinalIgnoreCase) ||
                name.Contains("802.11", StringComparison.OrdinalIgnoreCase) ||
                IsVirtualAdapter(name)) continue;

            run.Report(FindingCategory.Hardware, Severity.Medium, EvidenceKind.Configuration, 25,
                $"Software-assigned MAC address on \"{name}\"",
                "This wired adapter uses a locally administered (software-generated) MAC address rather than the manufacturer's. Common with VMs and MAC spoofing.",
                metadata: new Dictionary<string, string> { ["adapter"] = name },
                subject: "spoof:mac");
        }
    }

    /// <summary>
    /// Enumerates devices connected to the system during this scan — names and groups only, never serial
    /// numbers.
    /// </summary>
    private static void CollectConnectedDevices(ScanContext context, ModuleRun run)
    {
        // Groups and names are sorted case-insensitively. This makes the output order stable
        // across scans and merges names that differ only in case.
        var groups = new SortedDictionary<string, SortedSet<string>>(StringComparer.OrdinalIgnoreCase);
        Query("SELECT Name, PNPClass, Present FROM Win32_PnPEntity", o =>
        {
            // `Win32_PnPEntity` includes non-present devices, so `Present = false` is needed for accuracy.
            if (o["Present"] is bool present && !present) return;

            // skip unclassed or unnamed devices and classes that aren't grouped
            var cls = o["PNPClass"]?.ToString();
            var name = o["Name"]?.ToString()?.Trim();
            if (cls is null || string.IsNullOrEmpty(name) || !DeviceGroups.TryGetValue(cls, out var group))
                return;

            // Hubs, controllers and virtual entries are dropped after the group lookup, so they
            // never create an empty group.
            if (NoiseNames.Any(n => name.Contains(n, StringComparison.OrdinalIgnoreCase)))
                return;

            if (!groups.TryGetValue(group, out var set)) groups[group] = set = new SortedSet<string>(StringComparer.OrdinalIgnoreCase);
            set.Add(name);
        }, run);

        // The 150-entry cap applies after sorting, so entries from groups that come late in the
        // alphabet are the first to be cut.
        context.System.ConnectedDevices = groups
            .SelectMany(g => g.Value.Select(n => $"{g.Key}: {n}"))
            .Take(150).ToList();

        var total = groups.Sum(g => g.Value.Count);
        if (total == 0) return;
        var md = new Dictionary<string, string>();
        foreach (var (group, set) in groups)
            md[$"{group} ({set.Count})"] = string.Join("  ·  ", set.Take(20)) + (set.Count > 20 ? $"  · +{set.Count - 20} more" : "");
        run.Report(FindingCategory.Hardware, Severity.Info, EvidenceKind.Presence, 5,
            $"Connected devices ({total})",
            "Hardware connected during the scan, grouped by type (names only, no serial numbers). Context for the DMA, programmable-input and spoofing checks — e.g. an unexpected serial device or second network adapter.",
            metadata: md, subject: "devices");
    }

    /// <summary>Salted SHA-256 of a normalized value. The raw serial is never stored.</summary>
    public static string HashOf(string kind, string value)
    {
        // Case and separators are removed before hashing, so "aa:bb:cc" and "AA-BB-CC" give the
        // same hash.
        var normalized = value.Trim().ToUpperInvariant().Replace(":", "").Replace("-", "").Replace(" ", "");
        // Kind is part of the hashed input, so the same value under two kinds hashes differently.
        // The hash is 24 hex characters, which is 96 bits of the SHA-256.
        return Convert.ToHexString(SHA256.HashData(Encoding.UTF8.GetBytes(Salt + kind + ":" + normalized)))[..24].ToLowerInvariant();
    }

    /// <summary>Adapters that are legitimately software-managed or software-assigned, so they aren't flagged.</summary>
    public static bool IsVirtualAdapter(string name) =>
        new[] { "Virtual", "VPN", "TAP-", "TAP ", "Hyper-V", "VMware", "VirtualBox", "WireGuard",
                "Tailscale", "ZeroTier", "Radmin", "Hamachi", "OpenVPN", "NordLynx", "Npcap",
                "Loopback", "Bluetooth" }.Any(k => name.Contains(k, StringComparison.OrdinalIgnoreCase));

    /// <summary>Logical/software disks (RAID, Storage Spaces, virtual VHD). A missing or blank serial on one of these is normal — the same reason a USB disk is skipped.</summary>
    internal static bool IsLogicalDisk(string model) =>
        new[] { "RAID", "Storage Space", "Virtual Disk", "VHD", "Msft Virtual", "VMware", "VBOX", "QEMU" }
            .Any(k => model.Contains(k, StringComparison.OrdinalIgnoreCase));

    public static bool IsPlaceholder(string value)
    {
        // Placeholders holds lowercase entries, so the value is lowered before the exact-match
        // lookup.
        var lower = value.Trim().ToLowerInvariant();
        if (Placeholders.Contains(lower)) return true;
        // all same character: "0000-0000", "FFFF", "----"
        var compact = lower.Replace("-", "").Replace(" ", "").Replace(":", "");
        // Values made only of separators compact to "", and the Length check makes these return
        // false here.
        return compact.Length > 0 && compact.All(c => c == compact[0]);
    }

    private static string? DecodeWmiString(object? value)
    {
        // WmiMonitorID exposes EDID fields as UInt16[] terminated by 0x0000
        if (value is ushort[] raw)
            return new string(raw.TakeWhile(c => c != 0).Select(c => (char)c).ToArray()).Trim();
        // Any value that is not a ushort[] falls back to ToString, and null stays null, which Add
        // treats as empty.
        return value?.ToString();
    }

    private static void Query(string wql, Action<ManagementBaseObject> handle, ModuleRun run,
                              string scope = @"root\cimv2")
    {
        // The WMI class after FROM names the query in partial-scan notes.
        string cls = wql.Split(' ').SkipWhile(w => !w.Equals("FROM", StringComparison.OrdinalIgnoreCase)).Skip(1).FirstOrDefault() ?? wql;
        try
        {
            var searchScope = new ManagementScope(scope);
            var query = new ObjectQuery(wql);
            // ReturnImmediately with Rewindable = false gives a single forward pass over the
            // results. The 10 s Timeout bounds each wait on WMI.
            var options = new System.Management.EnumerationOptions { Timeout = TimeSpan.FromSeconds(10), ReturnImmediately = true, Rewindable = false };
            using var searcher = new ManagementObjectSearcher(searchScope, query, options);
            using var results = searcher.Get();
            // Every returned object is disposed as soon as it is handled, rather than when the
            // whole collection is released.
            foreach (var r in results)
                using (r) handle(r);
        }
        catch (ManagementException ex)
        {
            // WMI repository corruption etc. — the scan must still run to completion, not crash the process.
            run.Partial($"{cls}: {ex.Message}");
        }
        catch (UnauthorizedAccessException)
        {
            run.Partial($"{cls}: access denied");
        }
        catch (System.Runtime.InteropServices.COMException ex)
        {
            // The HRESULT is shown as 8 uppercase hex digits. Negative COM codes appear in their
            // usual 8XXXXXXX form.
            run.Partial($"{cls}: WMI error {ex.HResult:X8}");
        }
    }
}
