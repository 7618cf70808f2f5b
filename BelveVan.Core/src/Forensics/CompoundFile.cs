/*
 * Reads streams out of an OLE2 compound file held entirely in memory. The constructor checks the
 * header, collects FAT sector numbers from the header and the DIFAT chain, and builds the FAT. It
 * then walks the directory to list type-2 streams and find the root entry's mini-stream, and loads
 * the mini-FAT and mini-stream. Read finds a stream by name and follows its chain through
 * ReadChain. The order matters: _fat must exist before any chain is read, and _miniStream before
 * any mini read.
 */
using System.Buffers.Binary;
using System.IO;

namespace BelveVan.Core.Forensics;

/// <summary>
/// Minimal reader for Compound File Binary Format ("OLE2"). Only stream enumeration and full
/// reads of a stream are needed, so this does not implement the full format (no nested storages).
/// </summary>
public sealed class CompoundFile
{
    /// <summary>
    /// Substituted at the end of ReadChain when a sector has no table entry; like every value from
    /// 0xFFFFFFFC up, it ends the chain.
    /// </summary>
    private const uint EndOfChain = 0xFFFFFFFE;
    private const int MaxChain = 1024 * 1024;

    private readonly byte[] _data;
    private readonly int _sectorSize;
    private readonly int _miniSectorSize;
    private readonly uint _miniCutoff;
    private readonly uint[] _fat;
    private readonly uint[] _miniFat;
    private readonly byte[] _miniStream;

    public IReadOnlyList<(string Name, uint Start, long Size)> Streams { get; }

    public CompoundFile(byte[] data)
    {
        _data = data;
        // The first 512 bytes are the header, which must begin with the fixed 8-byte signature.
        if (data.Length < 512 || BinaryPrimitives.ReadUInt64LittleEndian(data) != 0xE11AB1A1E011CFD0)
        {
            throw new InvalidDataException("Not a compound file.");
        }

        // Sizes are stored as powers of two: shift 9 gives 512-byte sectors, 12 gives 4096, and
        // mini shift 6 gives 64-byte mini sectors.
        var shift = BinaryPrimitives.ReadUInt16LittleEndian(data.AsSpan(30));
        var miniShift = BinaryPrimitives.ReadUInt16LittleEndian(data.AsSpan(32));
        if (shift is not 9 and not 12 || miniShift != 6)
        {
            throw new InvalidDataException("Unsupported sector size.");
        }

        _sectorSize = 1 << shift;
        _miniSectorSize = 1 << miniShift;
        // Streams smaller than this size are stored in mini sectors; Read compares against it.
        _miniCutoff = BinaryPrimitives.ReadUInt32LittleEndian(data.AsSpan(56));

        // The file allocation table is listed in up to 109 header entries, continued through
        // DIFAT sectors.
        List<uint> fatSectors = new();
        for (var i = 0; i < 109; i++)
        {
            Add(fatSectors, BinaryPrimitives.ReadUInt32LittleEndian(data.AsSpan(76 + i * 4)));
        }
        var dif = BinaryPrimitives.ReadUInt32LittleEndian(data.AsSpan(68));
        // Each DIFAT sector holds sectorSize/4 - 1 FAT sector numbers, and its last uint points to
        // the next DIFAT sector. With 512-byte sectors that is 127 entries. The walk stops at a
        // marker value or after 4096 sectors.
        for (var chain = 0; dif < 0xFFFFFFFC && chain < 4096; chain++)
        {
            var offset = Offset(dif);
            for (var i = 0; i < _sectorSize / 4 - 1; i++)
            {
                Add(fatSectors, BinaryPrimitives.ReadUInt32LittleEndian(data.AsSpan(offset + i * 4)));
            }
            dif = BinaryPrimitives.ReadUInt32LittleEndian(data.AsSpan(offset + _sectorSize - 4));
        }
        // Each FAT sector adds sectorSize/4 next-sector entries, so a 512-byte sector adds 128.
        _fat = fatSectors.SelectMany(s => ReadUInts(Offset(s), _sectorSize / 4)).ToArray();

        // The directory's size is unknown, so long.MaxValue makes the read run until the chain's
        // end marker.
        var directory = ReadChain(BinaryPrimitives.ReadUInt32LittleEndian(data.AsSpan(48)), long.MaxValue, false) ?? Array.Empty<byte>();
        List<(string, uint, long)> streams = new();
        uint miniStreamStart = 0;
        long miniStreamSize = 0;
        // Directory entries are 128 bytes. The name length counts bytes including a 2-byte
        // terminator, which is dropped, so 2 to 64 bytes is a valid range.
        for (var pos = 0; pos + 128 <= directory.Length; pos += 128)
        {
            var nameLength = BinaryPrimitives.ReadUInt16LittleEndian(directory.AsSpan(pos + 64));
            var type = directory[pos + 66];
            if (nameLength is < 2 or > 64)
            {
                continue;
            }

            var name = System.Text.Encoding.Unicode.GetString(directory, pos, nameLength - 2);
            var start = BinaryPrimitives.ReadUInt32LittleEndian(directory.AsSpan(pos + 116));
            var size = (long)BinaryPrimitives.ReadUInt32LittleEndian(directory.AsSpan(pos + 120));
            if (type == 5) // root storage: its stream holds the mini-stream
            {
                miniStreamStart = start;
                miniStreamSize = size;
            }
            else if (type == 2) // stream
            {
                streams.Add((name, start, size));
            }
        }

        Streams = streams;

        // The mini-FAT and mini-stream follow the main FAT. Only used for streams under the cutoff.
        var miniFat = ReadChain(BinaryPrimitives.ReadUInt32LittleEndian(data.AsSpan(60)), long.MaxValue, false);
        _miniFat = miniFat is { Length: > 0 }
            ? Enumerable.Range(0, miniFat.Length / 4).Select(i => BinaryPrimitives.ReadUInt32LittleEndian(miniFat.AsSpan(i * 4))).ToArray()
            : Array.Empty<uint>();
        // The mini-stream itself lives in ordinary sectors, so it is read through the main FAT.
        _miniStream = miniStreamSize > 0 ? ReadChain(miniStreamStart, miniStreamSize, false) ?? Array.Empty<byte>() : Array.Empty<byte>();
    }

