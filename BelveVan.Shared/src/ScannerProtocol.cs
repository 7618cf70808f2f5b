/*
 * Holds the fixed strings that a scanner client and the server share: the route prefix, the header
 * and cookie names, a client token, and route builders that splice a scan id or link code into
 * paths under the prefix.
 */
namespace BelveVan.Shared;

public static class ScannerProtocol
{
    public const string ApiPrefix = "/api/scanner";
    public const string ClientHeader = "X-BelveVan-Scanner";
    public const string SignatureHeader = "X-BelveVan-Signature";
    public const string RequestIdHeader = "X-BelveVan-Request-Id";
    public const string ProofHeader = "X-BelveVan-Proof";
    public const string SessionCookie = "belvevan_scanner";

    public const string ClientToken = "BelveVanScanner-1";

    public static class Routes
    {
        public static string Authorize => ApiPrefix + "/authorize";
        /// <summary>
        /// For example, Status("abc") yields /api/scanner/abc, and State, Heartbeat and Punish each
        /// add one more segment to that same path.
        /// </summary>
        public static string Status(string id) => $"{ApiPrefix}/{id}";
        public static string State(string id) => $"{ApiPrefix}/{id}/state";
        public static string Heartbeat(string id) => $"{ApiPrefix}/{id}/heartbeat";
        public static string Punish(string id) => $"{ApiPrefix}/{id}/punish";
        // Pre-login lookup (no Pin / session): scan link display info, and the
        // consent click.
        public static string LinkInfo(string code) => $"{ApiPrefix}/link/{code}";
        /// <summary>
        /// Consent adds /consent under the same link path that LinkInfo builds.
        /// </summary>
        public static string Consent(string code) => $"{ApiPrefix}/link/{code}/consent";
    }
}
