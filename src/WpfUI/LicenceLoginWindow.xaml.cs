/*
 * Signs in to the licence service. It collects an email, a password and an optional identifier and
 * passes them to LicenceClient.ConnexionAsync. On success it stores the result in Resultat and
 * closes with DialogResult true. The remember checkbox decides whether the credentials are saved
 * to LicenceSettings or cleared from them. Callers can prefill the email and show a starting error
 * before displaying the dialog.
 */
using System.Windows;
using System.Windows.Controls;
using CoffreAdmin.Licensing;

namespace CoffreAdmin.WpfUI;

public partial class LicenceLoginWindow : Window
{
    public ResultatConnexion? Resultat { get; private set; }
    private readonly LicenceClient _client = new("https://licence.cymedor.com");

    public LicenceLoginWindow(string? emailPreRempli = null)
    {
        InitializeComponent();
        if (!string.IsNullOrEmpty(emailPreRempli))
            EmailBox.Text = emailPreRempli;

        // Focus goes to the password box when the email was prefilled, otherwise to the email box.
        Loaded += (_, _) =>
        {
            if (EmailBox.Text.Length == 0) EmailBox.Focus();
            else Pwd.Focus();
        };
    }

    public void AfficherErreurInitiale(string message)
    {
        TxtErreur.Text = message;
        TxtErreur.Visibility = Visibility.Visible;
    }

    private async void OnValider(object sender, RoutedEventArgs e)
    {
        var email = EmailBox.Text.Trim();
        var motDePasse = Pwd.Password;
        // Only email and password are required; an empty identifier is passed through as is.
        if (email.Length == 0 || motDePasse.Length == 0)
        {
            AfficherErreurInitiale("Saisissez l'email et le mot de passe de votre licence.");
            return;
        }

        BtnValider.IsEnabled = false;
        TxtErreur.Visibility = Visibility.Collapsed;
        TxtEnCours.Visibility = Visibility.Visible;
        try
        {
            var identifiant = IdentifiantBox.Text.Trim();
            var resultat = await _client.ConnexionAsync(email, motDePasse, identifiant);
            // A null result means the server refused the sign-in, while exceptions fall to the
            // catch and are reported as a connection failure.
            if (resultat is null)
            {
                AfficherErreurInitiale("Email/identifiant ou mot de passe incorrect, licence expirée, ou accès révoqué.");
                return;
            }
            if (ChkMemoriser.IsChecked == true)
            {
                var settings = new LicenceSettings();
                settings.Definir(email, motDePasse, identifiant);
                settings.Save();
            }
            else
            {
                // Unchecking the box removes credentials saved by an earlier sign-in.
                LicenceSettings.Clear();
            }
            // Resultat is set before DialogResult because assigning DialogResult closes the window
            // and ends ShowDialog for the caller.
            Resultat = resultat;
            DialogResult = true;
        }
        catch (Exception ex)
        {
            AfficherErreurInitiale($"Connexion au serveur de licence impossible : {ex.Message}");
        }
        finally
        {
            TxtEnCours.Visibility = Visibility.Collapsed;
            BtnValider.IsEnabled = true;
        }
    }

    /// <summary>
    /// Setting DialogResult to false closes the dialog without a Resultat.
    /// </summary>
    private void OnQuitter(object sender, RoutedEventArgs e) => DialogResult = false;

    private void OnAideIdentifiant(object sender, RoutedEventArgs e)
    {
        MessageBox.Show(
            "Identifiant : selon ce que vous tapez ici, vous accédez à l'un ou l'autre écran :\n\n" +
            "• le MÊME email que dans « Email » → Administration (gérer vos identifiants)\n" +
            "• un identifiant distinct → connexion directe pour utiliser l'application\n\n" +
            "Laissez ce champ vide pour accéder directement à l'Administration.",
            "Aide - Champ Identifiant", MessageBoxButton.OK, MessageBoxImage.Information);
    }
}
