/*
 * Decides whether a PE file on disk carries a valid Authenticode signature and reports it as a
 * SignatureInfo. Verify skips missing paths and otherwise memoises VerifyUncached per path.
 * VerifyUncached asks WinVerifyTrust about an embedded signature first and falls back to the
 * Windows catalog database when that check fails. Both WinVerifyTrust paths build their request
 * with NewTrustData and make a second close call to release provider state. GetSigner reads the
 * embedded certificate only to fill in a display name.
 */
using System.Collections.Concurrent;
using System.Linq;
using System.Runtime.InteropServices;
using System.Security.Cryptography.X509Certificates;
using Microsoft.Win32.SafeHandles;
using BelveVan.Core.Native;

namespace BelveVan.Core.Forensics;

public sealed record SignatureInfo(SignatureState State, string? Signer)
{
    /// <summary>
    /// Unsigned, Invalid and Unknown all count as untrusted.
    /// </summary>
    public bool IsTrusted => State is SignatureState.SignedEmbedded or SignatureState.SignedCatalog;
}

/// <summary>
/// Authenticates PE signatures, embedded first, then through the Windows catalogs.
/// Results are cached per path.
/// </summary>
public static class SignatureVerifier
{
    /// <summary>
    /// These three codes mean the file has no signature or no provider recognises its format. They
    /// map to Unsigned rather than Invalid.
    /// </summary>
    private const int TRUST_E_NOSIGNATURE = unchecked((int)0x800B0100);
    private const int TRUST_E_SUBJECT_FORM_UNKNOWN = unchecked((int)0x800B0003);
    private const int TRUST_E_PROVIDER_UNKNOWN = unchecked((int)0x800B0001);

    /// <summary>
    /// Keys compare case-insensitively, so "C:\A.exe" and "c:\a.exe" share one entry. Nothing in
    /// this class removes entries, so a file that changes after its first check keeps its first
    /// result.
    /// </summary>
    private static readonly ConcurrentDictionary<string, SignatureInfo> Cache =
        new(StringComparer.OrdinalIgnoreCase);

    public static SignatureInfo Verify(string path)
    {
        // Missing paths return before the cache, so a file that appears later is still checked.
        if (string.IsNullOrEmpty(path) || !File.Exists(path))
        {
            return new SignatureInfo(SignatureState.Unknown, null);
        }

        // Under concurrent calls GetOrAdd may run VerifyUncached more than once for a path, but
        // only one result is stored.
        return Cache.GetOrAdd(path, VerifyUncached);
    }

    private static SignatureInfo VerifyUncached(string path)
    {
        try
        {
            // Zero means WinVerifyTrust accepted the embedded signature.
            var embedded = VerifyEmbedded(path);
            if (embedded == 0)
            {
                return new SignatureInfo(SignatureState.SignedEmbedded, GetSigner(path));
            }

            var unsigned = embedded is TRUST_E_PROVIDER_UNKNOWN or TRUST_E_SUBJECT_FORM_UNKNOWN or TRUST_E_NOSIGNATURE;
            // The catalog lookup runs for any embedded failure, including a tampered signature. A
            // system file listed in a catalog still ends up trusted.
            if (VerifyCatalog(path))
            {
                return new SignatureInfo(SignatureState.SignedCatalog, "Microsoft Windows (catalog)");
            }

            // Any other nonzero code means a signature exists but failed verification, so the
            // signer is still reported for context.
            return unsigned ? new SignatureInfo(SignatureState.Unsigned, null) : new SignatureInfo(SignatureState.Invalid, GetSigner(path));
        }
        catch
        {
            // An exception is returned rather than thrown, so Unknown is cached for that path too.
            return new SignatureInfo(SignatureState.Unknown, null);
        }
    }

    private static string? GetSigner(string path)
    {
        try
        {
            // Reads the signer certificate from the embedded signature only, which is why catalog
            // results use a fixed label instead.
            using var cert = X509Certificate.CreateFromSignedFile(path);
            var subject = cert.Subject;
            // "CN=Foo, O=..." — pull the CN
            var cn = subject.Split(',')
                .Select(p => p.Trim())
                .FirstOrDefault(p => p.StartsWith("CN=", StringComparison.OrdinalIgnoreCase));
            // For example, "CN=\"Foo\", O=Bar" gives Foo. A subject without a CN part is returned
            // whole.
            return cn is null ? subject : cn[3..].Trim('"');
        }
        catch
        {
            return null;
        }
    }

    private static int VerifyEmbedded(string path)
    {
        var fileInfo = new NativeMethods.WINTRUST_FILE_INFO
        {
            cbStruct = (uint)Marshal.SizeOf<NativeMethods.WINTRUST_FILE_INFO>(),
            pcwszFilePath = path
        };
        // WINTRUST_DATA takes the file info by pointer, so the struct is copied into unmanaged
        // memory first.
        var pFileInfo = Marshal.AllocHGlobal(Marshal.SizeOf<NativeMethods.WINTRUST_FILE_INFO>());
        try
        {
            Marshal.StructureToPtr(fileInfo, pFileInfo, false);
            var data = NewTrustData(NativeMethods.WTD_CHOICE_FILE, pFileInfo);
            var action = NativeMethods.WINTRUST_ACTION_GENERIC_VERIFY_V2;
            // The result is an HRESULT-style code, zero on success, which VerifyUncached
            // classifies.
            var result = NativeMethods.WinVerifyTrust(IntPtr.Zero, ref action, ref data);

            // Required cleanup of the cached provider state.
            data.dwStateAction = NativeMethods.WTD_STATEACTION_CLOSE;
            NativeMethods.WinVerifyTrust(IntPtr.Zero, ref action, ref data);
            return result;
        }
        finally
        {
            // DestroyStructure frees the unmanaged copy of the path string that StructureToPtr
            // allocated, before the block itself is freed.
            Marshal.DestroyStructure<NativeMethods.WINTRUST_FILE_INFO>(pFileInfo);
            Marshal.FreeHGlobal(pFileInfo);
        }
    }

