/*
 * Edits an unlocked vault: it receives the derived key and decrypted data, shows the application
 * entries in a grouped, sorted list, and mirrors the selected entry into the edit panel. Each
 * change (add, delete, save, email settings) copies the observable list back into the data object
 * and persists it at once through VaultStore with the current key. Import replaces the vault file,
 * asks the user to unlock it, and only then swaps in the new key and entries; otherwise it puts
 * back a temporary copy of the old vault.
 */
using System.Collections.ObjectModel;
using System.ComponentModel;
using CoffreAdmin.Data;
using Microsoft.Win32;
using System.Windows.Data;
using System.Windows.Controls;
using System.Windows;
using System.Diagnostics;
using System.IO;

namespace CoffreAdmin.WpfUI;

public partial class MainWindow : Window
{
    /// <summary>
    /// Not readonly because a verified import replaces it; every save encrypts with whatever key is
    /// held here.
    /// </summary>
    private byte[] _cle;
    private readonly CoffreData _donnees;
    /// <summary>
    /// Working list bound to the UI; SauvegarderCoffre copies it into _donnees.Applications before
    /// each write.
    /// </summary>
    private readonly ObservableCollection<EntreeApplication> _applications;
    private readonly ICollectionView _vueApplications;
    /// <summary>
    /// Entry shown in the edit panel, or null when nothing is selected; editing handlers return
    /// early on null.
    /// </summary>
    private EntreeApplication? _selectionCourante;

    public MainWindow(byte[] cle, CoffreData donnees)
    {
        InitializeComponent();
        _cle = cle;
        _donnees = donnees;
        _applications = new ObservableCollection<EntreeApplication>(_donnees.Applications);
        _vueApplications = CollectionViewSource.GetDefaultView(_applications);
        _vueApplications.GroupDescriptions.Add(new PropertyGroupDescription(nameof(EntreeApplication.GroupeAffiche)));
        // Sorting first on the grouping property keeps groups alphabetical, and the Nom sort then
        // orders entries within each group.
        _vueApplications.SortDescriptions.Add(new SortDescription(nameof(EntreeApplication.GroupeAffiche), ListSortDirection.Ascending));
        _vueApplications.SortDescriptions.Add(new SortDescription(nameof(EntreeApplication.Nom), ListSortDirection.Ascending));
        ListeApplications.ItemsSource = _vueApplications;
    }

    private void ListeApplications_SelectionChanged(object sender, SelectionChangedEventArgs e)
    {
        _selectionCourante = ListeApplications.SelectedItem as EntreeApplication;
        PanelEdition.IsEnabled = _selectionCourante is not null;

        if (_selectionCourante is null)
        {
            // With no selection every field is blanked so no previous entry's data or password
            // stays visible.
            TxtNom.Text = TxtGroupe.Text = TxtLien.Text = TxtCompte.Text = TxtCheminExecutable.Text = TxtUrlTelechargement.Text = TxtNotes.Text = "";
            TxtMotDePasseMasque.Password = "";
            TxtMotDePasseVisible.Text = "";
            return;
        }

        TxtNom.Text = _selectionCourante.Nom;
        TxtGroupe.Text = _selectionCourante.Groupe;
        TxtLien.Text = _selectionCourante.Lien;
        TxtCompte.Text = _selectionCourante.Compte;
        TxtCheminExecutable.Text = _selectionCourante.CheminExecutable;
        TxtUrlTelechargement.Text = _selectionCourante.UrlTelechargement;
        TxtNotes.Text = _selectionCourante.Notes;
        // Both password boxes get the value so either can be shown without losing it.
        TxtMotDePasseMasque.Password = _selectionCourante.MotDePasse;
        TxtMotDePasseVisible.Text = _selectionCourante.MotDePasse;
        // Each new selection starts masked, so a password revealed for one entry is not shown for
        // the next.
        BdMotDePasseVisible.Visibility = Visibility.Hidden;
        TxtMotDePasseMasque.Visibility = Visibility.Visible;
        BtnAfficherMotDePasse.Content = "Afficher";
    }

    private void BtnNouvelle_Click(object sender, RoutedEventArgs e)
    {
        // The new entry takes the selected entry's group so it lands beside it; with no selection
        // it goes in the empty group.
        var nouvelle = new EntreeApplication
        {
            Nom = "Nouvelle application",
            Groupe = _selectionCourante?.Groupe ?? ""
        };

        _applications.Add(nouvelle);
        // Saved before any editing, so the placeholder entry exists in the vault file even if the
        // user never clicks save.
        SauvegarderCoffre();
        // Selecting it raises SelectionChanged, which fills the edit panel before the name field
        // is focused.
        ListeApplications.SelectedItem = nouvelle;
        TxtNom.Focus();
        TxtNom.SelectAll();
    }

