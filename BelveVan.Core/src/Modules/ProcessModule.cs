/*
 * Walks every running process except the idle and System processes and the scanner itself. It
 * records each one as a live execution, then routes it down one path. A scan database match is
 * reported first. Failing that, analysis tools get a low-severity finding, and game processes have
 * their loaded modules checked for deleted, unsigned or out-of-place DLLs. Any other unsigned
 * program running from a user-writable folder is also flagged. QueryProcess supplies the image
 * path and start time with limited rights, and EnumerateModules supplies module paths. A null
 * module list is reported as a partial run instead of a failure.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Runtime.InteropServices;
using System.Text;
using System.Threading;
using System.Threading.Tasks;
using BelveVan.Core.Forensics;
using BelveVan.Core.Native;
using BelveVan.Core.Scanning;
using BelveVan.Shared;

namespace BelveVan.Core.Modules;

/// <summary>
/// Runtime process inspection: list every process with its image path, creation time and hash,
/// flag analysis/cheat tooling, and — crucially for FiveM — enumerate the loaded modules of the
/// game process to detect injected cheats (unsigned modules, modules loaded from temp folders,
/// modules with no file on disk).
/// </summary>
public sealed class ProcessModule : IScanModule
{
    public string Name => "Processes";
    public string Description => "Inspecting running processes and game modules";
    public bool RequiresElevation => false;

    public Task RunAsync(ScanContext context, ModuleRun run, CancellationToken ct)
    {
        var selfPid = Environment.ProcessId;

        foreach (var process in Process.GetProcesses())
        {
            using (process)
            {
                ct.ThrowIfCancellationRequested();
                // PID 0 is the idle process and PID 4 is the System process on Windows. Neither
                // has a normal image to inspect.
                if (process.Id is 0 or 4 || process.Id == selfPid) continue;
                run.Examined();

                var (exePath, started) = QueryProcess(process.Id);
                // When the image path cannot be queried, the process name plus ".exe" stands in as
                // the reported location.
                var location = exePath ?? process.ProcessName + ".exe";

                // Every examined process is recorded as an execution before any check can skip it,
                // so execution records cover all processes, not just those with findings.
                context.Executions.Add(new ExecutionRecord(location, started, "Live process"));

                var details = new Dictionary<string, string>
                {
                    ["pid"] = process.Id.ToString(),
                    ["started"] = started?.ToString("u") ?? ""
                };

                if (context.MatchArtifact(run, location, "running process", EvidenceKind.Live,
                        started, details) != null)
                    continue;

                // Reverse-engineering / speedhack tools.
                if (context.Database.IsAnalysisTool(process.ProcessName + ".exe"))
                {
                    run.Report(FindingCategory.LiveProcess, Severity.Low,
                        EvidenceKind.Live, 25,
                        "Reverse-engineering tool running: " + process.ProcessName + ".exe",
                        "A debugger / memory inspection tool is running during the check. These are legitimate tools but are also used to develop or operate cheats.",
                        location, started, details);
                    continue;
                }

                // Game processes go to module inspection and then skip the unsigned-program check
                // below.
                if (GameLocatorModule.IsGameProcessName(process.ProcessName))
                {
                    InspectGameProcess(context, run, process, location);
                    continue;
                }

                // A program running from a user folder with no valid signature is worth a look.
                if (exePath != null && PathUtil.IsUserWritableLocation(exePath)
                    && !PrefetchModule.IsExpectedGameLocation(context, exePath)) // game files handled above
                {
                    var sig = SignatureVerifier.Verify(exePath);
                    // Only the Unsigned and Invalid states are reported; every other signature
                    // state passes silently.
                    if (sig.State is SignatureState.Unsigned or SignatureState.Invalid)
                    {
                        details["signature"] = sig.State.ToString();
                        run.Report(FindingCategory.LiveProcess, Severity.Low,
                            EvidenceKind.Live, 20,
                            "Unsigned program running from a user folder: " + process.ProcessName + ".exe",
                            "An unsigned executable is running from a user-writable folder. This is common for small tools but also for cheat loaders.",
                            exePath, started, details, sha256: FileHasher.Sha256(exePath));
                    }
                }
            }
        }

        return Task.CompletedTask;
    }

    private static void InspectGameProcess(ScanContext context, ModuleRun run, Process process, string exePath)
    {
        // A null result means the snapshot or its first entry could not be obtained, which is
        // treated as access denied.
        var modules = EnumerateModules(process.Id);
        if (modules is null)
        {
            run.Report(FindingCategory.ScanIntegrity, Severity.Info, EvidenceKind.Live, 5,
                $"Modules of {process.ProcessName} could not be inspected",
                "The game process denied module enumeration (FiveM protects its game process). Live module evidence is unavailable; Prefetch module lists are used instead.",
                exePath);
            // Marks the module run as partial so the missing live module evidence is recorded
            // alongside the finding.
            run.Partial("Module enumeration denied for " + process.ProcessName + ".");
            return;
        }

        foreach (var module in modules)
        {
            run.Examined();
            var details = new Dictionary<string, string> { ["process"] = process.ProcessName, ["pid"] = process.Id.ToString() };

            if (context.MatchArtifact(run, module, process.ProcessName + " loaded module", EvidenceKind.Live,
                    null, details) != null)
                continue;

            // Modules under Windows or in an expected game location are not reported.
            if (PathUtil.IsWindowsPath(module) || PrefetchModule.IsExpectedGameLocation(context, module))
                continue;

            // Existence is checked before signature verification and hashing, since both need the
            // file on disk. A missing file is downgraded to Low/20 only when it lies in a known
            // overlay folder.
            if (!File.Exists(module))
            {
                var knownOverlay = KnownApps.IsKnownOverlay(module);
                run.Report(FindingCategory.LiveProcess, knownOverlay ? Severity.Low : Severity.High,
                    EvidenceKind.Live, knownOverlay ? 20 : 70,
                    "Game has a module loaded whose file was deleted",
                    $"{process.ProcessName} has \"{module}\" loaded, but the file no longer exists on disk. Deleting a DLL after injecting it is a common way to hide a cheat." +
                    (knownOverlay ? " It lies in the folder of a known overlay or hardware tool, which usually means the tool updated itself while the game ran." : ""), module,
                    metadata: details);
                continue;
            }

            var sig = SignatureVerifier.Verify(module);
            details["signature"] = sig.State.ToString();
            if (sig.Signer != null) details["signer"] = sig.Signer;

            if (!sig.IsTrusted)
            {
                var userWritable = PathUtil.IsUserWritableLocation(module);
                var knownOverlay = KnownApps.IsKnownOverlay(module);
                // Severity, score and title share one rule: user-writable and not a known overlay
                // gives High/65, a known overlay outside user folders gives Info/5, any
                // other mix gives Low/20.
                var severity = userWritable && !knownOverlay ? Severity.High
                             : knownOverlay && !userWritable ? Severity.Info
                             : Severity.Low;
                // Worked cases: user-writable and not an overlay gives 65; an overlay outside user
                // folders gives 5; an overlay inside a user folder, or a non-overlay outside one,
                // gives 20.
                var score = userWritable && !knownOverlay ? 65 : knownOverlay && !userWritable ? 5 : 20;
                var title = userWritable && !knownOverlay ? "Unsigned foreign module loaded in the game process"
                          : knownOverlay && !userWritable ? "Unsigned overlay module loaded in the game process"
                          : "Unsigned module loaded in the game process";
                run.Report(FindingCategory.LiveProcess, severity, EvidenceKind.Live, score,
                    title,
                    $"{process.ProcessName} has an unsigned module loaded from outside the game, FiveM and Windows directories: \"{module}\"." +
                    (knownOverlay ? " It sits in the folder of a known overlay or hardware tool (FPS counter, recorder, RGB)." : ""),
                    module, metadata: details, sha256: FileHasher.Sha256(module));
            }
            else
            {
                // Trusted third-party modules are still reported, at Info/5, so they appear in the
                // evidence list.
                run.Report(FindingCategory.LiveProcess, Severity.Info, EvidenceKind.Live, 5,
                    "Third-party signed module loaded in the game process",
                    "Signed by " + (sig.Signer ?? "an unknown publisher") + ". Usually an overlay (Discord, GPU tools, recording software).",
                    module, metadata: details);
            }
        }
    }

    /// <summary>Retrieves a process image path and start time using only query rights.</summary>
    internal static (string? Path, DateTimeOffset? Started) QueryProcess(int pid)
    {
        // PROCESS_QUERY_LIMITED_INFORMATION is enough for the image name and times, so more
        // processes can be opened than with full query rights.
        using var handle = Native.NativeMethods.OpenProcess(Native.NativeMethods.PROCESS_QUERY_LIMITED_INFORMATION, false, pid);
        // If the process cannot be opened, both values are null. Otherwise each value is filled
        // independently, so one may be null while the other is set.
        if (handle.IsInvalid) return (null, null);

        string? path = null;
        var buffer = new StringBuilder(1024);
        // Capacity is passed by reference: it goes in as the buffer size and the call updates it
        // with the length written.
        var capacity = buffer.Capacity;
        if (Native.NativeMethods.QueryFullProcessImageName(handle, 0, buffer, ref capacity))
            path = buffer.ToString();

        DateTimeOffset? started = null;
        if (Native.NativeMethods.GetProcessTimes(handle, out var creation, out _, out _, out _))
            started = TimeUtil.FromFileTime(creation);

        return (path, started);
    }

    /// <summary>Enumerates the module paths of a process, or null if access is denied.</summary>
    internal static List<string>? EnumerateModules(int pid)
    {
        // TH32CS_SNAPMODULE | TH32CS_SNAPMODULE32
        var snapshot = Native.NativeMethods.CreateToolhelp32Snapshot(0x18u, pid);
        // Both a zero handle and INVALID_HANDLE_VALUE (-1) count as failure. Returning null routes
        // the caller to its access-denied report.
        if (snapshot == IntPtr.Zero || snapshot == new IntPtr(-1)) return null;
        try
        {
            var list = new List<string>();
            // dwSize must be set to the structure size before Module32FirstW, or the call fails.
            var entry = new Native.NativeMethods.MODULEENTRY32W { dwSize = (uint)Marshal.SizeOf<Native.NativeMethods.MODULEENTRY32W>() };
            // A snapshot with no readable first entry is also reported as null, not as an empty
            // list.
            if (!Native.NativeMethods.Module32FirstW(snapshot, ref entry)) return null;
            do
            {
                list.Add(entry.szExePath);
            } while (Native.NativeMethods.Module32NextW(snapshot, ref entry));
            return list;
        }
        finally
        {
            // Runs on every exit, including the early null return, so the snapshot handle is
            // always released.
            Native.NativeMethods.CloseHandle(snapshot);
        }
    }
}
