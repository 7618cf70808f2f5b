using System.ComponentModel;
using System.Diagnostics;
using System.Runtime.InteropServices;
using System.Runtime.Intrinsics.X86;
using System.Text;
using BelveVan.Core.Forensics;

namespace BelveVan.Core.Scanning;

/// <summary>
/// Things that are off about the environment the scanner itself is running in.
///
/// None of these prove the PC cheated: their job is to say "a clean report here means less than
/// usual", because every one of them is something a cheating setup does, and all of them have a more
/// innocent explanation too. Published as warnings.
/// </summary>
internal static class SelfChecks
{
    [DllImport("kernel32.dll")]
    private static extern bool IsDebuggerPresent();

    [DllImport("kernel32.dll", SetLastError = true)]
    private static extern bool CheckRemoteDebuggerPresent(nint process, out bool present);

    [DllImport("user32.dll")]
    private static extern int GetSystemMetrics(int index);

    // Non-zero when the process runs in a Remote Desktop session.
    private const int SM_REMOTESESSION = 0x1000;

    /// <summary>Run every check and return one warning per anomaly found.</summary>
    public static List<string> Run()
    {
        var warnings = new List<string>();

        // Each check is independent, so the list can hold any combination of warnings, or be
        // empty.
        // The debugger and remote-session checks call Windows functions.
        if (OperatingSystem.IsWindows() && DebuggerAttached())
        {
            warnings.Add("A debugger was attached to the scanner while it ran. Developers do this; a player has no reason to.");
        }
        if (OperatingSystem.IsWindows() && IsRemoteSession())
        {
            warnings.Add("The scan ran in a Remote Desktop session, so it may not have run on the PC the player sits at.");
        }

        var modules = LoadedModules();
        var foreign = ForeignModules(modules, Environment.GetFolderPath(Environment.SpecialFolder.Windows),
            AppContext.BaseDirectory, SignatureVerifier.Verify);
        if (foreign.Count > 0)
        {
            warnings.Add("Unsigned DLLs from other programs were loaded into the scanner: " +
                string.Join(", ", foreign.Take(5).Select(Path.GetFileName)) +
                ". Overlays and security tools inject DLLs into every program, but so do tools that tamper with scans.");
        }

        var vm = VirtualMachine(HypervisorVendor());
        if (vm is not null)
        {
            warnings.Add($"The processor reports the {vm} hypervisor: the scan ran inside a virtual machine.");
        }
        return warnings;
    }

    /// <summary>
    /// Both API forms: IsDebuggerPresent reads the PEB flag, and CheckRemoteDebuggerPresent asks the
    /// kernel instead, so a patched PEB alone doesn't fool it.
    /// </summary>
    public static bool DebuggerAttached()
    {
        if (IsDebuggerPresent())
        {
            return true;
        }
        using var process = Process.GetCurrentProcess();
        // If the call itself fails, the result counts as no debugger.
        return CheckRemoteDebuggerPresent(process.Handle, out var present) && present;
    }

    public static bool IsRemoteSession() => GetSystemMetrics(SM_REMOTESESSION) != 0;

    private static List<string> LoadedModules()
    {
        var paths = new List<string>();
        try
        {
            using var process = Process.GetCurrentProcess();
            foreach (ProcessModule? module in process.Modules)
            {
                // ProcessModule is disposable. Disposing each one as it goes keeps handles from
                // piling up over a long module list.
                using (module)
                {
                    // A module the kernel couldn't map a file for shows up as an empty path.
                    if (module?.FileName is { Length: > 0 } path)
                    {
                        paths.Add(path);
                    }
                }
            }
        }
        catch (Win32Exception) { } // the module list is best effort; the scan doesn't depend on it
        catch (InvalidOperationException) { }
        return paths;
    }

    /// <summary>
    /// The DLLs worth telling the user about: anything not in Windows or our own folder that isn't
    /// signed. Overlays, crash handlers and anti-cheats all inject DLLs into every process they find,
    /// and they are signed, so signed is the dividing line.
    /// </summary>
    internal static List<string> ForeignModules(
        IEnumerable<string> modules, string windowsDir, string ownDir,
        Func<string, SignatureInfo> verify) =>
        modules
            .Where(m => !PathUtil.IsUnder(m, windowsDir) && !PathUtil.IsUnder(m, ownDir))
            .Where(m => m.EndsWith(".dll", StringComparison.OrdinalIgnoreCase))
            .Where(m => verify(m).State is SignatureState.Unsigned or SignatureState.Invalid)
            .Distinct(StringComparer.OrdinalIgnoreCase)
            .ToList();

    /// <summary>
    /// The vendor string the processor reports in CPUID leaf 0x40000000: a hypervisor's
    /// fingerprint.
    /// </summary>
    public static string? HypervisorVendor()
    {
        try
        {
            // For example on ARM64, where CPUID does not exist. The result is then "no
            // hypervisor", not an error.
            if (!X86Base.IsSupported)
            {
                return null;
            }
            // ECX bit 31 of leaf 1: the "hypervisor present" bit.
            if ((X86Base.CpuId(1, 0).Ecx & 0x8000_0000) == 0)
            {
                return null;
            }
            // Leaf 0x40000000 only has meaning once the hypervisor bit is set. Without that bit it
            // can return leftover data.
            var (_, ebx, ecx, edx) = X86Base.CpuId(0x40000000, 0);
            // The 12 vendor characters are laid out in EBX, then ECX, then EDX. Little-endian byte
            // order on x86 puts them in reading order.
            Span<byte> bytes = stackalloc byte[12];
            BitConverter.TryWriteBytes(bytes[..4], ebx);
            BitConverter.TryWriteBytes(bytes[4..8], ecx);
            BitConverter.TryWriteBytes(bytes[8..], edx);
            return Encoding.ASCII.GetString(bytes).TrimEnd('\0');
        }
        catch (PlatformNotSupportedException)
        {
            return null;
        }
    }

    /// <summary>
    /// Trimmed first, because some vendors pad their string with nulls or spaces to fill the 12
    /// bytes.
    /// </summary>
    internal static string? VirtualMachine(string? vendor) => vendor?.Trim('\0', ' ') switch
    {
        "VMwareVMware" => "VMware",
        "VBoxVBoxVBox" => "VirtualBox",
        "KVMKVMKVM" => "KVM",
        "XenVMMXenVMM" => "Xen",
        "TCGTCGTCGTCG" => "QEMU",
        // Parallels virtualises with its own Hyper-V-like interface.
        "lrpepyh  vr" or "prl hyperv" => "Parallels",
        "bhyve bhyve" => "bhyve",
        _ => null, // Microsoft's vendor string is real Hyper-V, which plenty of legitimate setups use
    };
}
