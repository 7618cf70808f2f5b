/*
 * Lists every file on an NTFS volume whose name passes a caller's predicate, and returns the full
 * paths. FindFiles reads the volume's MFT in 1 MiB batches through FSCTL_ENUM_USN_DATA.
 * Directories go into a reference-to-(parent, name) map, and matching files are kept as (parent,
 * name) pairs. Full paths are built only after enumeration ends, because a parent can appear after
 * its children. DirectoryPath walks each parent chain and caches every directory it finishes.
 * References absent from the map are resolved by OpenFileByIdPath through the still-open volume
 * handle.
 */
using System.ComponentModel;
using System.Runtime.InteropServices;
using System.Text;
using Microsoft.Win32.SafeHandles;
using BelveVan.Core.Native;

namespace BelveVan.Core.Forensics;

/// <summary>
/// Walks the NTFS Master File Table through FSCTL_ENUM_USN_DATA to answer a
/// "find files named X" question without a directory crawl. Paths are rebuilt from the
/// parent chain; parents missing from the enumeration are resolved by open-by-id queries.
/// </summary>
public static class VolumeIndex
{
    private const uint FILE_ATTRIBUTE_DIRECTORY = 0x10;
    /// <summary>
    /// Record number 5 is the NTFS root directory.
    /// </summary>
    private const ulong RootRecord = 5;

    public static List<string> FindFiles(string driveLetter, Func<string, bool> wantFile, CancellationToken ct)
    {
        // "C", "C:" and "C:\" all normalise to "C:".
        var drive = driveLetter.TrimEnd('\\', ':') + ":";
        using var volume = NativeMethods.CreateFile(@"\\.\" + drive, 0x8000_0000 /* GENERIC_READ */, NativeMethods.FILE_SHARE_WRITE | NativeMethods.FILE_SHARE_READ,
            IntPtr.Zero, NativeMethods.OPEN_EXISTING, 0, IntPtr.Zero);
        if (volume.IsInvalid)
        {
            throw new Win32Exception(Marshal.GetLastWin32Error());
        }

        // Maps file reference numbers to their parent reference and name. A record seen twice
        // overwrites the earlier entry.
        var dirs = new Dictionary<ulong, (ulong Parent, string Name)>(200_000);
        var candidates = new List<(ulong Parent, string Name)>();

        var bufferSize = 1 << 20;
        var buffer = Marshal.AllocHGlobal(bufferSize);
        var inputSize = Marshal.SizeOf<NativeMethods.MFT_ENUM_DATA_V0>();
        var input = Marshal.AllocHGlobal(inputSize);

        try
        {
            // LowUsn 0 and HighUsn long.MaxValue include every record regardless of its USN.
            var mft = new NativeMethods.MFT_ENUM_DATA_V0 { StartFileReferenceNumber = 0, LowUsn = 0, HighUsn = long.MaxValue };

            while (true)
            {
                ct.ThrowIfCancellationRequested();
                Marshal.StructureToPtr(mft, input, false);

                if (!NativeMethods.DeviceIoControl(volume, NativeMethods.FSCTL_ENUM_USN_DATA, input, inputSize,
                        buffer, bufferSize, out var returned, IntPtr.Zero))
                {
                    var error = Marshal.GetLastWin32Error();
                    if (error == NativeMethods.ERROR_HANDLE_EOF)
                    {
                        break;
                    }

                    throw new Win32Exception(error);
                }

                // The buffer starts with an 8-byte next-reference value, so 8 bytes or fewer means
                // no records came back.
                if (returned <= 8)
                {
                    break;
                }

                var offset = 8; // skip NextFileReferenceNumber
                // 60 bytes is the fixed USN_RECORD_V2 header that ends where the file name begins.
                while (offset + 60 <= returned)
                {
                    var record = buffer + offset;
                    var recordLength = Marshal.ReadInt32(record);
                    // A zero or negative length, or one that overruns the returned data, stops
                    // this batch. Otherwise the loop could spin or read past the buffer.
                    if (recordLength <= 0 || offset + recordLength > returned)
                    {
                        break;
                    }

                    // Records of other versions are skipped, but the offset still advances past
                    // them.
                    if (Marshal.ReadInt16(record, 4) == 2) // USN_RECORD_VERSION_V2
                    {
                        var fileRef = (ulong)Marshal.ReadInt64(record, 8);
                        var parentRef = (ulong)Marshal.ReadInt64(record, 16);
                        var attrs = (uint)Marshal.ReadInt32(record, 52);
                        var nameLength = Marshal.ReadInt16(record, 56);
                        var nameOffset = Marshal.ReadInt16(record, 58);
                        // Name length is in bytes, so halve it for UTF-16 characters.
                        var name = Marshal.PtrToStringUni(record + nameOffset, nameLength / 2)!;

                        if ((attrs & FILE_ATTRIBUTE_DIRECTORY) != 0)
                        {
                            dirs[fileRef] = (parentRef, name);
                        }
                        else if (wantFile(name))
                        {
                            candidates.Add((parentRef, name));
                        }
                    }

                    offset += recordLength;
                }

                // The next batch resumes from the reference the driver wrote into the buffer
                // header.
                mft.StartFileReferenceNumber = (ulong)Marshal.ReadInt64(buffer); // NextFileReferenceNumber
            }
        }
        finally
        {
            Marshal.FreeHGlobal(buffer);
            Marshal.FreeHGlobal(input);
        }

        // One cache is shared by all candidates, so files in the same directory walk its chain
        // only once.
        var cache = new Dictionary<ulong, string?>();
        var results = new List<string>(candidates.Count);
        // The resolver uses the volume handle, which stays open until FindFiles returns.
        Func<ulong, string?> resolve = reference => OpenFileByIdPath(volume, reference);

        foreach (var (parent, name) in candidates)
        {
            var parentPath = DirectoryPath(parent, dirs, cache, drive, resolve);
            if (parentPath is not null)
            {
                // Files whose directory path cannot be resolved are left out of the results.
                results.Add(parentPath + "\\" + name);
            }
        }

        return results;
    }

