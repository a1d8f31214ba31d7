/*
 * Unlocks the vault, or creates one when none exists, by master password or by a key remembered
 * for fingerprint unlock. Three flags drive the screen. _bootstrapMode is fixed at construction,
 * and _empreinteDisponible is set once on Loaded. _modeManuelDemande is toggled by the links and
 * by fingerprint failures. MettreAJourEcranAsync reads them to choose between the automatic and
 * manual panels and starts the automatic attempt. Every success path sets CleMaitresse and Donnees
 * before DialogResult true, and a CryptographicException from VaultStore is treated as a wrong
 * password or an outdated key.
 */
using System.Security.Cryptography;
using System.Windows;
using System.Windows.Input;
using System.Windows.Media;
using CoffreAdmin.Core;
using CoffreAdmin.Data;

namespace CoffreAdmin.WpfUI;

public partial class LoginWindow : Window
{
    /// <summary>
    /// True when no vault exists yet, which switches the dialog to the creation flow with a
    /// confirmation field.
    /// </summary>
    private readonly bool _bootstrapMode;
    private bool _empreinteDisponible;
    /// <summary>
    /// Once set, the automatic fingerprint attempt is suppressed and the password panel is shown.
    /// </summary>
    private bool _modeManuelDemande;

    public byte[]? CleMaitresse { get; private set; }
    public CoffreData? Donnees { get; private set; }

    public LoginWindow()
    {
        InitializeComponent();
        _bootstrapMode = !VaultStore.Existe;

        if (_bootstrapMode)
        {
            TitleText.Text = "Bienvenue — créons votre coffre";
            SubtitleText.Text = "Aucun coffre existant. Choisissez votre mot de passe maître (au moins 8 caractères).";
            LblConfirm.Visibility = Visibility.Visible;
            BdPasswordConfirm.Visibility = Visibility.Visible;
        }

        Loaded += async (_, _) =>
        {
            TxtPassword.Focus();
            // Availability is only known after this await, so the flag stays false until then.
            _empreinteDisponible = await VerificateurEmpreinte.EstDisponibleAsync();
            if (_empreinteDisponible && !MasterKeyEmpreinteStore.EstMemorisee())
            {
                // The activation checkbox is offered only when no key is already remembered.
                ChkActiverEmpreinte.Visibility = Visibility.Visible;
            }
            if (!_bootstrapMode)
            {
                await MettreAJourEcranAsync();
            }
        };
    }

    // Coffre existant : affiche soit la vérification d'empreinte automatique (au démarrage),
    // soit la saisie manuelle du mot de passe maître.
    private async Task MettreAJourEcranAsync()
    {
        // Returns without changes when called before the window has loaded.
        if (!IsLoaded)
        {
            return;
        }

        // Example: fingerprint available, key remembered, no manual request gives the automatic
        // panel; after the manual link is clicked the same state gives the password panel plus the
        // link back to fingerprint.
        var afficherAuto = _empreinteDisponible
            && MasterKeyEmpreinteStore.EstMemorisee()
            && !_modeManuelDemande;

        PanelEmpreinteAutomatique.Visibility = afficherAuto ? Visibility.Visible : Visibility.Collapsed;
        PanelSaisieManuelle.Visibility = afficherAuto ? Visibility.Collapsed : Visibility.Visible;
        if (afficherAuto)
        {
            TxtStatutEmpreinteAuto.Text = "🔒 Vérification de votre identité par empreinte digitale…";
        }

        LienUtiliserEmpreinte.Visibility = _empreinteDisponible
            && MasterKeyEmpreinteStore.EstMemorisee()
            && !afficherAuto
            ? Visibility.Visible
            : Visibility.Collapsed;

        if (afficherAuto)
        {
            // A failed attempt sets _modeManuelDemande and calls this method again, which then
            // shows the manual panel and does not retry, so the recursion stops after one level.
            await TenterDeverrouillageAutoAsync();
        }
    }

    private async Task TenterDeverrouillageAutoAsync()
    {
        var verifie = await VerificateurEmpreinte.DemanderVerificationAsync(
            "Mon Coffre - confirmez votre identité pour déverrouiller le coffre.");

        // The check comes after the await because the user can click the manual link while the
        // system prompt is open.
        if (_modeManuelDemande)
        {
            return; // l'utilisateur est déjà passé à la saisie manuelle pendant l'invite Windows Hello.
        }

        if (!verifie)
        {
            // Annulation/échec de l'empreinte → on bascule en saisie manuelle du mot de passe.
            _modeManuelDemande = true;
            ShowInfo("Déverrouillage par empreinte annulé. Saisissez le mot de passe maître.", erreur: false);
            await MettreAJourEcranAsync();
            return;
        }

        // A null key means the stored key could not be decrypted on this machine.
        var cle = MasterKeyEmpreinteStore.Recuperer();
        if (cle is null)
        {
            _modeManuelDemande = true;
            ShowInfo("La clé mémorisée n'a pas pu être déchiffrée sur ce poste. Saisissez le mot de passe maître.", erreur: true);
            await MettreAJourEcranAsync();
            return;
        }

        try
        {
            Donnees = VaultStore.ChargerAvecCle(cle);
            // CleMaitresse is assigned only after ChargerAvecCle succeeds, so a key the vault
            // rejects is never exposed.
            CleMaitresse = cle;
            DialogResult = true;
        }
        catch (CryptographicException)
        {
            _modeManuelDemande = true;
            ShowInfo("La clé mémorisée ne correspond plus à ce coffre. Saisissez le mot de passe maître.", erreur: true);
            await MettreAJourEcranAsync();
        }
    }

