// Stand-in du serveur de licences, pour les tests : le vrai serveur n'est pas joignable ici.
// Un HttpListener sur 127.0.0.1 (port libre) répond HTTP 401 à toute requête, donc refuse
// toute connexion, comme LicenceClient le voit pour des identifiants refusés.
using System.Net;
using System.Net.Sockets;

namespace CoffreAdmin.Stubs;

public sealed class ServeurLicenceBouchon : IDisposable
{
    private readonly HttpListener _ecoute = new();

    /// <summary>Adresse à passer en urlBase à LicenceClient.</summary>
    public string UrlBase { get; }

    public ServeurLicenceBouchon()
    {
        var libre = new TcpListener(IPAddress.Loopback, 0);
        libre.Start();
        var port = ((IPEndPoint)libre.LocalEndpoint).Port;
        libre.Stop();

        UrlBase = $"http://127.0.0.1:{port}";
        _ecoute.Prefixes.Add(UrlBase + "/");
        _ecoute.Start();
        _ = RefuserAsync();
    }

    private async Task RefuserAsync()
    {
        while (_ecoute.IsListening)
        {
            HttpListenerContext contexte;
            try { contexte = await _ecoute.GetContextAsync(); }
            catch (Exception) { return; } // serveur arrêté
            contexte.Response.StatusCode = (int)HttpStatusCode.Unauthorized;
            contexte.Response.Close();
        }
    }

    public void Dispose() => _ecoute.Close();
}
