using BelveVan.Core.Forensics;
using BelveVan.Core.Scanning;
using BelveVan.Shared;

namespace BelveVan.Core.Modules;

/// <summary>
/// Programs named like well-known apps (Spotify, Discord, Windows files) that are not the real,
/// signed ones. FileSystemModule collects the files by name into
/// <see cref="ScanContext.KnownNameFiles"/>; this module checks their signatures.
/// </summary>
public sealed class ImpersonationModule : IScanModule
{
    public string Name => "Impersonation";
    public string Description => "Checking that programs named like well-known apps are the real, signed ones";
    public bool RequiresElevation => false;

    public Task RunAsync(ScanContext context, ModuleRun run, CancellationToken ct)
    {
        // A file an earlier module already reported (a name or hash match) is not reported again.
        var reported = context.Findings.Where(f => f.ArtifactPath is not null)
            .Select(f => f.ArtifactPath!).ToHashSet(StringComparer.OrdinalIgnoreCase);

        foreach (var path in context.KnownNameFiles.Distinct(StringComparer.OrdinalIgnoreCase))
        {
            ct.ThrowIfCancellationRequested();
            if (reported.Contains(path)) continue;
            run.Examined();

            // Unknown (file gone, or the check failed) says nothing either way, so only a missing or
            // broken signature counts.
            var signature = SignatureVerifier.Verify(path);
            if (signature.State is not (SignatureState.Unsigned or SignatureState.Invalid)) continue;

            var name = Path.GetFileName(path);
            var metadata = new Dictionary<string, string>
            {
                ["source"] = $"fake {name} (file on {Path.GetPathRoot(path)?.TrimEnd('\\')})",
                ["signature"] = signature.State.ToString(),
            };
            if (signature.Signer is not null) metadata["signer"] = signature.Signer;
            var version = PeInspector.VersionInfo(path);
            if (!string.IsNullOrEmpty(version?.OriginalFilename)) metadata["originalFilename"] = version.OriginalFilename;
            if (!string.IsNullOrEmpty(version?.ProductName)) metadata["product"] = version.ProductName;

            var invalid = signature.State == SignatureState.Invalid;
            run.Report(FindingCategory.KnownCheatArtifact,
                PathUtil.IsUserWritableLocation(path) ? Severity.High : Severity.Medium,
                EvidenceKind.Presence,
                invalid ? 70 : 50,
                $"\"{name}\" is not the real, signed program",
                $"\"{path}\" carries the name of a well-known program, but its signature is " +
                (invalid ? "invalid: the file was changed after it was signed." : "missing: the real program is signed by its publisher.") +
                " Cheats and loaders take such names to pass for the real thing.",
                path,
                new DateTimeOffset(File.GetLastWriteTimeUtc(path), TimeSpan.Zero),
                metadata,
                subject: PathUtil.FileNameKey(path),
                sha256: FileHasher.Sha256(path));
        }
        return Task.CompletedTask;
    }
}
