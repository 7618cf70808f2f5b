/*
 * Reads registry settings that show whether execution tracing has been turned off, how Windows was
 * booted, and what Microsoft Defender is told to ignore, and turns each hit into a scored finding
 * on the module run. RunAsync does all its work synchronously: it checks the tracing switches and
 * three service start types, then parses the boot option string, then hands off to CheckDefender.
 * CheckDefender walks the exclusion keys under both the Defender settings and the policy branch
 * and grades each entry. The path helpers let exclusions of known game and developer folders be
 * reported for context only, while drive roots and user-writable folders are raised.
 */
using Microsoft.Win32;
using BelveVan.Core.Forensics;
using BelveVan.Core.Scanning;
using BelveVan.Shared;

namespace BelveVan.Core.Modules;

/// <summary>Boot configuration, logging services and antivirus exclusions.</summary>
public sealed class SystemConfigModule : IScanModule
{
    public string Name => "SystemConfig";
    public string Description => "Checking for disabled tracing, test-signing and security exclusions";
    /// <summary>
    /// No elevation is requested, so Defender exclusion keys may be unreadable; CheckDefender
    /// records that as a note instead of failing.
    /// </summary>
    public bool RequiresElevation => false;

    // Common development/game tooling folders. They are deliberately NOT flagged on their own
    // (plenty of legitimate software installs there); they are only emitted as evidence so that
    // an analyst can see which broad exclusions the system is running with.
    private static readonly string[] DeveloperFolders =
    {
        "JetBrains", "Microsoft Visual Studio", "Visual Studio", "Microsoft VS Code", ".vscode", "MSBuild", "Docker", "DockerDesktop", "node_modules", "npm-cache", ".npm", "pnpm",
        "Yarn", ".yarn", ".nuget", "NuGet", ".gradle", ".m2", ".android", "Android\\Sdk", ".cargo", ".rustup", "pip", ".dotnet",
    };

    /// <summary>
    /// Everything here is synchronous registry reads, so the completed task is returned once all
    /// checks have run; the token is not consulted.
    /// </summary>
    public Task RunAsync(ScanContext context, ModuleRun run, CancellationToken ct)
    {
        // ---- tracing / history sources the player or "optimiser" tool disabled -------------
        if (Reg.GetInt(RegistryHive.LocalMachine,
                @"SYSTEM\CurrentControlSet\Control\Session Manager\Memory Management\PrefetchParameters",
                "EnablePrefetcher") == 0)
        {
            // A score of 35 at Medium reflects that Prefetch is also turned off by performance
            // tweaks, not only to hide history.
            run.Report(FindingCategory.AntiForensics, Severity.Medium, EvidenceKind.Configuration, 35,
                "Prefetch is disabled",
                "EnablePrefetcher is 0, so Windows no longer records program executions in Prefetch. Some \"FPS boost\" guides do this, but it also hides execution history.",
                path: @"HKLM\SYSTEM\CurrentControlSet\Control\Session Manager\Memory Management\PrefetchParameters");
        }

        if (Reg.GetInt(RegistryHive.CurrentUser,
                @"Software\Microsoft\Windows\CurrentVersion\Explorer\Advanced",
                "Start_TrackProgs") == 0)
        {
            run.Report(FindingCategory.AntiForensics, Severity.Low, EvidenceKind.Configuration, 15,
                "Program launch tracking is disabled",
                "\"Let Windows track app launches\" is off (Settings > Privacy). It is a normal privacy choice; it also means UserAssist history is missing.");
        }

        // Each tuple carries the service key name, finding title, severity, score and impact text,
        // so all three services share the single check below.
        foreach (var (service, title, level, points, impact) in new[]
        {
            ("EventLog", "Windows Event Log service is disabled", Severity.Critical, 60,
             "No event logs are being recorded."),
            ("bam", "Background Activity Moderator is disabled", Severity.Critical, 55,
             "BAM execution records are no longer written."),
            ("SysMain", "SysMain (Superfetch) service is disabled", Severity.Low, 20,
             "Prefetch depends on SysMain. Many gaming tweak guides disable it for performance; it also stops execution tracing."),
        })
        {
            // 4 == Disabled
            if (Reg.GetInt(RegistryHive.LocalMachine,
                    $@"SYSTEM\CurrentControlSet\Services\{service}", "Start") == 4)
            {
                // Severity and score come from the tuple, so EventLog at 60 outweighs SysMain at
                // 20 even though both are the same kind of configuration finding.
                run.Report(FindingCategory.AntiForensics, level, EvidenceKind.Configuration, points, title, impact,
                    path: $@"HKLM\SYSTEM\CurrentControlSet\Services\{service}");
            }
        }

        // Five settings were examined above: the Prefetch value, the launch-tracking value and the
        // three service start types.
        run.Examined(5);

        // ---- boot options -------------------------------------------------------------------
        string boot = Reg.GetString(RegistryHive.LocalMachine,
            @"SYSTEM\CurrentControlSet\Control", "SystemStartOptions") ?? "";

        // The matches are case-insensitive substring checks on the raw option string, so a token
        // appearing anywhere in it counts.
        if (boot.Contains("TESTSIGNING", StringComparison.OrdinalIgnoreCase))
        {
            run.Report(FindingCategory.SystemConfiguration, Severity.Critical, EvidenceKind.Configuration, 60,
                "Driver test-signing mode is enabled",
                "Windows was booted with TESTSIGNING, which allows loading kernel drivers that are not signed by Microsoft. Kernel cheats commonly require this.",
                metadata: new() { ["systemStartOptions"] = boot });
        }

        // Either spelling of the integrity-check switch raises the same finding, so both
        // substrings are tested and one report is made.
        if (boot.Contains("DISABLE_INTEGRITY_CHECKS", StringComparison.OrdinalIgnoreCase) ||
            boot.Contains("NOINTEGRITYCHECKS", StringComparison.OrdinalIgnoreCase))
        {
            run.Report(FindingCategory.SystemConfiguration, Severity.Critical, EvidenceKind.Configuration, 65,
                "Kernel code-integrity checks are disabled",
                "Windows was booted with driver signature enforcement disabled.",
                metadata: new() { ["systemStartOptions"] = boot });
        }

        // The leading space requires a separator right before DEBUG, so an option such as "
        // NODEBUG" does not contain " DEBUG" and is not reported.
        if (boot.Contains(" DEBUG", StringComparison.OrdinalIgnoreCase))
        {
            run.Report(FindingCategory.SystemConfiguration, Severity.Medium, EvidenceKind.Configuration, 35,
                "Kernel debugging is enabled",
                "The system was booted with kernel debugging enabled.",
                metadata: new() { ["systemStartOptions"] = boot });
        }

        // All boot-option checks read one registry value, so it counts as a single examined item.
        run.Examined(1);

        // ---- Windows Defender -----------------------------------------------------------------
        CheckDefender(context, run);
        return Task.CompletedTask;
    }

