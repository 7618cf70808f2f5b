/*
 * Scans recent Windows event logs and turns selected records into findings, timeline entries and
 * execution records on the shared scan context. RunAsync runs five XPath queries one after another
 * (Security log clears, other log clears, large clock changes, Defender detections, and crashes of
 * game or FiveM processes). Each query goes through Query, which reads newest records first and
 * hands each one to a handler lambda. Utc, Prop and User pull the timestamp, positional properties
 * and the account name out of a record. A failure in one query is recorded on the run as a partial
 * result and does not stop the queries after it.
 */
using System.Diagnostics.Eventing.Reader;
using System.Security.Principal;
using BelveVan.Core.Scanning;
using BelveVan.Shared;

namespace BelveVan.Core.Modules;

public sealed class EventLogModule : IScanModule
{
    public string Name => "EventLogs";
    public string Description => "Reviewing event logs for clearing, clock changes, crashes and Defender detections";
    public bool RequiresElevation => false;

    /// <summary>
    /// Runs synchronously and returns an already completed task. The queries share only windowMs,
    /// so they can be reordered, but the TimelineEvents entries depend on Query reading newest
    /// first.
    /// </summary>
    public Task RunAsync(ScanContext context, ModuleRun run, CancellationToken ct)
    {
        // The look-back span is converted to whole milliseconds because the XPath timediff
        // function compares in milliseconds. For example, seven days gives 604800000.
        long windowMs = (long)context.Options.LookBack.TotalMilliseconds;

        // Wraps an event-ID clause in the System filter together with the time window, so every
        // query only sees records created within the look-back span.
        string Time(string ids) => $"*[System[({ids}) and TimeCreated[timediff(@SystemTime) <= {windowMs}]]]";

        Query(run, "Security", Time("EventID=1102"), 50, ev =>
        {
            // Query reads newest first, so the first clear event to reach TryAdd is the most
            // recent one.
            if (Utc(ev) is { } t) context.TimelineEvents.TryAdd("Security log last cleared", t);
            run.Report(FindingCategory.AntiForensics, Severity.High, EvidenceKind.Tampering, 55,
                "Security event log was cleared",
                "The Security log was cleared" + User(ev) + ". Clearing logs removes evidence; it is also done by some cleanup utilities.",
                subject: "Security", timestamp: Utc(ev), metadata: new() { ["eventId"] = "1102" });
        });

        Query(run, "System", Time("Provider[@Name='Microsoft-Windows-Eventlog'] and EventID=104"), 50, ev =>
        {
            if (Utc(ev) is { } t) context.TimelineEvents.TryAdd("An event log was last cleared", t);
            run.Report(FindingCategory.AntiForensics, Severity.High, EvidenceKind.Tampering, 50,
                "Event log '" + (Prop(ev, 2) ?? "unknown") + "' was cleared",
                "An event log was cleared" + User(ev) + ".", subject: Prop(ev, 2), timestamp: Utc(ev), metadata: new() { ["eventId"] = "104" });
        });

        Query(run, "System", $"*[System[Provider[@Name='Microsoft-Windows-Kernel-General'] and EventID=1 and TimeCreated[timediff(@SystemTime) <= {windowMs}]]]", 500, ev =>
        {
            // Properties 0 and 1 are used as the new and old clock values, and both must be
            // DateTime. Any other shape is skipped silently.
            if (ev.Properties.Count < 2 || ev.Properties[0].Value is not DateTime newTime || ev.Properties[1].Value is not DateTime oldTime)
                return;
            var delta = newTime.ToUniversalTime() - oldTime.ToUniversalTime();
            // Shifts under an hour are ignored. A move of +5.0 hours is reported as Low with
            // weight 15, and a move of -30.0 hours as Medium with weight 40. The sign is positive
            // when the clock was moved forward.
            if (Math.Abs(delta.TotalMinutes) < 60) return;
            bool large = Math.Abs(delta.TotalHours) >= 24;
            run.Report(FindingCategory.AntiForensics, large ? Severity.Medium : Severity.Low, EvidenceKind.Tampering, large ? 40 : 15,
                "System clock was changed significantly",
                $"The clock was moved by {delta.TotalHours:+0.0;-0.0} hours (from {oldTime.ToUniversalTime():u} to {newTime.ToUniversalTime():u}). Changing the clock can make artifacts appear older or newer than they are.",
                timestamp: Utc(ev), metadata: new() { ["oldTime"] = oldTime.ToUniversalTime().ToString("u"), ["newTime"] = newTime.ToUniversalTime().ToString("u") });
        });

        // Defender: 1116 = detection, 1117 = remediation action taken. Only game-relevant names matter.
        Query(run, "Microsoft-Windows-Windows Defender/Operational", Time("EventID=1116 or EventID=1117"), 200, ev =>
        {
            // Property 7 is used as the threat name, and an empty string stands in when it is
            // missing, so the regex tests below never see null.
            string threat = Prop(ev, 7) ?? "";
            // Removes the "file:_" prefix in any letter case and keeps only the text before the
            // first semicolon. For example, "file:_C:\x.exe;other" becomes "C:\x.exe".
            string file = (Prop(ev, 21) ?? "").Replace("file:_", "", StringComparison.OrdinalIgnoreCase).Split(';')[0];

            var evidence = new Dictionary<string, string> { ["threat"] = threat, ["eventId"] = ev.Id.ToString(), ["category"] = Prop(ev, 11) ?? "" };
            // When MatchArtifact returns non-null, the detection has already been attached to an
            // artifact, and the name-based classification below is skipped.
            if (context.MatchArtifact(run, file, "Microsoft Defender detection", EvidenceKind.Presence, Utc(ev), evidence) != null)
                return;

            // This exclusion runs before the cheat and hack-tool checks. A name such as
            // "HackTool:Win32/Keygen" is dropped here even though it also contains "HackTool".
            if (System.Text.RegularExpressions.Regex.IsMatch(threat, @"KMS|Keygen|Crack|Patcher|Activator|Kmspico|Win32/Autokms", System.Text.RegularExpressions.RegexOptions.IgnoreCase))
                return;
            bool isCheat = System.Text.RegularExpressions.Regex.IsMatch(threat, @"GameHack|Cheat|Injector|Trainer", System.Text.RegularExpressions.RegexOptions.IgnoreCase);
            bool isHackTool = threat.Contains("HackTool", StringComparison.OrdinalIgnoreCase);
            if (!isCheat && !isHackTool) return;

            run.Report(FindingCategory.HistoricalActivity, isCheat ? Severity.Medium : Severity.Low, EvidenceKind.Presence, isCheat ? 45 : 20,
                "Defender detected " + threat,
                isCheat
                    ? "Microsoft Defender classified a file as a game hack, cheat trainer or injector."
                    : "Microsoft Defender classified a file as a hacking tool. That covers many things besides game cheats; check the file path.",
                file, Utc(ev), evidence);
        });

        // 1000 = an application crashed.
        Query(run, "Application", $"*[System[Provider[@Name='Application Error'] and EventID=1000 and TimeCreated[timediff(@SystemTime) <= {windowMs}]]]", 500, ev =>
        {
            string application = Prop(ev, 0) ?? "";
            // The game check gets the name without its extension, while the FiveM check gets the
            // raw property value. Crashes of any other process are ignored.
            if (!GameLocatorModule.IsGameProcessName(Path.GetFileNameWithoutExtension(application)) &&
                !GameLocatorModule.IsFiveMProcessName(application))
                return;

            // The full image path is taken from property 10 when present, else the bare application name.
            string imagePath = Prop(ev, 10) ?? application;
            // The execution record is added for every matching crash, before the artifact match
            // below can return early.
            context.Executions.Add(new ExecutionRecord(imagePath, Utc(ev), "Crash event"));

            // Property 11 is preferred as the faulting module, with property 3 as the fallback.
            // The evidence dictionary always records property 3.
            string faultingModule = Prop(ev, 11) ?? Prop(ev, 3) ?? "";
            var evidence = new Dictionary<string, string> { ["application"] = application, ["faultingModule"] = Prop(ev, 3) ?? "", ["exceptionCode"] = Prop(ev, 6) ?? "" };

            // A real artifact already covers a module that is a known file; this adds the crash context.
            if (context.MatchArtifact(run, faultingModule, "game crash report (faulting module)", EvidenceKind.Execution, Utc(ev), evidence) != null)
                return;

            // Only an unbacked module inside the game folder stands on its own. The
            // rooted path also keeps the pseudo-value "unknown" from resolving against the working directory.
            if (!Path.IsPathRooted(faultingModule) || Forensics.PathUtil.IsWindowsPath(faultingModule) ||
                PrefetchModule.IsExpectedGameLocation(context, faultingModule) || Forensics.KnownApps.IsKnownOverlay(faultingModule))
                return;

            run.Report(FindingCategory.LiveProcess, Severity.Low, EvidenceKind.Execution, 25,
                $"{application} crashed inside a foreign module",
                $"Windows recorded a crash of {application} in \"{faultingModule}\", a module outside the game, FiveM and Windows folders. A module from that location was therefore loaded in the game.",
                faultingModule, Utc(ev), evidence);
        });

        return Task.CompletedTask;
    }

