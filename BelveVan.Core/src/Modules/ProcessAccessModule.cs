/*
 * Finds other processes that hold memory read, write or operation rights on a running game
 * process, and reports them as live evidence during Deep scans. RunAsync opens its own limited
 * handle to each game process and looks that handle up in the system-wide table from QueryHandles
 * to learn the game's kernel object address. It then collects every other process's entries for
 * that object and ORs their granted access per holder. Holders are filtered by pid, rights,
 * install folder or name, known artifacts and PathUtil.IsWindowsPath, then graded by signature and
 * overlay status. Handles, game Process objects and debug mode are released in a finally block.
 */
using System.Diagnostics;
using System.Runtime.InteropServices;
using BelveVan.Core.Forensics;
using BelveVan.Core.Native;
using BelveVan.Core.Scanning;
using BelveVan.Shared;

namespace BelveVan.Core.Modules;

/// <summary>
/// External memory readers/writers (ESP/aimbot/trainers) peek into the game process using exactly
/// the handle rights we see: PROCESS_VM_READ | PROCESS_VM_OPERATION | PROCESS_VM_WRITE.
///
/// We OpenProcess ourselves with minimal rights (QUERY_LIMITED), find the SAME kernel object in
/// the system handle table via a handle we hold that points at it, then enumerate every process's
/// handles to that object. Any other process holding read/write/operation rights is flagged.
/// Resolving other processes' names requires SeDebugPrivilege (we enable it; we are elevated).
/// </summary>
public sealed class ProcessAccessModule : IScanModule
{
    public string Name => "ProcessAccess";
    public string Description => "Inspecting which programs have access to the game's memory";
    public bool RequiresElevation => true;

    /// <summary>Case-insensitive process-name matcher that identifies the target to inspect.</summary>
    public Func<string, bool> TargetFilter { get; init; } = GameLocatorModule.IsGameProcessName;

    private const uint PROCESS_CREATE_THREAD = 0x0002;
    private const uint PROCESS_VM_OPERATION = 0x0008;
    private const uint PROCESS_VM_READ = 0x0010;
    private const uint PROCESS_VM_WRITE = 0x0020;
    /// <summary>
    /// A holder becomes a candidate when its combined access has any of these bits.
    /// PROCESS_CREATE_THREAD is left out, so thread rights alone never flag a holder, but they
    /// raise the score of one that is flagged.
    /// </summary>
    private const uint MemoryRights = PROCESS_VM_READ | PROCESS_VM_OPERATION | PROCESS_VM_WRITE;

