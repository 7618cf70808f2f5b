// A stand-in for the BelveVan scan server, written for local testing: it serves the api/client/*
// routes that BelveVanApiClient calls, keeps its sessions in memory and stores uploaded reports as
// files. Options: --urls URL --link-code CODE --reports DIR [--definitions FILE] [--signing-key FILE]
// [--server-name] [--player-name] [--scan-type] [--latest-version] [--minimum-version]
// [--download-url] [--download-sha256].
using System.Collections.Concurrent;
using System.Security.Cryptography;
using System.Text;
using System.Text.Json;
using BelveVan.Shared;

var builder = WebApplication.CreateBuilder(args);
builder.Logging.AddFilter("Microsoft.AspNetCore", LogLevel.Warning);
var config = builder.Configuration;
string Option(string name, string fallback) => config[name] is { Length: > 0 } v ? v : fallback;

// The client normalizes the code it sends the same way (trimmed, upper-case).
var linkCode = config["link-code"]?.Trim().ToUpperInvariant();
var reportsDir = config["reports"];
if (string.IsNullOrEmpty(linkCode) || string.IsNullOrEmpty(reportsDir))
{
    Console.Error.WriteLine("Usage: --urls http://127.0.0.1:PORT --link-code CODE --reports DIR [--definitions FILE] [--signing-key FILE]");
    return 2;
}
reportsDir = Path.GetFullPath(reportsDir);
Directory.CreateDirectory(reportsDir);

// Definitions are sent as text and signed over the exact file bytes; the client turns the text back
// into UTF-8 bytes, which gives the same bytes for any UTF-8 file.
string? definitions = null, definitionsSignature = null;
if (config["definitions"] is { Length: > 0 } definitionsPath)
{
    var bytes = File.ReadAllBytes(definitionsPath);
    using var key = ECDsa.Create();
    key.ImportFromPem(File.ReadAllText(config["signing-key"] ?? FindSigningKey(builder.Environment.ContentRootPath)));
    definitions = Encoding.UTF8.GetString(bytes);
    definitionsSignature = Convert.ToBase64String(key.SignData(bytes, HashAlgorithmName.SHA256));
}

var sessions = new ConcurrentDictionary<string, Session>();
var app = builder.Build();

app.MapPost("api/client/authorize", async (HttpRequest request) =>
{
    var req = await Read<AuthorizeScanRequest>(request);
    if (req is null) return Error(400, "The request body is not a valid authorize request.");
    if (req.LinkCode?.Trim().ToUpperInvariant() != linkCode) return Error(403, "Unknown or expired link code.");

    var session = new Session(Guid.NewGuid().ToString("N"), Convert.ToHexString(RandomNumberGenerator.GetBytes(32)),
        Convert.ToBase64String(RandomNumberGenerator.GetBytes(32)), Convert.ToHexString(RandomNumberGenerator.GetBytes(16)));
    sessions[session.ScanId] = session;
    app.Logger.LogInformation("Authorized scan {ScanId} for {Machine}", session.ScanId, req.MachineName);
    var serverName = Option("server-name", "Local test server");
    return Results.Json(new AuthorizeScanResponse(session.ScanId, session.Token, session.SessionKey,
        DateTimeOffset.UtcNow.AddHours(1), serverName, Option("player-name", "Player"), Option("scan-type", "Standard"),
        ["Read files and program traces related to FiveM and GTA V on this PC", $"Send the scan report to {serverName}"])
    {
        Nonce = session.Nonce,
        ServerTimeUtc = DateTimeOffset.UtcNow,
        Definitions = definitions,
        DefinitionsSignature = definitionsSignature,
    }, ReportJson.Options);
});

app.MapPost("api/client/scans/{id}/state", async (string id, HttpRequest request) =>
{
    if (Authorize(id, request, out var session) is { } denied) return denied;
    var req = await Read<ScanStateRequest>(request);
    if (req is null || !Enum.GetNames<ScanState>().Contains(req.State, StringComparer.OrdinalIgnoreCase))
        return Error(400, "Unknown scan state.");
    session.State = req.State;
    app.Logger.LogInformation("Scan {ScanId}: {State}", id, req.State);
    return Results.NoContent();
});

