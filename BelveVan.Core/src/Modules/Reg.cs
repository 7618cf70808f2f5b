/*
 * Opens keys read-only through the 64-bit registry view and reads a string or integer value from
 * them. Any failure to open turns into null, so callers check only for a missing result.
 */
using Microsoft.Win32;

namespace BelveVan.Core.Modules;

/// <summary>64-bit registry reads that never throw.</summary>
internal static class Reg
{
    public static RegistryKey? Open(RegistryHive hive, string path)
    {
        try
        {
            return RegistryKey.OpenBaseKey(hive, RegistryView.Registry64).OpenSubKey(path, writable: false);
        }
        catch
        {
            return null; // transient: the key vanished, or the hive is protected
        }
    }

    public static string? GetString(RegistryHive hive, string path, string name)
    {
        using var key = Open(hive, path);
        return key?.GetValue(name)?.ToString();
    }

    public static int? GetInt(RegistryHive hive, string path, string name)
    {
        using var key = Open(hive, path);
        // A DWORD comes back as is, a QWORD is cast to int, and a string is used if it parses as
        // an integer. Any other type, or a missing key or value, gives null.
        return key?.GetValue(name) switch
        {
            int i => i,
            long l => (int)l,
            string s when int.TryParse(s, out var i) => i,
            _ => null,
        };
    }
}
