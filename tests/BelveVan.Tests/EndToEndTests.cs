/*
 * Runs ScanEngine end to end with HOME, the XDG folders and TMPDIR pointed into a TestHome folder.
 * The tests check findings, module statuses, correlation of duplicate sightings, path redaction
 * and the HTML report. Scan writes a uniquely named program and definitions that list it, then
 * sizes MaxFiles so the folder walk still reaches the extra root. The client test starts
 * BelveVan.StubServer.dll as a dotnet process on a free loopback port and follows its log output.
 * It then authorizes by link code, sends a state, scans with the session and uploads the report.
 * All of this changes process-wide environment variables, so the class sits in the Environment
 * collection, which runs without parallelism.
 */
using System.Diagnostics;
using System.Net;
using System.Net.Sockets;
using System.Text;
using BelveVan.Core.Modules;
using BelveVan.Core.Reporting;
using BelveVan.Core.Scanning;
using BelveVan.Shared;
using Xunit;
using static BelveVan.Tests.TestHome;

namespace BelveVan.Tests;

/// <summary>
/// Whole scans as an app runs them: ScanEngine on this machine with the user folders in a test
/// folder, and BelveVanApiClient against the stand-in server, started as a process.
/// </summary>
[Collection("Environment")]
public sealed class EndToEndTests : IDisposable
{
    /// <summary>
    /// xUnit creates a new instance for each test, so every test gets its own folder, and Dispose
    /// restores the variables afterwards.
    /// </summary>
    readonly TestHome _home = new();

    public void Dispose() => _home.Dispose();

    /// <summary>
    /// Quick-scan options with definitions listing one program, placed under an extra root. Its
    /// name is new on each run, so no other copy on the drives matches.
    /// </summary>
    (ScanOptions Options, string Program) Scan()
    {
        var program = Path.Combine(Dir(_home.Root, "scan", "tools"), $"cheat-{Guid.NewGuid():N}.exe");
        // The bytes start with "MZ", but the definitions match on the file name alone.
        File.WriteAllBytes(program, Encoding.ASCII.GetBytes("MZ not really a cheat"));
        var definitions = Path.Combine(_home.Root, "definitions.json");
        File.WriteAllText(definitions, $$"""
            {"version": "e2e", "indicators": [{"id": "cheatx", "name": "CheatX", "confidence": 70, "fileNames": ["{{Path.GetFileName(program)}}"]}]}
            """);
        var options = ScanOptions.ForScanType("quick");
        options.DefinitionsPath = definitions;
        options.ExtraRoots.Add(Path.Combine(_home.Root, "scan"));
        // The user-folder walk counts every file toward MaxFiles and reaches the extra roots last,
        // after CommonApplicationData (/usr/share here, two folders deep), so the limit leaves room past it.
        options.MaxFiles = 100 + Directory.EnumerateFiles(Environment.GetFolderPath(Environment.SpecialFolder.CommonApplicationData),
            "*", new EnumerationOptions { RecurseSubdirectories = true, MaxRecursionDepth = 2, IgnoreInaccessible = true }).Count();
        // The program path is returned so tests can compare it with the reported artifact path.
        return (options, program);
    }

    [Fact]
    public async Task FullScan_ReportsTheListedProgram_AndRecordsModulesThatCannotWorkHere()
    {
        var (options, program) = Scan();
        var engine = new ScanEngine();

        // The default engine runs all of its modules on this machine, including those that cannot
        // work here.
        var report = await engine.RunAsync(options);

        var finding = Assert.Single(report.Findings);
        // A confidence of 70 from the definitions must come out as Severity.High.
        Assert.Equal((program, "cheatx", "FileSystem", Severity.High, 70),
            (finding.ArtifactPath, finding.IndicatorId, finding.Module, finding.Severity, finding.Confidence));
        // This single High finding at confidence 70 yields a risk score of 24 and a LowRisk
        // verdict, and its title is the only headline.
        Assert.Equal((24, RiskVerdict.LowRisk, finding.Title), (report.Summary.RiskScore, report.Summary.Verdict, Assert.Single(report.Summary.Headlines)));
        // Every module is recorded: the registry, WMI, event log and Win32 ones fail, those that need elevation are skipped.
        Assert.Equal(engine.Modules.Select(m => m.Name), report.Modules.Select(m => m.Module));
        // ToDictionary also proves that module names are unique, since a duplicate key would
        // throw.
        var status = report.Modules.ToDictionary(m => m.Module, m => m.Status);
        Assert.Equal((ModuleStatus.Completed, ModuleStatus.Failed, ModuleStatus.Failed, ModuleStatus.Failed, ModuleStatus.Failed, ModuleStatus.Skipped),
            (status["FileSystem"], status["SystemConfig"], status["HardwareIds"], status["EventLogs"], status["Processes"], status["Prefetch"]));
        // With modules failed or skipped, the integrity section reports the scan as not completed.
        Assert.False(report.Integrity.Completed);

        var html = ReportWriter.ToHtml(report);
        // The finding title appears as a heading and the program path appears verbatim in a code
        // element.
        Assert.Contains($"<h3>{finding.Title}</h3>", html);
        Assert.Contains($"<code>{program}</code>", html);
    }

