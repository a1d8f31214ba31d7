using System.IO;
using System.Security.Cryptography;

namespace CoffreAdmin.Data;

/// <summary>
/// Permet le déverrouillage par empreinte sans conserver le mot de passe
/// du coffre : on stocke la clé maîtresse du coffre chiffrée par DPAPI
/// (liée au compte Windows).
/// </summary>
public static class MasterKeyEmpreinteStore
{
    /// <summary>
    /// Kept beside coffre.enc; the stored key only opens that vault while its salt and password
    /// stay unchanged.
    /// </summary>
    private static readonly string CheminFichier = Path.Combine(
        Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData),
        "CymeDor", "CoffreAdmin", "empreinte.dat");

    /// <summary>Une clé maîtresse est-elle mémorisée pour l'empreinte Windows ?</summary>
    public static bool EstMemorisee()
    {
        // Presence of the file is the only check; Recuperer can still fail later when DPAPI cannot
        // unprotect it.
        try { return File.Exists(CheminFichier); }
        catch { return false; }
    }

    /// <summary>Mémorise la clé maîtresse (chiffrée DPAPI, compte Windows).</summary>
    public static void Enregistrer(byte[] cleMaitresse)
    {
        Directory.CreateDirectory(Path.GetDirectoryName(CheminFichier)!);
        // CurrentUser scope means only the same Windows account can unprotect this key; no extra
        // entropy is supplied.
        var protegee = ProtectedData.Protect(cleMaitresse, null, DataProtectionScope.CurrentUser);
        File.WriteAllBytes(CheminFichier, protegee);
    }

    /// <summary>Récupère la clé maîtresse, ou null en cas d'erreur.</summary>
    public static byte[]? Recuperer()
    {
        try
        {
            var protegee = File.ReadAllBytes(CheminFichier);
            // A missing file, a different Windows user or corrupted bytes all end up as null
            // rather than an exception.
            return ProtectedData.Unprotect(protegee, null, DataProtectionScope.CurrentUser);
        }
        catch { return null; }
    }

    /// <summary>Supprime la clé mémorisée.</summary>
    public static void Oublier()
    {
        // Failures are ignored, so a leftover file keeps EstMemorisee returning true.
        try { if (File.Exists(CheminFichier)) File.Delete(CheminFichier); }
        catch { /* sans incidence */ }
    }
}
