using Microsoft.Win32;
using BelveVan.Core.Scanning;
using BelveVan.Shared;

namespace BelveVan.Core.Modules;

/// <summary>
/// DMA cards and programmable input devices. The registry enumeration is the cheap way to
/// answer "was a PCILeech device ever plugged in" without elevation - the
/// <c>SYSTEM\CurrentControlSet\Enum</c> keys are world-readable and the device has to have been
/// enumerated at least once to create its key.
/// </summary>
public sealed class HardwareModule : IScanModule
{
    public string Name => "Hardware";
    public string Description => "Looking for DMA cards and programmable input devices";
    public bool RequiresElevation => false;

    private sealed record DeviceRule(string Bus, string Prefix, Severity Severity, int Confidence,
        string Title, string Reason);

    /// <summary>
    /// The exact PCILeech IDs are listed first so a PCILeech card is reported with high
    /// confidence; the rest of the Xilinx/Altera range is lower because plenty of legitimate
    /// FPGA boards share the vendor ID. Within a bus the registry list is still walked in
    /// alphanumeric order, but we take the FIRST rule that matches each device so the
    /// specific ones below actually fire before the vendor-wide ones.
    /// </summary>
    private static readonly DeviceRule[] Rules =
    [
        new("PCI", @"VEN_10EE&DEV_0666", Severity.Medium, 75,
            "PCILeech DMA device ID detected",
            "Vendor 10EE (Xilinx) device 0666 is the default ID of PCILeech FPGA firmware used by DMA cheat cards, which read game memory from a second PC."),
        new("PCI", @"VEN_10EE", Severity.Medium, 50,
            "Xilinx FPGA PCIe device present",
            "A Xilinx FPGA board is or was installed in a PCIe slot. These are used by DMA cheat cards (and by legitimate FPGA development)."),
        new("PCI", @"VEN_1172", Severity.Low, 35,
            "Altera/Intel FPGA PCIe device present",
            "An FPGA board is or was installed in a PCIe slot. FPGA boards can be used as DMA cheat hardware."),
        new("USB", @"VID_2508", Severity.Info, 25,
            "Cronus / input-adapter device used",
            "Cronus-style input adapters can run scripts (anti-recoil, rapid fire) outside the PC."),
        new("USB", @"VID_2341", Severity.Info, 15,
            "Arduino board used",
            "Arduino boards can emulate a mouse or keyboard and are used for hardware macros / aim assistance. Many are used for hobby projects."),
        new("USB", @"VID_2A03", Severity.Info, 15,
            "Arduino board used",
            "Arduino boards can emulate a mouse or keyboard and are used for hardware macros / aim assistance."),
        new("USB", @"VID_16C0&PID_0486", Severity.Info, 15,
            "Teensy HID device used",
            "Teensy boards can emulate HID devices for hardware macros.")
    ];

    public Task RunAsync(ScanContext context, ModuleRun run, CancellationToken ct)
    {
        foreach (var bus in new[] { "PCI", "USB" })
        {
            using var root = Reg.Open(RegistryHive.LocalMachine, @"SYSTEM\CurrentControlSet\Enum\" + bus);
            // A bus with no Enum key is skipped rather than failing the module.
            if (root is null) continue;

            // Titles are tracked per bus, so each title is reported at most once per bus, for the
            // first matching device in enumeration order. Both Arduino vendor rules share a title,
            // so only one of them can report.
            var seenTitles = new HashSet<string>();
            foreach (var id in root.GetSubKeyNames())
            {
                // Every device ID under the bus is counted as examined, including ones that match
                // no rule.
                run.Examined();
                // Order matters here: the first matching rule wins. VEN_10EE&DEV_0666 must stay
                // ahead of VEN_10EE, or a PCILeech card would be reported at 50 instead of 75. The
                // bus check keeps PCI rules off USB IDs and the reverse.
                var rule = Rules.FirstOrDefault(r =>
                    r.Bus == bus && id.StartsWith(r.Prefix, StringComparison.OrdinalIgnoreCase));
                // A device with no rule, or with a rule whose title already reported on this bus,
                // adds nothing further.
                if (rule is null || !seenTitles.Add(rule.Title)) continue;

                // One device ID can have several instances; pull the friendly name off the first one.
                string? friendly = null;
                using (var sub = root.OpenSubKey(id))
                {
                    // When the device key can't be opened, the loop gets an empty list and never
                    // runs, so the null-forgiving sub below is only reached with a non-null key.
                    foreach (var inst in sub?.GetSubKeyNames() ?? [])
                    using (var instKey = sub!.OpenSubKey(inst))
                    {
                        // FriendlyName is preferred, with DeviceDesc as the fallback. The loop
                        // stops at the first instance that yields either value, so later instances
                        // are never read.
                        friendly = instKey?.GetValue("FriendlyName")?.ToString()
                                   ?? instKey?.GetValue("DeviceDesc")?.ToString();
                        if (friendly is not null) break;
                    }
                }
                // Registry strings can carry a MUI indirection ("@...;Name"); keep the last part.
                if (friendly?.Contains(';') == true)
                    friendly = friendly[(friendly.LastIndexOf(';') + 1)..];

                // Evidence points at the device ID key, not at an instance key.
                run.Report(FindingCategory.Hardware, rule.Severity, EvidenceKind.Presence, rule.Confidence,
                    rule.Title,
                    rule.Reason + " The registry keeps devices that were connected in the past, so the device may no longer be attached.",
                    path: $@"HKLM\SYSTEM\CurrentControlSet\Enum\{bus}\{id}",
                    metadata: new Dictionary<string, string>
                    {
                        ["deviceId"] = id,
                        ["description"] = friendly ?? "",
                    },
                    // Key the finding to the rule, not the device, so devices matching the same
                    // rule merge into one entry in the review list.
                    subject: "hw:" + rule.Prefix.ToLowerInvariant());
            }
        }
        return Task.CompletedTask;
    }
}
