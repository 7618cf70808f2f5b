using System.Buffers.Binary;
using System.Text;

namespace BelveVan.Tests;

internal static partial class ArtifactBuilders
{
    private const uint CfbEndOfChain = 0xFFFFFFFE, CfbNoStream = 0xFFFFFFFF;

    /// <summary>Writes an automatic jump list whose one entry links to the target into the user's Recent folder.</summary>
    public static void AutomaticJumpList(string target) =>
        File.WriteAllBytes(Path.Combine(TestHome.Dir(Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData),
                "Microsoft", "Windows", "Recent", "AutomaticDestinations"), "5f7b5f1e01b83767.automaticDestinations-ms"),
            CompoundFile(("1", ShellLink(target)), ("DestList", new byte[32])));

    /// <summary>
    /// A compound file (version 3, 512-byte sectors) with up to three streams. Each stream takes
    /// 4096 bytes, the mini stream cutoff, so all of them live in regular sectors.
    /// </summary>
    public static byte[] CompoundFile(params (string Name, byte[] Data)[] streams)
    {
        const int sector = 512, perStream = 8;
        // Header, then sector 0 (FAT), sector 1 (directory) and the streams from sector 2 on.
        var file = new byte[sector * (3 + streams.Length * perStream)];
        var header = file.AsSpan(0, sector);
        BinaryPrimitives.WriteUInt64LittleEndian(header, 0xE11AB1A1E011CFD0);
        foreach (var (offset, value) in new[] { (24, 0x3E), (26, 3), (28, 0xFFFE), (30, 9), (32, 6) })
            BinaryPrimitives.WriteUInt16LittleEndian(header[offset..], (ushort)value);
        header[76..].Fill(0xFF);
        foreach (var (offset, value) in new[] { (44, 1u), (48, 1u), (56, 4096u), (60, CfbEndOfChain), (68, CfbEndOfChain), (76, 0u) })
            BinaryPrimitives.WriteUInt32LittleEndian(header[offset..], value);

        var fat = file.AsSpan(sector, sector);
        fat.Fill(0xFF);
        BinaryPrimitives.WriteUInt32LittleEndian(fat, 0xFFFFFFFD); // the FAT's own sector
        BinaryPrimitives.WriteUInt32LittleEndian(fat[4..], CfbEndOfChain); // directory
        var directory = file.AsSpan(2 * sector, sector);
        CfbEntry(directory, "Root Entry", 5, child: 1, right: CfbNoStream, start: CfbEndOfChain, size: 0);
        for (var i = 0; i < streams.Length; i++)
        {
            var first = 2 + i * perStream;
            for (var s = first; s < first + perStream; s++)
                BinaryPrimitives.WriteUInt32LittleEndian(fat[(s * 4)..], s == first + perStream - 1 ? CfbEndOfChain : (uint)s + 1);
            CfbEntry(directory[((i + 1) * 128)..], streams[i].Name, 2, child: CfbNoStream,
                right: i + 1 < streams.Length ? (uint)i + 2 : CfbNoStream, start: (uint)first, size: perStream * sector);
            streams[i].Data.CopyTo(file.AsSpan((first + 1) * sector));
        }
        return file;
    }

    private static void CfbEntry(Span<byte> entry, string name, byte type, uint child, uint right, uint start, uint size)
    {
        Encoding.Unicode.GetBytes(name).CopyTo(entry);
        BinaryPrimitives.WriteUInt16LittleEndian(entry[64..], (ushort)((name.Length + 1) * 2));
        entry[66] = type;
        entry[67] = 1; // black
        BinaryPrimitives.WriteUInt32LittleEndian(entry[68..], CfbNoStream);
        BinaryPrimitives.WriteUInt32LittleEndian(entry[72..], right);
        BinaryPrimitives.WriteUInt32LittleEndian(entry[76..], child);
        BinaryPrimitives.WriteUInt32LittleEndian(entry[116..], start);
        BinaryPrimitives.WriteUInt32LittleEndian(entry[120..], size);
    }
}
