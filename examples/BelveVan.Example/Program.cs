// What a scanner app does with the libraries: authorize by link (optional), scan, write the
// report, upload it. Usage:
//   dotnet run --project examples/BelveVan.Example -- [--type quick|standard|deep] [--root DIR]...
//       [--definitions FILE] [--out DIR] [--server URL --link TEXT]
using BelveVan.Core.Reporting;
using BelveVan.Core.Scanning;
using BelveVan.Shared;

string? Arg(string name) => args.SkipWhile(a => a != name).Skip(1).FirstOrDefault();

BelveVanApiClient? client = null;
AuthorizeScanResponse? session = null;
try
{
    var options = ScanOptions.ForScanType(Arg("--type"));
    options.ExtraRoots.AddRange(args.Zip(args.Skip(1)).Where(p => p.First == "--root").Select(p => p.Second));
    options.DefinitionsPath = Arg("--definitions");
    var outDir = Arg("--out") ?? "report";

    if (Arg("--link") is { } link)
    {
        var code = BelveVanApiClient.ExtractLinkCode(link) ?? link;
        client = new BelveVanApiClient(Arg("--server") ?? BelveVanApiClient.ServerFromLink(link)
            ?? throw new ArgumentException("--server URL is needed with a link code."));
        session = await client.AuthorizeByLinkAsync(code, Environment.MachineName, "example");
        options.UseSession(session);
        // The server's scan type wins over --type, which is for offline runs.
        options.ApplyScanType(session.ScanType);
        await client.SendStateAsync(session, "Running");
        Console.WriteLine($"Authorized scan {session.ScanId} for {session.ServerName}");
    }

    var report = await new ScanEngine().RunAsync(options, new ConsoleProgress(), session?.ScanId);

    Directory.CreateDirectory(outDir);
    ReportWriter.WriteJson(report, Path.Combine(outDir, "report.json"));
    ReportWriter.WriteHtml(report, Path.Combine(outDir, "report.html"));
    Console.WriteLine($"Verdict: {RiskVerdictText.Label(report.Summary.Verdict)}, score {report.Summary.RiskScore}");
    foreach (var headline in report.Summary.Headlines) Console.WriteLine("  - " + headline);

    if (client is not null && session is not null)
    {
        var answer = await client.UploadWithRetryAsync(session, report, n => Console.WriteLine($"Retrying upload {n}/2…"));
        await client.SendStateAsync(session, "Completed");
        Console.WriteLine($"Server: accepted={answer.Accepted}, signatureValid={answer.SignatureValid}, {answer.Message}");
        client.Dispose();
    }
}
catch (Exception ex)
{
    // Any failure is one line, not a stack trace; an authorized scan is marked failed on the server.
    if (client is not null && session is not null) await client.SendStateAsync(session, nameof(ScanState.Error));
    Console.Error.WriteLine("Error: " + ex.Message);
    return 1;
}
return 0;

/// <summary>
/// Prints each step when the engine reports it (Progress&lt;T&gt; would print from the thread pool, out
/// of order), with how far the scan is through.
/// </summary>
sealed class ConsoleProgress : IProgress<ScanProgress>
{
    public void Report(ScanProgress p) => Console.WriteLine($"[{p.Fraction,4:P0}] {p.Module}: {p.Description}");
}
