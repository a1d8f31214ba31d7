/*
 * Runs startup in a fixed order: the licence check, then the vault login dialog, then the WPF
 * application with its merged theme and the main window built from the login's key and data. A
 * failed licence check or a cancelled login returns from Main before any Application is created.
 */
using CoffreAdmin.Core;
using CoffreAdmin.Data;
using CoffreAdmin.Licensing;
using CoffreAdmin.WpfUI;

namespace CoffreAdmin;

internal static class Program
{
    [STAThread]
    private static void Main()
    {
        // Vérifie la licence avant d'afficher l'écran de connexion du coffre.
        if (!LicenceGate.Ensure())
        {
            return;
        }

        var login = new LoginWindow();
        if (login.ShowDialog() != true)
        {
            return;
        }

        var app = new System.Windows.Application();
        app.Resources.MergedDictionaries.Add(new System.Windows.ResourceDictionary
        {
            Source = new Uri("pack://application:,,,/WpfUI/Theme.xaml")
        });

        // Both properties are set by LoginWindow on every path that ends with DialogResult true,
        // which is why the null-forgiving operators are used here.
        var main = new MainWindow(login.CleMaitresse!, login.Donnees!);
        app.Run(main);
    }
}
