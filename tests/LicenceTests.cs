/*
 * Tests the licence client against a local HttpListener that answers 401 to every request, and
 * against a port nobody listens on. They also check the process-wide LicenceSession permissions
 * and the save, load and clear cycle of licence.json. On Linux the module initializer in
 * DossiersDeTest has already pointed ApplicationData at the temporary test root, so the file
 * written here never touches the user's own settings.
 */
using CoffreAdmin.Licensing;
using CoffreAdmin.Stubs;

namespace CoffreAdmin.Tests;

// Une seule classe : LicenceSession.Current et licence.json sont partagés, les tests s'exécutent l'un après l'autre.
public class LicenceTests
{
    /// <summary>
    /// This must be the same path LicenceSettings writes to, because the assertions read and probe
    /// this file directly.
    /// </summary>
    private static string FichierReglages => Path.Combine(
        Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData), "CoffreAdmin", "licence.json");

    [Fact]
    public async Task Connexion_RefuseeParLeServeur_RendNull()
    {
        using var serveur = new ServeurLicenceBouchon();

        // A 401 answer makes ConnexionAsync return null rather than throw.
        Assert.Null(await new LicenceClient(serveur.UrlBase).ConnexionAsync("moi@exemple.test", "mot", "poste-1"));
    }

    [Fact]
    public async Task Connexion_ServeurInjoignable_LeveMaisEssayerRendNull()
    {
        var serveur = new ServeurLicenceBouchon();
        // After Dispose nothing listens on the port, so the request fails at connection time.
        serveur.Dispose(); // port fermé
        var client = new LicenceClient(serveur.UrlBase + "/");

        // ConnexionAsync lets the transport failure escape, while EssayerConnexionAsync turns the
        // same failure into null.
        await Assert.ThrowsAsync<HttpRequestException>(() => client.ConnexionAsync("moi@exemple.test", "mot"));
        Assert.Null(await client.EssayerConnexionAsync("moi@exemple.test", "mot"));
    }

    [Fact]
    public void Session_AccordeLesOptionsDuDernierResultatSeulement()
    {
        var session = LicenceSession.Current;
        var racine = new ResultatConnexion("c1", "Compte", DateTime.UtcNow.AddDays(30), [new("COFFRE", "1")]);
        // Each Definir replaces the granted options instead of merging them, and APermission
        // compares codes case-sensitively.
        session.Definir(racine);
        Assert.True(session.APermission("COFFRE"));
        Assert.False(session.APermission("coffre"));
        Assert.False(session.APermission("EXPORT"));

        var utilisateur = new ResultatConnexion("c2", "Identifiant", DateTime.UtcNow.AddDays(30), [new("EXPORT", "1")]);
        session.Definir(utilisateur);
        Assert.True(session.APermission("EXPORT"));
        Assert.False(session.APermission("COFFRE"));

        Assert.True(racine.EstConnexionRacine);
        Assert.False(utilisateur.EstConnexionRacine);
    }

    [Fact]
    public void Reglages_SaveLoadClear_SansMotDePasseEnClairSurDisque()
    {
        // DPAPI n'existe que sous Windows : ProtectedPassword est posé directement.
        new LicenceSettings { Email = "moi@exemple.test", ProtectedPassword = "protege", Identifiant = "poste-1" }.Save();

        // The MotDePasseEnClair property name must never appear in the saved JSON.
        Assert.DoesNotContain(nameof(LicenceSettings.MotDePasseEnClair), File.ReadAllText(FichierReglages));
        var relus = LicenceSettings.Load();
        Assert.Equal(("moi@exemple.test", "protege", "poste-1"), (relus.Email, relus.ProtectedPassword, relus.Identifiant));
        Assert.True(relus.EstRenseigne);

        LicenceSettings.Clear();
        Assert.False(File.Exists(FichierReglages));
    }

    [Fact]
    public void Reglages_FichierCorrompu_ChargeDesReglagesVides()
    {
        // The directory may not exist yet when this test runs first.
        Directory.CreateDirectory(Path.GetDirectoryName(FichierReglages)!);
        File.WriteAllText(FichierReglages, "{ pas du json");

        // Malformed JSON must not throw; Load falls back to empty settings.
        var relus = LicenceSettings.Load();
        Assert.Equal("", relus.Email);
        Assert.False(relus.EstRenseigne);
    }
}
