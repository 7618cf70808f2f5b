using System.Runtime.InteropServices;
using BelveVan.Core.Detection;
using BelveVan.Core.Native;
using BelveVan.Core.Scanning;
using BelveVan.Shared;

namespace BelveVan.Core.Modules;

/// <summary>
/// The websites this PC looked up recently, from the Windows DNS client cache, compared with the
/// definitions' domain indicators. Only matches are reported.
/// </summary>
public sealed class DnsCacheModule : IScanModule
{
    public string Name => "DnsCache";
    public string Description => "Checking the websites the PC looked up recently (DNS cache) for cheat websites";
    public bool RequiresElevation => false;

    public Task RunAsync(ScanContext context, ModuleRun run, CancellationToken ct)
    {
        if (!context.Database.HasDomains)
        {
            run.Note("The definitions list no websites.");
            return Task.CompletedTask;
        }

        HashSet<string> hosts;
        try { hosts = ReadCache(run); }
        catch (Exception e) when (e is DllNotFoundException or EntryPointNotFoundException)
        {
            run.Note("The DNS cache can only be read on Windows.");
            return Task.CompletedTask;
        }
        run.Examined(hosts.Count);
        ct.ThrowIfCancellationRequested();

        // One finding per indicator, however many of its hosts were looked up.
        foreach (var group in hosts.Select(h => (Host: h, Match: MatchHost(context.Database, h)))
                     .Where(x => x.Match != null).GroupBy(x => x.Match!.Indicator.Id))
        {
            var indicator = group.First().Match!.Indicator;
            // Ordinal ordering keeps the title and Subject the same from one run to the next.
            var list = group.Select(x => x.Host).Order(StringComparer.Ordinal).ToList();
            run.Report(new Finding
            {
                Category = FindingCategory.HistoricalActivity, Severity = Severity.Medium, Kind = EvidenceKind.Live, Confidence = 35,
                Title = $"{indicator.Name} website in the DNS cache ({string.Join(", ", list.Take(3))})",
                Reason = $"The Windows DNS cache holds {string.Join(", ", list.Take(5))}, listed for {indicator.Name}. " +
                         "Something on this PC looked up that address recently. Browsers also look up addresses of links " +
                         "on pages and search results that were never opened, so this does not show a cheat ran.",
                IndicatorId = indicator.Id,
                Subject = list[0],
                Metadata = new Dictionary<string, string>
                {
                    ["source"] = "DNS cache",
                    ["matchedOn"] = "website",
                    ["indicatorType"] = indicator.Type,
                    ["hosts"] = string.Join("\n", list.Take(10)),
                },
            });
        }
        return Task.CompletedTask;
    }

    /// <summary>The indicator listing the host or one of its parent domains.</summary>
    public static IndicatorMatch? MatchHost(DetectionDatabase db, string host) => db.MatchDomain(host);

    /// <summary>The cleaned host names in the DNS client cache; the whole list is read and freed.</summary>
    private static HashSet<string> ReadCache(ModuleRun run)
    {
        var hosts = new HashSet<string>(StringComparer.Ordinal);
        // False when the cache is empty or the DNS Client service is not running.
        if (!NativeMethods.DnsGetCacheDataTable(out var entry))
        {
            run.Note("The DNS cache is empty or the DNS Client service is not running.");
            return hosts;
        }
        while (entry != IntPtr.Zero)
        {
            var record = Marshal.PtrToStructure<NativeMethods.DNS_CACHE_ENTRY>(entry);
            if (record.pszName != IntPtr.Zero)
            {
                if (MemoryStringsModule.CleanHost(Marshal.PtrToStringUni(record.pszName) ?? "") is { } host)
                    hosts.Add(host);
                NativeMethods.DnsFree(record.pszName, NativeMethods.DnsFreeFlat);
            }
            NativeMethods.DnsFree(entry, NativeMethods.DnsFreeFlat);
            entry = record.pNext;
        }
        return hosts;
    }
}
