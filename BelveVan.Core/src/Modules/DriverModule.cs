/*
 * Scans kernel drivers in two passes and reports suspicious ones. The first pass takes the device
 * paths of currently loaded drivers from LoadedDrivers and runs each through three checks in turn:
 * the scan database match, a hash lookup in the vulnerable-driver list, and a
 * non-standard-location check. The second pass walks driver service keys under HKLM and applies
 * the same match and hash checks to their image paths. It also reports services whose image sits
 * in a user-writable folder. The loaded list is shared between passes so a loaded driver's file is
 * not hash-checked twice.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Runtime.InteropServices;
using System.Text;
using System.Threading;
using System.Threading.Tasks;
using BelveVan.Core.Detection;
using BelveVan.Core.Forensics;
using BelveVan.Core.Native;
using BelveVan.Core.Scanning;
using BelveVan.Shared;
using Microsoft.Win32;

namespace BelveVan.Core.Modules;

/// <summary>
/// Kernel driver inspection: enumerates loaded drivers with their image paths, verifies
/// signatures, and cross-references them against the LOLDrivers database of known vulnerable
/// and malicious drivers — the class of driver used by kernel cheats and HWID spoofers.
/// </summary>
public sealed class DriverModule : IScanModule
{
    public string Name => "Drivers";
    public string Description => "Inspecting loaded kernel drivers and driver services";
    public bool RequiresElevation => true;

    public Task RunAsync(ScanContext context, ModuleRun run, CancellationToken ct)
    {
        var loaded = LoadedDrivers();
        var driversDir = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.System), "drivers");
        var driverStore = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.System), "DriverStore");

        foreach (var path in loaded)
        {
            ct.ThrowIfCancellationRequested();
            run.Examined();

            // A non-null match means the scan database already recognised this path, so the later
            // checks are skipped and the path yields one finding at most.
            if (context.MatchArtifact(run, path, "loaded kernel driver", EvidenceKind.Live, timestamp: null) != null)
                continue;

            // A hash hit reports the driver itself and returns true, which makes the location
            // check below redundant.
            if (CheckVulnerable(run, path, loaded: true)) continue;
            // Drivers in System32\drivers, the DriverStore or elsewhere under Windows count as
            // standard and are not reported.
            if (PathUtil.IsUnder(path, driversDir) || PathUtil.IsUnder(path, driverStore) || PathUtil.IsWindowsPath(path))
                continue;

            var sig = SignatureVerifier.Verify(path);
            var writable = PathUtil.IsUserWritableLocation(path);
            // Severity and score follow from location and signature: a user-writable path gives
            // High/65 whatever the signature; an untrusted driver elsewhere gives High/50; a
            // trusted one elsewhere gives Low/15.
            run.Report(FindingCategory.SystemConfiguration,
                writable || !sig.IsTrusted ? Severity.High : Severity.Low,
                EvidenceKind.Live,
                writable ? 65 : sig.IsTrusted ? 15 : 50,
                "Kernel driver loaded from a non-standard location",
                $"A kernel driver is loaded from \"{path}\" ({sig.State}{(sig.Signer is null ? "" : ", " + sig.Signer)}). Drivers normally live in System32\\drivers or the DriverStore; kernel cheats and mappers often load from temporary folders.",
                path,
                metadata: new Dictionary<string, string> { ["signature"] = sig.State.ToString(), ["signer"] = sig.Signer ?? "" },
                sha256: File.Exists(path) ? FileHasher.Sha256(path) : null);
        }

        // Registered kernel driver services.
        using var services = Reg.Open(RegistryHive.LocalMachine, @"SYSTEM\CurrentControlSet\Services");
        if (services is null) return Task.CompletedTask;
        foreach (var name in services.GetSubKeyNames())
        {
            using var key = services.OpenSubKey(name);
            var type = key?.GetValue("Type");
            // Bits 0x1 and 0x2 of Type are the kernel-driver and file-system-driver service types,
            // so a Type of 0x10 (own-process service) gives 0 and is skipped. A missing or
            // non-integer Type is skipped too.
            if (type is not int t || (t & 0x3) == 0) continue; // not a driver service
            run.Examined();

            var imagePath = key!.GetValue("ImagePath")?.ToString();
            if (string.IsNullOrEmpty(imagePath)) continue;
            // ImagePath may be quoted, contain variables such as %SystemRoot% or use a
            // device-style prefix, so it is unquoted, expanded and normalised into the same form
            // LoadedDrivers produces. That lets it be compared with the loaded list.
            var normalized = PathUtil.NormalizeDevicePath(Environment.ExpandEnvironmentVariables(imagePath.Trim('"')));

            var serviceDetails = new Dictionary<string, string> { ["service"] = name, ["start"] = key.GetValue("Start")?.ToString() ?? "" };
            if (context.MatchArtifact(run, normalized, "driver service", EvidenceKind.Configuration,
                    timestamp: null, metadata: serviceDetails) != null)
                continue;

            // Loaded images were already hash-checked in the first pass, so only drivers that are
            // installed but not loaded are looked up here, and they are reported as installed.
            if (!loaded.Contains(normalized, StringComparer.OrdinalIgnoreCase)
                && CheckVulnerable(run, normalized, loaded: false, service: name))
                continue;

            if (PathUtil.IsUserWritableLocation(normalized))
            {
                // Legitimate drivers are installed under Windows; a driver service pointing into a
                // user folder is anomalous.
                run.Report(FindingCategory.SystemConfiguration, Severity.Medium, EvidenceKind.Configuration, 45,
                    "Driver service '" + name + "' points to a user folder",
                    $"The kernel driver service \"{name}\" is registered with image \"{normalized}\". Legitimate drivers are installed under Windows; user-folder drivers are typical of cheat or spoofer loaders.",
                    normalized, metadata: serviceDetails);
            }
        }

        return Task.CompletedTask;
    }

    /// <summary>
    /// Hashes the file with SHA-256 and looks it up in the vulnerable-driver list. On a hit it
    /// reports one finding and returns true. It returns false when the file is missing or not
    /// listed, letting the caller go on to its own checks.
    /// </summary>
    private static bool CheckVulnerable(ModuleRun run, string path, bool loaded, string? service = null)
    {
        if (!File.Exists(path)) return false;
        var sha = FileHasher.Sha256(path);
        if (VulnerableDrivers.Default.Lookup(sha) is not { } entry) return false;

        var writable = PathUtil.IsUserWritableLocation(path);
        // Malicious entries are always High/80; a vulnerable one is High/65 if loaded from a user
        // folder, Low/15 if loaded elsewhere, and Info/5 if only installed.
        var sev = entry.Malicious ? Severity.High : (loaded && writable ? Severity.High : loaded ? Severity.Low : Severity.Info);
        var score = entry.Malicious ? 80 : (loaded && writable ? 65 : loaded ? 15 : 5);
        var details = new Dictionary<string, string>
        {
            ["loldriversId"] = entry.Id,
            ["knownAs"] = entry.Name,
            ["loaded"] = loaded ? "yes" : "no"
        };
        if (service != null) details["service"] = service;

        var title = entry.Malicious
            ? "Known malicious kernel driver " + (loaded ? "loaded" : "installed") + ": " + Path.GetFileName(path)
            : "Known vulnerable kernel driver " + (loaded ? "loaded" : "installed") + ": " + Path.GetFileName(path);
        var explanation = entry.Malicious
            ? "This driver's hash is listed as malicious on loldrivers.io (rootkits, cheat and spoofer drivers)."
            : "This signed driver has a known flaw that lets programs run code in the kernel. Kernel cheats and HWID spoofers load themselves through such drivers; some hardware and overclocking tools also ship them legitimately (e.g. MSI Afterburner, ASUS and Gigabyte utilities).";

        run.Report(FindingCategory.SystemConfiguration, sev, EvidenceKind.Live, score, title, explanation, path,
            metadata: details, sha256: sha);
        return true;
    }

    /// <summary>Device paths of the currently loaded drivers.</summary>
    private static List<string> LoadedDrivers()
    {
        var list = new List<string>();
        // The first call passes no buffer, only to learn how many bytes the image-base array
        // needs.
        NativeMethods.EnumDeviceDrivers(null, 0, out var needed);
        if (needed <= 0) return list;

        // The byte count becomes a pointer count: 800 bytes on a 64-bit process gives 100 slots.
        var images = new IntPtr[needed / IntPtr.Size];
        // If the second call fails, an empty list is returned rather than a partial one.
        if (!NativeMethods.EnumDeviceDrivers(images, needed, out _)) return list;

        var sb = new StringBuilder(1024);
        foreach (var image in images)
        {
            if (image == IntPtr.Zero) continue;
            sb.Clear();
            if (NativeMethods.GetDeviceDriverFileNameW(image, sb, sb.Capacity) > 0)
                list.Add(PathUtil.NormalizeDevicePath(sb.ToString()));
        }
        // Several bases can resolve to the same file, so paths are deduplicated without regard to
        // case.
        return list.Distinct(StringComparer.OrdinalIgnoreCase).ToList();
    }
}
