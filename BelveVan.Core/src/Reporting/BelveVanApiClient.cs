using System.Net;
using System.Net.Http.Headers;
using System.Net.Http.Json;
using System.Text.Json;
using System.Text.RegularExpressions;
using BelveVan.Core.Forensics;
using BelveVan.Core.Scanning;
using BelveVan.Shared;

namespace BelveVan.Core.Reporting;

/// <summary>HTTPS client for the BelveVan scan server (api/client/* endpoints).</summary>
public sealed class BelveVanApiClient : IDisposable
{
    private readonly HttpClient _http;

    public BelveVanApiClient(string baseUrl)
    {
        // Appending a slash keeps the last path segment when relative "api/client/..." paths are
        // resolved; without it, a base such as ".../v1" would lose "v1".
        var baseUri = new Uri(baseUrl.TrimEnd('/') + "/");
        // Plain HTTP is refused except for loopback addresses, so a local test server still works.
        if (baseUri.Scheme != Uri.UriSchemeHttps && !baseUri.IsLoopback)
            throw new ArgumentException("The BelveVan server must use HTTPS.", nameof(baseUrl));
        // HttpClient's own timeout surfaces as TaskCanceledException, which IsTransient treats as
        // retryable while the caller's token is live.
        _http = new HttpClient { BaseAddress = baseUri, Timeout = TimeSpan.FromMinutes(2) };
        _http.DefaultRequestHeaders.UserAgent.ParseAdd("BelveVan/" + ScanEngine.ScannerVersion);
        _http.DefaultRequestHeaders.Add(ApiHeaders.ScannerVersion, ScanEngine.ScannerVersion);
    }

    private static string? OwnSha256()
    {
        var p = Environment.ProcessPath;
        return p is null ? null : FileHasher.Sha256(p);
    }

    /// <summary>Grant a staff-issued link code. The session key never leaves this process.</summary>
    public async Task<AuthorizeScanResponse> AuthorizeByLinkAsync(string linkCode, string machineName,
        string hardwareId, CancellationToken ct = default)
    {
        // The first positional argument is left empty because the link code identifies the
        // request.
        var req = new AuthorizeScanRequest("", ScanEngine.ScannerVersion, machineName, hardwareId)
        {
            LinkCode = linkCode.Trim().ToUpperInvariant(),
            ScannerSha256 = OwnSha256(),
            ServerHashMatch = true,
        };
        using var response = await _http.PostAsJsonAsync("api/client/authorize", req, ReportJson.Options, ct).ConfigureAwait(false);
        await EnsureSuccess(response, ct).ConfigureAwait(false);
        var session = await response.Content.ReadFromJsonAsync<AuthorizeScanResponse>(ReportJson.Options,
            ct).ConfigureAwait(false);
        // Positive when the server clock is ahead: with server 12:00:10 and local 12:00:00 the
        // skew is 10.
        ClockSkewSeconds = ScanOptions.ClockSkew(session.ServerTimeUtc, DateTimeOffset.UtcNow);
        return session;
    }

    /// <summary>Offset between this machine's clock and the server's (server − local), from the last
    /// authorization.</summary>
    public int? ClockSkewSeconds { get; private set; }

    /// <summary>Finds a link code in pasted text; returns the normalized (upper-case) code.</summary>
    public static string? ExtractLinkCode(string? text)
    {
        if (string.IsNullOrWhiteSpace(text)) return null;
        // Only the code after a "BelveVan" prefix with '-', '_' or space, or after "/s/", is taken:
        // "belvevan-ab12cd34ef" gives "AB12CD34EF". Fewer than 10 characters does not match.
        var m = Regex.Match(text, @"(?:BelveVan[-_ ]|/s/)([A-Za-z0-9]{10,32})", RegexOptions.IgnoreCase);
        return m.Success ? m.Groups[1].Value.ToUpperInvariant() : null;
    }

    /// <summary>The server origin (scheme://host[:port]) of a staff-issued link, or null when the text is
    /// only a code; lets the client authorize against the link's server without retyping it.</summary>
    public static string? ServerFromLink(string? text)
    {
        // Plain codes are not absolute URIs and yield null; a link returns only scheme, host and
        // port, with path and query dropped.
        if (string.IsNullOrWhiteSpace(text) || !Uri.TryCreate(text.Trim(), UriKind.Absolute, out var u)) return null;
        return u.GetLeftPart(UriPartial.Authority);
    }

    /// <summary>Best-effort: network failures and cancellation are ignored.</summary>
    public async Task SendStateAsync(AuthorizeScanResponse session, string state, CancellationToken ct = default)
    {
        try
        {
            // The scan id is escaped so that a '/' or '?' in it cannot change the request path.
            using var request = new HttpRequestMessage(HttpMethod.Post, $"api/client/scans/{Uri.EscapeDataString(session.ScanId)}/state");
            request.Content = JsonContent.Create(new ScanStateRequest(state), options: ReportJson.Options);
            request.Headers.Authorization = new AuthenticationHeaderValue("Bearer", session.Token);
            // The status code is not checked; an error reply is dropped just as network failures
            // are.
            using var response = await _http.SendAsync(request, ct).ConfigureAwait(false);
        }
        catch (Exception ex) when (ex is HttpRequestException or TaskCanceledException or OperationCanceledException)
        {
            // Telemetry only; never block or fail the scan.
        }
    }

