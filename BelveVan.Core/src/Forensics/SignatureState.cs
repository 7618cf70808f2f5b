/*
 * Possible signature outcomes; Unknown comes first, so it is the enum's default value.
 */
namespace BelveVan.Core.Forensics
{
    public enum SignatureState
    {
        Unknown,
        SignedEmbedded,
        SignedCatalog,
        Unsigned,
        Invalid
    }
}
