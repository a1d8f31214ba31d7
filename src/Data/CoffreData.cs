using System.IO;
using System.Text.Json;
using CoffreAdmin.Security;

namespace CoffreAdmin.Data;

/// <summary>Une application dans le coffre.</summary>
public class EntreeApplication
{
    public string Id { get; set; } = Guid.NewGuid().ToString("N");
    public string Nom { get; set; } = "";
    public string Groupe { get; set; } = "";        // groupe libre (Comptabilité, Messagerie, Affichage...)
    public string Lien { get; set; } = "";          // adresse web
    public string Compte { get; set; } = "";
    public string MotDePasse { get; set; } = "";
    public string CheminExecutable { get; set; } = ""; // EXE à lancer
    public string UrlTelechargement { get; set; } = "";
    public string Notes { get; set; } = "";

    /// <summary>Groupe affiché dans l'arborescence (jamais vide).</summary>
    [System.Text.Json.Serialization.JsonIgnore]
    public string GroupeAffiche => string.IsNullOrWhiteSpace(Groupe) ? "Sans groupe" : Groupe.Trim();
}

/// <summary>Paramètres pour l'envoi de la fiche par email (SMTP).</summary>
public class ParametresEmail
{
    public string Adresse { get; set; } = "";
    public string MotDePasse { get; set; } = "";
    public string Serveur { get; set; } = "";
    public int Port { get; set; } = 587;
}

/// <summary>Contenu du coffre (chiffré sur le disque, jamais en clair).</summary>
public class CoffreData
{
    public List<EntreeApplication> Applications { get; set; } = new();
    public ParametresEmail Email { get; set; } = new();
}

/// <summary>
/// Stockage chiffré : %LocalAppData%\XperGes\CoffreAdmin\coffre.enc
/// Format du fichier : sel (16 octets) + données chiffrées.
/// </summary>
public static class VaultStore
{
    private static readonly string CheminFichier = Path.Combine(
        Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData),
        "CymeDor", "CoffreAdmin", "coffre.enc");

    public static bool Existe => File.Exists(CheminFichier);

    /// <summary>Crée un coffre vide avec un nouveau mot de passe ; renvoie la clé dérivée.</summary>
    public static byte[] CreerNouveauCoffre(string motDePasse)
    {
        // The 16-byte salt is the file's fixed-size prefix; Deverrouiller, ChargerAvecCle and
        // Sauvegarder all slice at offset 16.
        var sel = CryptoHelpers.RandomBytes(CryptoHelpers.SaltSize);
        var cle = CryptoHelpers.DeriveKey(motDePasse, sel);
        EcrireFichier(sel, cle, new CoffreData());
        return cle;
    }

    /// <summary>Déverrouille le coffre : renvoie la clé et les données, ou lève une exception (mauvais mot de passe).</summary>
    public static (byte[] cle, CoffreData donnees) Deverrouiller(string motDePasse)
    {
        var brut = File.ReadAllBytes(CheminFichier);
        // A file shorter than 16 bytes makes this range throw before any decryption is tried.
        var sel = brut[..CryptoHelpers.SaltSize];
        var chiffre = brut[CryptoHelpers.SaltSize..];
        // The same password with the stored salt must give the same key, otherwise Decrypt below
        // throws.
        var cle = CryptoHelpers.DeriveKey(motDePasse, sel);
        var clair = CryptoHelpers.Decrypt(cle, chiffre); // lève si le mot de passe est faux
        var donnees = JsonSerializer.Deserialize<CoffreData>(System.Text.Encoding.UTF8.GetString(clair)) ?? new CoffreData();
        return (cle, donnees);
    }

    /// <summary>Déchiffre le coffre avec une clé déjà dérivée (par ex. mémorisée pour l'empreinte).</summary>
    public static CoffreData ChargerAvecCle(byte[] cle)
    {
        var brut = File.ReadAllBytes(CheminFichier);
        // The salt is skipped but not used: the caller's key must already have been derived from
        // this file's salt.
        var chiffre = brut[CryptoHelpers.SaltSize..];
        var clair = CryptoHelpers.Decrypt(cle, chiffre); // lève si ce n'est pas la bonne clé
        return JsonSerializer.Deserialize<CoffreData>(System.Text.Encoding.UTF8.GetString(clair)) ?? new CoffreData();
    }

    /// <summary>Sauvegarde le coffre (le sel existant est conservé).</summary>
    public static void Sauvegarder(byte[] cle, CoffreData donnees)
    {
        // The file must already exist; this reads the current salt so that the saved key stays
        // valid for the next unlock.
        var brut = File.ReadAllBytes(CheminFichier);
        var sel = brut[..CryptoHelpers.SaltSize];
        EcrireFichier(sel, cle, donnees);
    }

    private static void EcrireFichier(byte[] sel, byte[] cle, CoffreData donnees)
    {
        Directory.CreateDirectory(Path.GetDirectoryName(CheminFichier)!);
        var json = System.Text.Encoding.UTF8.GetBytes(JsonSerializer.Serialize(donnees));
        var chiffre = CryptoHelpers.Encrypt(cle, json);
        // Layout example: a 16-byte salt followed by 200 encrypted bytes makes a 216-byte file,
        // with the salt at offsets 0 to 15.
        var sortie = new byte[sel.Length + chiffre.Length];
        Buffer.BlockCopy(sel, 0, sortie, 0, sel.Length);
        Buffer.BlockCopy(chiffre, 0, sortie, sel.Length, chiffre.Length);
        // The file is overwritten in place, so an interrupted write can leave the vault truncated.
        File.WriteAllBytes(CheminFichier, sortie);
    }

    /// <summary>Exporte le fichier coffre tel quel (toujours chiffré, protégé par le même mot de passe).</summary>
    public static void Exporter(string cheminDestination)
        => File.Copy(CheminFichier, cheminDestination, overwrite: true);

    /// <summary>Importe un coffre exporté (remplace le coffre local ; le mot de passe du coffre importé fera foi).</summary>
    public static void Importer(string cheminSource)
        => File.Copy(cheminSource, CheminFichier, overwrite: true);
}
