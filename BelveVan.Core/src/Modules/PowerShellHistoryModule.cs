using System.Text;
using System.Text.RegularExpressions;
using BelveVan.Core.Scanning;
using BelveVan.Shared;

namespace BelveVan.Core.Modules;

/// <summary>
/// PowerShell's command history: PSReadLine keeps one file per host (ConsoleHost_history.txt,
/// the VS Code host's…). Each command is matched the way a Run-dialog command is, and commands
/// that wipe the traces Windows keeps are grouped per kind of cleaning. The file records no
/// time per command; only the newest command gets the file's write time.
/// </summary>
public sealed class PowerShellHistoryModule : IScanModule
{
    public string Name => "PowerShellHistory";
    public string Description => "Checking PowerShell command history for cheat commands and trace cleaning";
    public bool RequiresElevation => false;

    /// <summary>
    /// Commands that wipe traces Windows keeps. ExplorerHistoryModule checks Run-dialog commands
    /// against the same rules and reports "command(s) that {Detail}" at Severity and Confidence.
    /// </summary>
    public static IReadOnlyList<(string Id, Regex Regex, string Detail, Severity Severity, int Confidence)> CleaningRules { get; } =
    [
        ("eventlog", Rule(@"\bwevtutil(?:\.exe)?\s+(?:cl|clear-log)\b|\b(?:Clear|Remove)-EventLog\b|\.ClearLog\s*\("),
            "clear Windows event logs", Severity.Medium, 40),
        ("usnjournal", Rule(@"\bfsutil(?:\.exe)?\s+usn\s+deletejournal\b"),
            "delete the NTFS change journal", Severity.High, 50),
        ("prefetch", Rule(@"\b(?:del|erase|rd|rmdir|rm|ri|Remove-Item)\b[^\r\n]*\\Prefetch\b"),
            "empty the Prefetch folder", Severity.Medium, 35),
        ("restorepoints", Rule(@"\bvssadmin(?:\.exe)?\s+delete\s+shadows\b|\bwmic(?:\.exe)?\s+shadowcopy\s+delete\b|\bWin32_ShadowCopy\b[^\r\n]*(?:\.Delete\s*\(|Remove-(?:Cim|Wmi)\w*)"),
            "delete restore points", Severity.Low, 25),
        ("registrytraces", Rule(@"(?:\breg(?:\.exe)?\s+delete\b|\b(?:Remove|Clear)-Item(?:Property)?\b|\b(?:ri|rp)\s)[^\r\n]*\\(?:Services\\bam\b|bam\\State\b|UserAssist\b|Bags\b|BagMRU\b|MuiCache\b)"),
            "delete execution traces from the registry (BAM, UserAssist, ShellBags, MuiCache)", Severity.High, 55),
        ("history", Rule(@"\bClear-History\b|\bClearHistory\s*\(|-HistorySaveStyle\s+SaveNothing\b|\bdoskey(?:\.exe)?\s+/reinstall\b|\b(?:Remove-Item|ri|rm|del|erase|Clear-Content|Set-Content)\b[^\r\n]*(?:ConsoleHost_history|HistorySavePath|\\RunMRU\b)"),
            "clear the command history", Severity.Medium, 40),
    ];

    private static Regex Rule(string pattern)
        => new(pattern, RegexOptions.IgnoreCase | RegexOptions.CultureInvariant, TimeSpan.FromMilliseconds(200));

    public Task RunAsync(ScanContext context, ModuleRun run, CancellationToken ct)
    {
        var folder = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData),
            "Microsoft", "Windows", "PowerShell", "PSReadLine");
        // Newest file first, so a cleaning rule's finding points at the newest file that has one of its commands.
        var files = Directory.Exists(folder)
            ? Directory.EnumerateFiles(folder, "*_history.txt").OrderByDescending(File.GetLastWriteTimeUtc).ToList()
            : [];
        if (files.Count == 0)
        {
            run.Note("No PowerShell command history found (never used, or cleared).");
            return Task.CompletedTask;
        }

        var campaign = new Dictionary<string, (List<string> Hits, string File, DateTimeOffset Time)>();
        foreach (var file in files)
        {
            ct.ThrowIfCancellationRequested();
            // The commands carry no times, so a file last written before the cutoff holds nothing recent.
            var written = new DateTimeOffset(File.GetLastWriteTimeUtc(file), TimeSpan.Zero);
            if (written < context.CutoffUtc) continue;
            List<string> commands;
            try { commands = ReadCommands(file); }
            catch (Exception e) when (e is IOException or UnauthorizedAccessException)
            {
                run.Partial($"{Path.GetFileName(file)} could not be read ({e.Message}).");
                continue;
            }
            run.Examined(commands.Count);

            for (var i = 0; i < commands.Count; i++)
            {
                var command = commands[i];
                // The last line is the newest command, position 1.
                var position = commands.Count - i;
                var match = ExplorerHistoryModule.MatchCommand(context.Database, command);
                if (match is not null)
                    ExplorerHistoryModule.Report(run, match, "PowerShell history", command, position, commands.Count,
                        position == 1 ? written : null,
                        match.MatchedOn == "website" ? $"Opened the {match.Indicator.Name} website from PowerShell" : $"Ran a {match.Indicator.Name} command in PowerShell",
                        $"The PowerShell command history ({Path.GetFileName(file)}) has \"{ExplorerHistoryModule.Shorten(command)}\" " +
                        $"(command {position} of {commands.Count}, 1 = most recent). {match.Describe()} " +
                        "Commands in this history were typed and run by the user.",
                        file, EvidenceKind.Execution);

                // As in the Run dialog, a command can feed several rules, matched or not.
                foreach (var (id, regex, _, _, _) in CleaningRules)
                {
                    if (!ExplorerHistoryModule.SafeIsMatch(regex, command)) continue;
                    if (!campaign.TryGetValue(id, out var hits))
                        campaign[id] = hits = ([], file, written);
                    hits.Hits.Add(ExplorerHistoryModule.Shorten(command));
                }
            }
        }

        foreach (var (id, (hits, file, time)) in campaign)
        {
            var rule = CleaningRules.First(r => r.Id == id);
            run.Report(FindingCategory.AntiForensics, rule.Severity, EvidenceKind.Tampering, confidence: rule.Confidence,
                $"PowerShell command that {rule.Detail}",
                $"The PowerShell command history has {hits.Count} command(s) that {rule.Detail}. " +
                "Some tuning guides and \"PC cleaner\" scripts do this too; compare with what else is missing from this PC.",
                file, time,
                new Dictionary<string, string>
                {
                    ["source"] = "PowerShell history",
                    ["commands"] = string.Join("\n", hits.Take(5)),
                },
                subject: $"pshistory:{id}");
        }
        return Task.CompletedTask;
    }

    /// <summary>
    /// One command per line. A command that spans lines has a backtick at the end of each line
    /// but its last; those lines are joined.
    /// </summary>
    private static List<string> ReadCommands(string file)
    {
        using var reader = new StreamReader(new FileStream(file, FileMode.Open, FileAccess.Read,
            FileShare.ReadWrite | FileShare.Delete));
        var commands = new List<string>();
        var current = new StringBuilder();
        for (var line = reader.ReadLine(); line is not null; line = reader.ReadLine())
        {
            if (line.EndsWith('`'))
            {
                current.Append(line, 0, line.Length - 1).Append(' ');
                continue;
            }
            var command = current.Append(line).ToString().Trim();
            current.Clear();
            if (command.Length > 0) commands.Add(command);
        }
        if (current.ToString().Trim() is { Length: > 0 } rest) commands.Add(rest);
        return commands;
    }
}