    /// <summary>
    /// Reads up to max records from the named log, newest first. Each record is disposed once its
    /// handler returns. An access-denied error is noted as needing administrator rights, a missing
    /// log is ignored, and any other event-log error is noted with its message. Any of these ends
    /// the reading of this log only.
    /// </summary>
    static void Query(ModuleRun run, string log, string xpath, int max, Action<EventRecord> handle)
    {
        try
        {
            var query = new EventLogQuery(log, PathType.LogName, xpath) { ReverseDirection = true };
            using var reader = new EventLogReader(query);
            for (int i = 0; i < max; i++)
            {
                using var ev = reader.ReadEvent();
                if (ev is null) break;
                // Counts each record read, whether or not the handler reports anything.
                run.Examined(1);
                handle(ev);
            }
        }
        catch (UnauthorizedAccessException) { run.Partial(log + " log requires administrator rights."); }
        catch (EventLogNotFoundException) { }
        catch (EventLogException ex) { run.Partial(log + ": " + ex.Message); }
    }

    /// <summary>
    /// Returns null when the record has no creation time. Otherwise it converts to UTC with a zero
    /// offset.
    /// </summary>
    static DateTimeOffset? Utc(EventRecord ev)
        => ev.TimeCreated is { } t ? new DateTimeOffset(t.ToUniversalTime(), TimeSpan.Zero) : null;

    /// <summary>
    /// Returns null both when the index is past the property list and when the value is null, so
    /// callers can chain ?? fallbacks.
    /// </summary>
    static string? Prop(EventRecord ev, int index)
        => index < ev.Properties.Count ? ev.Properties[index].Value?.ToString() : null;

    static string User(EventRecord ev)
    {
        // Returns text starting with " by " so it can be spliced directly into a sentence. It
        // returns an empty string when the record has no SID or the SID cannot be translated to an
        // account name.
        try { return ev.UserId is null ? "" : $" by {ev.UserId.Translate(typeof(NTAccount))}"; }
        catch { return ""; }
    }
}
