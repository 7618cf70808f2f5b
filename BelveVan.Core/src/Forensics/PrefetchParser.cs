using System.Buffers.Binary;
using System.Globalization;
using System.IO;
using System.Management;
using System.Runtime.InteropServices;
using System.Text;
using System.Text.RegularExpressions;
using BelveVan.Core.Native;

namespace BelveVan.Core.Forensics;

/// <summary>One parsed Prefetch file.</summary>
/// <param name="ExecutablePath">The referenced file ending with the executable's name, as a drive path where its volume is known.</param>
/// <param name="LastRunTimes">The non-zero stored run times, newest first.</param>
/// <param name="ReferencedFiles">The file-name strings section: every file the executable loaded, as stored.</param>
public sealed record PrefetchEntry(string SourceFile, int Version, string ExecutableName, string? ExecutablePath,
    int RunCount, IReadOnlyList<DateTimeOffset> LastRunTimes, IReadOnlyList<string> ReferencedFiles)
{
    public DateTimeOffset? LastRun => LastRunTimes.Count > 0 ? LastRunTimes[0] : null;
}

/// <summary>
/// Reads Windows Prefetch (.pf) files: MAM-compressed ones (Windows 10/11) through the Windows
/// decompressor, uncompressed SCCA files of versions 17 (XP), 23 (Vista/7), 26 (8) and 30/31 in
/// managed code.
/// </summary>
public static partial class PrefetchParser
{
    private const uint Scca = 0x41434353; // "SCCA"

    /// <summary>Parses one Prefetch file. Throws (InvalidDataException, ArgumentException…) when it cannot be read.</summary>
    public static PrefetchEntry Parse(string pfPath)
    {
        byte[] data = File.ReadAllBytes(pfPath);
        if (data is [(byte)'M', (byte)'A', (byte)'M', ..])
            data = Decompress(data);
        if (data.Length < 0x54 || BinaryPrimitives.ReadUInt32LittleEndian(data.AsSpan(4)) != Scca)
            throw new InvalidDataException("Not a Prefetch file.");

        int version = BinaryPrimitives.ReadInt32LittleEndian(data);
        // Offsets of the last-run times, how many are stored, and the run count. Version 30 has two
        // file-information layouts; the shorter one (8 bytes less, so the file metrics array that
        // follows it starts before 0x130) drops 8 unknown bytes in front of the run count.
        var (runTimesAt, runTimes, runCountAt) = version switch
        {
            17 => (0x78, 1, 0x90),
            23 => (0x80, 1, 0x98),
            26 => (0x80, 8, 0xD0),
            30 or 31 => (0x80, 8, BinaryPrimitives.ReadUInt32LittleEndian(data.AsSpan(0x54)) < 0x130 ? 0xC8 : 0xD0),
            _ => throw new InvalidDataException($"Unsupported Prefetch version {version}."),
        };

        // The name field is 60 bytes of UTF-16, NUL-terminated (names longer than 29 characters are cut).
        string name = Encoding.Unicode.GetString(data, 0x10, 60).Split('\0')[0];

        int stringsAt = BinaryPrimitives.ReadInt32LittleEndian(data.AsSpan(0x64));
        int stringsSize = BinaryPrimitives.ReadInt32LittleEndian(data.AsSpan(0x68));
        string[] files = Encoding.Unicode.GetString(data.AsSpan(stringsAt, stringsSize))
            .Split('\0', StringSplitOptions.RemoveEmptyEntries);

        var times = Enumerable.Range(0, runTimes)
            .Select(i => BinaryPrimitives.ReadInt64LittleEndian(data.AsSpan(runTimesAt + i * 8)))
            .Where(t => t != 0)
            .Select(t => TimeUtil.FromFileTime(t))
            .OfType<DateTimeOffset>()
            .OrderDescending()
            .ToList();

        string? exe = files.FirstOrDefault(f => f.EndsWith("\\" + name, StringComparison.OrdinalIgnoreCase));
        return new PrefetchEntry(pfPath, version, name, exe is null ? null : ResolveVolumePath(exe),
            BinaryPrimitives.ReadInt32LittleEndian(data.AsSpan(runCountAt)), times, files);
    }

    /// <summary>
    /// A referenced path as a drive path where its volume is known: <c>\VOLUME{creation-serial}\…</c>
    /// through the serial number of a mounted drive, <c>\DEVICE\HARDDISKVOLUMEn\…</c> through
    /// <see cref="PathUtil.NormalizeDevicePath"/>. Any other path is returned unchanged.
    /// </summary>
    public static string ResolveVolumePath(string path)
    {
        var volume = VolumePrefix().Match(path);
        if (volume.Success)
            return DrivesBySerial.Value.TryGetValue(uint.Parse(volume.Groups[1].ValueSpan, NumberStyles.HexNumber), out var drive)
                ? drive + path[volume.Length..]
                : path;
        return path.StartsWith(@"\DEVICE\HARDDISKVOLUME", StringComparison.OrdinalIgnoreCase)
            ? PathUtil.NormalizeDevicePath(path)
            : path;
    }

    /// <summary>
    /// Undoes the MAM container: "MAM", a format byte (bit 0x80: a CRC32 follows the size), the
    /// uncompressed size, then Xpress-Huffman data.
    /// </summary>
    private static byte[] Decompress(byte[] data)
    {
        int size = BinaryPrimitives.ReadInt32LittleEndian(data.AsSpan(4));
        byte[] compressed = data[((data[3] & 0x80) != 0 ? 12 : 8)..];
        uint status = NativeMethods.RtlGetCompressionWorkSpaceSize(NativeMethods.COMPRESSION_FORMAT_XPRESS_HUFF, out uint workSpaceSize, out _);
        if (status == 0)
        {
            var output = new byte[size];
            status = NativeMethods.RtlDecompressBufferEx(NativeMethods.COMPRESSION_FORMAT_XPRESS_HUFF, output, size,
                compressed, compressed.Length, out int written, new byte[workSpaceSize]);
            if (status == 0 && written == size)
                return output;
        }
        throw new InvalidDataException($"Prefetch decompression failed (NTSTATUS 0x{status:X8}).");
    }

    // Mounted drives ("C:") by volume serial number, read once; empty where WMI cannot be queried.
    private static readonly Lazy<Dictionary<uint, string>> DrivesBySerial = new(() =>
    {
        var drives = new Dictionary<uint, string>();
        try
        {
            using var searcher = new ManagementObjectSearcher("SELECT DeviceID, VolumeSerialNumber FROM Win32_LogicalDisk");
            foreach (var disk in searcher.Get())
                using (disk)
                    if (disk["DeviceID"] is string id && disk["VolumeSerialNumber"] is string serial
                        && uint.TryParse(serial, NumberStyles.HexNumber, null, out uint number))
                        drives.TryAdd(number, id);
        }
        catch (Exception ex) when (ex is ManagementException or COMException or UnauthorizedAccessException or PlatformNotSupportedException) { }
        return drives;
    });

    /// <summary><c>\VOLUME{&lt;creation FILETIME&gt;-&lt;serial&gt;}</c>, the serial captured.</summary>
    [GeneratedRegex(@"^\\VOLUME\{[0-9A-F]+-([0-9A-F]{8})\}(?=\\)", RegexOptions.IgnoreCase)]
    private static partial Regex VolumePrefix();
}
