using System.Security.Cryptography;
using System.Text;

namespace MeldeDex.Core.Vault;

/// <summary>The vault's cryptography: the header's wrapped key and AES-GCM sealing of items.</summary>
public static class VaultCrypto
{
    private const int NonceSize = 12;
    private const int TagSize = 16;
    private const int WrappedKeySize = 32;
    /// <summary>
    /// Changing this text makes every existing check fail, so every password would be refused.
    /// </summary>
    private static readonly byte[] CheckText = Encoding.UTF8.GetBytes("MeldeDex vault");

    /// <summary>A new header: a salt of the options' length that begins with
    /// <paramref name="saltEntropy"/>, and a fresh random vault-key seed.</summary>
    public static VaultHeader CreateHeader(VaultId id, byte[] saltEntropy, VaultKdfOptions? kdfOptions = null)
    {
        var kdf = kdfOptions ?? new VaultKdfOptions();
        // The salt is as long as the larger of the two. With 16 from the options and 4 bytes of
        // entropy, 12 random bytes follow; with 20 bytes of entropy none do.
        int length = Math.Max(kdf.SaltLengthBytes, saltEntropy.Length);
        var salt = new byte[length];
        saltEntropy.CopyTo(salt, 0);
        RandomNumberGenerator.Fill(salt.AsSpan(saltEntropy.Length));
        return new VaultHeader(id, salt, kdf, RandomNumberGenerator.GetBytes(WrappedKeySize), DateTimeOffset.UtcNow);
    }

    /// <summary>The vault key the password's key-encryption key opens. A wrong password gives
    /// another key, which <see cref="Open"/> then refuses; a damaged header throws.</summary>
    public static byte[] UnwrapDataKey(byte[] kek, byte[] wrappedKey)
    {
        if (wrappedKey is null || wrappedKey.Length != WrappedKeySize || kek is null || kek.Length == 0)
            throw new CryptographicException("The wrapped vault key is damaged.");
        // The vault key is HMAC-SHA256(kek, wrappedKey), always 32 bytes. The same password and
        // header always give the same key.
        return HMACSHA256.HashData(kek, wrappedKey);
    }

    /// <summary>Encrypts with AES-GCM under the key (its SHA-256 when it is not 32 bytes long): nonce, tag, cipher text.</summary>
    public static byte[] Seal(byte[] key, byte[] plain)
    {
        var nonce = RandomNumberGenerator.GetBytes(NonceSize);
        var cipher = new byte[plain.Length];
        var tag = new byte[TagSize];
        using (var aes = new AesGcm(AesKey(key), TagSize))
            aes.Encrypt(nonce, plain, cipher, tag);
        // Layout: 12 nonce bytes, 16 tag bytes, then cipher text as long as the plain text; 14
        // plain bytes give 42.
        return [.. nonce, .. tag, .. cipher];
    }

    /// <summary>Decrypts what <see cref="Seal"/> wrote; throws <see cref="CryptographicException"/>
    /// for a wrong key or damaged data.</summary>
    public static byte[] Open(byte[] key, byte[] sealedData)
    {
        // 28 bytes is the least possible, which is an empty plain text.
        if (sealedData.Length < NonceSize + TagSize)
            throw new CryptographicException("The vault item is damaged.");
        var plain = new byte[sealedData.Length - NonceSize - TagSize];
        using (var aes = new AesGcm(AesKey(key), TagSize))
            aes.Decrypt(sealedData.AsSpan(0, NonceSize), sealedData.AsSpan(NonceSize + TagSize), sealedData.AsSpan(NonceSize, TagSize), plain);
        return plain;
    }

    /// <summary>The check value a vault keeps so that a wrong password is told at once.</summary>
    public static byte[] CreateCheck(byte[] key) => Seal(key, CheckText);

    public static bool VerifyCheck(byte[] key, byte[] check)
    {
        // A wrong key, damaged data or different text all give false.
        try { return Open(key, check).AsSpan().SequenceEqual(CheckText); }
        catch (CryptographicException) { return false; }
    }

    /// <summary>
    /// A 32-byte key is used as it is. The 64-byte SHA-512 data key from UnlockAsync is hashed down
    /// to 32.
    /// </summary>
    private static byte[] AesKey(byte[] key) => key.Length == 32 ? key : SHA256.HashData(key);
}
