namespace Zugzwang.Application.Interfaces;

/// <summary>
/// Service d'ouverture de fichiers exportés avec l'application Windows par défaut.
/// </summary>
public interface IExportService
{
    /// <summary>Dossier de destination des exports (configurable par l'utilisateur).</summary>
    string ExportFolder { get; set; }

    /// <summary>Ouvre un fichier avec l'application Windows par défaut.</summary>
    void OpenFile(string filePath);
}
