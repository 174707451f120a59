using System.Diagnostics;
using Zugzwang.Application.Interfaces;

namespace Zugzwang.Infrastructure.Services;

/// <summary>Dossier des exports (Documents/Zugzwang par défaut) et ouverture d'un fichier avec le programme du système.</summary>
public class ExportService : IExportService
{
    public string ExportFolder { get; set; } = DefaultFolder();

    public void OpenFile(string filePath) =>
        Process.Start(new ProcessStartInfo(filePath) { UseShellExecute = true });

    private static string DefaultFolder()
    {
        var documents = Environment.GetFolderPath(Environment.SpecialFolder.MyDocuments);
        return Path.Combine(documents.Length > 0 ? documents
            : Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "Zugzwang");
    }
}
