using System.Diagnostics.Eventing.Reader;
using System.Text.RegularExpressions;
using Microsoft.Win32;
using BelveVan.Core.Analysis;
using BelveVan.Core.Forensics;
using BelveVan.Core.Scanning;
using BelveVan.Shared;

namespace BelveVan.Core.Modules;

/// <summary>
/// A stick that was plugged in, ran a loader, and is back on the player's shelf leaves these
/// traces behind.
/// </summary>
public sealed class UsbHistoryModule : IScanModule
{
    public string Name => "USB";
    public string Description => "Checking USB drive history and programs run from USB or unplugged drives";
    public bool RequiresElevation => false;

    /// <summary>Partition/Diagnostic event 1006 describes the drive's storage bus type; 7 is USB.</summary>
    private const int UsbBusType = 7;

    public Task RunAsync(ScanContext context, ModuleRun run, CancellationToken ct)
    {
        // Device name -> last time Windows saw it. A dictionary keeps one row per stick.
        var devices = new Dictionary<string, DateTimeOffset?>(StringComparer.OrdinalIgnoreCase);
        void Add(string name, DateTimeOffset? time)
        {
            name = name.Trim();
            if (name.Length == 0) return;
            // A later time replaces an earlier one, and an untimed sighting never overwrites a
            // timed one. A name seen only without a time is still kept.
            if (!devices.TryGetValue(name, out var previous)
                || (time is not null && (previous is null || time > previous)))
                devices[name] = time;
        }

        ReadUsbStor(run, Add);
        ReadPartitionLog(context, run, Add, ct);
        ReportExecutions(context, run);

        if (devices.Count > 0)
        {
            // Null times sort last when ordering descending, so newest[0] carries a time whenever
            // any device has one.
            var newest = devices.OrderByDescending(d => d.Value).ToList();
            run.Report(
                FindingCategory.Hardware, Severity.Info, EvidenceKind.Presence, 10,
                $"USB storage devices used on this PC: {devices.Count}",
                "USB sticks and external drives Windows remembers, newest first. Context for staff: a loader "
                + "can be run from a stick and unplugged before a check. Compare with the programs that ran "
                + "from removable or disconnected drives.",
                timestamp: newest[0].Value,
                metadata: new Dictionary<string, string>
                {
                    ["source"] = "USBSTOR, Partition/Diagnostic log",
                    ["devices"] = string.Join("\n", newest.Take(25).Select(d =>
                        d.Value is { } t ? $"{d.Key} (last seen {t:u})" : d.Key)),
                },
                subject: "usb-devices");
        }
        return Task.CompletedTask;
    }

    /// <summary>USBSTOR keeps one subkey per device model, each holding one key per plugged-in instance.</summary>
    private static void ReadUsbStor(ModuleRun run, Action<string, DateTimeOffset?> seen)
    {
        using var root = Reg.Open(RegistryHive.LocalMachine, @"SYSTEM\CurrentControlSet\Enum\USBSTOR");
        if (root is null) return;
        foreach (var modelName in root.GetSubKeyNames())
        {
            using var modelKey = root.OpenSubKey(modelName);
            if (modelKey is null) continue;
            foreach (var instance in modelKey.GetSubKeyNames())
            {
                run.Examined();
                using var key = modelKey.OpenSubKey(instance);
                if (key is null) continue;
                // FriendlyName is preferred. The parsed model name is only a fallback.
                var name = key.GetValue("FriendlyName") as string ?? DescribeModel(modelName);
                seen(name, OfflineHive.LastWrite(key));
            }
        }
    }

    /// <summary>"Disk&amp;Ven_SanDisk&amp;Prod_Ultra&amp;Rev_1.00" becomes "SanDisk Ultra".</summary>
    internal static string DescribeModel(string model)
    {
        // Splitting each '&' part once on '_' keeps underscores inside the value. For example,
        // "Prod_Ultra_Fit" gives "Ultra Fit". Parts other than Ven and Prod, such as Disk and Rev,
        // are dropped.
        var parts = model.Split('&').Select(p => p.Split('_', 2))
            .Where(p => p.Length == 2 && p[0] is "Ven" or "Prod")
            .Select(p => p[1].Replace('_', ' ').Trim())
            .Where(p => p.Length > 0);
        var joined = string.Join(" ", parts);
        // If no Ven or Prod part yields text, the raw key name is shown instead of an empty name.
        return joined.Length > 0 ? joined : model;
    }

    /// <summary>
    /// Microsoft-Windows-Partition/Diagnostic records mounts with their bus type and the
    /// drive's manufacturer and model.
    /// </summary>
    private static void ReadPartitionLog(ScanContext context, ModuleRun run, Action<string, DateTimeOffset?> seen, CancellationToken ct)
    {
        const string channel = "Microsoft-Windows-Partition/Diagnostic";
        // XPath timediff is in milliseconds back from now. For example, a cutoff 7 days ago gives
        // 604800000.
        long ageMs = (long)(DateTimeOffset.UtcNow - context.CutoffUtc).TotalMilliseconds;
        string query = $"*[System[(EventID=1006) and TimeCreated[timediff(@SystemTime) <= {ageMs}]]]";
        try
        {
            // Events are read newest first, so the 2000-event cap drops the oldest mounts rather
            // than the recent ones.
            var log = new EventLogQuery(channel, PathType.LogName, query) { ReverseDirection = true };
            using var reader = new EventLogReader(log);
            for (var read = 0; read < 2000; read++)
            {
                ct.ThrowIfCancellationRequested();
                using var evt = reader.ReadEvent();
                if (evt is null) break;
                run.Examined();
                var xml = evt.ToXml();
                // Only mounts on the USB bus count. Events with a missing or unparsable BusType
                // are skipped.
                if (!int.TryParse(Data(xml, "BusType"), out var bus) || bus != UsbBusType) continue;
                // If both fields are absent, this trims to empty and Add ignores it.
                var name = (Data(xml, "Manufacturer") + " " + Data(xml, "Model")).Trim();
                seen(name, evt.TimeCreated is { } t ? new DateTimeOffset(t.ToUniversalTime(), TimeSpan.Zero) : null);
            }
        }
        catch (UnauthorizedAccessException)
        {
            // Access denial ends the log read, but device entries already taken from USBSTOR still
            // stand.
            run.Partial("The Partition/Diagnostic log requires administrator rights.");
        }
        catch (EventLogNotFoundException) { }
        catch (EventLogException e)
        {
            run.Partial("Partition/Diagnostic: " + e.Message);
        }
    }