    [Fact]
    public async Task ScanWithoutDefinitionsPath_ReportsTheBundledDefinitionsAsSigned()
    {
        // An engine with no modules still loads definitions. With no DefinitionsPath it falls back
        // to the bundled set.
        var report = await new ScanEngine([]).RunAsync(ScanOptions.ForScanType("quick"));

        Assert.True(report.Integrity.DefinitionsSignatureValid);
        Assert.DoesNotContain(report.Integrity.Warnings, w => w.Contains("not signed"));
    }

    [Fact]
    public async Task ProgramOnDiskAndInAJumpList_IsOneCorrelation_NamingBothSources()
    {
        var (options, program) = Scan();
        // Records the same program path in a jump list, so two modules see it.
        ArtifactBuilders.AutomaticJumpList(program);

        var report = await new ScanEngine([new FileSystemModule(), new JumpListModule()]).RunAsync(options);

        // Each module reports its own KnownCheatArtifact finding. Sorting with Order() keeps the
        // asserts independent of module order.
        var seen = report.Findings.Where(f => f.Category == FindingCategory.KnownCheatArtifact).ToList();
        Assert.Equal(["FileSystem", "JumpLists"], seen.Select(f => f.Module).Order());
        // The engine adds exactly one Correlation finding for that path and indicator. It lists
        // both source names and refers back to the IDs of both findings.
        var correlation = Assert.Single(report.Findings, f => f.Category == FindingCategory.Correlation);
        Assert.Equal((program, "cheatx"), (correlation.ArtifactPath, correlation.IndicatorId));
        Assert.Equal(["file system", "jump list"], correlation.Metadata["sources"].Split(", ").Order());
        Assert.Equal(seen.Select(f => f.Id).Order(), correlation.RelatedFindingIds.Order());
    }

    [Fact]
    public async Task ProfilePaths_AreRedacted_InTheReport()
    {
        var (options, program) = Scan();
        // The path is built under C:\Users with the current profile folder's name, so redaction
        // can recognise it. The file need not exist, since only the jump-list module runs.
        var user = Path.GetFileName(Environment.GetFolderPath(Environment.SpecialFolder.UserProfile));
        var seen = $@"C:\Users\{user}\Downloads\{Path.GetFileName(program)}";
        ArtifactBuilders.AutomaticJumpList(seen);

        var report = await new ScanEngine([new JumpListModule()]).RunAsync(options);

        var finding = Assert.Single(report.Findings, f => f.IndicatorId == "cheatx");
        // The profile part becomes %USERPROFILE%, the raw path must not survive in the reason
        // text, and the user name is masked as well.
        Assert.Equal($@"%USERPROFILE%\Downloads\{Path.GetFileName(program)}", finding.ArtifactPath);
        Assert.DoesNotContain(seen, finding.Reason);
        Assert.Equal((true, "%USERNAME%"), (report.Integrity.PathsRedacted, report.System.UserName));
    }

