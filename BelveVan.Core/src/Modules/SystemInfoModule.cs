/*
 * Fills the shared SystemInfo record with machine, user, OS, hardware and drive details taken from
 * the environment, the registry and the runtime. It then reports the scan environment as a finding
 * when it looks like a virtual machine, a very recent Windows install or a just-rebooted machine.
 * ComputeHardwareId hashes the machine GUID into a short identifier, and VmMarker searches BIOS
 * text with a shared regex. Both are static and can be called without running the module.
 */
using Microsoft.Win32;
using BelveVan.Core.Scanning;
using BelveVan.Shared;

namespace BelveVan.Core.Modules;

public sealed class SystemInfoModule : IScanModule
{
    public string Name => "SystemInfo";
    public string Description => "Collecting operating system and hardware details";
    public bool RequiresElevation => false;

    public Task RunAsync(ScanContext context, ModuleRun run, CancellationToken ct)
    {
        SystemInfo sys = context.System;

        sys.MachineName = Environment.MachineName;
        sys.UserName = Environment.UserName;
        using (var identity = System.Security.Principal.WindowsIdentity.GetCurrent())
            sys.UserSid = identity.User?.Value;

        sys.OsVersion = Environment.OSVersion.VersionString;
        // Registry reads return null when a value is absent, and that null flows straight into the
        // SystemInfo fields.
        sys.OsProductName = Reg.GetString(RegistryHive.LocalMachine, @"SOFTWARE\Microsoft\Windows NT\CurrentVersion", "ProductName");
        var build = Reg.GetString(RegistryHive.LocalMachine, @"SOFTWARE\Microsoft\Windows NT\CurrentVersion", "CurrentBuild");
        var ubr = Reg.GetInt(RegistryHive.LocalMachine, @"SOFTWARE\Microsoft\Windows NT\CurrentVersion", "UBR");
        var displayVersion = Reg.GetString(RegistryHive.LocalMachine, @"SOFTWARE\Microsoft\Windows NT\CurrentVersion", "DisplayVersion");
        // For example, build "22631" with UBR 3007 and DisplayVersion "23H2" gives "22631.3007
        // (23H2)". A missing UBR or DisplayVersion drops that part.
        sys.OsBuild = build + (ubr.HasValue ? "." + ubr : "") + (displayVersion is null ? "" : " (" + displayVersion + ")");

        // The "Windows 10" label is wrong on build 22000 and up; fix it from the build number.
        if (int.TryParse(build, out var buildNumber) && buildNumber >= 22000 && (sys.OsProductName?.StartsWith("Windows 10") ?? false))
            sys.OsProductName = "Windows 11" + sys.OsProductName[10..];

        var installDate = Reg.GetInt(RegistryHive.LocalMachine, @"SOFTWARE\Microsoft\Windows NT\CurrentVersion", "InstallDate");
        if (installDate.HasValue)
            sys.OsInstallDate = DateTimeOffset.FromUnixTimeSeconds((uint)installDate.Value);

        // Boot time is derived from the system uptime in milliseconds rather than read from a log.
        sys.LastBootTime = DateTimeOffset.UtcNow - TimeSpan.FromMilliseconds(Environment.TickCount64);

        var cpu = Reg.GetString(RegistryHive.LocalMachine, @"HARDWARE\DESCRIPTION\System\CentralProcessor\0", "ProcessorNameString");
        sys.CpuName = cpu?.Trim();
        sys.LogicalProcessors = Environment.ProcessorCount;
        // Integer division truncates to whole megabytes.
        sys.TotalMemoryMb = GC.GetGCMemoryInfo().TotalAvailableMemoryBytes / (1024 * 1024);
        sys.IsElevated = context.IsElevated;
        sys.TimeZone = TimeZoneInfo.Local.Id;

        foreach (var drive in DriveInfo.GetDrives())
        {
            try
            {
                // Drives that are not ready are skipped. An I/O or access error on one drive skips
                // only that drive. Size is truncated to whole GB, so 500107862016 bytes shows as
                // 465 GB.
                if (drive.IsReady)
                    sys.Drives.Add($"{drive.Name} {drive.DriveType} {drive.DriveFormat} {drive.TotalSize / (1024 * 1024 * 1024)} GB");
            }
            catch (Exception ex) when (ex is IOException or UnauthorizedAccessException)
            {
            }
        }

        // Derived from the machine GUID, never the raw value: the hash is one-way and stable.
        sys.HardwareId = ComputeHardwareId();

        // Virtual machines are detected with evidence: the BIOS platform vendors, plus the CPU's hypervisor vendor.
        string bios = string.Join(" | ", new[]
        {
            Reg.GetString(RegistryHive.LocalMachine, @"HARDWARE\DESCRIPTION\System\BIOS", "SystemManufacturer"),
            Reg.GetString(RegistryHive.LocalMachine, @"HARDWARE\DESCRIPTION\System\BIOS", "SystemProductName"),
            Reg.GetString(RegistryHive.LocalMachine, @"HARDWARE\DESCRIPTION\System\BIOS", "BIOSVendor")
        }.Where(s => !string.IsNullOrWhiteSpace(s)));

        var biosMarker = VmMarker(bios);
        string? hypervisor = SelfChecks.VirtualMachine(SelfChecks.HypervisorVendor());
        if (biosMarker is not null || hypervisor is not null)
        {
            sys.IsVirtualMachine = true;
            // When the BIOS text is empty but a hypervisor is found, the leading " | " separator
            // is trimmed. This leaves "CPU hypervisor: " followed by the vendor.
            sys.VirtualMachineHint = hypervisor is null ? bios : (bios + " | CPU hypervisor: " + hypervisor).TrimStart(' ', '|');
            var vmEvidence = new Dictionary<string, string> { ["bios"] = bios };
            if (hypervisor is not null)
                vmEvidence["hypervisor"] = hypervisor;
            run.Report(FindingCategory.ScanIntegrity, Severity.Medium, EvidenceKind.Configuration, 40,
                "Scan is running inside a virtual machine",
                (biosMarker is not null
                    ? $"BIOS identifies the system as \"{bios}\". "
                    : $"The processor reports the {hypervisor} hypervisor. ")
                + "A scan performed in a VM may not reflect the PC used to play.",
                metadata: vmEvidence);
        }

        run.Examined(8);

        // Anti-evasion: a fresh install or a just-rebooted machine can erase the evidence people hide.
        if (sys.OsInstallDate is { } installed && DateTimeOffset.UtcNow - installed < TimeSpan.FromDays(3))
            run.Report(FindingCategory.AntiForensics, Severity.Info, EvidenceKind.Configuration, 15,
                "Windows was installed very recently",
                $"Windows records an install date of {installed:u}. Big Windows feature updates also reset this date, so it often just means an update; a real fresh install erases most historical artifacts, so compare with the date of the incident and the oldest Prefetch / event log records.",
                timestamp: installed);

        // Only a boot less than 15 minutes before the scan is reported.
        if (sys.LastBootTime is { } boot && DateTimeOffset.UtcNow - boot < TimeSpan.FromMinutes(15))
            run.Report(FindingCategory.ScanIntegrity, Severity.Info, EvidenceKind.Configuration, 10,
                "System was restarted shortly before the scan",
                $"Last boot at {boot:u}. A restart clears live evidence such as running processes and loaded drivers.", timestamp: boot);

        return Task.CompletedTask;
    }

