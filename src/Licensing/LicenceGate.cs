using CoffreAdmin.WpfUI;

namespace CoffreAdmin.Licensing;

/// <summary>
/// Garde d'authentification licence réutilisable. Tente d'abord une
/// connexion avec les identifiants mémorisés (LicenceSettings),
/// puis affiche la fenêtre de login si nécessaire.
/// </summary>
public static class LicenceGate
{
    /// <summary>
    /// Renvoie true si une session licence valide est établie
    /// (connexion par mémo réussie, ou connexion saisie via la
    /// fenêtre de login).
    /// </summary>
    public static bool Ensure()
    {
        var reglages = LicenceSettings.Load();
        var client = new LicenceClient();

        // 1) Identifiants mémorisés → tentative silencieuse.
        if (reglages.EstRenseigne)
        {
            // A null here can mean refused credentials or an unreachable server; both fall through
            // to the login window.
            // Attente sur le thread principal (STA) : sans dispatcher WPF, un await reprendrait sur
            // un thread MTA, où la fenêtre de login ci-dessous ne peut pas être créée.
            var auto = client.EssayerConnexionAsync(
                reglages.Email, reglages.MotDePasseEnClair, reglages.Identifiant).GetAwaiter().GetResult();
            if (auto is not null)
            {
                LicenceSession.Current.Definir(auto);
                return true;
            }
        }

        // 2) Fenêtre de login (pré-remplie avec l'email mémorisé ; message
        //    d'erreur si les identifiants mémorisés ont échoué).
        var fenetre = new LicenceLoginWindow(
            reglages.EstRenseigne ? reglages.Email : null);
        // The stale-credentials message also appears when the server was merely unreachable, since
        // the two cases are not told apart.
        if (reglages.EstRenseigne)
            fenetre.AfficherErreurInitiale(
                "Vos identifiants mémorisés ne sont plus valides — reconnectez-vous.");

        var resultat = fenetre.ShowDialog();
        // ShowDialog returns bool?, so closing the window gives null or false, and both count as
        // no session.
        if (resultat == true && fenetre.Resultat is not null)
        {
            LicenceSession.Current.Definir(fenetre.Resultat);
            return true;
        }

        return false;
    }
}
