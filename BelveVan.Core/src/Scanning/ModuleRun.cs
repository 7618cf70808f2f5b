using BelveVan.Core.Forensics;
using BelveVan.Shared;

namespace BelveVan.Core.Scanning;

/// <summary>
/// One module's view of a running scan. Tracks what the module examined, what it
/// could not read, and any reason its results might be incomplete.
/// </summary>
public sealed class ModuleRun
{
    private readonly ScanContext _context;
    private readonly List<string> _notes = [];
    /// <summary>
    /// These are fields rather than properties so Interlocked can update them by reference from
    /// parallel work.
    /// </summary>
    public int ItemsExamined;
    public int FindingCount;

    public ModuleRun(ScanContext context, string module)
    {
        _context = context;
        Module = module;
    }

    public string Module { get; }

    /// True when something went wrong partway through: results are still valid but may be incomplete.
    public bool IsPartial { get; private set; }

    public IReadOnlyList<string> Notes => _notes;

    public void Examined(int count = 1) => Interlocked.Add(ref ItemsExamined, count);

    public void Partial(string note)
    {
        // Once set, IsPartial is never cleared for this run.
        IsPartial = true;
        lock (_notes) _notes.Add(note);
    }

    public void Note(string note)
    {
        lock (_notes) _notes.Add(note);
    }

    /// <summary>Adds a finding and returns it, so the caller can keep hold if it needs a reference.</summary>
    public Finding Report(Finding finding)
    {
        finding.Module = Module;
        // Clamping here keeps every reported finding within 0 to 100, however it was built.
        finding.Confidence = Math.Clamp(finding.Confidence, 0, 100);
        _context.Findings.Add(finding);
        Interlocked.Increment(ref FindingCount);
        return finding;
    }

    /// <summary>Convenience for the common case.</summary>
    public Finding Report(
        FindingCategory category, Severity severity, EvidenceKind kind, int confidence,
        string title, string reason, string? path = null, DateTimeOffset? timestamp = null,
        Dictionary<string, string>? metadata = null, string? subject = null, string? sha256 = null)
    {
        // Null metadata becomes an empty dictionary. Without a subject, one is derived from the
        // path when there is a path.
        return Report(new Finding
        {
            Category = category,
            Severity = severity,
            Kind = kind,
            Confidence = confidence,
            Title = title,
            Reason = reason,
            ArtifactPath = path,
            Timestamp = timestamp,
            Metadata = metadata ?? [],
            Subject = subject ?? (path == null ? null : PathUtil.FileNameKey(path)),
            Sha256 = sha256,
        });
    }
}
