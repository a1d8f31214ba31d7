using System.Runtime.CompilerServices;

namespace CoffreAdmin.Tests;

internal static class DossiersDeTest
{
    public static string Racine { get; } = Path.Combine(Path.GetTempPath(), "CoffreAdmin.Tests", Guid.NewGuid().ToString("N"));

    /// <summary>
    /// Sous Linux, XDG_DATA_HOME et XDG_CONFIG_HOME fixent LocalApplicationData et ApplicationData :
    /// avant tout usage des magasins, ils pointent vers un dossier temporaire, jamais celui de l'utilisateur.
    /// Les dossiers doivent exister : sinon GetFolderPath rend "" et les chemins deviennent relatifs.
    /// </summary>
    [ModuleInitializer]
    internal static void Initialiser()
    {
        foreach (var (variable, dossier) in new[] { ("XDG_DATA_HOME", "data"), ("XDG_CONFIG_HOME", "config") })
        {
            Environment.SetEnvironmentVariable(variable, Directory.CreateDirectory(Path.Combine(Racine, dossier)).FullName);
        }
    }
}