app.MapPost("api/client/scans/{id}/report", async (string id, HttpRequest request) =>
{
    if (Authorize(id, request, out var session) is { } denied) return denied;
    // The signature covers the exact bytes sent, so the body is read as bytes before any parsing.
    using var buffer = new MemoryStream();
    await request.Body.CopyToAsync(buffer);
    var body = buffer.ToArray();
    if (!ReportSignature.Verify(body, session.SessionKey, request.Headers[ApiHeaders.ReportSignature].ToString()))
        return Error(400, "The report signature is not valid.");

    ScanReport? report;
    try { report = JsonSerializer.Deserialize<ScanReport>(body, ReportJson.Options); }
    catch (JsonException) { report = null; }
    if (report is null) return Error(400, "The report is not valid JSON.");
    if (report.ScanId != session.ScanId) return Error(400, "The report belongs to another scan.");
    if (report.Integrity.Nonce != session.Nonce) return Error(400, "The report does not carry the nonce of this scan.");

    // A retried upload of the same scan replaces the stored file.
    await File.WriteAllBytesAsync(Path.Combine(reportsDir, session.ScanId + ".json"), body);
    app.Logger.LogInformation("Stored report of scan {ScanId} ({Bytes} bytes)", id, body.Length);
    return Results.Json(new UploadReportResponse(session.ScanId, true, true, "Report received."), ReportJson.Options);
});

app.MapGet("api/client/info", () => Results.Json(new ScannerInfoResponse(Option("latest-version", "1.0.0"),
    Option("download-url", "/download/BelveVan.exe"), Option("download-sha256", ""), Option("minimum-version", "1.0.0")),
    ReportJson.Options));

app.Run();
return 0;

// 404 for an unknown scan, 401 without a bearer token, 403 for another scan's token.
IResult? Authorize(string id, HttpRequest request, out Session session)
{
    if (!sessions.TryGetValue(id, out session!)) return Error(404, "Unknown scan.");
    var auth = request.Headers.Authorization.ToString();
    if (!auth.StartsWith("Bearer ", StringComparison.OrdinalIgnoreCase)) return Error(401, "A bearer token is required.");
    return auth["Bearer ".Length..].Trim() == session.Token ? null : Error(403, "The token does not belong to this scan.");
}

static IResult Error(int status, string message) => Results.Json(new ApiError(message), ReportJson.Options, statusCode: status);

static async Task<T?> Read<T>(HttpRequest request) where T : class
{
    try { return await JsonSerializer.DeserializeAsync<T>(request.Body, ReportJson.Options); }
    catch (JsonException) { return null; }
}

// stubs/definitions-signing-key.pem in the nearest folder holding it or BelveVan.sln, looking up from the
// content root, then from the program's own folder.
static string FindSigningKey(string contentRoot)
{
    foreach (var start in new[] { contentRoot, AppContext.BaseDirectory })
        for (var dir = new DirectoryInfo(start); dir is not null; dir = dir.Parent)
            if (File.Exists(Path.Combine(dir.FullName, "stubs", "definitions-signing-key.pem")) || File.Exists(Path.Combine(dir.FullName, "BelveVan.sln")))
                return Path.Combine(dir.FullName, "stubs", "definitions-signing-key.pem");
    throw new FileNotFoundException("stubs/definitions-signing-key.pem not found; pass --signing-key FILE.");
}

/// <summary>One authorized scan: its credentials and the last state the client sent.</summary>
sealed class Session(string scanId, string token, string sessionKey, string nonce)
{
    public string ScanId { get; } = scanId;
    public string Token { get; } = token;
    public string SessionKey { get; } = sessionKey;
    public string Nonce { get; } = nonce;
    public string? State { get; set; }
}
