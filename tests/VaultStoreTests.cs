/*
 * Tests VaultStore persistence and the CryptoHelpers authenticated encryption beneath it. A vault
 * is created from a password, which returns a key. Opening it again by password must yield that
 * same key and the saved data, and so must reloading with the key alone. Export followed by import
 * replaces the local vault file. Every test calls CreerNouveauCoffre first, so each one relies on
 * that call replacing whatever vault an earlier test left behind.
 */
using System.Security.Cryptography;
using CoffreAdmin.Data;
using CoffreAdmin.Security;

namespace CoffreAdmin.Tests;

// Tous ces tests partagent coffre.enc : une seule classe, donc exécutés l'un après l'autre.
public class VaultStoreTests
{
    [Fact]
    public void CreerPuisDeverrouiller_RendLaMemeCleEtUnCoffreVide()
    {
        var cle = VaultStore.CreerNouveauCoffre("motdepasse-1");

        Assert.True(VaultStore.Existe);
        var (cleLue, donnees) = VaultStore.Deverrouiller("motdepasse-1");
        // The key derived when unlocking must equal the key returned at creation.
        Assert.Equal(cle, cleLue);
        Assert.Empty(donnees.Applications);
    }

    [Fact]
    public void Deverrouiller_MauvaisMotDePasse_LeveCryptographicException()
    {
        VaultStore.CreerNouveauCoffre("motdepasse-1");

        // ThrowsAny also accepts subclasses such as a tag-mismatch exception.
        Assert.ThrowsAny<CryptographicException>(() => VaultStore.Deverrouiller("motdepasse-2"));
    }

    [Fact]
    public void Sauvegarder_EntreesEtEmailRelusParMotDePasseEtParCle()
    {
        var cle = VaultStore.CreerNouveauCoffre("motdepasse-1");
        var donnees = new CoffreData
        {
            Applications = { new EntreeApplication { Nom = "Compta", Groupe = "Comptabilité", MotDePasse = "s3cret" } },
            Email = new ParametresEmail { Adresse = "moi@exemple.test", Serveur = "smtp.exemple.test", Port = 465 }
        };
        VaultStore.Sauvegarder(cle, donnees);

        // Both reading routes must give identical data, including the generated Id.
        foreach (var relu in new[] { VaultStore.Deverrouiller("motdepasse-1").donnees, VaultStore.ChargerAvecCle(cle) })
        {
            var entree = Assert.Single(relu.Applications);
            Assert.Equal((donnees.Applications[0].Id, "Compta", "Comptabilité", "s3cret"), (entree.Id, entree.Nom, entree.Groupe, entree.MotDePasse));
            Assert.Equal(("moi@exemple.test", "smtp.exemple.test", 465), (relu.Email.Adresse, relu.Email.Serveur, relu.Email.Port));
        }
    }

    [Fact]
    public void Importer_LeCoffreImporteSOuvreAvecSonPropreMotDePasse()
    {
        var cle = VaultStore.CreerNouveauCoffre("mot-exporte");
        VaultStore.Sauvegarder(cle, new CoffreData { Applications = { new EntreeApplication { Nom = "Exportée" } } });
        var export = Path.Combine(DossiersDeTest.Racine, "export.enc");
        VaultStore.Exporter(export);

        // This overwrites the local vault, and Importer then replaces it with the exported file.
        // After that only the exported password opens it.
        VaultStore.CreerNouveauCoffre("mot-local");
        VaultStore.Importer(export);

        Assert.ThrowsAny<CryptographicException>(() => VaultStore.Deverrouiller("mot-local"));
        Assert.Equal("Exportée", Assert.Single(VaultStore.Deverrouiller("mot-exporte").donnees.Applications).Nom);
    }

    [Fact]
    public void Decrypt_BlocAltereOuTropCourt_Leve()
    {
        var cle = CryptoHelpers.RandomBytes(CryptoHelpers.KeySize);
        var bloc = CryptoHelpers.Encrypt(cle, "données"u8.ToArray());
        // Flipping one bit just past the nonce-sized prefix must make the tag check fail.
        bloc[CryptoHelpers.GcmNonceSize] ^= 1;

        Assert.ThrowsAny<CryptographicException>(() => CryptoHelpers.Decrypt(cle, bloc));
        // This block is one byte shorter than nonce plus tag, too short to hold even an empty
        // ciphertext, so decryption must also throw.
        Assert.ThrowsAny<CryptographicException>(() => CryptoHelpers.Decrypt(cle, new byte[CryptoHelpers.GcmNonceSize + CryptoHelpers.GcmTagSize - 1]));
    }
}