    private static bool VerifyCatalog(string path)
    {
        // The admin context uses SHA256 hashing, so the catalog lookup below matches members by
        // their SHA256 hash.
        if (!NativeMethods.CryptCATAdminAcquireContext2(out var catAdmin, IntPtr.Zero, "SHA256", IntPtr.Zero, 0))
        {
            return false;
        }

        var catInfoHandle = IntPtr.Zero;

        try
        {
            // 0x8000_0000 is GENERIC_READ. Sharing write access lets files that are open elsewhere
            // still be hashed.
            using var file = NativeMethods.CreateFile(path, 0x8000_0000, NativeMethods.FILE_SHARE_READ | NativeMethods.FILE_SHARE_WRITE, IntPtr.Zero, NativeMethods.OPEN_EXISTING, 0, IntPtr.Zero);
            if (file.IsInvalid)
            {
                return false;
            }

            // Size query, then the actual hash.
            uint hashSize = 0;
            // The first call passes no buffer and only fills hashSize. A zero size means the hash
            // could not be computed.
            NativeMethods.CryptCATAdminCalcHashFromFileHandle2(catAdmin, file, ref hashSize, null, 0);
            if (hashSize == 0)
            {
                return false;
            }

            var hash = new byte[hashSize];
            if (!NativeMethods.CryptCATAdminCalcHashFromFileHandle2(catAdmin, file, ref hashSize, hash, 0))
            {
                return false;
            }

            // This handle has to be released through the admin context, which the outer finally
            // does before releasing the context itself.
            catInfoHandle = NativeMethods.CryptCATAdminEnumCatalogFromHash(catAdmin, hash, hashSize, 0, IntPtr.Zero);
            if (catInfoHandle == IntPtr.Zero)
            {
                return false;
            }

            var catInfo = new NativeMethods.CATALOG_INFO { cbStruct = (uint)Marshal.SizeOf<NativeMethods.CATALOG_INFO>() };
            if (!NativeMethods.CryptCATCatalogInfoFromContext(catInfoHandle, ref catInfo, 0))
            {
                return false;
            }

            // The catalog member tag is the file hash as uppercase hex.
            var hashHex = Convert.ToHexString(hash);
            var catInfoStruct = new NativeMethods.WINTRUST_CATALOG_INFO
            {
                cbStruct = (uint)Marshal.SizeOf<NativeMethods.WINTRUST_CATALOG_INFO>(),
                pcwszCatalogFilePath = catInfo.wszCatalogFile,
                pcwszMemberTag = hashHex,
                pcwszMemberFilePath = path,
                hCatAdmin = catAdmin
            };

            var pCat = Marshal.AllocHGlobal(Marshal.SizeOf<NativeMethods.WINTRUST_CATALOG_INFO>());
            try
            {
                Marshal.StructureToPtr(catInfoStruct, pCat, false);
                var data = NewTrustData(NativeMethods.WTD_CHOICE_CATALOG, pCat);
                var action = NativeMethods.DRIVER_ACTION_VERIFY;
                var result = NativeMethods.WinVerifyTrust(IntPtr.Zero, ref action, ref data);
                data.dwStateAction = NativeMethods.WTD_STATEACTION_CLOSE;
                NativeMethods.WinVerifyTrust(IntPtr.Zero, ref action, ref data);
                // Only the verify result counts. The close call releases the state the verify call
                // left open.
                return result == 0;
            }
            finally
            {
                Marshal.DestroyStructure<NativeMethods.WINTRUST_CATALOG_INFO>(pCat);
                Marshal.FreeHGlobal(pCat);
            }
        }
        finally
        {
            if (catInfoHandle != IntPtr.Zero)
            {
                NativeMethods.CryptCATAdminReleaseCatalogContext(catAdmin, catInfoHandle, 0);
            }

            NativeMethods.CryptCATAdminReleaseContext(catAdmin, 0);
        }
    }

    /// <summary>
    /// No UI, no revocation checks, and URL retrieval from cache only, so a verification never
    /// prompts the user or waits on the network.
    /// </summary>
    private static NativeMethods.WINTRUST_DATA NewTrustData(uint unionChoice, IntPtr info) => new()
    {
        cbStruct = (uint)Marshal.SizeOf<NativeMethods.WINTRUST_DATA>(),
        dwUIChoice = NativeMethods.WTD_UI_NONE,
        fdwRevocationChecks = NativeMethods.WTD_REVOKE_NONE,
        dwUnionChoice = unionChoice,
        pInfo = info,
        dwStateAction = NativeMethods.WTD_STATEACTION_VERIFY,
        dwProvFlags = NativeMethods.WTD_CACHE_ONLY_URL_RETRIEVAL
    };
}