    /// <summary>Parent chain walk with memoisation; parents missing from the enumeration
    /// fall back to the resolver, a live open-by-id query through the volume handle.</summary>
    internal static string? DirectoryPath(ulong reference,
        Dictionary<ulong, (ulong Parent, string Name)> dirs,
        Dictionary<ulong, string?> cache,
        string drive,
        Func<ulong, string?>? resolve = null)
    {
        // Null is cached as well, so a chain that failed once is not retried.
        if (cache.TryGetValue(reference, out var cached))
        {
            return cached;
        }

        var chain = new List<ulong>();
        string? basePath = null;
        var current = reference;

        // Stopping after 512 levels bounds a cyclic or corrupt chain. Running out leaves basePath
        // null, so the whole chain is cached as unresolvable.
        for (var depth = 0; depth < 512; depth++)
        {
            if (cache.TryGetValue(current, out var known))
            {
                basePath = known;
                break;
            }

            // The upper 16 bits hold a sequence number, so only the low 48-bit record number is
            // compared with the root.
            if ((current & 0x0000FFFFFFFFFFFF) == RootRecord)
            {
                basePath = drive;
                break;
            }

            if (!dirs.TryGetValue(current, out var node))
            {
                // With no resolver, or when the open fails, basePath stays null and the chain is
                // marked unresolvable.
                basePath = resolve?.Invoke(current)?.TrimEnd('\\');
                cache[current] = basePath;
                break;
            }

            // A directory that is its own parent is treated as the root.
            if (node.Parent == current)
            {
                basePath = drive;
                break;
            }

            chain.Add(current);
            current = node.Parent;
        }

        if (basePath is null)
        {
            foreach (var entry in chain)
            {
                cache[entry] = null;
            }

            cache[reference] = null;
            return null;
        }

        // The path is built from the top of the chain down, caching each level. For example, with
        // 100 "Games" under the root and 200 "GTA" under 100, a call for 200 collects [200, 100],
        // then caches 100 as "C:\Games" and 200 as "C:\Games\GTA".
        for (var i = chain.Count - 1; i >= 0; i--)
        {
            basePath += "\\" + dirs[chain[i]].Name;
            cache[chain[i]] = basePath;
        }

        cache[reference] = basePath;
        return basePath;
    }

    private static string? OpenFileByIdPath(SafeFileHandle volume, ulong reference)
    {
        var descriptor = new NativeMethods.FILE_ID_DESCRIPTOR
        {
            dwSize = Marshal.SizeOf<NativeMethods.FILE_ID_DESCRIPTOR>(),
            Type = 0 /* FileIdType */,
            FileId = (long)reference
        };

        // BACKUP_SEMANTICS is required to open a directory. Only attribute read access is
        // requested, and all sharing modes are allowed.
        using var file = NativeMethods.OpenFileById(volume, ref descriptor,
            0x80 /* READ_ATTRIBUTES */, 0x7 /* ALL */, IntPtr.Zero, 0x02000000 /* BACKUP_SEMANTICS */);
        if (file.IsInvalid)
        {
            return null;
        }

        var pathBuffer = new StringBuilder(1024);
        var length = NativeMethods.GetFinalPathNameByHandle(file, pathBuffer, pathBuffer.Capacity, 0);
        // A returned length at or above capacity means the buffer was too small, so the path is
        // dropped.
        if (length <= 0 || length >= pathBuffer.Capacity)
        {
            return null;
        }

        var full = pathBuffer.ToString();
        // "\\?\C:\Games" becomes "C:\Games". Any other form, such as a \\?\UNC\ path, yields null.
        return full.StartsWith(@"\\?\", StringComparison.Ordinal) && full.Length >= 6 && full[5] == ':'
            ? full[4..]
            : null;
    }
}
