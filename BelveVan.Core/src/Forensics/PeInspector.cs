using System.Buffers.Binary;
using System.Diagnostics;

namespace BelveVan.Core.Forensics;

/// <summary>Cheap checks on Windows executables (PE files) by their headers.</summary>
public static class PeInspector
{
    /// <summary>True when the file starts with "MZ" and its e_lfanew offset points at "PE\0\0".</summary>
    public static bool IsPortableExecutable(string path)
    {
        try
        {
            using var file = new FileStream(path, FileMode.Open, FileAccess.Read, FileShare.ReadWrite | FileShare.Delete);
            Span<byte> header = stackalloc byte[64];
            if (file.ReadAtLeast(header, 64, throwOnEndOfStream: false) < 64 || header[0] != 'M' || header[1] != 'Z') return false;
            var peOffset = BinaryPrimitives.ReadInt32LittleEndian(header[0x3C..]);
            if (peOffset < 64 || peOffset > file.Length - 4) return false;
            file.Position = peOffset;
            Span<byte> signature = stackalloc byte[4];
            return file.ReadAtLeast(signature, 4, throwOnEndOfStream: false) == 4
                   && BinaryPrimitives.ReadUInt32LittleEndian(signature) == 0x00004550; // "PE\0\0"
        }
        catch (Exception e) when (e is IOException or UnauthorizedAccessException or ArgumentException or NotSupportedException)
        {
            return false;
        }
    }

    /// <summary>The file's version resource (product name, original file name, …), or null for a non-PE file.</summary>
    public static FileVersionInfo? VersionInfo(string path)
    {
        if (!IsPortableExecutable(path)) return null;
        try { return FileVersionInfo.GetVersionInfo(path); }
        catch (FileNotFoundException) { return null; }
    }
}
