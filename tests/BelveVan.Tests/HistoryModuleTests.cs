/*
 * Runs one module at a time through TestHome.RunModule against small definitions listing the
 * cheatx files and the cheatx.example domain. Before each run, the test writes artifacts where
 * that module looks under the redirected folders: jump lists under Recent, a Chrome History SQLite
 * database, a PSReadLine history file and a CitizenFX log. Run fails the test if the module marks
 * its run partial, and puts the run notes in the failure message. Each test then checks the
 * findings, their metadata and the counts of examined items. The browser test also checks that the
 * temporary copy of the database is removed.
 */
using System.Text;
using Microsoft.Data.Sqlite;
using BelveVan.Core.Detection;
using BelveVan.Core.Modules;
using BelveVan.Core.Scanning;
using BelveVan.Shared;
using Xunit;
using static BelveVan.Tests.TestHome;

namespace BelveVan.Tests;

/// <summary>
/// The jump list, browser history, PowerShell history and FiveM log modules, each run the way
/// ScanEngine runs it on files written where it looks. ApplicationData (XDG_CONFIG_HOME),
/// LocalApplicationData (XDG_DATA_HOME), HOME and the temp folder (TMPDIR) point into a test folder.
/// </summary>
[Collection("Environment")]
public sealed class HistoryModuleTests : IDisposable
{
    /// <summary>
    /// RunModule adds the outer braces, so this holds only the members of the definitions object.
    /// </summary>
    const string Definitions = """
        "version": "test", "indicators": [{"id": "cheatx", "name": "CheatX",
          "fileNames": ["cheatx.exe", "cheatx.dll"], "domains": ["cheatx.example"]}]
        """;

    readonly TestHome _home = new();

    public void Dispose() => _home.Dispose();

    /// <summary>
    /// Read at each use because TestHome sets the variable in its constructor, so it always points
    /// into the current test's folder.
    /// </summary>
    static string Config => Environment.GetEnvironmentVariable("XDG_CONFIG_HOME")!;

    static async Task<(ScanContext Context, ModuleRun Run)> Run(IScanModule module, Action<ScanContext>? setup = null)
    {
        var (context, run) = await RunModule(module, Definitions, setup: setup);
        Assert.False(run.IsPartial, string.Join(" | ", run.Notes));
        return (context, run);
    }

    [Fact]
    public async Task JumpLists_LinksToListedFiles_AreReported()
    {
        var recent = Dir(Config, "Microsoft", "Windows", "Recent");
        ArtifactBuilders.AutomaticJumpList(@"C:\Tools\cheatx.exe");
        // Two shell links follow 24 zero bytes. Only the cheatx.dll link names a listed file.
        File.WriteAllBytes(Path.Combine(Dir(recent, "CustomDestinations"), "9b9cdc69c1c24e2b.customDestinations-ms"),
            [.. new byte[24], .. ArtifactBuilders.ShellLink(@"C:\Windows\notepad.exe"), .. ArtifactBuilders.ShellLink(@"D:\cheatx.dll")]);

        var (context, run) = await Run(new JumpListModule());

        Assert.Equal(2, run.ItemsExamined);
        var found = context.Findings.OrderBy(f => f.ArtifactPath).ToList();
        Assert.Equal([@"C:\Tools\cheatx.exe", @"D:\cheatx.dll"], found.Select(f => f.ArtifactPath));
        Assert.All(found, f => Assert.Equal(("cheatx", "Jump list", "JumpLists"), (f.IndicatorId, f.Metadata["source"], f.Module)));
        // The name of the jump-list file that held the link is recorded in the finding's metadata.
        Assert.Equal("5f7b5f1e01b83767.automaticDestinations-ms", found[0].Metadata["jumpList"]);
    }

