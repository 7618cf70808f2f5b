using BelveVan.Shared;

namespace BelveVan.Core.Scanning;

/// <summary>How a scan is carried out.</summary>
public sealed class ScanOptions
{
    /// How far back the recent-use evidence reaches.
    public TimeSpan LookBack { get; set; } = TimeSpan.FromDays(30);

    /// Never examine more files than this.
    public int MaxFiles { get; set; } = 150000;

    /// How many file-table records to read from the NTFS change journal.
    public int MaxUsnRecords { get; set; } = 3_000_000;

    /// How many drive files to content-scan and hash in the disk sweep.
    public int MaxDriveHashes { get; set; } = 25000;

    /// Whether to read file headers and do a character search for game strings.
    public bool ContentScan { get; set; } = true;

    /// Whether to hash every executable in the sweep, not just likely ones.
    public bool HashAllExecutables { get; set; } = true;

    /// The depth of the sweep: Quick, Standard, or Deep.
    public string ScanType { get; set; } = "Standard";

    public bool RedactPaths { get; set; } = true;

    /// A local definitions bundle to load.
    public string? DefinitionsPath { get; set; }

    /// The definitions bundle served by the API.
    public byte[]? Definitions { get; set; }

    /// The signature over Definitions.
    public byte[]? DefinitionsSignature { get; set; }

    /// Upload file hashes to the service.
    public bool UploadHashes { get; set; }

    /// What the service sends back when authorizing the scan.
    public string? Nonce { get; set; }

    /// How far the computer's clock is ahead of the service's, in seconds.
    public int? ClockSkewSeconds { get; set; }

    /// The moment to measure relative dates from, corrected for a computer clock
    /// that runs ahead of the service's.
    public DateTimeOffset NowUtc
    {
        get
        {
            var now = DateTimeOffset.UtcNow;
            // Only a positive skew (computer clock ahead) is taken off, so a null, zero or
            // negative skew leaves the time unchanged. For example, a skew of 120 gives a time two
            // minutes earlier than the computer's clock.
            return ClockSkewSeconds is > 0 and var skew ? now.AddSeconds(-skew) : now;
        }
    }

    /// The clock difference between the computer and the service, in seconds.
    public static int? ClockSkew(DateTimeOffset? serverTimeUtc, DateTimeOffset pcNowUtc)
        => serverTimeUtc is { } server
            ? (int)Math.Round((pcNowUtc - server).TotalSeconds)
            : null;

    /// Sets the options from what the service sends back when authorizing a scan.
    public void UseSession(AuthorizeScanResponse session, int? clockSkewSeconds = null)
    {
        // Authorizing through the service always turns on hash upload, whatever was set before.
        UploadHashes = true;
        Nonce = session.Nonce;
        // A skew passed in by the caller wins. Otherwise it is computed as computer minus service,
        // so a computer at 12:00:30 against a service at 12:00:00 gives 30. With no server time
        // the skew stays null.
        ClockSkewSeconds = clockSkewSeconds ?? ClockSkew(session.ServerTimeUtc, DateTimeOffset.UtcNow);

        // Signatures are appended, not replaced, so calling this twice adds the same entries
        // twice.
        if (session.CustomSignatures is { Count: > 0 } custom)
            CustomSignatures.AddRange(custom);

        if (!string.IsNullOrEmpty(session.Definitions))
        {
            Definitions = System.Text.Encoding.UTF8.GetBytes(session.Definitions);
            // An empty signature becomes null. A signature that is not valid Base64 throws here,
            // after Definitions has already been replaced.
            DefinitionsSignature = string.IsNullOrEmpty(session.DefinitionsSignature)
                ? null
                : Convert.FromBase64String(session.DefinitionsSignature!);
        }
    }

    /// Modules to skip, by module name.
    public HashSet<string> DisabledModules { get; set; } = new(StringComparer.OrdinalIgnoreCase);

    /// Custom file signatures delivered with this scan.
    public List<CustomSignature> CustomSignatures { get; set; } = [];

    /// Whether this is a deep scan. Controlled by the scan type; see <see cref="ForScanType"/>.
    public bool Deep { get; set; }

    /// Settings for a scan type, by its name.
    public static ScanOptions ForScanType(string? scanType) => scanType?.ToLowerInvariant() switch
    {
        "quick" => new ScanOptions
        {
            ScanType = "Quick",
            LookBack = TimeSpan.FromDays(14),
            ContentScan = false,
            HashAllExecutables = false,
            MaxFiles = 60000,
            MaxDriveHashes = 5000,
        },
        "deep" => new ScanOptions
        {
            ScanType = "Deep",
            Deep = true,
            LookBack = TimeSpan.FromDays(90),
            MaxFiles = 400000,
            MaxUsnRecords = 8_000_000,
            MaxDriveHashes = 100000,
        },
        _ => new ScanOptions() // Standard
    };

    /// Sets every value from a scan type, keeping the paths already chosen.
    public void ApplyScanType(string? scanType)
    {
        // Only the profile's depth and limit values are copied. Paths, session values,
        // DisabledModules, CustomSignatures, ExtraRoots and RedactPaths keep their current values.
        // A null or unknown name gives the Standard values.
        var profile = ForScanType(scanType);
        ScanType = profile.ScanType;
        Deep = profile.Deep;
        LookBack = profile.LookBack;
        ContentScan = profile.ContentScan;
        HashAllExecutables = profile.HashAllExecutables;
        MaxFiles = profile.MaxFiles;
        MaxUsnRecords = profile.MaxUsnRecords;
        MaxDriveHashes = profile.MaxDriveHashes;
    }

    /// Extra folders to include in the sweep.
    public List<string> ExtraRoots { get; set; } = [];
}
