namespace VelvoRix.Services.Accounting;

using System.Security.Cryptography;
using System.Text;

/// <summary>
/// Stable, version-5-shaped identifiers: one key always landing on the same id, with no
/// database to remember it in. The hash is SHA-1 over a fixed namespace and the key, and the
/// result is only shaped like the RFC's uuid.
/// </summary>
public static class StableId
{
    /// <summary>The namespace the hash is taken behind: a constant, so the same id comes out on every installation.</summary>
    private static readonly Guid Namespace = new("6f1c2a52-6e0b-4f6e-9a0e-2d1b6c5b7a31");

    /// <summary>The id of <paramref name="key"/> within an organisation, found by its INN.</summary>
    public static Guid Of(string organizationInn, string key)
    {
        byte[] text = Encoding.UTF8.GetBytes($"{organizationInn}|{key}");

        // Big-endian bytes, so the namespace enters the hash in the RFC's byte order; the same id
        // then comes out on any platform.
        byte[] ns = Namespace.ToByteArray(true);
        byte[] name = new byte[ns.Length + text.Length];
        ns.CopyTo(name, 0);
        text.CopyTo(name, ns.Length);

        byte[] hash = SHA1.HashData(name);
        // The high nibble of byte 6 becomes 5, the version.
        hash[6] = (byte)((hash[6] & 0x0F) | 0x50);
        // The top two bits of byte 8 become 10, the variant.
        hash[8] = (byte)((hash[8] & 0x3F) | 0x80);

        // Only 16 of SHA-1's 20 bytes are kept, read big-endian like the namespace.
        return new(hash.AsSpan(0, 16), true);
    }
}