    [Fact]
    public async Task Client_AuthorizesByLink_SendsState_AndUploadsASignedReport_ToTheStandInServer()
    {
        var definitions = Path.Combine(_home.Root, "definitions.json");
        File.WriteAllText(definitions, """{"version": "served", "indicators": []}""");
        var reports = Path.Combine(_home.Root, "reports");
        // Binding to port 0 lets the operating system choose a free port. The listener is stopped
        // right away so the server can bind to that URL.
        var listener = new TcpListener(IPAddress.Loopback, 0);
        listener.Start();
        var url = $"http://127.0.0.1:{((IPEndPoint)listener.LocalEndpoint).Port}";
        listener.Stop();

        // Built before the tests by the project reference; same configuration and framework as this assembly.
        var server = Path.Combine(AppContext.BaseDirectory.Replace(Path.Combine("tests", "BelveVan.Tests"),
            Path.Combine("stubs", "BelveVan.StubServer")), "BelveVan.StubServer.dll");
        var start = new ProcessStartInfo("dotnet") { RedirectStandardOutput = true, RedirectStandardError = true };
        // The link code is passed in upper case while the link below uses lower case, so the code
        // is accepted whatever its case.
        foreach (var arg in new[] { server, "--urls", url, "--link-code", "AB12CD34EF", "--reports", reports, "--definitions", definitions })
            start.ArgumentList.Add(arg);
        var log = new StringBuilder();
        using var process = Process.Start(start)!;
        // Output lines arrive on background threads, so every access to the shared log, here and
        // in Until, takes a lock.
        process.OutputDataReceived += (_, e) => { lock (log) log.AppendLine(e.Data); };
        process.ErrorDataReceived += (_, e) => { lock (log) log.AppendLine(e.Data); };
        process.BeginOutputReadLine();
        process.BeginErrorReadLine();
        try
        {
            // ASP.NET Core writes "Now listening on" once the server accepts requests. Calls made
            // before that would fail.
            await Until(process, log, "Now listening on");
            var link = url + "/s/ab12cd34ef";
            using var client = new BelveVanApiClient(BelveVanApiClient.ServerFromLink(link)!);

            // An unknown code must fail with 403, and the server's message becomes the exception
            // message.
            var denied = await Assert.ThrowsAsync<HttpRequestException>(() => client.AuthorizeByLinkAsync("ZZ99ZZ99ZZ", "pc", "hw"));
            Assert.Equal((HttpStatusCode.Forbidden, "Unknown or expired link code."), (denied.StatusCode, denied.Message));

            var session = await client.AuthorizeByLinkAsync(BelveVanApiClient.ExtractLinkCode(link)!, "pc", "hw");
            await client.SendStateAsync(session, "Running");
            // Waiting for this log line proves the state reached the server before the scan
            // begins.
            await Until(process, log, $"Scan {session.ScanId}: Running");
            var options = ScanOptions.ForScanType("quick");
            options.UseSession(session);
            // UseSession makes the scan use the definitions served for this session, as the
            // "served" version below shows. Passing the session's scan ID ties the report to the
            // upload.
            var report = await new ScanEngine([]).RunAsync(options, scanId: session.ScanId);
            // The served definitions, signed with the stand-in key, are verified by Core's embedded public key.
            Assert.Equal(("served", true), (report.Integrity.DefinitionsVersion, report.Integrity.DefinitionsSignatureValid));

            var answer = await client.UploadWithRetryAsync(session, report);

            Assert.Equal((session.ScanId, true, true), (answer.ScanId, answer.Accepted, answer.SignatureValid));
            // The stored file equals ReportWriter.ToJsonBytes byte for byte, so the upload carries
            // exactly that serialization.
            Assert.Equal(ReportWriter.ToJsonBytes(report), File.ReadAllBytes(Path.Combine(reports, session.ScanId + ".json")));
        }
        finally { process.Kill(); }
    }

    /// <summary>Waits up to 30 s for the server to write <paramref name="text"/>.</summary>
    static async Task Until(Process process, StringBuilder log, string text)
    {
        // Polls every 100 ms. waited counts delays rather than wall time, so the real wait can run
        // past 30 s. The assert fails at once if the process has exited, and its message includes
        // the whole log.
        for (var waited = 0; ; waited += 100)
        {
            lock (log)
                if (log.ToString().Contains(text)) return;
            Assert.False(process.HasExited || waited > 30_000, $"The stand-in server did not write \"{text}\":\n{log}");
            await Task.Delay(100);
        }
    }
}