    /// <summary>
    /// Is this the FiveM/GTA folder (or something under it)? Those are legitimate; the same
    /// exclusion pointed at a Downloads folder is the cheat pattern.
    /// </summary>
    internal static bool IsGameFolderExclusion(ScanContext context, string path)
    {
        // FiveM and CitizenFX folders under the user's local and roaming profile are checked
        // alongside the detected game paths.
        string localAppData = Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData);
        string roaming = Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData);

        // A null root is skipped, and a path counts if it equals a root or lies under it, so both
        // the game folder itself and its subfolders are treated as legitimate.
        return PrefetchModule.IsExpectedGameLocation(context, path) ||
               new[] { context.Game.FiveMPath, context.Game.GtaPath, Path.Combine(localAppData, "FiveM"), Path.Combine(roaming, "CitizenFX") }
                   .Any(root => root != null && IsAtOrUnder(path, root));
    }

    /// <summary>Broad, well-known development/game tooling folder that is excluded as a whole folder.</summary>
    internal static bool IsDeveloperToolFolder(string path)
    {
        // Wrapping the path in backslashes turns the check into whole-segment matching:
        // "C:\Users\a\.nuget\" becomes "\C:\Users\a\.nuget\", which contains "\.nuget\", while a
        // folder named "MyDocker" does not match "\Docker\".
        string padded = "\\" + path.Trim().TrimEnd('\\') + "\\";
        return DeveloperFolders.Any(f => padded.Contains("\\" + f + "\\", StringComparison.OrdinalIgnoreCase));
    }

    /// <summary>Equal to, or beneath, a folder. Reuses the segment-aware logic <see cref="PathUtil.IsUnder"/> provides.</summary>
    private static bool IsAtOrUnder(string path, string root)
        => path.TrimEnd('\\').Equals(root.TrimEnd('\\'), StringComparison.OrdinalIgnoreCase) || PathUtil.IsUnder(path, root);

    /// <summary>
    /// Reports a policy switch-off once, then reports every exclusion found, using a higher score
    /// only for risky entries.
    /// </summary>
    private static void CheckDefender(ScanContext context, ModuleRun run)
    {
        // Real-time protection switched off via policy.
        if (Reg.GetInt(RegistryHive.LocalMachine,
                @"SOFTWARE\Policies\Microsoft\Windows Defender\Real-Time Protection",
                "DisableRealtimeMonitoring") == 1 ||
            Reg.GetInt(RegistryHive.LocalMachine, @"SOFTWARE\Policies\Microsoft\Windows Defender",
                "DisableAntiSpyware") == 1)
        {
            // A policy switch-off alone is only Low. The exclusions below carry the heavier
            // scores.
            run.Report(FindingCategory.SystemConfiguration, Severity.Low, EvidenceKind.Configuration, 20,
                "Microsoft Defender is disabled by policy",
                "Defender real-time protection is turned off through policy. Cheat providers often instruct users to do this.");
        }

        // Set when any exclusion key throws an access error, so a single note can be written after
        // every key has been tried.
        bool restricted = false;

        // Pairs each of the two roots with Paths, Processes and Extensions, giving six subkeys to
        // open.
        foreach (var (rootKey, kind) in new[]
        {
            @"SOFTWARE\Microsoft\Windows Defender",
            @"SOFTWARE\Policies\Microsoft\Windows Defender",
        }.SelectMany(r => new[] { "Paths", "Processes", "Extensions" }.Select(k => (r, k))))
        {
            RegistryKey? root;
            try
            {
                // The 64-bit view is opened explicitly so a 32-bit process reads the real keys
                // rather than the redirected WOW6432Node copy.
                root = RegistryKey.OpenBaseKey(RegistryHive.LocalMachine, RegistryView.Registry64)
                    .OpenSubKey(rootKey + "\\Exclusions\\" + kind);
            }
            catch (Exception ex) when (ex is System.Security.SecurityException or UnauthorizedAccessException)
            {
                // An unreadable key is skipped so the other five can still be checked.
                restricted = true;
                continue;
            }

            // A missing subkey just means no exclusions of that kind are set.
            if (root == null) continue;

            using (root)
            {
                foreach (string name in root.GetValueNames())
                {
                    // Each value name is one exclusion entry, and each is counted as examined
                    // before any filtering.
                    run.Examined(1);
                    // Value names hold the excluded path, process or extension, and expanding
                    // variables such as %TEMP% lets the path checks compare real folders.
                    string excluded = Environment.ExpandEnvironmentVariables(name);

                    // Drive roots and user-writable folders: the real tell. Cheats tell players
                    // to exclude their download/data folder so the loader DLL is not quarantined.
                    // Known game/FiveM/developer folders as a whole are too common to call bad.
                    bool suspicious = kind != "Extensions" && (IsGameFolderExclusion(context, excluded) || IsDeveloperToolFolder(excluded));

                    // For extensions the folder result above is discarded and only executable
                    // types count.
                    if (kind == "Extensions")
                    {
                        // Extensions may be stored with or without a leading dot and in any case,
                        // so ".exe", "exe" and ".EXE" all compare as "exe".
                        string ext = excluded.TrimStart('.').ToLowerInvariant();
                        // Excluding extensions only matters for the executables a cheat ships as.
                        suspicious = ext is "exe" or "dll" or "sys";
                    }
                    else
                    {
                        // Known game or developer folders stay non-suspicious; otherwise a
                        // user-writable folder or a path of three characters or fewer, such as
                        // "C:\" or "D:", is flagged as a whole-drive exclusion.
                        suspicious = !suspicious && (PathUtil.IsUserWritableLocation(excluded) || excluded.Length <= 3);
                    }

                    // When the artifact matcher returns a result for this entry, the generic
                    // exclusion report below is not emitted for it.
                    if (context.MatchArtifact(run, excluded, "Defender exclusion", EvidenceKind.Configuration, timestamp: null) != null) continue;

                    // Processes is special-cased because trimming the trailing 's' would give
                    // "processe"; Paths and Extensions become "path" and "extension".
                    string label = kind == "Processes" ? "process" : kind.TrimEnd('s').ToLowerInvariant();

                    // Suspicious entries get Medium and 40 points; the rest are recorded at Info
                    // with 10 so the full exclusion list remains visible.
                    run.Report(FindingCategory.SystemConfiguration,
                        suspicious ? Severity.Medium : Severity.Info,
                        EvidenceKind.Configuration,
                        suspicious ? 40 : 10,
                        $"Defender {label} exclusion: {excluded}",
                        suspicious
                            ? "Microsoft Defender is told to ignore a user-writable location, a whole drive or an executable file type. Cheat loaders frequently ask users to add such exclusions."
                            : "Defender exclusion recorded for context.",
                        path: excluded,
                        metadata: new() { ["exclusionType"] = kind, ["setBy"] = rootKey.Contains("Policies") ? "policy" : "Defender settings" });
                }
            }
        }

        if (restricted)
        {
            // Written at most once, after the loop, however many of the six keys were denied.
            run.Note("Defender exclusions could not be read (Windows hides them on newer Defender versions); they were not checked.");
        }
    }
}