    private void BtnSupprimer_Click(object sender, RoutedEventArgs e)
    {
        if (_selectionCourante is null) return;

        var reponse = MessageBox.Show(this, $"Supprimer « {_selectionCourante.Nom} » ?", "Confirmation",
            MessageBoxButton.YesNo, MessageBoxImage.Warning);

        if (reponse != MessageBoxResult.Yes) return;

        // The entry leaves the bound list at once, and the following save writes the vault without
        // it.
        _applications.Remove(_selectionCourante);
        SauvegarderCoffre();
    }

    private void BtnEnregistrer_Click(object sender, RoutedEventArgs e)
    {
        if (_selectionCourante is null) return;

        // Text fields are trimmed but Notes keeps its whitespace and line breaks as typed.
        _selectionCourante.Nom = TxtNom.Text.Trim();
        _selectionCourante.Groupe = TxtGroupe.Text.Trim();
        _selectionCourante.Lien = TxtLien.Text.Trim();
        _selectionCourante.Compte = TxtCompte.Text.Trim();
        _selectionCourante.CheminExecutable = TxtCheminExecutable.Text.Trim();
        _selectionCourante.UrlTelechargement = TxtUrlTelechargement.Text.Trim();
        _selectionCourante.Notes = TxtNotes.Text;
        // Only the box currently shown holds the user's latest edit; the toggle handler syncs the
        // hidden one only when switching.
        _selectionCourante.MotDePasse = BdMotDePasseVisible.Visibility == Visibility.Visible ? TxtMotDePasseVisible.Text : TxtMotDePasseMasque.Password;

        SauvegarderCoffre();

        // Refresh re-sorts and regroups after a name or group change; the local keeps the entry to
        // reselect in case the refresh clears the selection and the handler sets
        // _selectionCourante to null.
        var selection = _selectionCourante;
        _vueApplications.Refresh();
        ListeApplications.SelectedItem = selection;
    }

    private void SauvegarderCoffre()
    {
        // A fresh List is built so the data object holds the current entries in their current
        // collection order.
        _donnees.Applications = new List<EntreeApplication>(_applications);
        VaultStore.Sauvegarder(_cle, _donnees);
    }

    private void BtnAfficherMotDePasse_Click(object sender, RoutedEventArgs e)
    {
        // Before switching, the text is copied from the shown box into the other, so both boxes
        // agree afterwards.
        if (BdMotDePasseVisible.Visibility == Visibility.Visible)
        {
            TxtMotDePasseMasque.Password = TxtMotDePasseVisible.Text;
            BdMotDePasseVisible.Visibility = Visibility.Hidden;
            TxtMotDePasseMasque.Visibility = Visibility.Visible;
            BtnAfficherMotDePasse.Content = "Afficher";
        }
        else
        {
            TxtMotDePasseVisible.Text = TxtMotDePasseMasque.Password;
            TxtMotDePasseMasque.Visibility = Visibility.Hidden;
            BdMotDePasseVisible.Visibility = Visibility.Visible;
            BtnAfficherMotDePasse.Content = "Masquer";
        }
    }

    private void BtnCopierMotDePasse_Click(object sender, RoutedEventArgs e)
    {
        // The same visible-box rule as saving, so the copied text matches what the user sees or
        // typed.
        var motDePasse = BdMotDePasseVisible.Visibility == Visibility.Visible
            ? TxtMotDePasseVisible.Text
            : TxtMotDePasseMasque.Password;

        if (string.IsNullOrEmpty(motDePasse)) return;

        try
        {
            // Clipboard access can throw when another process holds it; the failure is swallowed
            // and the click just does nothing.
            Clipboard.SetText(motDePasse);
        }
        catch
        {
        }
    }

    private void BtnOuvrirLien_Click(object sender, RoutedEventArgs e)
    {
        var lien = TxtLien.Text.Trim();
        if (string.IsNullOrEmpty(lien)) return;

        try
        {
            // UseShellExecute hands the link to the operating system, which opens it with the
            // default handler for its scheme.
            Process.Start(new ProcessStartInfo(lien) { UseShellExecute = true });
        }
        catch (Exception ex)
        {
            MessageBox.Show(this, "Impossible d'ouvrir ce lien :\n" + ex.Message, "Erreur", MessageBoxButton.OK, MessageBoxImage.Error);
        }
    }

    private void BtnOuvrirEmplacement_Click(object sender, RoutedEventArgs e)
    {
        var chemin = TxtCheminExecutable.Text.Trim();
        if (string.IsNullOrEmpty(chemin)) return;

        try
        {
            // A folder opens directly, an existing file opens its folder with the file highlighted
            // via /select (quoted for spaces), and a missing path only gets an information
            // message.
            if (Directory.Exists(chemin))
                Process.Start("explorer.exe", chemin);
            else if (File.Exists(chemin))
                Process.Start("explorer.exe", "/select,\"" + chemin + "\"");
            else
                MessageBox.Show(this, "Ce chemin est introuvable sur ce poste :\n" + chemin, "Info", MessageBoxButton.OK, MessageBoxImage.Information);
        }
        catch (Exception ex)
        {
            MessageBox.Show(this, "Impossible d'ouvrir cet emplacement :\n" + ex.Message, "Erreur", MessageBoxButton.OK, MessageBoxImage.Error);
        }
    }

