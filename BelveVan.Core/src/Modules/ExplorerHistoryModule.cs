using System.Text;
using System.Text.RegularExpressions;
using Microsoft.Win32;
using BelveVan.Core.Detection;
using BelveVan.Core.Forensics;
using BelveVan.Core.Scanning;
using BelveVan.Shared;

namespace BelveVan.Core.Modules;

/// <summary>
/// What the player typed into Explorer and what they launched, from registry history.
///
/// • WordWheelQuery — everything typed into an Explorer search box.<br/>
/// • TypedPaths — the address bar (url1, url2…).<br/>
/// • RunMRU — the Win+R "Open:" history.<br/>
/// • FeatureUsage — taskbar launches, switches and jump list opens.<br/>
///   FeatureUsage AppLaunch also adds execution records to <see cref="ScanContext"/>, and every<br/>
///   entry is matched against the artifacts found for the same path.
/// </summary>
public sealed class ExplorerHistoryModule : IScanModule
{
    private const string Explorer = @"Software\Microsoft\Windows\CurrentVersion\Explorer";

    public string Name => "ExplorerHistory";
    public string Description => "Checking Explorer searches, typed paths, Run commands and taskbar launches for cheat traces";
    public bool RequiresElevation => false;

    /// <summary>Longest entry text shown in a finding.</summary>
    const int MaxShownLength = 200;

    /// <summary>
    /// Upper bound on how much of one MRU value any regex here examines. These values come
    /// from an offline registry hive, which the player controls. Every pattern below is
    /// anchored and un-nested, so measured cost is linear — but no pattern applied to
    /// attacker-controlled text should ever get the chance to blow up.
    /// </summary>
    private const int MaxTextLength = 4096;

    /// <summary>An http(s) URL inside a command.</summary>
    static readonly Regex UrlToken = new(@"https?://[^\s'""`)]+", RegexOptions.IgnoreCase | RegexOptions.CultureInvariant, TimeSpan.FromMilliseconds(200));

    /// <summary>A bare host name (tool.example without a scheme).</summary>
    static readonly Regex HostToken = new(@"^(?:[a-z0-9](?:[a-z0-9-]{0,61}[a-z0-9])?\.)+[a-z]{2,24}$",
        RegexOptions.IgnoreCase | RegexOptions.CultureInvariant, TimeSpan.FromMilliseconds(200));

