using System.Buffers.Binary;
using System.Text;

namespace BelveVan.Core.Forensics;

/// <summary>
/// Reads a Windows shortcut's target path straight off the binary format (MS-SHLLINK). No COM or
/// P/Invoke.
/// </summary>
public static class LnkParser
{
    private const uint HasLinkInfoFlag = 0x00000002;
    private const uint LocalBasePathFlag = 0x00000001;

    /// <summary>
    /// The absolute target path recorded in the shortcut, or null if it cannot be read.
    /// Unicode when the LinkInfo header carries it, otherwise the ANSI LocalBasePath followed by
    /// the common path suffix.
    /// </summary>
    public static string? TargetPath(string lnkPath)
    {
        try { return TargetPath(File.ReadAllBytes(lnkPath)); }
        catch { return null; } // missing or unreadable shortcut file
    }

    /// <summary>The absolute target path recorded in a .lnk's raw bytes, or null.</summary>
    public static string? TargetPath(byte[] data) => TargetPath((ReadOnlySpan<byte>)data.AsSpan());

    /// <summary>The absolute target path recorded in a .lnk's raw bytes, or null. The byte-level
    /// core behind <see cref="TargetPath(string)"/>, so the reader is independent of how it was obtained.</summary>
    public static string? TargetPath(ReadOnlySpan<byte> data)
    {
        try { return ParseTarget(data); }
        catch (Exception ex) when (ex is ArgumentException or IndexOutOfRangeException or OverflowException)
        { return null; } // hostile or truncated shortcut: BinaryPrimitives bound-checks by throwing
    }

    private static string? ParseTarget(ReadOnlySpan<byte> data)
    {
        // The header size field must equal 0x4C and the data must be at least that long. Anything
        // else is not a shortcut.
        if (data.Length < 0x4C || BinaryPrimitives.ReadUInt32LittleEndian(data) != 0x4C) return null;
        uint flags = BinaryPrimitives.ReadUInt32LittleEndian(data[20..]);
        int p = 0x4C;                                   // ShellLinkHeader
        // Flag bit 0 means a LinkTargetIDList follows. Its 2-byte size field does not count
        // itself.
        if ((flags & 0x1) != 0) p += 2 + BinaryPrimitives.ReadUInt16LittleEndian(data[p..]); // LinkTargetIDList
        // Only the LinkInfo structure carries the local path. A LinkInfo header cut short by the
        // end of the data returns null.
        if ((flags & HasLinkInfoFlag) == 0 || p + 28 > data.Length) return null;
        int info = p;
        uint headerSize = BinaryPrimitives.ReadUInt32LittleEndian(data[(info + 4)..]);
        uint infoFlags = BinaryPrimitives.ReadUInt32LittleEndian(data[(info + 8)..]);
        // Shortcuts to network or other non-local targets have no LocalBasePath, so they yield
        // null.
        if ((infoFlags & LocalBasePathFlag) == 0) return null;
        // The common path suffix follows the ANSI base path.
        uint suffixOffset = BinaryPrimitives.ReadUInt32LittleEndian(data[(info + 24)..]);
        // LocalBasePathOffsetUnicode is present only when the header size covers it.
        if (headerSize >= 0x24)
        {
            uint unicodeRel = BinaryPrimitives.ReadUInt32LittleEndian(data[(info + 28)..]);
            string uni = ReadUnicode(data, info + (int)unicodeRel);
            // An empty Unicode path falls back to the ANSI path.
            if (!string.IsNullOrEmpty(uni)) return uni;
        }
        uint ansiRel = BinaryPrimitives.ReadUInt32LittleEndian(data[(info + 16)..]);
        string ansi = ReadAnsi(data, info + (int)ansiRel);
        string suffix = suffixOffset > 0 ? ReadAnsi(data, info + (int)suffixOffset) : "";
        // An empty ANSI base path gives null even if a suffix exists.
        return !string.IsNullOrEmpty(ansi) ? ansi + suffix : null;
    }

    private static string ReadAnsi(ReadOnlySpan<byte> data, int start)
    {
        int end = start;
        while (end < data.Length && data[end] != 0) end++;
        // A start offset past the end gives an empty string. A missing terminator reads up to the
        // end of the data.
        return start < data.Length ? TextUtil.Ansi.GetString(data[start..end]) : "";
    }

    private static string ReadUnicode(ReadOnlySpan<byte> data, int start)
    {
        int end = start;
        while (end + 1 < data.Length && (data[end] != 0 || data[end + 1] != 0)) end += 2;
        return start < data.Length ? Encoding.Unicode.GetString(data[start..end]) : "";
    }
}