    [Fact]
    public async Task BrowserHistory_VisitAndDownload_AreReported_AndTheCopyIsDeleted()
    {
        // Chrome keeps times in microseconds since 1601, which is a FILETIME (100 ns units)
        // divided by 10.
        var recent = DateTimeOffset.UtcNow.AddDays(-1).ToFileTime() / 10;
        // With pooling off, disposing the connection releases the database file before the module
        // runs.
        using (var db = new SqliteConnection($"Data Source={Path.Combine(Dir(Environment.GetEnvironmentVariable("XDG_DATA_HOME")!, "Google", "Chrome", "User Data", "Default"), "History")};Pooling=False"))
        {
            db.Open();
            using var command = db.CreateCommand();
            command.CommandText = """
                CREATE TABLE urls(id INTEGER PRIMARY KEY, url LONGVARCHAR, last_visit_time INTEGER);
                CREATE TABLE downloads(id INTEGER PRIMARY KEY, target_path LONGVARCHAR, start_time INTEGER);
                CREATE TABLE downloads_url_chains(id INTEGER, chain_index INTEGER, url LONGVARCHAR);
                INSERT INTO urls VALUES (1, 'https://www.cheatx.example/buy?ref=friend', $recent),
                    (2, 'https://cheatx.example/old', $old), (3, 'https://example.org/', $recent);
                INSERT INTO downloads VALUES (1, 'C:\Users\p\Downloads\cheatx.exe', $recent);
                INSERT INTO downloads_url_chains VALUES (1, 0, 'https://cheatx.example/get'), (1, 1, 'https://cdn.cheatx.example/cheatx.exe?sig=2');
                """;
            command.Parameters.AddWithValue("$recent", recent);
            // The 60-day-old visit falls before the module's cutoff, so it is neither examined nor
            // reported.
            command.Parameters.AddWithValue("$old", DateTimeOffset.UtcNow.AddDays(-60).ToFileTime() / 10);
            command.ExecuteNonQuery();
        }

        var (context, run) = await Run(new BrowserHistoryModule());

        Assert.Equal(3, run.ItemsExamined); // two pages since the cutoff and the download
        // Only the recent cheatx.example visit is reported. Its subject is the host, and its URL
        // has the query removed.
        var visit = Assert.Single(context.Findings, f => f.Category == FindingCategory.HistoricalActivity);
        Assert.Equal(("cheatx", "www.cheatx.example", Severity.Medium, "Browser history (Chrome)", "https://www.cheatx.example/buy"),
            (visit.IndicatorId, visit.Subject, visit.Severity, visit.Metadata["source"], visit.Metadata["urls"]));
        // Multiplying by 10 turns the stored microseconds back into a FILETIME.
        Assert.Equal(DateTimeOffset.FromFileTime(recent * 10), visit.Timestamp);
        var download = Assert.Single(context.Findings, f => f.Category == FindingCategory.KnownCheatArtifact);
        // The reported download URL is the last entry of the URL chain, with its query stripped.
        Assert.Equal((@"C:\Users\p\Downloads\cheatx.exe", "Browser download (Chrome)", "https://cdn.cheatx.example/cheatx.exe"),
            (download.ArtifactPath, download.Metadata["source"], download.Metadata["url"]));
        // No belvevan-history-* folder may remain in the redirected temp folder after the run.
        Assert.Empty(Directory.EnumerateDirectories(Path.GetTempPath(), "belvevan-history-*"));
    }

    [Fact]
    public async Task PowerShellHistory_ListedToolAndCleaningCommands_AreReported()
    {
        // Remove-Item is continued onto the next line with a backtick, so the file holds five
        // lines but four commands.
        File.WriteAllText(Path.Combine(Dir(Config, "Microsoft", "Windows", "PowerShell", "PSReadLine"), "ConsoleHost_history.txt"),
            "wevtutil cl System\n& \"C:\\Tools\\cheatx.exe\" --inject\nRemove-Item `\n  C:\\Windows\\Prefetch\\* -Force\nwevtutil cl Security\n");

        var (context, run) = await Run(new PowerShellHistoryModule());

        Assert.Equal(4, run.ItemsExamined); // the two-line command is one
        Assert.Equal(3, context.Findings.Count);
        var tool = Assert.Single(context.Findings, f => f.IndicatorId == "cheatx");
        // Positions count back from the newest command: wevtutil cl Security is 1, Remove-Item is
        // 2 and the cheatx command is 3 of 4.
        Assert.Equal((EvidenceKind.Execution, "PowerShell history", "3 of 4 (1 = most recent)"),
            (tool.Kind, tool.Metadata["source"], tool.Metadata["position"]));
        var cleaning = context.Findings.Where(f => f.Category == FindingCategory.AntiForensics).ToDictionary(f => f.Subject!, f => f.Metadata["commands"]);
        Assert.Equal("wevtutil cl System\nwevtutil cl Security", cleaning["pshistory:eventlog"]);
        // Joining the continuation turns the backtick and newline into one space, between the
        // space before it and the two spaces of indent, which gives four spaces.
        Assert.Equal(@"Remove-Item    C:\Windows\Prefetch\* -Force", cleaning["pshistory:prefetch"]);
    }

