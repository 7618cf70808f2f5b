using System.Globalization;
using System.Text.RegularExpressions;
using BelveVan.Core.Forensics;
using BelveVan.Core.Scanning;
using BelveVan.Shared;

namespace BelveVan.Core.Modules;

/// <summary>
/// FiveM's own client logs (FiveM.app\logs\CitizenFX_log_*.log): the platform identifiers the
/// client used, module files loaded into the game from outside the Windows, game and FiveM
/// folders (graphics mods, plugins, anything else), and the reasons servers gave when they
/// kicked or banned the player.
/// </summary>
public sealed partial class CitizenFxLogModule : IScanModule
{
    private const string Source = "CitizenFX log";

    /// <summary>Longest part of a log line the patterns examine.</summary>
    private const int MaxLineLength = 4096;

    /// <summary>Most kicks listed in the finding.</summary>
    private const int MaxKicks = 20;

    public string Name => "CitizenFxLogs";
    public string Description => "Reading FiveM client logs for accounts, loaded mods and kicks";
    public bool RequiresElevation => false;

    public Task RunAsync(ScanContext context, ModuleRun run, CancellationToken ct)
    {
        // Without FiveM there are no logs to read, and nothing to say about it.
        if (context.FiveMAppPath is not { } app) return Task.CompletedTask;
        var logs = GameProfile.FiveM.ClientLogFolders.Select(f => Path.Combine(app, f)).Where(Directory.Exists)
            .SelectMany(d => Directory.EnumerateFiles(d, "CitizenFX_log_*.log")).ToList();
        if (logs.Count == 0)
        {
            run.Note("No FiveM client logs found.");
            return Task.CompletedTask;
        }

        var modules = new Dictionary<string, (DateTimeOffset Time, string Log)>(StringComparer.OrdinalIgnoreCase);
        var kicks = new List<(DateTimeOffset Time, string Reason)>();
        foreach (var log in logs)
        {
            ct.ThrowIfCancellationRequested();
            run.Examined();
            var written = new DateTimeOffset(File.GetLastWriteTimeUtc(log), TimeSpan.Zero);
            if (written < context.CutoffUtc) continue;
            var started = LogStart(log);
            try
            {
                using var reader = new StreamReader(new FileStream(log, FileMode.Open, FileAccess.Read,
                    FileShare.ReadWrite | FileShare.Delete));
                for (var line = reader.ReadLine(); line is not null; line = reader.ReadLine())
                {
                    if (line.Length > MaxLineLength) line = line[..MaxLineLength];
                    // "[  123456] [b3095_GTAProcess]  MainThrd/ text": milliseconds since the client started.
                    var parts = LogLine().Match(line);
                    var text = ColorCode().Replace(parts.Success ? parts.Groups["text"].Value : line, "");
                    var time = parts.Success && started is { } start && long.TryParse(parts.Groups["ms"].Value, out var ms)
                        ? start.AddMilliseconds(ms)
                        : written;

                    foreach (Match id in Identifier().Matches(text))
                        Account(context, id.Value.ToLowerInvariant(), time);

                    if (LoadedModule().Match(text) is { Success: true } loaded)
                    {
                        var path = loaded.Groups["path"].Value;
                        if (!PathUtil.IsWindowsPath(path) && !GameProfile.IsInstallPath(context.Game, path)
                            && (!modules.TryGetValue(path, out var seen) || time > seen.Time))
                            modules[path] = (time, Path.GetFileName(log));
                    }

                    if (Kick().IsMatch(text))
                        kicks.Add((time, TextUtil.Shorten(text.Trim(), 200)));
                }
            }
            catch (Exception e) when (e is IOException or UnauthorizedAccessException)
            {
                run.Partial($"{Path.GetFileName(log)} could not be read ({e.Message}).");
            }
        }

        foreach (var (path, (time, log)) in modules)
            context.MatchArtifact(run, path, Source, EvidenceKind.Execution, time,
                new Dictionary<string, string> { ["log"] = log });
        if (modules.Count > 0)
            run.Report(FindingCategory.GameIntegrity, Severity.Info, EvidenceKind.Execution, 10,
                $"FiveM loaded {modules.Count} module file(s) from other folders",
                "FiveM's client log records these DLL or ASI files being loaded into the game from outside the Windows, " +
                "GTA V and FiveM folders. Graphics mods (ReShade, ENB), overlays and plugins do this; check any you do not recognise.",
                timestamp: modules.Values.Max(m => m.Time),
                metadata: new Dictionary<string, string>
                {
                    ["source"] = Source,
                    ["modules"] = string.Join("\n", modules.OrderByDescending(m => m.Value.Time)
                        .Select(m => $"{m.Value.Time:u}  {m.Key}")),
                },
                subject: "citizenfx:modules");

        if (kicks.Count > 0)
            run.Report(FindingCategory.HistoricalActivity, Severity.Low, EvidenceKind.Presence, 30,
                $"Kicked or refused by FiveM servers ({kicks.Count})",
                "FiveM's client log records these reasons servers gave for disconnecting or refusing the player. " +
                "A ban or an anti-cheat kick on another server is worth asking about.",
                timestamp: kicks.Max(k => k.Time),
                metadata: new Dictionary<string, string>
                {
                    ["source"] = Source,
                    ["kicks"] = string.Join("\n", kicks.OrderByDescending(k => k.Time).Take(MaxKicks)
                        .Select(k => $"{k.Time:u}  {k.Reason}")),
                },
                subject: "citizenfx:kicks");
        return Task.CompletedTask;
    }

