using System.ComponentModel;
using Microsoft.Win32;
using BelveVan.Core.Native;

namespace BelveVan.Core.Forensics;

/// <summary>
/// A registry hive file (such as Amcache.hve) loaded read-only as a private key with
/// RegLoadAppKey; the hive is unloaded when the last handle to it closes.
/// </summary>
public sealed class OfflineHive : IDisposable
{
    private OfflineHive(RegistryKey root) => Root = root;

    public RegistryKey Root { get; }

    /// <summary>Loads the hive, or returns null with the reason in <paramref name="error"/>.</summary>
    public static OfflineHive? Open(string hivePath, out string? error)
    {
        // RegLoadAppKey creates a missing hive, which would hide that the file was deleted.
        if (!File.Exists(hivePath))
        {
            error = "the file does not exist";
            return null;
        }
        try
        {
            var status = NativeMethods.RegLoadAppKey(hivePath, out var handle, NativeMethods.KEY_READ, 0, 0);
            if (status != 0)
            {
                handle.Dispose();
                error = new Win32Exception(status).Message;
                return null;
            }

            error = null;
            return new OfflineHive(RegistryKey.FromHandle(handle));
        }
        catch (DllNotFoundException)
        {
            // Off Windows there is no advapi32; the module reports this like any other failure.
            error = "the Windows registry API is not available on this system";
            return null;
        }
    }

    /// <summary>The key's last-write time, or null when it cannot be read.</summary>
    public static DateTimeOffset? LastWrite(RegistryKey key)
    {
        try
        {
            var status = NativeMethods.RegQueryInfoKey(key.Handle, IntPtr.Zero, IntPtr.Zero, IntPtr.Zero, IntPtr.Zero,
                IntPtr.Zero, IntPtr.Zero, IntPtr.Zero, IntPtr.Zero, IntPtr.Zero, IntPtr.Zero, out var fileTime);
            return status == 0 && fileTime > 0 ? new DateTimeOffset(DateTime.FromFileTimeUtc(fileTime)) : null;
        }
        // A FILETIME past year 9999 (a corrupt hive) is out of range for DateTime.
        catch (Exception ex) when (ex is DllNotFoundException or ArgumentOutOfRangeException)
        {
            return null;
        }
    }

    public void Dispose() => Root.Dispose();
}
