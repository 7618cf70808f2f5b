using Microsoft.Data.Sqlite;
using BelveVan.Core.Detection;
using BelveVan.Core.Forensics;
using BelveVan.Core.Scanning;
using BelveVan.Shared;

namespace BelveVan.Core.Modules;

/// <summary>
/// Websites visited and files downloaded in Chrome, Edge, Brave, Opera, Opera GX and Firefox,
/// compared on this PC with known cheat websites and file names. A browser keeps its history
/// database open while it runs, so each one is copied to a temp folder, read from the copy and
/// the copy deleted.
/// </summary>
public sealed class BrowserHistoryModule : IScanModule
{
    /// <summary>Most addresses listed in one finding.</summary>
    private const int MaxUrls = 10;

    /// <summary>
    /// Chromium counts microseconds from 1601, as FILETIME does; Firefox counts them from 1970,
    /// which is this many FILETIME ticks.
    /// </summary>
    private const long UnixEpochFileTime = 116_444_736_000_000_000;

    public string Name => "BrowserHistory";
    public string Description => "Checking browser history and downloads for cheat websites and files";
    public bool RequiresElevation => false;

    /// <summary>The lower-case host of an http(s) URL, or null when the text is not one.</summary>
    public static string? Host(string text)
        => Uri.TryCreate(text.Trim(), UriKind.Absolute, out var uri)
           && (uri.Scheme == Uri.UriSchemeHttp || uri.Scheme == Uri.UriSchemeHttps)
           && uri.Host.Length > 0
            ? uri.Host.ToLowerInvariant()
            : null;

    /// <summary>The URL without its query and fragment, which can carry tokens and personal data.</summary>
    public static string StripQuery(string url)
    {
        var end = url.IndexOfAny(['?', '#']);
        return end < 0 ? url : url[..end];
    }

