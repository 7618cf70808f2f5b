using System.Text;

namespace BelveVan.Tests;

internal static partial class ArtifactBuilders
{
    /// <summary>
    /// A minimal shell link (MS-SHLLINK): header, LinkInfo with a VolumeID and the local base path
    /// in ANSI and Unicode, terminal block.
    /// </summary>
    internal static byte[] ShellLink(string targetPath)
    {
        var ansi = Encoding.ASCII.GetBytes(targetPath + "\0");
        var unicode = Encoding.Unicode.GetBytes(targetPath + "\0");
        const int infoHeader = 0x24, volumeId = 0x11;
        int basePath = infoHeader + volumeId, suffix = basePath + ansi.Length, basePathUnicode = suffix + 1,
            suffixUnicode = basePathUnicode + unicode.Length;

        using var stream = new MemoryStream();
        using var w = new BinaryWriter(stream);
        w.Write(0x4C);
        w.Write(new Guid("00021401-0000-0000-c000-000000000046").ToByteArray());
        w.Write(0x2 | 0x80);                // HasLinkInfo | IsUnicode
        w.Write(0x20);                      // FILE_ATTRIBUTE_ARCHIVE
        w.Write(new byte[3 * 8 + 4 + 4]);   // times, file size, icon index
        w.Write(1);                         // SW_SHOWNORMAL
        w.Write(new byte[2 + 2 + 4 + 4]);   // hot key, reserved

        w.Write(suffixUnicode + 2);         // LinkInfoSize
        foreach (var field in new[] { infoHeader, 1, infoHeader, basePath, 0, suffix, basePathUnicode, suffixUnicode })
            w.Write(field);                 // header size, VolumeIDAndLocalBasePath, offsets
        foreach (var field in new[] { volumeId, 3, 0, 0x10 })
            w.Write(field);                 // VolumeID: size, DRIVE_FIXED, serial, label offset
        w.Write((byte)0);                   // empty volume label
        w.Write(ansi);
        w.Write((byte)0);                   // empty common path suffix
        w.Write(unicode);
        w.Write((short)0);
        w.Write(0);                         // terminal block
        return stream.ToArray();
    }
}
