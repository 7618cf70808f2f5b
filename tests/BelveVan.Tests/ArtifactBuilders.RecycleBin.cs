using System.Buffers.Binary;
using System.Text;

namespace BelveVan.Tests;

internal static partial class ArtifactBuilders
{
    /// <summary>
    /// A Recycle Bin $I record: version, original size, deletion time, then the path as a fixed
    /// 260-character field (version 1) or as a character count with the NUL-terminated path (version 2).
    /// </summary>
    public static byte[] RecycleBinInfo(int version, string originalPath, long size, DateTimeOffset deleted)
    {
        byte[] path = Encoding.Unicode.GetBytes(originalPath + "\0");
        var record = new byte[version == 1 ? 24 + 520 : 28 + path.Length];
        BinaryPrimitives.WriteInt64LittleEndian(record, version);
        BinaryPrimitives.WriteInt64LittleEndian(record.AsSpan(8), size);
        BinaryPrimitives.WriteInt64LittleEndian(record.AsSpan(16), deleted.ToFileTime());
        if (version != 1)
            BinaryPrimitives.WriteInt32LittleEndian(record.AsSpan(24), originalPath.Length + 1);
        path.CopyTo(record, version == 1 ? 24 : 28);
        return record;
    }
}