    private void LienConnexionManuelle_Click(object sender, MouseButtonEventArgs e)
    {
        _modeManuelDemande = true;
        // The task is discarded; the method handles its own failures by switching panels.
        _ = MettreAJourEcranAsync();
    }

    private void LienUtiliserEmpreinte_Click(object sender, MouseButtonEventArgs e)
    {
        // Clearing the flag makes MettreAJourEcranAsync show the automatic panel again and prompt
        // for the fingerprint once more.
        _modeManuelDemande = false;
        _ = MettreAJourEcranAsync();
    }

    private void TxtPassword_KeyDown(object sender, KeyEventArgs e)
    {
        if (e.Key == Key.Enter)
        {
            // Enter runs the same logic as the OK button.
            _ = OnOkAsync();
        }
    }

    private async void BtnOk_Click(object sender, RoutedEventArgs e) => await OnOkAsync();

    private async Task OnOkAsync()
    {
        var password = TxtPassword.Password;
        if (string.IsNullOrEmpty(password))
        {
            ShowInfo("Veuillez renseigner le mot de passe.", erreur: true);
            return;
        }

        byte[] cle;
        CoffreData donnees;

        if (_bootstrapMode)
        {
            // The minimum length is 8 characters, so an 8-character password is accepted and a
            // 7-character one is not.
            if (password.Length < 8)
            {
                ShowInfo("Le mot de passe doit contenir au moins 8 caractères.", erreur: true);
                return;
            }
            if (password != TxtPasswordConfirm.Password)
            {
                ShowInfo("Les deux mots de passe ne correspondent pas.", erreur: true);
                return;
            }
            // The new vault's key comes from CreerNouveauCoffre, and its data starts empty.
            cle = VaultStore.CreerNouveauCoffre(password);
            donnees = new CoffreData();
        }
        else
        {
            try
            {
                (cle, donnees) = VaultStore.Deverrouiller(password);
            }
            catch (CryptographicException)
            {
                ShowInfo("Mot de passe incorrect.", erreur: true);
                // The box is cleared and the dialog stays open for another try.
                TxtPassword.Clear();
                return;
            }

            // Quand on se reconnecte avec le mot de passe alors qu'une clé est déjà mémorisée,
            // on la réenregistre après vérification de l'empreinte.
            if (_empreinteDisponible && MasterKeyEmpreinteStore.EstMemorisee())
            {
                var verifie = await VerificateurEmpreinte.DemanderVerificationAsync(
                    "Mon Coffre - confirmez votre identité pour réactiver le déverrouillage par empreinte digitale sur ce poste.");
                if (verifie)
                {
                    // The key is saved only after a successful verification; a refusal still opens
                    // the vault.
                    MasterKeyEmpreinteStore.Enregistrer(cle);
                }
            }
        }

        // Cas nouveau coffre ou reconnexion sans empreinte mémorisée : si l'utilisateur a coché la case,
        // on vérifie que c'est bien lui avant de mémoriser la clé dérivée.
        if (ChkActiverEmpreinte.Visibility == Visibility.Visible && ChkActiverEmpreinte.IsChecked == true)
        {
            // A box that is checked but hidden is ignored, which keeps this prompt from running
            // when a key was already remembered at load time.
            var verifie = await VerificateurEmpreinte.DemanderVerificationAsync(
                "Mon Coffre - confirmez votre identité pour activer le déverrouillage par empreinte digitale.");
            if (verifie)
            {
                // Declining the fingerprint here still completes the login, only without
                // remembering the key.
                MasterKeyEmpreinteStore.Enregistrer(cle);
            }
        }

        // Both properties are set before DialogResult, which closes the dialog and returns control
        // to Program.
        CleMaitresse = cle;
        Donnees = donnees;
        DialogResult = true;
    }

    private void ShowInfo(string message, bool erreur)
    {
        // Errors use the error colour, and every other message uses gray.
        LblInfo.Foreground = (Brush)FindResource(erreur ? "ErrorBrush" : "TextGrayBrush");
        LblInfo.Text = message;
    }
}
