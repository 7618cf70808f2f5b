using BelveVan.Core.Forensics;
using BelveVan.Core.Native;

namespace BelveVan.Core.Modules;

/// <summary>
/// One NTFS change-journal record: who the entry is for, when, why, and the name at the time.
/// </summary>
public sealed record UsnRecord(
    ulong FileReference,
    ulong ParentReference,
    long Usn,
    DateTimeOffset? Time,
    uint Reason,
    string FileName);