    public Task RunAsync(ScanContext context, ModuleRun run, CancellationToken ct)
    {
        // Quick and standard scans stop here with only a note.
        if (!context.Options.Deep) { run.Note("Only runs in Deep scans."); return Task.CompletedTask; }

        var all = Process.GetProcesses();
        var games = all.Where(p => TargetFilter(p.ProcessName)).ToList();
        // Non-game Process objects are disposed at once. The game ones stay alive for their names
        // and are disposed in the finally block.
        foreach (var p in all.Except(games)) p.Dispose();
        if (games.Count == 0)
        {
            // Nothing needs releasing on this return, because no handles are open yet and the game
            // list is empty.
            run.Note("GTA V / FiveM game process is not running; live memory-access check skipped. Ask the player to keep FiveM open during a Deep scan.");
            return Task.CompletedTask;
        }

        bool debugMode = false;
        // The flag records whether debug mode was entered, so LeaveDebugMode is called only then.
        // If it fails, the scan still continues.
        try { Process.EnterDebugMode(); debugMode = true; } catch { run.Note("SeDebugPrivilege unavailable."); }
        int self = Environment.ProcessId;

        // Anchor: a handle we hold whose kernel object is the game process, per game process.
        var ours = new Dictionary<int, Microsoft.Win32.SafeHandles.SafeProcessHandle>();
        foreach (var g in games)
        {
            // Query-limited rights are enough here, because the handle only has to show up in the
            // handle table with the game's object address. When the open fails, that game is not
            // checked.
            var h = NativeMethods.OpenProcess(NativeMethods.PROCESS_QUERY_LIMITED_INFORMATION, false, g.Id);
            if (!h.IsInvalid) ours[g.Id] = h;
        }
        try
        {
            // The table is read once and shared by every game process checked below.
            var table = QueryHandles();
            if (table is null) { run.Partial("System handle table could not be read."); return Task.CompletedTask; }
            foreach (var (gamePid, ourHandle) in ours)
            {
                ulong ourValue = (ulong)ourHandle.DangerousGetHandle();
                // FirstOrDefault on a missing match yields a default entry whose Object is zero.
                // So this branch covers both an absent anchor and addresses the system hides.
                var anchor = table.FirstOrDefault(e => (int)e.UniqueProcessId == self && e.HandleValue == ourValue);
                if (anchor.Object == System.IntPtr.Zero)
                {
                    run.Partial("Kernel object addresses are hidden on this system; handle owners could not be resolved.");
                    continue;
                }

                string gameName = games.First(g => g.Id == gamePid).ProcessName;
                // Drops our own handles and the game's handles to itself, then merges each
                // holder's entries. For example, handles with 0x10 and 0x28 combine to 0x38.
                foreach (var (pid, access) in table
                             .Where(e => e.Object == anchor.Object && (int)e.UniqueProcessId != self && (int)e.UniqueProcessId != gamePid)
                             .GroupBy(e => (int)e.UniqueProcessId)
                             .Select(g => (g.Key, access: g.Aggregate(0u, (a, e) => a | e.GrantedAccess))))
                {
                    // Every distinct holder is counted, including those the filters below skip.
                    run.Examined();
                    // Pids 4 and below are the Idle and System processes.
                    if (pid <= 4) continue;
                    if ((access & MemoryRights) == 0) continue;

                    // The path can be null; that changes both the skip rule below and whether a
                    // signature check is possible.
                    var (path, started) = ProcessModule.QueryProcess(pid);
                    string name;
                    try { using var p = Process.GetProcessById(pid); name = p.ProcessName; } catch { name = $"pid {pid}"; }
                    // With a known path, holders inside the game install folder are skipped.
                    // Without a path, holders whose name looks like FiveM or the game are
                    // skipped.
                    if (path is not null ? GameProfile.IsInstallPath(context.Game, path) : GameLocatorModule.IsFiveMProcessName(name) || TargetFilter(name))
                        continue; // launcher's own helper processes have handles to the game too

                    var metadata = new Dictionary<string, string>
                    {
                        ["holderPid"] = pid.ToString(),
                        ["holder"] = name,
                        ["game"] = gameName,
                        ["grantedAccess"] = $"0x{access:X}",
                        ["rights"] = DescribeRights(access)
                    };
                    // A holder that matches a known artifact is recorded by MatchArtifact and gets
                    // no separate report. With no path, the name plus ".exe" is matched instead.
                    if (context.MatchArtifact(run, path ?? $"{name}.exe", "process with access to the game",
                            EvidenceKind.Live, timestamp: started, metadata: metadata) is not null)
                        continue;
                    // Without a path there is no file to verify or hash, so nothing more is
                    // reported.
                    if (path is null || PathUtil.IsWindowsPath(path)) continue;

                    var sig = SignatureVerifier.Verify(path);
                    metadata["signature"] = sig.State.ToString();
                    if (sig.Signer is not null) metadata["signer"] = sig.Signer;
                    // Write or thread-creation rights raise the unsigned score from 65 to 75 and
                    // change the title to "write".
                    bool canWrite = (access & (PROCESS_VM_WRITE | PROCESS_CREATE_THREAD)) != 0;

                    // This check runs before the plain unsigned case, so untrusted overlays get
                    // Info at 10 instead of High.
                    if (!sig.IsTrusted && KnownApps.IsKnownOverlay(path))
                    {
                        run.Report(FindingCategory.ProcessAccess, Severity.Info, EvidenceKind.Live, 10,
                            $"Overlay {name} has memory access to the game",
                            $"\"{name}\" is a known overlay or capture tool (by its install folder) and holds a handle to {gameName} with {DescribeRights(access)}. Listed for context.",
                            path, started, metadata: metadata);
                    }
                    else if (!sig.IsTrusted)
                    {
                        // Only this High-severity case hashes the file.
                        run.Report(FindingCategory.ProcessAccess, Severity.High, EvidenceKind.Live,
                            canWrite ? 75 : 65,
                            $"Unsigned program has {(canWrite ? "write" : "read")} access to the game's memory",
                            $"\"{name}\" holds a handle to {gameName} with {DescribeRights(access)}. External cheats (ESP, aimbots, trainers) work exactly this way; legitimate software with such access is normally signed.",
                            path, started, metadata: metadata, sha256: FileHasher.Sha256(path));
                    }
                    else
                    {
                        // A trusted signature gives an Info entry titled with the signer, or with
                        // the process name when the signer is null.
                        run.Report(FindingCategory.ProcessAccess, Severity.Info, EvidenceKind.Live, 10,
                            $"{sig.Signer ?? name} has memory access to the game",
                            "A signed program (overlay, recorder, anti-virus, hardware utility) holds a handle with memory rights to the game. Listed for context.",
                            path, started, metadata: metadata);
                    }
                }
            }
        }
        finally
        {
            // Our anchor handles, the game Process objects and debug mode are released on every
            // path, including early returns.
            foreach (var h in ours.Values) h.Dispose();
            foreach (var g in games) g.Dispose();
            if (debugMode)
            {
                // Exceptions are swallowed so that cleanup cannot throw out of the finally block.
                try { Process.LeaveDebugMode(); } catch { }
            }
        }

        return Task.CompletedTask;
    }