    private static string? Data(string xml, string name)
    {
        // The field name is spliced into the pattern unescaped. Callers pass only fixed
        // alphanumeric names. Both quote styles are accepted.
        var match = Regex.Match(xml, "<Data Name=['\"]" + name + "['\"]>([^<]*)</Data>");
        return match.Success ? match.Groups[1].Value.Trim() : null;
    }

    /// <summary>
    /// A program that ran while FiveM was open and is now on a removable drive or a drive Windows
    /// no longer knows about is the classic sign of someone quick-switching to a loader.
    /// </summary>
    private static void ReportExecutions(ScanContext context, ModuleRun run)
    {
        // Keys take the "C:" form from roots like "C:\", to match the two-character prefix
        // Location takes from a path.
        var drives = DriveInfo.GetDrives()
            .ToDictionary(d => d.Name[..2].ToUpperInvariant(), d => d.DriveType);

        // Sessions must exist before NearestSession reads context.Game.Sessions below.
        SessionBuilder.Build(context);
        var hits = new Dictionary<string, (ExecutionRecord record, string where, bool near)>(StringComparer.OrdinalIgnoreCase);
        foreach (var e in context.Executions)
        {
            // Records with no time are kept, since they cannot be shown to be before the cutoff.
            // They can never be near a session.
            if (e.Time is { } ranAt && ranAt < context.CutoffUtc) continue;
            var where = Location(e.Path, drives);
            if (where is null) continue;
            bool near = e.Time is { } t
                && CorrelationEngine.NearestSession(context.Game.Sessions, t) is not null;

            if (hits.TryGetValue(e.Path, out var existing))
            {
                // Keep the most interesting reading: one that lines up with a FiveM session wins
                // over an unrelated one, and otherwise the most recent run wins.
                if (existing.near && !near) continue;
                // A comparison with a null time is false, so an untimed record never replaces a
                // timed one of equal nearness, and a timed one replaces an untimed one.
                if (near == existing.near && !(e.Time > (existing.record.Time ?? DateTimeOffset.MinValue))) continue;
            }
            hits[e.Path] = (e, where, near);
        }
        if (hits.Count == 0) return;

        // Ordering descending puts untimed records last.
        var ordered = hits.Values.OrderByDescending(h => h.record.Time).ToList();
        // Each session-adjacent program gets its own finding, capped at the 10 most recent. All
        // others share one summary finding.
        foreach (var (record, where, near) in ordered.Where(h => h.near).Take(10))
            run.Report(
                FindingCategory.HistoricalActivity, Severity.Medium, EvidenceKind.Execution, 30,
                $"Program ran from a {where} while FiveM was in use: {Path.GetFileName(record.Path)}",
                $"{record.Source} records \"{record.Path}\" running at {record.Time:u}, close to a FiveM session, "
                + $"from a {where}. Running a tool from a stick and unplugging it leaves no file behind. "
                + "Ask the player what it was.",
                path: record.Path, timestamp: record.Time,
                metadata: new Dictionary<string, string> { ["source"] = record.Source, ["drive"] = where });

        var others = ordered.Where(h => !h.near).ToList();
        if (others.Count > 0)
            run.Report(
                FindingCategory.HistoricalActivity, Severity.Medium, EvidenceKind.Execution, 20,
                $"{others.Count} program(s) ran from a USB or disconnected drive",
                "Execution records name programs on drives that are removable or no longer connected. "
                + "Usually installers and portable apps; listed so staff can spot a tool name they know.",
                timestamp: others[0].record.Time,
                metadata: new Dictionary<string, string>
                {
                    ["source"] = string.Join(", ", others.Select(o => o.record.Source).Distinct()),
                    ["programs"] = string.Join("\n", others.Take(30).Select(o =>
                        $"{o.record.Time:u}  {o.record.Path}  ({o.where})")),
                },
                subject: "usb-executions");
    }

    /// <summary>
    /// Where a program path lives, given which drives exist right now. A letter that resolves to
    /// nothing, or to removable media, means the program is not on this PC's fixed disks.
    /// </summary>
    internal static string? Location(string path, IReadOnlyDictionary<string, DriveType> drives)
    {
        if (string.IsNullOrEmpty(path)) return null;
        // A volume-GUID path has no drive letter, so the volume cannot be matched to anything
        // mounted now.
        if (path.StartsWith(@"\VOLUME{", StringComparison.OrdinalIgnoreCase))
            return "drive that is no longer connected";
        // At least "X:" plus one more character is required. UNC and relative paths are not
        // judged.
        if (path.Length < 3 || path[1] != ':' || !char.IsLetter(path[0])) return null;
        var letter = path[..2].ToUpperInvariant();
        // A letter not mounted right now means the drive was unplugged or reassigned since the
        // program ran.
        if (!drives.TryGetValue(letter, out var type)) return "drive that is no longer connected";
        // Fixed, network and optical drives return null, so programs on them are not reported.
        return type is DriveType.Removable ? "USB / removable drive" : null;
    }

}
