using System.Buffers.Binary;
using System.Text;
using Snappier;

namespace BelveVan.Tests;

/// <summary>Builds forensic artifact files byte by byte, in the formats the readers parse.</summary>
internal static partial class ArtifactBuilders
{
    /// <summary>
    /// An uncompressed version-30 Prefetch file: header, file information (the 224-byte layout, or
    /// the 216-byte one with <paramref name="variant2"/>), no metrics, trace chains or volumes, then
    /// the file-name strings.
    /// </summary>
    public static byte[] Prefetch30(string exeName, int runCount, DateTimeOffset[] runTimes, string[] referencedFiles,
        bool variant2 = false)
    {
        int stringsAt = variant2 ? 0x128 : 0x130;
        byte[] strings = Encoding.Unicode.GetBytes(string.Concat(referencedFiles.Select(f => f + "\0")));
        var pf = new byte[stringsAt + strings.Length];
        void Put(int at, int value) => BinaryPrimitives.WriteInt32LittleEndian(pf.AsSpan(at), value);

        Put(0, 30);
        "SCCA"u8.CopyTo(pf.AsSpan(4));
        Put(0x08, 0x11);
        Put(0x0C, pf.Length);
        Encoding.Unicode.GetBytes(exeName).CopyTo(pf.AsSpan(0x10));
        // Metrics and trace chain arrays (empty) and the strings follow the file information.
        Put(0x54, stringsAt);
        Put(0x5C, stringsAt);
        Put(0x64, stringsAt);
        Put(0x68, strings.Length);
        Put(0x6C, pf.Length);
        for (int i = 0; i < runTimes.Length; i++)
            BinaryPrimitives.WriteInt64LittleEndian(pf.AsSpan(0x80 + i * 8), runTimes[i].ToFileTime());
        Put(variant2 ? 0xC8 : 0xD0, runCount);
        strings.CopyTo(pf, stringsAt);
        return pf;
    }

    /// <summary>
    /// A LevelDB table of two data blocks, the first stored raw, the second Snappy-compressed, then
    /// an empty metaindex block, the index block and the footer. Keys are prefix-compressed.
    /// </summary>
    public static byte[] LevelDbTable(IEnumerable<(byte[] Key, byte[] Value)> rawBlock,
        IEnumerable<(byte[] Key, byte[] Value)> snappyBlock)
    {
        using var file = new MemoryStream();
        var index = new List<(byte[] Key, byte[] Value)>();
        foreach (var (entries, snappy) in new[] { (rawBlock.ToList(), false), (snappyBlock.ToList(), true) })
            index.Add((entries[^1].Key, WriteBlock(file, entries, snappy)));
        // Footer: metaindex and index handles, zero padding to 40 bytes, the magic number.
        var footer = new byte[48];
        byte[] handles = [.. WriteBlock(file, [], false), .. WriteBlock(file, index, false)];
        handles.CopyTo(footer, 0);
        BinaryPrimitives.WriteUInt64LittleEndian(footer.AsSpan(40), 0xdb4775248b80fb57);
        file.Write(footer);
        return file.ToArray();
    }

    /// <summary>Writes one block (restart every 16 entries) with its trailer and returns its handle.</summary>
    private static byte[] WriteBlock(MemoryStream file, List<(byte[] Key, byte[] Value)> entries, bool snappy)
    {
        using var block = new MemoryStream();
        var restarts = new List<int>();
        byte[] previous = [];
        for (int i = 0; i < entries.Count; i++)
        {
            var (key, value) = entries[i];
            int shared = 0;
            if (i % 16 == 0)
                restarts.Add((int)block.Length);
            else
                while (shared < Math.Min(key.Length, previous.Length) && key[shared] == previous[shared]) shared++;
            block.Write([.. Varint(shared), .. Varint(key.Length - shared), .. Varint(value.Length), .. key.AsSpan(shared), .. value]);
            previous = key;
        }
        if (restarts.Count == 0)
            restarts.Add(0);
        foreach (int r in restarts.Append(restarts.Count))
            block.Write(BitConverter.GetBytes(r));

        byte[] stored = snappy ? Snappy.CompressToArray(block.ToArray()) : block.ToArray();
        byte[] handle = [.. Varint(file.Length), .. Varint(stored.Length)];
        file.Write(stored);
        file.Write([snappy ? (byte)1 : (byte)0, 0, 0, 0, 0]);
        return handle;
    }

    private static byte[] Varint(long value)
    {
        var bytes = new List<byte>();
        for (; value >= 0x80; value >>= 7)
            bytes.Add((byte)(value | 0x80));
        bytes.Add((byte)value);
        return [.. bytes];
    }
}
