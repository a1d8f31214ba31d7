using System;
using System.Collections.Generic;
using System.Linq;

namespace CoffreAdmin.Licensing;

/// <summary>
/// Réponse du serveur de licences à une connexion réussie : identité du compte
/// et liste des options qu'il a le droit d'utiliser dans cette application.
/// </summary>
public record ResultatConnexion(
    string CompteId,
    string Type,
    DateTime ExpirationUtc,
    List<OptionAccordee> Options)
{
    /// <summary>Vrai si l'option demandée est accordée à ce compte.</summary>
    public bool APermission(string optionCode)
        => Options.Any(o => o.OptionCode == optionCode);

    /// <summary>Vrai si le compte est un compte racine (type "Compte").</summary>
    public bool EstConnexionRacine => Type == "Compte";
}
