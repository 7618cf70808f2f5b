namespace BelveVan.Core.Forensics;

/// <summary>ROT13, which UserAssist value names are encoded with.</summary>
public static class Rot13
{
    /// <summary>Rotates ASCII letters by 13 places; every other character is kept.</summary>
    public static string Decode(string value) => string.Create(value.Length, value, static (chars, source) =>
    {
        for (var i = 0; i < source.Length; i++)
        {
            var c = source[i];
            chars[i] = c switch
            {
                >= 'a' and <= 'z' => (char)('a' + (c - 'a' + 13) % 26),
                >= 'A' and <= 'Z' => (char)('A' + (c - 'A' + 13) % 26),
                _ => c,
            };
        }
    });
}
