/*
 * Derives a key from a password with PBKDF2-SHA256 and encrypts or decrypts byte arrays with
 * AES-GCM under that key. Encrypt and Decrypt share one blob layout: nonce, then ciphertext, then
 * tag. The two methods must therefore stay in step on the size constants below.
 */
using System.Security.Cryptography;

namespace CoffreAdmin.Security;

/// <summary>
/// Outils cryptographiques de base.
/// </summary>
public static class CryptoHelpers
{
    /// <summary>
    /// PBKDF2-SHA256 salt and iteration count; changing either makes existing vaults derive to a
    /// different key.
    /// </summary>
    public const int SaltSize = 16;
    public const int KeySize = 32;          // AES-256
    public const int Pbkdf2Iterations = 200_000;
    /// <summary>
    /// Decrypt slices incoming blobs by this size and the tag size, so changing either makes
    /// existing blobs unreadable.
    /// </summary>
    public const int GcmNonceSize = 12;
    public const int GcmTagSize = 16;

    public static byte[] RandomBytes(int length)
    {
        var buffer = new byte[length];
        RandomNumberGenerator.Fill(buffer);
        return buffer;
    }

    public static byte[] DeriveKey(string password, byte[] salt)
    {
        using var kdf = new Rfc2898DeriveBytes(password, salt, Pbkdf2Iterations, HashAlgorithmName.SHA256);
        return kdf.GetBytes(KeySize);
    }

    /// <summary>Chiffre avec AES-GCM, authentification intégrée.</summary>
    public static byte[] Encrypt(byte[] key, byte[] plaintext)
    {
        // Each call draws a fresh random nonce, because AES-GCM must never reuse a nonce under the
        // same key.
        var nonce = RandomBytes(GcmNonceSize);
        // GCM is a stream mode, so the ciphertext is exactly as long as the plaintext.
        var ciphertext = new byte[plaintext.Length];
        var tag = new byte[GcmTagSize];

        using var aesGcm = new AesGcm(key, GcmTagSize);
        aesGcm.Encrypt(nonce, plaintext, ciphertext, tag);

        // For example, a 100-byte plaintext gives a blob of 12 + 100 + 16 = 128 bytes.
        var result = new byte[nonce.Length + ciphertext.Length + tag.Length];
        Buffer.BlockCopy(nonce, 0, result, 0, nonce.Length);
        Buffer.BlockCopy(ciphertext, 0, result, nonce.Length, ciphertext.Length);
        Buffer.BlockCopy(tag, 0, result, nonce.Length + ciphertext.Length, tag.Length);
        return result;
    }

    /// <summary>Déchiffre. Lance une exception si le mot de passe est faux (authentification KO).</summary>
    public static byte[] Decrypt(byte[] key, byte[] blob)
    {
        // A 128-byte blob yields 100 cipher bytes. A 28-byte blob is an encrypted empty plaintext,
        // and anything shorter is rejected.
        var cipherLen = blob.Length - GcmNonceSize - GcmTagSize;
        if (cipherLen < 0) throw new CryptographicException("Donnees chiffrees invalides");

        var nonce = new byte[GcmNonceSize];
        var ciphertext = new byte[cipherLen];
        var tag = new byte[GcmTagSize];
        Buffer.BlockCopy(blob, 0, nonce, 0, GcmNonceSize);
        Buffer.BlockCopy(blob, GcmNonceSize, ciphertext, 0, cipherLen);
        Buffer.BlockCopy(blob, GcmNonceSize + cipherLen, tag, 0, GcmTagSize);

        var plaintext = new byte[cipherLen];
        using var aesGcm = new AesGcm(key, GcmTagSize);
        // A wrong key or altered bytes fail tag verification here with a CryptographicException,
        // so no plaintext is returned.
        aesGcm.Decrypt(nonce, ciphertext, tag, plaintext);
        return plaintext;
    }
}
