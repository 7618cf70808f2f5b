/*
 * Reads four Windows security settings without elevation and turns them into context findings for
 * a scan run. RunAsync takes Secure Boot from a registry value plus GetFirmwareType, Memory
 * Integrity from registry flags plus a WMI Win32_DeviceGuard read, Kernel DMA Protection from
 * NtQuerySystemInformation, and the driver blocklist from a registry value. Small internal helpers
 * reduce these raw readings to states and take only plain values. Every reading is stored in one
 * metadata snapshot that each finding copies. The only above-Info finding fires when Memory
 * Integrity and the blocklist are both off.
 */
using System.Runtime.InteropServices;
using Microsoft.Win32;
using BelveVan.Core.Native;
using BelveVan.Core.Scanning;
using BelveVan.Shared;

#pragma warning disable CA1416
namespace BelveVan.Core.Modules;

// Secure Boot / DMA protection / HVCI state. Everything here is read without elevation:
// the firmware type and the HVCI registry flags are world-readable, and
// NtQuerySystemInformation(SystemDmaGuardPolicyInformation=202) reports Kernel DMA
// Protection to standard users. DeviceGuard state comes from Win32_DeviceGuard via WMI,
// queried with a short timeout - some systems hang that class for seconds, which would
// stall the run.
public sealed class SecurityStateModule : IScanModule
{
    public string Name => "SecurityState";
    public string Description => "Checking Secure Boot, Memory Integrity, Kernel DMA Protection and the driver blocklist";
    public bool RequiresElevation => false;

    /// <summary>
    /// LegacyBios wins over the registry value in ResolveSecureBoot. Unknown covers the remaining
    /// case of an unset or unexpected UEFISecureBootEnabled.
    /// </summary>
    public enum SecureBootState { Unknown, On, Off, LegacyBios }
    /// <summary>
    /// ConfiguredNotRunning means the HVCI registry flag is 1 but service 2 is not in the WMI
    /// running list. Unknown arises only on the registry-only path.
    /// </summary>
    public enum HvciState { Unknown, Running, ConfiguredNotRunning, Off }

    private const string SecureBootKey = @"SYSTEM\CurrentControlSet\Control\SecureBoot\State";
    private const string HvciKey = @"SYSTEM\CurrentControlSet\Control\DeviceGuard\Scenarios\HypervisorEnforcedCodeIntegrity";
    private const string DeviceGuardKey = @"SYSTEM\CurrentControlSet\Control\DeviceGuard";
    private const string CiConfigKey = @"SYSTEM\CurrentControlSet\Control\CI\Config";
    private const int HvciService = 2;  // win32/deviceguard.h DeviceGuardHyperVisorEnforcedCodeIntegrity
    private const int SystemDmaGuardPolicyInformation = 202;

    /// <summary>
    /// GetFirmwareType reports 1 for legacy BIOS and 2 for UEFI, which are the values the
    /// firmwareType switch in RunAsync names.
    /// </summary>
    [DllImport("kernel32.dll", SetLastError = true)]
    private static extern bool GetFirmwareType(out int firmwareType);