    /// <summary>A stable, one-way identifier derived from the Windows machine GUID, or null when it is missing.</summary>
    public static string? ComputeHardwareId()
    {
        var machineGuid = Reg.GetString(RegistryHive.LocalMachine, @"SOFTWARE\Microsoft\Cryptography", "MachineGuid");
        // Returns null when the GUID value is absent, so no identifier is invented.
        if (machineGuid is null)
            return null;
        // The GUID is prefixed with "belvevan:" before SHA-256 hashing. The uppercase hex digest
        // is then cut to its first 32 characters (128 bits) and lowercased.
        var hash = System.Security.Cryptography.SHA256.HashData(System.Text.Encoding.UTF8.GetBytes("belvevan:" + machineGuid));
        return Convert.ToHexString(hash)[..32].ToLowerInvariant();
    }

    /// <summary>
    /// Word boundaries stop matches inside longer words, and the pattern is case-insensitive and
    /// culture-invariant.
    /// </summary>
    static readonly System.Text.RegularExpressions.Regex VmMarkers = new(
        @"\b(?:vmware|virtualbox|vbox|qemu|kvm|xen|parallels|virtual machine|bochs|hyper-v)\b",
        System.Text.RegularExpressions.RegexOptions.IgnoreCase | System.Text.RegularExpressions.RegexOptions.CultureInvariant);

    /// <summary>The virtualization marker matched by this BIOS string, or null. Pure for tests.</summary>
    internal static string? VmMarker(string biosText)
    {
        // Returns the first matched marker exactly as it appears in the text. For example,
        // "VMware, Inc. | VMware7,1" yields "VMware".
        var match = VmMarkers.Match(biosText);
        return match.Success ? match.Value : null;
    }
}
