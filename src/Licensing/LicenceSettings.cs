using System.IO;
using System.Text.Json;
using CoffreAdmin.Security;

namespace CoffreAdmin.Licensing;

/// <summary>
/// Identifiants licence mémorisés pour la connexion silencieuse au
/// démarrage. Fichier séparé du coffre chiffré (%AppData%\CoffreAdmin\licence.json)
/// car une licence SaaS doit vivre indépendamment des coffres de l'utilisateur.
/// Le mot de passe est protégé via SecretProtector.
/// </summary>
public sealed class LicenceSettings
{
    public string Email { get; set; } = "";

    /// <summary>Mot de passe licence stocké protégé, jamais en clair sur disque.</summary>
    public string ProtectedPassword { get; set; } = "";

    public string Identifiant { get; set; } = "";

    private static string FilePath => Path.Combine(
        Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData),
        "CoffreAdmin", "licence.json");

    /// <summary>
    /// Both email and protected password must be non-empty before a silent login is attempted; the
    /// identifier may stay empty.
    /// </summary>
    public bool EstRenseigne => Email.Length > 0 && ProtectedPassword.Length > 0;

    public static LicenceSettings Load()
    {
        // Any read or parse failure yields default empty settings, which then counts as no
        // remembered credentials.
        try
        {
            // A file holding the literal JSON null deserialises to null, hence the fallback to a
            // fresh instance.
            if (File.Exists(FilePath))
                return JsonSerializer.Deserialize<LicenceSettings>(File.ReadAllText(FilePath))
                       ?? new LicenceSettings();
        }
        catch { /* fichier corrompu ou illisible : on repart de zéro */ }
        return new LicenceSettings();
    }

    public void Save()
    {
        try
        {
            Directory.CreateDirectory(Path.GetDirectoryName(FilePath)!);
            // Every property is written, including the computed EstRenseigne, but not
            // MotDePasseEnClair: only ProtectedPassword holds the password, in protected form.
            File.WriteAllText(FilePath, JsonSerializer.Serialize(this, new JsonSerializerOptions { WriteIndented = true }));
        }
        catch { /* impossible d'écrire : la connexion sera simplement redemandée */ }
    }

    public static void Clear()
    {
        // Deletion errors are ignored; the file may survive and be picked up on the next Load.
        try { if (File.Exists(FilePath)) File.Delete(FilePath); } catch { }
    }

    /// <summary>Retourne le mot de passe licence en clair.</summary>
    [System.Text.Json.Serialization.JsonIgnore]
    public string MotDePasseEnClair => SecretProtector.Unprotect(ProtectedPassword);

    /// <summary>Enregistre la connexion : stocke le mot de passe protégé.</summary>
    public void Definir(string email, string motDePasseEnClair, string identifiant = "")
    {
        Email = email;
        // The password is protected when assigned, so Save only ever persists the protected form.
        ProtectedPassword = SecretProtector.Protect(motDePasseEnClair);
        Identifiant = identifiant;
    }
}
