/*
 * Sends an application's download link by email as a plain-text message over SMTP. The constructor
 * keeps only applications with a non-blank URL and preselects the first. It also disables sending
 * when the sender address or server is missing. The click handler validates the selection and
 * recipient, then builds the MimeMessage. It then runs connect, authenticate, send and disconnect
 * in that order through MailKit, reporting each outcome through ShowInfo.
 */
using CoffreAdmin.Data;
using MailKit.Net.Smtp;
using MailKit.Security;
using MimeKit;

namespace CoffreAdmin.WpfUI;

public partial class EnvoyerLienWindow : System.Windows.Window
{
    private readonly ParametresEmail _parametres;

    public EnvoyerLienWindow(IEnumerable<EntreeApplication> applications, ParametresEmail parametres)
    {
        InitializeComponent();
        _parametres = parametres;

        // Seules les applications dotées d'une URL de téléchargement sont envoyables.
        CmbApplication.ItemsSource = applications.Where(a => a.UrlTelechargement.Trim().Length > 0).ToList();
        // With an empty list nothing is selected, and a later click reports that an application
        // must be chosen.
        if (CmbApplication.Items.Count > 0)
        {
            CmbApplication.SelectedIndex = 0;
        }

        if (string.IsNullOrWhiteSpace(_parametres.Adresse) || string.IsNullOrWhiteSpace(_parametres.Serveur))
        {
            ShowInfo("Paramètres email non configurés — ouvrez d'abord « Paramètres email... ».", erreur: true);
            // Because the button starts disabled here, the click handler and its finally block
            // cannot run, so it stays disabled for this window.
            BtnEnvoyer.IsEnabled = false;
        }
    }

    private void CmbApplication_SelectionChanged(object sender, System.Windows.Controls.SelectionChangedEventArgs e)
    {
        // Le corps de l'email est composé à l'envoi (plain-text uniquement, pas de preview).
    }

    private async void BtnEnvoyer_Click(object sender, System.Windows.RoutedEventArgs e)
    {
        // The pattern test also rejects a null selection.
        if (CmbApplication.SelectedItem is not EntreeApplication app)
        {
            ShowInfo("Choisissez une application.", erreur: true);
            return;
        }

        var destinataire = TxtDestinataire.Text.Trim();
        if (destinataire.Length == 0)
        {
            ShowInfo("Renseignez l'adresse du destinataire.", erreur: true);
            return;
        }

        // Disabling the button during the awaits prevents a second send; the finally block
        // re-enables it after success or failure.
        BtnEnvoyer.IsEnabled = false;
        ShowInfo("Envoi en cours...", erreur: false);

        try
        {
            var message = new MimeMessage();
            message.From.Add(new MailboxAddress("CYMEDOR", _parametres.Adresse));
            // MailboxAddress.Parse throws on a malformed address, and that exception is shown
            // through the catch below like any send failure.
            message.To.Add(MailboxAddress.Parse(destinataire));
            message.Subject = "CYMEDOR — lien de téléchargement : " + app.Nom;
            message.Body = new TextPart("plain")
            {
                Text = "Bonjour,\n\n"
                       + $"Voici le lien de téléchargement pour {app.Nom} :\n{app.UrlTelechargement}\n\n"
                       + "Cordialement,\nCYMEDOR"
            };

            using var client = new SmtpClient();
            // With StartTls, MailKit upgrades the connection after the greeting and fails if the
            // server does not offer STARTTLS on this port.
            await client.ConnectAsync(_parametres.Serveur, _parametres.Port, SecureSocketOptions.StartTls);
            await client.AuthenticateAsync(_parametres.Adresse, _parametres.MotDePasse);
            await client.SendAsync(message);
            // quit: true sends the SMTP QUIT command before closing the connection.
            await client.DisconnectAsync(quit: true);

            ShowInfo("Envoyé avec succès.", erreur: false, succes: true);
        }
        catch (Exception ex)
        {
            ShowInfo("Échec de l'envoi :\n" + ex.Message, erreur: true);
        }
        finally
        {
            BtnEnvoyer.IsEnabled = true;
        }
    }

    private void ShowInfo(string message, bool erreur, bool succes = false)
    {
        // The error colour takes priority over the success colour; when neither flag is set the
        // text is gray.
        LblInfo.Foreground = (System.Windows.Media.Brush)FindResource(erreur ? "ErrorBrush" : (succes ? "SuccessBrush" : "TextGrayBrush"));
        LblInfo.Text = message;
    }

    private void BtnFermer_Click(object sender, System.Windows.RoutedEventArgs e) => Close();
}