    /// <summary>Upload the signed report, bound to the session's ScanId.</summary>
    public async Task<UploadReportResponse> UploadAsync(AuthorizeScanResponse session, ScanReport report,
        CancellationToken ct = default)
    {
        // The scan id is written into the report before serializing, so the signed bytes carry the
        // session's id.
        report.ScanId = session.ScanId;
        // The signature is computed over these exact bytes, and they are the bytes sent;
        // re-serializing between signing and sending could change them and break verification.
        var bytes = ReportWriter.ToJsonBytes(report);
        using var content = new ByteArrayContent(bytes);
        content.Headers.ContentType = new MediaTypeHeaderValue("application/json");
        using var request = new HttpRequestMessage(HttpMethod.Post, $"api/client/scans/{Uri.EscapeDataString(session.ScanId)}/report")
        {
            Content = content,
        };
        request.Headers.Authorization = new AuthenticationHeaderValue("Bearer", session.Token);
        request.Headers.Add(ApiHeaders.ReportSignature, ReportSignature.Compute(bytes, session.SessionKey));
        using var response = await _http.SendAsync(request, ct).ConfigureAwait(false);
        await EnsureSuccess(response, ct).ConfigureAwait(false);
        return await response.Content.ReadFromJsonAsync<UploadReportResponse>(ReportJson.Options, ct).ConfigureAwait(false);
    }

    /// <summary>
    /// Upload with retries for transient failures (network errors, timeouts, 5xx, 429) using 2 s / 6 s
    /// back-off. Other failures fail immediately. <paramref name="onRetry"/> lets the caller show
    /// "Retrying upload 1/2…".
    /// </summary>
    public async Task<UploadReportResponse> UploadWithRetryAsync(AuthorizeScanResponse session, ScanReport report,
        Action<int>? onRetry = null, CancellationToken ct = default)
    {
        // Two delays give at most three attempts; the filter stops retrying once attempt reaches
        // the array length, and the last exception propagates.
        TimeSpan[] delays = [TimeSpan.FromSeconds(2), TimeSpan.FromSeconds(6)];
        var attempt = 0;
        for (;;)
        {
            try
            {
                return await UploadAsync(session, report, ct).ConfigureAwait(false);
            }
            catch (Exception ex) when (attempt < delays.Length && IsTransient(ex, ct))
            {
                // Reports a 1-based retry number: 1 before the 2 s wait, 2 before the 6 s wait.
                onRetry?.Invoke(attempt + 1);
                // Cancelling during the wait throws out of the loop and is not retried.
                await Task.Delay(delays[attempt], ct).ConfigureAwait(false);
                attempt++;
            }
        }
    }

    private static bool IsTransient(Exception ex, CancellationToken ct) => ex switch
    {
        // 4xx other than 429 is a definitive server verdict (auth, signature, validation); 5xx and
        // request timeouts (HttpClient's own, surfacing as TaskCanceled while the caller's token is live)
        // are transient.
        HttpRequestException { StatusCode: { } status } => status >= HttpStatusCode.InternalServerError || status == HttpStatusCode.TooManyRequests,
        HttpRequestException => true,
        TaskCanceledException => !ct.IsCancellationRequested,
        _ => false,
    };

    /// <summary>Public release info; null when the server answers with an error status.</summary>
    public async Task<ScannerInfoResponse?> GetScannerInfoAsync(CancellationToken ct = default)
    {
        using var response = await _http.GetAsync("api/client/info", ct).ConfigureAwait(false);
        if (!response.IsSuccessStatusCode) return null;
        return await response.Content.ReadFromJsonAsync<ScannerInfoResponse>(ReportJson.Options, ct).ConfigureAwait(false);
    }

    /// <summary>Combines a server-relative download path with the API base address.</summary>
    public string Absolute(string pathOrUrl)
        => Uri.TryCreate(pathOrUrl, UriKind.Absolute, out var u) ? u.ToString() : new Uri(_http.BaseAddress!, pathOrUrl.TrimStart('/')).ToString();

    /// <summary>-1/0/1 version comparison; 0 when either value cannot be parsed.</summary>
    public static int CompareVersions(string a, string b)
    {
        // Versions that cannot be parsed compare equal, so a malformed value is never treated as
        // newer or older.
        if (!Version.TryParse(a, out var va) || !Version.TryParse(b, out var vb)) return 0;
        return va.CompareTo(vb);
    }

    private static async Task EnsureSuccess(HttpResponseMessage response, CancellationToken ct)
    {
        if (response.IsSuccessStatusCode) return;
        string message;
        try
        {
            // Reads the server's error body so the exception shows its message; the status code is
            // kept on the exception for IsTransient.
            var err = await response.Content.ReadFromJsonAsync<ApiError>(ReportJson.Options, ct).ConfigureAwait(false);
            message = err?.Error ?? "";
        }
        catch
        {
            // Any body that is missing or not JSON falls back to the status line, so a bad error
            // body never hides the HTTP failure.
            message = "";
        }
        throw new HttpRequestException(
            string.IsNullOrEmpty(message) ? $"Server returned {(int)response.StatusCode} {response.ReasonPhrase}." : message,
            null, response.StatusCode);
    }

    public void Dispose() => _http.Dispose();
}
