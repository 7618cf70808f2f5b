namespace BelveVan.Core.Scanning;

/// <summary>One program that Windows recorded being run.</summary>
public sealed record ExecutionRecord(
    string Path,
    DateTimeOffset? Time,
    string Source,
    int? RunCount = null);