    public Task RunAsync(ScanContext context, ModuleRun run, CancellationToken ct)
    {
        // --- Secure Boot ------------------------------------------------------------
        int? uefiSecureBootEnabled = Reg.GetInt(RegistryHive.LocalMachine, SecureBootKey, "UEFISecureBootEnabled");
        // Null when the export is missing, the call fails, or it reports a type other than 1 or 2.
        int? firmware = ReadFirmwareType();
        var secureBoot = ResolveSecureBoot(uefiSecureBootEnabled, firmware);
        // Each check adds one to the examined count whether or not its reads succeeded.
        run.Examined(1);

        // --- Memory Integrity (HVCI) ------------------------------------------------
        int? hvciRegistry = Reg.GetInt(RegistryHive.LocalMachine, HvciKey, "Enabled");
        // This value is only recorded in the metadata, and no decision below reads it.
        int? vbs = Reg.GetInt(RegistryHive.LocalMachine, DeviceGuardKey, "EnableVirtualizationBasedSecurity");
        // Null if the WMI read failed or returned no instance, and ReadDeviceGuard has already
        // recorded any failure as partial on run.
        DeviceGuardInfo? deviceGuard = ReadDeviceGuard(run);
        // Example: registry Enabled=1 with services [1] gives ConfiguredNotRunning, while services
        // [1,2] gives Running whatever the registry says.
        var hvci = ResolveHvci(hvciRegistry, deviceGuard?.ServicesRunning, deviceGuard?.VbsStatus);
        run.Examined(1);

        // --- Kernel DMA protection (raw syscall) -----------------------------------
        bool? dmaProtection = ReadKernelDmaProtection(run);
        run.Examined(1);

        // --- Vulnerable driver blocklist --------------------------------------------
        int? blocklist = Reg.GetInt(RegistryHive.LocalMachine, CiConfigKey, "VulnerableDriverBlocklistEnable");
        // Only an explicit 0 counts as off, so a missing value or 1 does not.
        bool blocklistOff = IsBlocklistTurnedOff(blocklist);
        run.Examined(1);

        // All reads finish before this snapshot, so every finding carries the full set. Unset
        // registry values show as "not set" and unread WMI fields as "not read", which keeps the
        // two kinds of gap apart.
        var states = new Dictionary<string, string>
        {
            ["secureBoot"] = secureBoot.ToString(),
            ["UEFISecureBootEnabled"] = Raw(uefiSecureBootEnabled),
            ["firmwareType"] = firmware switch { 1 => "legacy BIOS", 2 => "UEFI", _ => "unknown" },
            ["memoryIntegrity"] = hvci.ToString(),
            ["HypervisorEnforcedCodeIntegrity.Enabled"] = Raw(hvciRegistry),
            ["EnableVirtualizationBasedSecurity"] = Raw(vbs),
            ["vbsStatus"] = deviceGuard?.VbsStatus switch { 0 => "0 (off)", 1 => "1 (configured, not running)", 2 => "2 (running)", null => "not read", { } s => s.ToString() },
            ["securityServicesRunning"] = deviceGuard == null ? "not read" : string.Join(",", deviceGuard.ServicesRunning),
            ["kernelDmaProtection"] = dmaProtection is { } d ? (d ? "on" : "off") : "not read",
            ["VulnerableDriverBlocklistEnable"] = Raw(blocklist),
        };
        // Each call returns a fresh copy, so the combination finding can add its own key without
        // that key appearing in other findings.
        Dictionary<string, string> Meta() => new(states);

        // On produces neither a finding nor a note.
        switch (secureBoot)
        {
            case SecureBootState.Off:
                run.Report(FindingCategory.SystemConfiguration, Severity.Info, EvidenceKind.Configuration, 15,
                    "Secure Boot is turned off",
                    "The PC starts in UEFI mode but Secure Boot is disabled in the firmware settings, so unsigned boot loaders and early-boot drivers can run. Many PCs ship or are left this way (older builds, Linux dual-boot, some GPU or RAID setups); some kernel cheats and spoofers require it off.",
                    path: @"HKLM\SYSTEM\CurrentControlSet\Control\SecureBoot\State",
                    metadata: Meta(), subject: "security:secureboot");
                break;
            case SecureBootState.LegacyBios:
                // No path is given because this state comes from GetFirmwareType, not from the
                // registry.
                run.Report(FindingCategory.SystemConfiguration, Severity.Info, EvidenceKind.Configuration, 5,
                    "Secure Boot not available (legacy BIOS boot)",
                    "Windows was started in legacy BIOS / CSM mode, where Secure Boot does not exist. This is normal on older PCs and older Windows installs; listed for context.",
                    metadata: Meta(), subject: "security:secureboot");
                break;
            case SecureBootState.Unknown:
                // Reached when the firmware is not legacy BIOS and UEFISecureBootEnabled is unset
                // or holds a value other than 0 or 1.
                run.Note("Secure Boot state could not be read.");
                break;
        }

        // Severity Info with weight 10: on its own this is context, and it is escalated only in
        // combination with the blocklist below.
        if (hvci is HvciState.Off or HvciState.ConfiguredNotRunning)
        {
            run.Report(FindingCategory.SystemConfiguration, Severity.Info, EvidenceKind.Configuration, 10,
                hvci == HvciState.Off ? "Memory Integrity (HVCI) is off" : "Memory Integrity is configured but not running",
                (hvci == HvciState.Off
                    ? "Core isolation > Memory Integrity is turned off. "
                    : "Memory Integrity is switched on in the settings but is not running (a restart may be pending, or an incompatible driver or missing CPU virtualisation blocks it). ")
                + "With it on, Windows refuses to load many vulnerable or unsigned kernel drivers that cheats rely on. It is off by default on many PCs and some gamers turn it off for performance, so on its own this is context.",
                path: @"HKLM\SYSTEM\CurrentControlSet\Control\DeviceGuard\Scenarios\HypervisorEnforcedCodeIntegrity",
                metadata: Meta(), subject: "security:hvci");
        }
        else if (hvci == HvciState.Unknown)
        {
            // From RunAsync this happens only when the WMI read failed and the HVCI registry flag
            // is 1.
            run.Note("Memory Integrity state could not be determined.");
        }

        // Comparing with false skips null, where the syscall failed and a note was already
        // written.
        if (dmaProtection == false)
        {
            run.Report(FindingCategory.SystemConfiguration, Severity.Info, EvidenceKind.Configuration, 5,
                "Kernel DMA Protection is off",
                "Windows reports Kernel DMA Protection as off. It blocks devices from reading memory directly before they are trusted, which is what DMA cheat cards do. Most desktop motherboards do not support or enable it, so this is very common; listed for context next to the DMA hardware checks.",
                metadata: Meta(), subject: "security:dmaprotection");
        }

        if (blocklistOff)
        {
            // The description says the value is 0, and that holds because IsBlocklistTurnedOff
            // accepts nothing else.
            run.Report(FindingCategory.SystemConfiguration, Severity.Info, EvidenceKind.Configuration, 20,
                "Microsoft vulnerable driver blocklist is turned off",
                "VulnerableDriverBlocklistEnable is 0, so Windows no longer blocks known-vulnerable signed drivers. Kernel cheats and spoofers often load through such a driver. It is also turned off by some users to run old hardware, RGB or fan-control tools that Windows blocks.",
                path: @"HKLM\SYSTEM\CurrentControlSet\Control\CI\Config",
                metadata: Meta(), subject: "security:driverblocklist");
        }

        // Weight 40 at Low is the only above-Info finding here. It relies on blocklistOff,
        // which by then has already produced its own Info finding.
        if (IsWeakKernelCombination(hvci, blocklistOff))
        {
            var meta = Meta();
            // Secure Boot only extends this label and does not decide whether the finding fires.
            // Example: HVCI Off, blocklist 0 and legacy BIOS add " + no Secure Boot".
            meta["combination"] = "Memory Integrity off + vulnerable driver blocklist off"
                + (secureBoot is SecureBootState.Off or SecureBootState.LegacyBios ? " + no Secure Boot" : "");
            run.Report(FindingCategory.SystemConfiguration, Severity.Low, EvidenceKind.Configuration, 40,
                "Kernel driver protections are both off",
                "Memory Integrity is not running and the vulnerable driver blocklist has been explicitly turned off. "
                + "Together these let a known-vulnerable driver load, which is the usual way kernel cheats and HWID spoofers get into the kernel. "
                + "The blocklist value is normally only 0 when it was switched off in Windows Security or the registry. "
                + "Innocent reasons exist (old hardware tools, overclocking or fan utilities that Windows blocks), so ask the player why, and compare with the kernel driver findings.",
                metadata: meta, subject: "security:weak-kernel-protections");
        }

        return Task.CompletedTask;
    }

