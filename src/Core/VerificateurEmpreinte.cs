using Windows.Security.Credentials.UI;

namespace CoffreAdmin.Core;

/// <summary>
/// Vérification d'identité via Windows Hello (empreinte / code PIN).
/// Sur un poste sans appareil biométrique ou sans Hello configuré,
/// la vérification est indisponible.
/// </summary>
public static class VerificateurEmpreinte
{
    /// <summary>Appareil prêt et Hello configuré ?</summary>
    public static async Task<bool> EstDisponibleAsync()
    {
        try
        {
            // Any status other than Available, such as device busy or disabled by policy, counts
            // as unavailable.
            return await UserConsentVerifier.CheckAvailabilityAsync()
                   == UserConsentVerifierAvailability.Available;
        }
        catch
        {
            return false;
        }
    }

    /// <summary>Déclenche la saisie d'empreinte ; toute erreur ferme par sécurité.</summary>
    public static async Task<bool> DemanderVerificationAsync(string message)
    {
        try
        {
            var resultat = await UserConsentVerifier.RequestVerificationAsync(message);
            // Only Verified passes; cancellation, retries exhausted and every other result return
            // false.
            return resultat == UserConsentVerificationResult.Verified;
        }
        catch
        {
            return false;
        }
    }
}