    /// <summary>
    /// Builds the phrase used in report text; for example, 0x38 gives "memory read, memory write,
    /// memory operation".
    /// </summary>
    private static string DescribeRights(uint access)
    {
        var parts = new List<string>();
        if ((access & PROCESS_VM_READ) != 0) parts.Add("memory read");
        if ((access & PROCESS_VM_WRITE) != 0) parts.Add("memory write");
        if ((access & PROCESS_VM_OPERATION) != 0) parts.Add("memory operation");
        if ((access & PROCESS_CREATE_THREAD) != 0) parts.Add("thread creation");
        return parts.Count > 0 ? string.Join(", ", parts) : "limited rights";
    }

    private static List<NativeMethods.SYSTEM_HANDLE_TABLE_ENTRY_INFO_EX>? QueryHandles()
    {
        // Starts at 4 MiB. On a length mismatch the buffer grows to the larger of double its size
        // or needed plus 1 MiB; for example, 4 MiB with 9 MiB needed becomes 10 MiB.
        int size = 4 * 1024 * 1024;
        for (int attempt = 0; attempt < 8; attempt++)
        {
            // Each attempt allocates a fresh buffer, and the finally block frees it on every path,
            // including continue and return.
            nint buf = Marshal.AllocHGlobal(size);
            try
            {
                uint status = NativeMethods.NtQuerySystemInformation(NativeMethods.SystemExtendedHandleInformation, buf, size, out int needed);
                if (status == NativeMethods.STATUS_INFO_LENGTH_MISMATCH) { size = Math.Max(size * 2, needed + (1 << 20)); continue; }
                // Any failure status other than a size mismatch gives up at once.
                if (status != 0) return null;

                // The buffer starts with a pointer-sized entry count, then a second pointer-sized
                // field, and the entries follow after both.
                long count = Marshal.ReadIntPtr(buf).ToInt64();
                // The 4,000,000 cap only limits the preallocated capacity; the loop still reads
                // all count entries.
                var list = new List<NativeMethods.SYSTEM_HANDLE_TABLE_ENTRY_INFO_EX>((int)Math.Min(count, 4_000_000));
                int entrySize = Marshal.SizeOf<NativeMethods.SYSTEM_HANDLE_TABLE_ENTRY_INFO_EX>();
                nint p = buf + IntPtr.Size * 2;
                for (long i = 0; i < count; i++)
                    list.Add(Marshal.PtrToStructure<NativeMethods.SYSTEM_HANDLE_TABLE_ENTRY_INFO_EX>(p + (int)(i * entrySize)));
                return list;
            }
            finally { Marshal.FreeHGlobal(buf); }
        }
        // Reached after eight size mismatches in a row; the caller then reports a partial result.
        return null;
    }
}