    public Task RunAsync(ScanContext context, ModuleRun run, CancellationToken ct)
    {
        var local = Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData);
        var roaming = Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData);
        var databases = new List<(string Browser, string File, bool Firefox)>();
        foreach (var (browser, folder) in new[]
                 {
                     ("Chrome", Path.Combine(local, "Google", "Chrome", "User Data")),
                     ("Edge", Path.Combine(local, "Microsoft", "Edge", "User Data")),
                     ("Brave", Path.Combine(local, "BraveSoftware", "Brave-Browser", "User Data")),
                     ("Opera", Path.Combine(roaming, "Opera Software", "Opera Stable")),
                     ("Opera GX", Path.Combine(roaming, "Opera Software", "Opera GX Stable")),
                 })
            databases.AddRange(Profiles(folder, "History").Select(f => (browser, f, false)));
        databases.AddRange(Profiles(Path.Combine(roaming, "Mozilla", "Firefox", "Profiles"), "places.sqlite")
            .Select(f => ("Firefox", f, true)));
        if (databases.Count == 0)
        {
            run.Note("No browser history found.");
            return Task.CompletedTask;
        }

        // One entry per browser and indicator, however many profiles and pages matched.
        var visits = new Dictionary<(string Browser, string Indicator), Visits>();
        var work = Path.Combine(Path.GetTempPath(), "belvevan-history-" + Guid.NewGuid().ToString("N")[..12]);
        Directory.CreateDirectory(work);
        try
        {
            for (var i = 0; i < databases.Count; i++)
            {
                ct.ThrowIfCancellationRequested();
                var (browser, file, firefox) = databases[i];
                var profile = Path.GetFileName(Path.GetDirectoryName(file));
                var copy = Path.Combine(work, i + ".sqlite");
                try
                {
                    ForensicUtil.CopyShared(file, copy);
                    // The newest pages are often still in the write-ahead log.
                    if (File.Exists(file + "-wal"))
                        ForensicUtil.CopyShared(file + "-wal", copy + "-wal");
                    Read(context, run, copy, browser, firefox, visits);
                }
                catch (Exception e) when (e is IOException or UnauthorizedAccessException)
                {
                    run.Partial($"{browser} ({profile}): the history could not be copied ({e.Message}).");
                }
                catch (SqliteException e)
                {
                    run.Partial($"{browser} ({profile}): the history could not be read ({e.Message}).");
                }
            }
        }
        finally { ForensicUtil.DeleteTemp(work); }

        foreach (var ((browser, _), hit) in visits)
        {
            var indicator = hit.Match.Indicator;
            run.Report(new Finding
            {
                Category = FindingCategory.HistoricalActivity,
                Severity = TextUtil.MinSeverity(indicator.Severity, Severity.Medium),
                Kind = EvidenceKind.Presence,
                Confidence = indicator.Confidence,
                Title = $"Visited the {indicator.Name} website in {browser}",
                Reason = $"The {browser} history has {hit.Pages} page(s) on {hit.Host} visited since " +
                         $"{context.CutoffUtc:yyyy-MM-dd}. {hit.Match.Describe()} Visiting a website is not running " +
                         "a cheat, but shows the player was looking at it on this PC.",
                Timestamp = hit.Newest,
                IndicatorId = indicator.Id,
                Subject = hit.Host,
                Metadata = new Dictionary<string, string>
                {
                    ["source"] = $"Browser history ({browser})",
                    ["matchedOn"] = hit.Match.MatchedOn,
                    ["indicatorType"] = indicator.Type,
                    ["urls"] = string.Join("\n", hit.Urls),
                },
            });
        }
        return Task.CompletedTask;
    }

    /// <summary>The database file in the folder itself and in each profile folder under it.</summary>
    private static List<string> Profiles(string root, string file)
    {
        if (!Directory.Exists(root)) return [];
        try
        {
            return Directory.EnumerateDirectories(root).Prepend(root)
                .Select(d => Path.Combine(d, file)).Where(File.Exists).ToList();
        }
        catch (Exception e) when (e is IOException or UnauthorizedAccessException) { return []; }
    }

    private static void Read(ScanContext context, ModuleRun run, string copy, string browser, bool firefox,
        Dictionary<(string, string), Visits> visits)
    {
        // No pooling: a pooled connection keeps the copy open, and then it cannot be deleted.
        using var connection = new SqliteConnection(new SqliteConnectionStringBuilder
        {
            DataSource = copy, Mode = SqliteOpenMode.ReadOnly, Pooling = false,
        }.ToString());
        connection.Open();
        var epoch = firefox ? UnixEpochFileTime : 0;
        var cutoff = (context.CutoffUtc.ToFileTime() - epoch) / 10;

        using (var command = connection.CreateCommand())
        {
            // Newest first, so the first page matched for an indicator carries its newest visit.
            command.CommandText = firefox
                ? "SELECT url, last_visit_date FROM moz_places WHERE last_visit_date >= $cutoff ORDER BY last_visit_date DESC"
                : "SELECT url, last_visit_time FROM urls WHERE last_visit_time >= $cutoff ORDER BY last_visit_time DESC";
            command.Parameters.AddWithValue("$cutoff", cutoff);
            using var reader = command.ExecuteReader();
            while (reader.Read())
            {
                run.Examined();
                var url = reader.IsDBNull(0) ? "" : reader.GetString(0);
                var host = Host(url);
                if (host is null || context.Database.MatchDomain(host) is not { } match) continue;
                var time = TimeUtil.FromFileTime(reader.GetInt64(1) * 10 + epoch);
                if (!visits.TryGetValue((browser, match.Indicator.Id), out var hit))
                    visits[(browser, match.Indicator.Id)] = hit = new Visits(match, host, time);
                else if (time > hit.Newest)
                    (hit.Match, hit.Host, hit.Newest) = (match, host, time);
                hit.Pages++;
                var shown = StripQuery(url);
                if (hit.Urls.Count < MaxUrls && !hit.Urls.Contains(shown))
                    hit.Urls.Add(shown);
            }
        }

        // Firefox keeps its downloads as page annotations; only Chromium has a downloads table.
        if (firefox) return;
        using (var command = connection.CreateCommand())
        {
            // The last URL of a download's redirect chain is where the file came from.
            command.CommandText =
                "SELECT d.target_path, d.start_time, (SELECT c.url FROM downloads_url_chains c " +
                "WHERE c.id = d.id ORDER BY c.chain_index DESC LIMIT 1) FROM downloads d WHERE d.start_time >= $cutoff";
            command.Parameters.AddWithValue("$cutoff", cutoff);
            using var reader = command.ExecuteReader();
            while (reader.Read())
            {
                run.Examined();
                if (reader.IsDBNull(0)) continue;
                context.MatchArtifact(run, reader.GetString(0), $"Browser download ({browser})", EvidenceKind.Presence,
                    TimeUtil.FromFileTime(reader.GetInt64(1) * 10),
                    new Dictionary<string, string> { ["url"] = reader.IsDBNull(2) ? "" : StripQuery(reader.GetString(2)) });
            }
        }
    }

    /// <summary>The pages of one browser that matched one indicator.</summary>
    private sealed class Visits(IndicatorMatch match, string host, DateTimeOffset? newest)
    {
        public IndicatorMatch Match = match;
        public string Host = host;
        public DateTimeOffset? Newest = newest;
        public int Pages;
        public readonly List<string> Urls = [];
    }
}