    /// <summary>
    /// Adds each identifier once to the accounts of the scan, keeping its newest use; an account already
    /// there (found by AccountsModule or earlier in the logs) is updated instead.
    /// </summary>
    private static void Account(ScanContext context, string identifier, DateTimeOffset time)
    {
        if (context.System.Accounts.FirstOrDefault(a =>
                string.Equals(a.Identifier, identifier, StringComparison.OrdinalIgnoreCase)) is { } known)
        {
            if (known.LastUsed is not { } used || time > used) known.LastUsed = time;
            return;
        }
        var colon = identifier.IndexOf(':');
        var account = new LinkedAccount
        {
            Platform = identifier[..colon] switch
            {
                "steam" => "Steam",
                "discord" => "Discord",
                "xbl" => "Xbox",
                "live" => "Microsoft",
                _ => "Rockstar",
            },
            // The log holds a SteamID64 in hex; AccountsModule stores it in decimal.
            AccountId = identifier[..colon] == "steam"
                ? ulong.Parse(identifier[(colon + 1)..], NumberStyles.HexNumber).ToString()
                : identifier[(colon + 1)..],
            Identifier = identifier,
            LastUsed = time,
            Source = Source,
        };
        context.System.Accounts.Add(account);
    }

    /// <summary>The local time in the log's name ("CitizenFX_log_2024-01-13T183255.log"), when it has one.</summary>
    private static DateTimeOffset? LogStart(string log)
    {
        var name = Path.GetFileNameWithoutExtension(log);
        return DateTime.TryParseExact(name.AsSpan(Math.Min(name.Length, "CitizenFX_log_".Length)), "yyyy-MM-dd'T'HHmmss",
            CultureInfo.InvariantCulture, DateTimeStyles.AssumeLocal, out var local)
            ? new DateTimeOffset(local)
            : null;
    }

    [GeneratedRegex(@"^\[\s*(?<ms>\d{1,12})\]\s*\[[^\]]*\]\s*\S*/\s?(?<text>.*)$")]
    private static partial Regex LogLine();

    /// <summary>The identifiers FiveM gives servers: Steam (hex), Rockstar license, Discord, Xbox Live and Microsoft account.</summary>
    [GeneratedRegex(@"\b(?:steam:[0-9a-f]{15}|license2?:[0-9a-f]{40}|discord:\d{17,20}|xbl:\d{10,20}|live:\d{10,20})\b", RegexOptions.IgnoreCase)]
    private static partial Regex Identifier();

    /// <summary>A drive path of a .dll or .asi on a line that speaks of loading.</summary>
    [GeneratedRegex(@"\bload(?:ed|ing)?\b.*?(?<path>[a-z]:\\[^\r\n""'<>|*?:]*?\.(?:dll|asi))\b", RegexOptions.IgnoreCase)]
    private static partial Regex LoadedModule();

    /// <summary>A server dropping or refusing the player, with the reason it gave.</summary>
    [GeneratedRegex(@"\b(?:disconnected by server|dropped by server|connection rejected by server|(?:kicked|banned) from|you (?:have been|were|are) (?:kicked|banned))\b", RegexOptions.IgnoreCase)]
    private static partial Regex Kick();

    /// <summary>FiveM's ^0-^9 text colour codes.</summary>
    [GeneratedRegex(@"\^\d")]
    private static partial Regex ColorCode();
}
