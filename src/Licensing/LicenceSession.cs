using System.Linq;

namespace CoffreAdmin.Licensing;

/// <summary>
/// Session licence de l'utilisateur, en mémoire, pour l'exécution
/// courante de l'application. APermission() indique si une option
/// est accordée.
/// </summary>
public sealed class LicenceSession
{
    /// <summary>
    /// One shared instance per process; nothing clears it, so a session stays set until the
    /// application exits.
    /// </summary>
    public static LicenceSession Current { get; } = new();

    public string CompteId { get; private set; } = "";
    public bool EstConnecte { get; private set; }
    public DateTime ExpirationUtc { get; private set; }
    private HashSet<string> _options = new();

    private LicenceSession() { }

    /// <summary>
    /// Each call replaces the option set wholesale, so a later login never keeps options from an
    /// earlier account.
    /// </summary>
    public void Definir(ResultatConnexion resultat)
    {
        EstConnecte = true;
        ExpirationUtc = resultat.ExpirationUtc;
        CompteId = resultat.CompteId;
        // Ordinal comparison makes option codes case-sensitive, the same as the equality check in
        // ResultatConnexion.
        _options = new HashSet<string>(
            resultat.Options.Select(o => o.OptionCode),
            StringComparer.Ordinal);
    }

    /// <summary>Vrai si l'utilisateur est connecté et a l'option demandée.</summary>
    public bool APermission(string optionCode)
        => EstConnecte && _options.Contains(optionCode);
}
