using System.Security.Cryptography;
using System.Text;

namespace CoffreAdmin.Security;

/// <summary>
/// Protège les secrets avec DPAPI (ProtectedData), qui lie chaque valeur chiffrée
/// à l'utilisateur Windows courant.
/// Format stocké : Base64
/// </summary>
public static class SecretProtector
{
    /// <summary>
    /// Changing this entropy makes every value already protected unreadable.
    /// </summary>
    private static readonly byte[] Entropy = Encoding.UTF8.GetBytes("CoffreAdmin.Licence.v1");

    public static string Protect(string? plainText)
    {
        // Null and empty both map to the empty string, so an empty secret is stored as "" with no
        // DPAPI call.
        if (string.IsNullOrEmpty(plainText)) return "";
        var raw = ProtectedData.Protect(Encoding.UTF8.GetBytes(plainText), Entropy, DataProtectionScope.CurrentUser);
        return Convert.ToBase64String(raw);
    }

    public static string Unprotect(string? cipherText)
    {
        if (string.IsNullOrEmpty(cipherText)) return "";
        try
        {
            var raw = ProtectedData.Unprotect(Convert.FromBase64String(cipherText), Entropy, DataProtectionScope.CurrentUser);
            return Encoding.UTF8.GetString(raw);
        }
        catch
        {
            // Bad Base64, another Windows user or another machine all yield "", indistinguishable
            // from an empty secret.
            return "";
        }
    }
}