    [Fact]
    public async Task CitizenFxLogs_AccountsModulesAndKicks_AreCollected()
    {
        var fiveM = Dir(_home.Root, "FiveM");
        var started = DateTime.Now.AddHours(-1);
        // The log name carries the start time to the second. The bracketed numbers are
        // milliseconds since that start.
        File.WriteAllText(Path.Combine(Dir(fiveM, "FiveM.app", "logs"), $"CitizenFX_log_{started:yyyy-MM-dd'T'HHmmss}.log"), """
            [      4012] [b3258_GTAProcess]             MainThrd/ Connecting with steam:11000010a1b2c3d, discord:123456789012345678
            [      9120] [b3258_GTAProcess]             MainThrd/ Loaded C:\Users\p\Desktop\cheatx.dll into the game
            [     60000] [b3258_GTAProcess]             MainThrd/ ^1Disconnected by server: ^7Banned: cheating (anticheat)
            [     61000] [b3258_GTAProcess]             MainThrd/ Identifiers: STEAM:11000010A1B2C3D
            """);

        // The setup callback sets FiveMPath on the context before the module runs.
        var (context, _) = await Run(new CitizenFxLogModule(), c => c.Game.FiveMPath = fiveM);

        // Identifiers are lowercased and kept in order of first appearance. The later upper-case
        // STEAM line is the same account and adds nothing.
        Assert.Equal([("Steam", "steam:11000010a1b2c3d"), ("Discord", "discord:123456789012345678")],
            context.System.Accounts.Select(a => (a.Platform, a.Identifier!)));
        Assert.All(context.System.Accounts, a => Assert.Equal("CitizenFX log", a.Source));
        var dll = Assert.Single(context.Findings, f => f.IndicatorId == "cheatx");
        Assert.Equal((@"C:\Users\p\Desktop\cheatx.dll", EvidenceKind.Execution), (dll.ArtifactPath, dll.Kind));
        var modules = Assert.Single(context.Findings, f => f.Subject == "citizenfx:modules");
        // The modules summary lists the paths of loaded modules, and the cheatx.dll path ends it.
        Assert.EndsWith(@"  C:\Users\p\Desktop\cheatx.dll", modules.Metadata["modules"]);
        var kicks = Assert.Single(context.Findings, f => f.Subject == "citizenfx:kicks");
        Assert.Equal(Severity.Low, kicks.Severity);
        // The kick time is the start time cut to whole seconds, since the file name has none
        // smaller, plus the 60000 ms offset.
        Assert.Equal(new DateTimeOffset(started.AddTicks(-(started.Ticks % TimeSpan.TicksPerSecond))).AddSeconds(60), kicks.Timestamp);
        // The ^1 and ^7 colour codes are removed from the kick text.
        Assert.EndsWith("  Disconnected by server: Banned: cheating (anticheat)", kicks.Metadata["kicks"]);
    }

    [Fact]
    public void Host_And_StripQuery()
    {
        // Host lowercases the host name and returns null for text with no scheme. StripQuery drops
        // both the query and the fragment, and returns text without them unchanged.
        Assert.Equal("www.cheatx.example", BrowserHistoryModule.Host("HTTPS://WWW.CheatX.example/buy"));
        Assert.Null(BrowserHistoryModule.Host("cheatx"));
        Assert.Equal("cheatx", BrowserHistoryModule.StripQuery("cheatx"));
        Assert.Equal("https://cheatx.example/buy", BrowserHistoryModule.StripQuery("https://cheatx.example/buy?ref=1#top"));
    }
}
