using System.Net.Http;
using System.Net.Http.Json;

namespace CoffreAdmin.Licensing;

/// <summary>
/// Client HTTP du serveur de licences API Cymedor (https://licence.cymedor.com).
/// POST /connexion avec application, user, password (en clair dans le corps,
/// HTTPS) et identifiant optionnel du poste. 200 → ResultatConnexion ;
/// 401 → null. Timeout de 15 s. Exceptions réseau non interceptées ici :
/// l'appelant gère.
/// </summary>
public class LicenceClient
{
    /// <summary>
    /// Sent as the application field on every login; the server ties the account's options to this
    /// exact code.
    /// </summary>
    private const string ApplicationCode = "MON COFFRE";
    private readonly string _urlBase;
    private readonly HttpClient _http;

    public LicenceClient(string urlBase = "https://licence.cymedor.com")
    {
        // Trimming the trailing slash keeps the base from producing a double slash once
        // "/connexion" is appended.
        _urlBase = urlBase.TrimEnd('/');
        _http = new HttpClient { Timeout = TimeSpan.FromSeconds(15) };
    }

    /// <summary>
    /// Tente une connexion. Renvoie le résultat si succès (HTTP 200),
    /// null si identifiants refusés (HTTP 401). Les erreurs réseau
    /// remontent en exception — l'appelant décide (fallback offline).
    /// </summary>
    public async Task<ResultatConnexion?> ConnexionAsync(string email, string motDePasse, string? identifiant = null)
    {
        // The anonymous object serialises to camel-case keys as written, so these property names
        // are the server's field names.
        var reponse = await _http.PostAsJsonAsync(_urlBase + "/connexion", new
        {
            application = ApplicationCode,
            user = email,
            password = motDePasse,
            identifiant
        });

        // Any non-success status, not only 401, returns null here, so a 500 looks the same as
        // refused credentials.
        if (!reponse.IsSuccessStatusCode)
            return null; // 401 : identifiants refusés

        return await reponse.Content.ReadFromJsonAsync<ResultatConnexion>();
    }

    /// <summary>
    /// Appel sûr pour l'onglet Licence : renvoie null si le serveur est
    /// injoignable ou en erreur (pas d'exception), null si identifiants
    /// refusés, le résultat si OK.
    /// </summary>
    public async Task<ResultatConnexion?> EssayerConnexionAsync(string email, string motDePasse, string? identifiant = null)
    {
        // Swallowing every exception means a network failure, a timeout and a malformed body all
        // come back as null.
        try
        {
            return await ConnexionAsync(email, motDePasse, identifiant);
        }
        catch
        {
            // Pas de réseau / serveur HS : le fallback local prendra le relais.
            return null;
        }
    }
}
