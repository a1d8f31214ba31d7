/*
 * Edits the email settings in a modal dialog: the constructor fills the fields from the current
 * values, and Save builds a new ParametresEmail in Resultat only when the port is a positive
 * integer. It then closes with DialogResult true, and the caller reads Resultat after ShowDialog.
 */
using CoffreAdmin.Data;
using System.Windows;

namespace CoffreAdmin.WpfUI;

public partial class ParametresEmailWindow : System.Windows.Window
{
    /// <summary>
    /// Stays null on cancel; the settings object passed to the constructor is never modified.
    /// </summary>
    public ParametresEmail? Resultat { get; private set; }

    public ParametresEmailWindow(ParametresEmail actuels)
    {
        InitializeComponent();
        TxtAdresse.Text = actuels.Adresse;
        TxtMotDePasse.Password = actuels.MotDePasse;
        TxtServeur.Text = actuels.Serveur;
        TxtPort.Text = actuels.Port.ToString();
    }

    private void BtnEnregistrer_Click(object sender, RoutedEventArgs e)
    {
        // Inputs such as "0", "-25" or "abc" keep the dialog open with a message instead of
        // closing.
        if (!int.TryParse(TxtPort.Text.Trim(), out var port) || port <= 0)
        {
            LblInfo.Text = "Le port doit être un nombre entier positif.";
            return;
        }

        Resultat = new ParametresEmail
        {
            Adresse = TxtAdresse.Text.Trim(),
            MotDePasse = TxtMotDePasse.Password,
            Serveur = TxtServeur.Text.Trim(),
            Port = port
        };
        // Setting DialogResult closes the modal dialog and makes ShowDialog return true.
        DialogResult = true;
    }

    private void BtnAnnuler_Click(object sender, RoutedEventArgs e) => DialogResult = false;
}