    public byte[]? Read(string name)
    {
        foreach (var (n, start, size) in Streams)
        {
            if (n == name)
            {
                // If two streams share a name, the first one listed is read.
                return ReadChain(start, size, size < _miniCutoff);
            }
        }
        return null;
    }

    private static void Add(List<uint> list, uint sector)
    {
        // Values from 0xFFFFFFFC up are markers for free, end-of-chain, FAT or DIFAT entries, not
        // real sector numbers.
        if (sector < 0xFFFFFFFC)
        {
            list.Add(sector);
        }
    }

    private int Offset(uint sector)
    {
        // Sector 0 starts just after the header slot, so with 4096-byte sectors, sector 3 begins
        // at (3 + 1) × 4096 = 16384.
        var position = (sector + 1L) * _sectorSize;
        return position < _data.Length
            ? (int)position
            : throw new InvalidDataException("Sector out of range.");
    }

    private IEnumerable<uint> ReadUInts(int offset, int count)
    {
        for (var i = 0; i < count && offset + i * 4 + 4 <= _data.Length; i++)
        {
            yield return BinaryPrimitives.ReadUInt32LittleEndian(_data.AsSpan(offset + i * 4));
        }
    }

    private byte[]? ReadChain(uint start, long size, bool mini)
    {
        var table = mini ? _miniFat : _fat;
        var sectorSize = mini ? _miniSectorSize : _sectorSize;
        using MemoryStream output = new();
        // Allows one step more than the buffer has sectors: 1 MiB of data with 512-byte sectors
        // allows 2049 steps.
        long limit = Math.Min(MaxChain, (mini ? _miniStream.Length : _data.Length) / Math.Max(1, sectorSize) + 1);
        HashSet<uint> seen = new();
        var sector = start;
        uint steps = 0;
        while (sector < 0xFFFFFFFC && output.Length < size)
        {
            // The seen set catches chains that loop back on themselves.
            if (steps > limit || sector >= table.Length || !seen.Add(sector))
            {
                throw new InvalidDataException("Broken sector chain.");
            }

            if (mini)
            {
                var position = (long)sector * sectorSize;
                if (position >= _miniStream.Length)
                {
                    throw new InvalidDataException("Mini sector out of range.");
                }
                output.Write(_miniStream, (int)position, (int)Math.Min(sectorSize, _miniStream.Length - position));
            }
            else
            {
                var offset = Offset(sector);
                output.Write(_data, offset, Math.Min(sectorSize, _data.Length - offset));
            }

            sector = sector < table.Length ? table[(int)sector] : EndOfChain;
            steps++;
        }
        var result = output.ToArray();
        // Whole sectors overshoot the size: a 100-byte mini stream reads two 64-byte sectors, 128
        // bytes, which are trimmed to 100.
        return size < result.Length ? result[..(int)size] : result;
    }
}
