using System.Text.Json;

namespace Zugzwang.Infrastructure.Services;

/// <summary>Lecture d'une clé « Section:Cle » de l'appsettings.json posé à côté du programme (null si absente).</summary>
public static class AppSettingsFile
{
    public static string? Get(string key)
    {
        var path = Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "appsettings.json");
        if (!File.Exists(path)) return null;
        try
        {
            using var doc = JsonDocument.Parse(File.ReadAllText(path));
            var node = doc.RootElement;
            foreach (var part in key.Split(':'))
                if (node.ValueKind != JsonValueKind.Object || !node.TryGetProperty(part, out node)) return null;
            return node.ValueKind == JsonValueKind.String && node.GetString() is { Length: > 0 } s ? s : null;
        }
        catch (JsonException) { return null; }
    }
}
