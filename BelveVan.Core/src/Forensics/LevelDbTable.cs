using System.Buffers.Binary;
using System.IO;
using Snappier;

namespace BelveVan.Core.Forensics;

/// <summary>
/// Reads the entries of one LevelDB table file (.ldb), as Chromium-based apps such as Discord keep
/// their Local Storage in. Block checksums and the filter/meta blocks are not read.
/// </summary>
public static class LevelDbTable
{
    private const ulong Magic = 0xdb4775248b80fb57;
    private const int FooterSize = 48;
    private const int TrailerSize = 5; // compression type byte + CRC32 after every block

    /// <summary>
    /// Every (key, value) of the table's data blocks in order, keys with their shared prefixes
    /// restored (internal keys: the user key followed by the 8-byte sequence/type tag). Throws
    /// InvalidDataException, ArgumentException, IndexOutOfRangeException or OverflowException on a
    /// malformed table.
    /// </summary>
    public static IEnumerable<(byte[] Key, byte[] Value)> Entries(byte[] table)
    {
        if (table.Length < FooterSize || BinaryPrimitives.ReadUInt64LittleEndian(table.AsSpan(table.Length - 8)) != Magic)
            throw new InvalidDataException("Not a LevelDB table.");

        // The footer holds the metaindex handle, then the index handle.
        int at = table.Length - FooterSize;
        ReadHandle(table, ref at);
        var entries = new List<(byte[] Key, byte[] Value)>();
        // Each index entry's value is the handle of one data block.
        foreach (var (_, handle) in Block(table, ReadHandle(table, ref at)))
        {
            int h = 0;
            entries.AddRange(Block(table, ReadHandle(handle, ref h)));
        }
        return entries;
    }

    private static (int Offset, int Size) ReadHandle(byte[] data, ref int at) =>
        (checked((int)ReadVarint(data, ref at)), checked((int)ReadVarint(data, ref at)));

    /// <summary>
    /// The entries of one block: each is (shared key length, unshared key length, value length) as
    /// varints, the unshared key bytes, the value. A restart array (uint32 offsets, then their count)
    /// ends the block.
    /// </summary>
    private static List<(byte[] Key, byte[] Value)> Block(byte[] table, (int Offset, int Size) handle)
    {
        var stored = table.AsSpan(handle.Offset, checked(handle.Size + TrailerSize));
        byte[] block = stored[handle.Size] switch
        {
            0 => stored[..handle.Size].ToArray(),
            1 => Snappy.DecompressToArray(stored[..handle.Size]),
            var type => throw new InvalidDataException($"Unknown LevelDB block compression {type}."),
        };

        int restarts = BinaryPrimitives.ReadInt32LittleEndian(block.AsSpan(block.Length - 4));
        int end = block.Length - 4 - checked(restarts * 4);
        if ((uint)end > (uint)(block.Length - 4))
            throw new InvalidDataException("Bad LevelDB restart array.");

        var entries = new List<(byte[] Key, byte[] Value)>();
        byte[] key = [];
        for (int at = 0; at < end;)
        {
            int shared = checked((int)ReadVarint(block, ref at));
            int unshared = checked((int)ReadVarint(block, ref at));
            int valueLength = checked((int)ReadVarint(block, ref at));
            key = [.. key.AsSpan(0, shared), .. block.AsSpan(at, unshared)];
            at += unshared;
            entries.Add((key, block.AsSpan(at, valueLength).ToArray()));
            at += valueLength;
        }
        return entries;
    }

    private static ulong ReadVarint(byte[] data, ref int at)
    {
        ulong value = 0;
        for (int shift = 0; shift < 64; shift += 7)
        {
            byte b = data[at++];
            value |= (ulong)(b & 0x7F) << shift;
            if (b < 0x80)
                return value;
        }
        throw new InvalidDataException("LevelDB varint too long.");
    }
}