    /// <summary>
    /// Formats a registry reading for metadata, so 0 becomes "0" and null becomes "not set".
    /// </summary>
    private static string Raw(int? value) => value?.ToString() ?? "not set";

    /// <summary>
    /// Example: firmware 2 with the value 1 gives On, and firmware 1 gives LegacyBios even when the
    /// value is 1. Firmware null with the value unset gives Unknown.
    /// </summary>
    internal static SecureBootState ResolveSecureBoot(int? uefiSecureBootEnabled, int? firmwareType)
    {
        // A legacy BIOS boot wins; otherwise the UEFI variable gives the answer when it is set.
        if (firmwareType == 1) return SecureBootState.LegacyBios;
        if (uefiSecureBootEnabled == 1) return SecureBootState.On;
        if (uefiSecureBootEnabled == 0) return SecureBootState.Off;
        return SecureBootState.Unknown;
    }

    /// <summary>
    /// When called from RunAsync, a null services list always comes with a null vbsStatus, so the
    /// registry-only path there yields only Unknown or Off.
    /// </summary>
    internal static HvciState ResolveHvci(int? registryEnabled, IReadOnlyCollection<int>? servicesRunning, int? vbsStatus)
    {
        // A successful WMI read decides the state from the running list, and the registry flag
        // only separates configured from off.
        if (servicesRunning != null)
        {
            if (servicesRunning.Contains(HvciService)) return HvciState.Running;
            // Example: services [] with registry 1 gives ConfiguredNotRunning, while registry 0 or
            // null gives Off.
            return registryEnabled == 1 ? HvciState.ConfiguredNotRunning : HvciState.Off;
        }

        // Without a Win32_DeviceGuard read the registry flags are all there is. A flag on
        // with a reported VBS status of running means the service is up; a flag on while VBS
        // is not running leaves it unknown, and no flag means it is off.
        if (registryEnabled == 1)
            return vbsStatus == 2 ? HvciState.Running : HvciState.Unknown;
        return HvciState.Off;
    }