    private void BtnEnvoyerLien_Click(object sender, RoutedEventArgs e)
    {
        // The dialog gets the live entry list and current email settings and returns nothing to
        // this window.
        var fenetre = new EnvoyerLienWindow(_applications, _donnees.Email) { Owner = this };
        fenetre.ShowDialog();
    }

    private void BtnParametresEmail_Click(object sender, RoutedEventArgs e)
    {
        var fenetre = new ParametresEmailWindow(_donnees.Email) { Owner = this };
        // Cancel, closing, or a missing result leaves the settings unchanged; only a confirmed
        // result is stored and saved.
        if (fenetre.ShowDialog() != true || fenetre.Resultat is null) return;

        _donnees.Email = fenetre.Resultat;
        SauvegarderCoffre();
    }

    private void BtnExporter_Click(object sender, RoutedEventArgs e)
    {
        var dlg = new SaveFileDialog
        {
            Title = "Exporter le coffre",
            FileName = "coffre.enc",
            Filter = "Coffre CoffreAdmin (*.enc)|*.enc|Tous les fichiers (*.*)|*.*"
        };
        if (dlg.ShowDialog(this) != true) return;
        try
        {
            // Copies the stored encrypted vault file, not the data in memory, to the chosen path.
            VaultStore.Exporter(dlg.FileName);
            MessageBox.Show(this, "Coffre exporté avec succès.", "Mon Coffre", MessageBoxButton.OK, MessageBoxImage.Information);
        }
        catch (Exception ex)
        {
            MessageBox.Show(this, "Échec de l'export :\n" + ex.Message, "Erreur", MessageBoxButton.OK, MessageBoxImage.Error);
        }
    }

    private void BtnImporter_Click(object sender, RoutedEventArgs e)
    {
        var dlg = new OpenFileDialog
        {
            Title = "Importer un coffre",
            Filter = "Coffre CoffreAdmin (*.enc)|*.enc|Tous les fichiers (*.*)|*.*"
        };
        if (dlg.ShowDialog(this) != true) return;

        var confirm = MessageBox.Show(this,
            "Ceci remplace le coffre actuel de ce poste par le fichier importé. Continuer ?",
            "Confirmation", MessageBoxButton.YesNo, MessageBoxImage.Warning);
        if (confirm != MessageBoxResult.Yes) return;

        // Copie du coffre actuel, remise en place si la vérification du coffre importé est annulée.
        var copiePrecedente = Path.GetTempFileName();
        // The current vault is exported before importing so a failed or cancelled check can put it
        // back.
        try
        {
            VaultStore.Exporter(copiePrecedente);
            VaultStore.Importer(dlg.FileName);
        }
        catch (Exception ex)
        {
            // Nothing was swapped in memory, so discarding the backup leaves the window on the old
            // vault.
            File.Delete(copiePrecedente);
            MessageBox.Show(this, "Échec de l'import :\n" + ex.Message, "Erreur", MessageBoxButton.OK, MessageBoxImage.Error);
            return;
        }

        // Unlocking the just-imported file proves the user knows its password; success yields its
        // key and decrypted data.
        var login = new LoginWindow { Owner = this, Title = "Vérifier le coffre importé" };
        if (login.ShowDialog() != true || login.CleMaitresse is null || login.Donnees is null)
        {
            // Le coffre précédent revient sur le disque, ainsi ses sauvegardes suivantes gardent son sel.
            VaultStore.Importer(copiePrecedente);
            File.Delete(copiePrecedente);
            MessageBox.Show(this, "Import annulé — le coffre précédent reste actif.", "Info", MessageBoxButton.OK, MessageBoxImage.Information);
            return;
        }
        // The backup is only dropped once the imported vault has unlocked.
        File.Delete(copiePrecedente);

        // Later saves must encrypt with the imported vault's key, since the file on disk now
        // belongs to it.
        _cle = login.CleMaitresse;
        // The bound collection is refilled in place so the list view updates;
        // _donnees.Applications is rebuilt from it on the next save.
        _applications.Clear();
        foreach (var entree in login.Donnees.Applications)
            _applications.Add(entree);
        // Email settings are taken from the imported vault as well, so they match its contents.
        _donnees.Email = login.Donnees.Email;

        MessageBox.Show(this, "Coffre importé et vérifié avec succès.", "Mon Coffre", MessageBoxButton.OK, MessageBoxImage.Information);
    }
}
