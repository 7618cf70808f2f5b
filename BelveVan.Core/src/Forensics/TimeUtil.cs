using System.Buffers.Binary;

namespace BelveVan.Core.Forensics;

/// <summary>Windows FILETIME values (100 ns ticks since 1601, UTC) as times.</summary>
public static class TimeUtil
{
    private static readonly long MaxFileTime = DateTime.MaxValue.ToFileTimeUtc();

    /// <summary>The time in UTC, or null for zero and values outside the DateTime range.</summary>
    public static DateTimeOffset? FromFileTime(long fileTime) =>
        fileTime <= 0 || fileTime > MaxFileTime ? null : new DateTimeOffset(DateTime.FromFileTimeUtc(fileTime));

    /// <summary>The same from the first 8 bytes, little-endian; null when fewer are given.</summary>
    public static DateTimeOffset? FromFileTime(ReadOnlySpan<byte> bytes) =>
        bytes.Length < 8 ? null : FromFileTime(BinaryPrimitives.ReadInt64LittleEndian(bytes));
}