    internal static bool IsBlocklistTurnedOff(int? value) => value == 0;

    /// <summary>
    /// The pattern `is X or Y` binds tighter than &amp;&amp;, so this means blocklistOff &amp;&amp;
    /// (Off or ConfiguredNotRunning). Running and Unknown never count as weak.
    /// </summary>
    internal static bool IsWeakKernelCombination(HvciState hvci, bool blocklistOff)
        => blocklistOff && hvci is HvciState.Off or HvciState.ConfiguredNotRunning;

    /// <summary>
    /// ReadDeviceGuard never builds this with a null ServicesRunning, because an absent WMI array
    /// becomes an empty one.
    /// </summary>
    private sealed record DeviceGuardInfo(int? VbsStatus, int[] ServicesRunning);

    private static DeviceGuardInfo? ReadDeviceGuard(ModuleRun run)
    {
        try
        {
            using var searcher = new System.Management.ManagementObjectSearcher(
                @"root\Microsoft\Windows\DeviceGuard",
                "SELECT VirtualizationBasedSecurityStatus, SecurityServicesRunning FROM Win32_DeviceGuard");
            searcher.Options.Timeout = TimeSpan.FromSeconds(3);
            using var results = searcher.Get();
            // Only the first instance is used because the body returns. An empty result set falls
            // through to the null return.
            foreach (System.Management.ManagementBaseObject o in results)
            {
                using (o)
                {
                    // Convert.ToInt32 can throw the cast, format or overflow exceptions caught
                    // below, so odd WMI data becomes a partial result.
                    int? vbs = o["VirtualizationBasedSecurityStatus"] == null
                        ? null
                        : Convert.ToInt32(o["VirtualizationBasedSecurityStatus"]);
                    // Anything that is not an array, including a null property, becomes an empty
                    // list, which ResolveHvci reads as nothing running.
                    int[] services = o["SecurityServicesRunning"] is Array arr
                        ? arr.Cast<object>().Select(Convert.ToInt32).ToArray()
                        : Array.Empty<int>();
                    return new DeviceGuardInfo(vbs, services);
                }
            }
        }
        catch (System.Management.ManagementException e)
        {
            // Each caught failure is recorded as partial and then falls through to return null, so
            // ResolveHvci uses its registry-only path.
            run.Partial($"Win32_DeviceGuard: {e.Message.Trim()}");
        }
        catch (UnauthorizedAccessException)
        {
            run.Partial("Win32_DeviceGuard: access denied");
        }
        catch (COMException e)
        {
            // winmgmt can be absent on stripped-down Windows images.
            run.Partial($"Win32_DeviceGuard: WMI error {e.HResult:X8}");
        }
        catch (Exception e) when (e is InvalidCastException or FormatException or OverflowException)
        {
            run.Partial("Win32_DeviceGuard: unexpected data");
        }

        return null;
    }

    private static int? ReadFirmwareType()
    {
        try
        {
            // The && short-circuits, so firmwareType is checked only after a successful call, and
            // any value besides 1 or 2 becomes null.
            return GetFirmwareType(out int firmwareType) && firmwareType is 1 or 2 ? firmwareType : null;
        }
        catch (EntryPointNotFoundException)
        {
            // A missing export is treated like a failed call.
            return null;
        }
    }

    private static bool? ReadKernelDmaProtection(ModuleRun run)
    {
        // Result layout is DMA_GUARD_POLICY_INFORMATION::DmaGuardPolicyEnabled (BOOLEAN). The
        // status is checked before anything is read back.
        var block = Marshal.AllocHGlobal(8);
        try
        {
            // Zeroing the block first means the byte read back is never uninitialised memory.
            Marshal.WriteInt64(block, 0);
            // Only one byte, the BOOLEAN field, is requested, and the returned length is ignored.
            uint status = NativeMethods.NtQuerySystemInformation(SystemDmaGuardPolicyInformation, block, 1, out _);
            if (status != 0)
            {
                // Any non-zero status gives null and a note instead of a reading.
                run.Note($"Kernel DMA Protection state is not available on this Windows version (status 0x{status:X8}).");
                return null;
            }

            // Any non-zero byte counts as on.
            return Marshal.ReadByte(block) != 0;
        }
        catch (Exception e) when (e is EntryPointNotFoundException or DllNotFoundException)
        {
            run.Note("Kernel DMA Protection state could not be read.");
            return null;
        }
        finally
        {
            // This runs on every path, including the early return and the caught exceptions, so
            // the unmanaged block is released each time.
            Marshal.FreeHGlobal(block);
        }
    }
}