    /// <summary>HKCU is the player's own account: no impersonation needed.</summary>
    public Task RunAsync(ScanContext context, ModuleRun run, CancellationToken ct)
    {
        var keysFound = 0;

        using (var key = Reg.Open(RegistryHive.CurrentUser, Explorer + @"\WordWheelQuery"))
        {
            if (key is not null)
            {
                keysFound++;
                Searches(context, run, key);
            }
        }
        // Cancellation is checked only between keys. A key already being read finishes first.
        ct.ThrowIfCancellationRequested();

        using (var key = Reg.Open(RegistryHive.CurrentUser, Explorer + @"\TypedPaths"))
        {
            if (key is not null)
            {
                keysFound++;
                TypedPaths(context, run, key);
            }
        }
        ct.ThrowIfCancellationRequested();

        using (var key = Reg.Open(RegistryHive.CurrentUser, Explorer + @"\RunMRU"))
        {
            if (key is not null)
            {
                keysFound++;
                RunCommands(context, run, key);
            }
        }
        ct.ThrowIfCancellationRequested();

        // Every item of Explorer\FeatureUsage counts launches of one kind of launch surface.
        foreach (var (sub, kind) in new[] { ("AppLaunch", "taskbar launches"), ("AppSwitched", "taskbar switches"), ("ShowJumpView", "jump list opens") })
        {
            using var key = Reg.Open(RegistryHive.CurrentUser, Explorer + @"\FeatureUsage\" + sub);
            if (key is null)
                continue;
            keysFound++;
            FeatureUsage(context, run, key, sub, kind);
        }

        // The count rises for every key that exists, even with no values, so this note means none
        // of the keys exist at all.
        if (keysFound == 0)
            run.Note("No Explorer search, typed path, Run or taskbar history found (never used, or cleared).");

        return Task.CompletedTask;
    }

    static void Searches(ScanContext context, ModuleRun run, RegistryKey key)
    {
        var order = DecodeMruListEx(key.GetValue("MRUListEx") as byte[]);
        var written = OfflineHive.LastWrite(key);
        var values = new List<(int Index, string Text)>();
        foreach (var name in key.GetValueNames())
        {
            if (!int.TryParse(name, out var index) || key.GetValue(name) is not byte[] bytes)
                continue;
            var text = DecodeMruString(bytes);
            if (text is { Length: > 0 })
                values.Add((index, text));
        }
        run.Examined(values.Count);

        foreach (var (index, text) in values)
        {
            var match = MatchText(context.Database, text);
            if (match is null)
                continue;

            // IndexOf returns -1 for an index missing from MRUListEx, so position becomes 0.
            // Report and Position both leave out the position text when it is 0.
            var position = order.IndexOf(index) + 1; // 1 = most recent
            // Only the most recent entry gets the key's last-write time as its timestamp. That
            // write is when this entry was placed first, so older entries carry no time.
            Report(run, match, "Explorer search", text, position, order.Count, position == 1 ? written : null,
                $"Searched Explorer for \"{Shorten(text)}\"",
                $"The Explorer search box history has the search \"{Shorten(text)}\"" +
                $"{Position(position, order.Count)}. {match.Describe()} " +
                "Searching for a name is not running a cheat, but shows the player was looking for it on this PC.",
                @"HKCU\Software\Microsoft\Windows\CurrentVersion\Explorer\WordWheelQuery");
        }
    }

    static void TypedPaths(ScanContext context, ModuleRun run, RegistryKey key)
    {
        var written = OfflineHive.LastWrite(key);
        var values = key.GetValueNames().Where(n => n.StartsWith("url", StringComparison.OrdinalIgnoreCase)).ToList();
        run.Examined(values.Count);
        foreach (var name in values)
        {
            if (key.GetValue(name) is not string typed || string.IsNullOrWhiteSpace(typed))
                continue;
            // On a failed parse position stays 0, and the position text is left out. "url1" gives
            // 1, the most recent typed path.
            int.TryParse(name.AsSpan(3), out var position);

            var match = MatchTypedPath(context.Database, typed);
            if (match is null)
                continue;

            var domain = match.MatchedOn == "website";
            Report(run, match, "Explorer address bar", domain ? BrowserHistoryModule.StripQuery(typed) : typed,
                position, values.Count, position == 1 ? written : null,
                domain ? $"Typed the {match.Indicator.Name} website in Explorer" : $"Typed a {match.Indicator.Name} path in Explorer",
                $"\"{Shorten(domain ? BrowserHistoryModule.StripQuery(typed) : typed)}\" was typed into the Explorer address bar" +
                Position(position, values.Count) + $". {match.Describe()}",
                @"HKCU\Software\Microsoft\Windows\CurrentVersion\Explorer\TypedPaths");
        }
    }

    /// <summary>Matches a typed path or URL against the indicator database.</summary>
    internal static IndicatorMatch? MatchTypedPath(DetectionDatabase db, string typed)
    {
        // A URL is matched by its host only; anything else by name, then by each parent folder.
        typed = Environment.ExpandEnvironmentVariables(typed.Trim().Trim('"'));
        // A host is taken only when the text parses as a URL, and then only the domain is matched.
        // A URL never falls through to the name or folder checks.
        var host = BrowserHistoryModule.Host(typed);
        if (host is not null)
            return db.MatchDomain(host);

        var name = db.MatchName(typed);
        if (name is not null)
            return name;

        var parts = typed.Split('\\', StringSplitOptions.RemoveEmptyEntries);
        // Tries the longest prefix first, so the deepest matching folder wins. For "C:\a\b" it
        // tries "C:\a\b", "C:\a", then "C:".
        for (var i = parts.Length; i >= 1; i--)
        {
            var folder = ShellBagsModule.MatchFolder(db, string.Join('\\', parts.Take(i)));
            if (folder is not null)
                return folder;
        }
        return null;
    }

    static void RunCommands(ScanContext context, ModuleRun run, RegistryKey key)
    {
        // The MRUList string holds one letter per entry, most recent first. "cab" becomes
        // ['c','a','b'], so entry "a" is position 2.
        var order = (key.GetValue("MRUList") as string ?? "").ToList();
        var written = OfflineHive.LastWrite(key);
        // Cleaners, tuning guides and honest admins all do the same handful of
        // things through Win+R, so cleaning commands are grouped per rule and
        // reported once each.
        var campaign = new Dictionary<string, List<string>>();
        // Only single-letter value names are entries. MRUList and any other names are left out of
        // the examined count.
        var entries = key.GetValueNames().Where(n => n.Length == 1 && char.IsAsciiLetter(n[0])).ToList();
        run.Examined(entries.Count);
        foreach (var name in entries)
        {
            if (key.GetValue(name) is not string raw)
                continue;
            var command = CleanRunMruValue(raw);
            if (command.Length == 0)
                continue;

            // A letter missing from MRUList gives position 0 and no position text.
            var position = order.IndexOf(name[0]) + 1;
            var match = MatchCommand(context.Database, command);
            if (match is not null)
                Report(run, match, "Run dialog", command, position, order.Count,
                    position == 1 ? written : null,
                    match.MatchedOn == "website" ? $"Opened the {match.Indicator.Name} website from Win+R" : $"Ran a {match.Indicator.Name} command from Win+R",
                    $"The Run dialog (Win+R) history has \"{Shorten(command)}\"{Position(position, order.Count)}. {match.Describe()} " +
                    $"Commands typed in Win+R were run by the user.",
                    @"HKCU\Software\Microsoft\Windows\CurrentVersion\Explorer\RunMRU", EvidenceKind.Execution);

            // Cleaning rules are checked for every command, whether or not it matched an
            // indicator. One command can feed several rules.
            foreach (var (id, regex, _, _, _) in PowerShellHistoryModule.CleaningRules)
            {
                if (!SafeIsMatch(regex, command))
                    continue;
                // Hits are keyed by rule id, so each rule yields one finding however many commands
                // matched it.
                if (!campaign.TryGetValue(id, out var hits))
                    campaign[id] = hits = new List<string>();
                hits.Add(Shorten(command));
            }
        }

        foreach (var (id, hits) in campaign)
        {
            // First throws if no rule has this id. The id always came from CleaningRules in the
            // loop above.
            var rule = PowerShellHistoryModule.CleaningRules.First(r => r.Id == id);
            run.Report(FindingCategory.AntiForensics, rule.Severity, EvidenceKind.Tampering, confidence: rule.Confidence,
                $"Run dialog command that {rule.Detail}",
                $"The Run dialog (Win+R) history has {hits.Count} command(s) that {rule.Detail}. " +
                $"Some tuning guides and \"PC cleaner\" scripts do this too; compare with what else is missing from this PC.",
                @"HKCU\Software\Microsoft\Windows\CurrentVersion\Explorer\RunMRU", written,
                new Dictionary<string, string>
                {
                    ["source"] = "Run dialog history",
                    ["commands"] = string.Join("\n", hits.Take(5)),
                },
                subject: $"runmru:{id}");
        }
    }

    /// <summary>Matches a Run-dialog command line against the indicator database.</summary>
    internal static IndicatorMatch? MatchCommand(DetectionDatabase db, string command)
    {
        // A command is capped at MaxTextLength before any regex sees it. A timeout counts as no
        // match rather than failing the scan.
        try { return MatchCommandUnsafe(db, command.Length > MaxTextLength ? command[..MaxTextLength] : command); }
        catch (RegexMatchTimeoutException) { return null; }
    }

    /// <summary>
    /// The Run history and Explorer text come from an offline hive the player controls;
    /// a regex scan over them must not be able to stall.
    /// </summary>
    internal static bool SafeIsMatch(Regex regex, string text)
    {
        try { return regex.IsMatch(text.Length > MaxTextLength ? text[..MaxTextLength] : text); }
        catch (RegexMatchTimeoutException) { return false; }
    }

    /// <summary>
    /// Checks run in order: URL hosts, bare host tokens, the executable name, then quoted path
    /// parts. The first hit wins, so a URL host outranks a file name in the same command.
    /// </summary>
    static IndicatorMatch? MatchCommandUnsafe(DetectionDatabase db, string command)
    {
        foreach (Match url in UrlToken.Matches(command))
        {
            var hit = db.MatchDomain(BrowserHistoryModule.Host(url.Value));
            if (hit is not null)
                return hit;
        }

        // A bare host name anywhere in the command.
        foreach (var token in command.Split([' ', '"', '\'']))
        {
            // Host-shaped tokens containing a backslash are skipped here and left to the path
            // checks below.
            if (!HostToken.IsMatch(token) || token.Contains('\\'))
                continue;
            var byDomain = db.MatchDomain(token);
            if (byDomain is not null)
                return byDomain;
        }

        // The file a command names, e.g. `cmd /c start "" "C:\x\tool.exe"`.
        var exe = PersistenceModule.ExecutableFromCommand(command);
        if (exe is not null)
        {
            var byName = db.MatchName(exe);
            if (byName is not null)
                return byName;
        }

        // Splitting on quotes puts each quoted path in its own part. Unquoted text between them
        // also becomes a part, and only parts with a backslash are tried.
        foreach (var part in command.Split('"', StringSplitOptions.RemoveEmptyEntries | StringSplitOptions.TrimEntries))
        {
            if (!part.Contains('\\'))
                continue;
            var byPath = MatchTypedPath(db, part);
            if (byPath is not null)
                return byPath;
        }
        return null;
    }

    static void FeatureUsage(ScanContext context, ModuleRun run, RegistryKey key, string sub, string kind)
    {
        var names = key.GetValueNames();
        run.Examined(names.Length);
        foreach (var name in names)
        {
            // REG_QWORD counts are narrowed to int. A value above int.MaxValue wraps, can turn
            // negative and is skipped. Other value types read as 0.
            var count = key.GetValue(name) switch { int i => i, long l => (int)l, _ => 0 };
            // A zero or negative count is never recorded, as an execution or as an artifact.
            if (count <= 0)
                continue;

            // Entry names can start with a known-folder ID
            // ("{7C5A40EF-A0FB-4BFC-874A-C0F2E0B9FA8E}\…") instead of a real path.
            var entry = PathUtil.ExpandKnownFolder(name);
            var artifactDetails = new Dictionary<string, string>
            {
                ["count"] = count.ToString(),
                ["counter"] = sub,
                ["registryKey"] = @"HKCU\Software\Microsoft\Windows\CurrentVersion\Explorer\FeatureUsage\" + sub,
            };

            // Taskbar launches count as executions; the other counters only
            // tie the entry to artifacts found for the same path.
            if (sub == "AppLaunch")
            {
                // Only AppLaunch adds an execution record. AppSwitched and ShowJumpView only link
                // the path to artifacts.
                context.Executions.Add(new ExecutionRecord(entry, null, "FeatureUsage", count));
                context.MatchArtifact(run, entry, "taskbar launch history (FeatureUsage)",
                    EvidenceKind.Execution, null, artifactDetails);
            }
            else
            {
                context.MatchArtifact(run, entry, $"taskbar history (FeatureUsage, {kind})",
                    EvidenceKind.Presence, null, artifactDetails);
            }
        }
    }

    /// <summary>Matches free text against hosts, paths and bare file names.</summary>
    internal static IndicatorMatch? MatchText(DetectionDatabase db, string text)
    {
        text = text.Trim();
        if (text.Length == 0)
            return null;

        // A bare name ("tool") or a path.
        if (!text.Contains('*') && text.IndexOfAny(Path.GetInvalidPathChars()) < 0)
        {
            var byName = db.MatchName(text);
            if (byName is not null)
                return byName;
        }

        // Product terms: "roblox executor", "x-ray", …
        var product = db.MatchProduct(new[] { text });
        if (product is not null)
            return new IndicatorMatch(product.Indicator, "search term", text);

        // A website typed into the search box.
        foreach (var word in text.Split(' ', StringSplitOptions.RemoveEmptyEntries))
        {
            if (!SafeIsMatch(HostToken, word))
                continue;
            var byDomain = db.MatchDomain(word);
            if (byDomain is not null)
                return byDomain;
        }
        return null;
    }

    internal static void Report(ModuleRun run, IndicatorMatch match, string source, string value, int position, int count,
        DateTimeOffset? time, string title, string reason, string registryKey, EvidenceKind kind = EvidenceKind.Presence)
    {
        var indicator = match.Indicator;
        var details = new Dictionary<string, string>
        {
            ["source"] = source,
            ["matchedOn"] = match.MatchedOn,
            ["indicatorType"] = indicator.Type,
            ["entry"] = Shorten(value),
            ["registryKey"] = registryKey,
        };
        if (position > 0)
            details["position"] = $"{position} of {count} (1 = most recent)";

        run.Report(new Finding
        {
            Category = FindingCategory.KnownCheatArtifact,
            Severity = TextUtil.MinSeverity(indicator.Severity, kind == EvidenceKind.Execution ? Severity.Medium : Severity.Low),
            Kind = kind,
            Confidence = Math.Clamp(indicator.Confidence - (kind == EvidenceKind.Execution ? 0 : 15), 0, 100),
            Title = title,
            Reason = reason,
            Timestamp = time,
            IndicatorId = indicator.Id,
            Subject = match.MatchedOn == "website" ? match.MatchedValue : PathUtil.FileNameKey(match.MatchedValue),
            Metadata = details,
        });
    }

    static string Position(int position, int count) => position > 0 ? $" (entry {position} of {count}, 1 = most recent)" : "";

    /// <summary>
    /// A REG_BINARY search value: UTF-16LE wide characters, terminated by NUL, often
    /// followed by uninitialised bytes left over from a longer earlier search.
    /// </summary>
    internal static string DecodeMruString(byte[] data)
    {
        // Stop at the first UTF-16 NUL (0x0000) terminator. Trailing bytes left over
        // from a longer earlier write are ignored by truncating there.
        var length = 0;
        // Walks whole UTF-16 code units only, so an odd trailing byte is never read. Data with no
        // NUL pair decodes in full. For bytes 74 00 6F 00 00 00 FF FF, length stops at 4 and the
        // text is "to".
        while (length + 1 < data.Length && (data[length] != 0 || data[length + 1] != 0))
            length += 2;
        return Encoding.Unicode.GetString(data, 0, length).Trim();
    }

    /// <summary>
    /// MRUListEx is an array of little-endian int32 entry indexes, most recently used
    /// first, rewritten on every new search.
    /// </summary>
    internal static List<int> DecodeMruListEx(byte[]? data)
    {
        var result = new List<int>();
        if (data is null)
            return result;
        // A trailing fragment shorter than four bytes is skipped. For 12 bytes holding 2, 0, -1,
        // the result is [2, 0].
        for (var pos = 0; pos + 4 <= data.Length; pos += 4)
        {
            var index = BitConverter.ToInt32(data, pos);
            // Any negative index ends the list, not just -1. Entries after it are dropped, so a
            // value past it gets position 0.
            if (index < 0)
                break; // FFFFFFFF terminator
            result.Add(index);
        }
        return result;
    }

    /// <summary>
    /// Run dialog values end in <c>\1</c> (bytes 5C 31), which is part of their
    /// serialization and never typed by anyone.
    /// </summary>
    internal static string CleanRunMruValue(string raw)
    {
        raw = raw.Trim();
        // Only one trailing "\1" is removed. "notepad\1" becomes "notepad", and a value that is
        // just "\1" becomes empty and is skipped.
        return raw.EndsWith(@"\1", StringComparison.Ordinal) ? raw[..^2].TrimEnd() : raw;
    }

    internal static string Shorten(string value) => TextUtil.Shorten(value, MaxShownLength);
}
