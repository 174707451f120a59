using System.Text.Json;

namespace Zugzwang.Infrastructure.Services;

/// <summary>Lecture d'une clé « Section:Cle » de l'appsettings.json posé à côté du programme (null si absente).</summary>
public static class AppSettingsFile
{
    // Le fichier est lu une seule fois : il ne change pas pendant que le programme tourne.
    private static readonly Lazy<JsonElement?> Root = new(Load);

    public static string? Get(string key)
    {
        if (Root.Value is not { } node) return null;
        foreach (var part in key.Split(':'))
            if (node.ValueKind != JsonValueKind.Object || !node.TryGetProperty(part, out node)) return null;
        return node.ValueKind == JsonValueKind.String && node.GetString() is { Length: > 0 } s ? s : null;
    }

    private static JsonElement? Load()
    {
        var path = Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "appsettings.json");
        if (!File.Exists(path)) return null;
        try
        {
            using var doc = JsonDocument.Parse(File.ReadAllText(path));
            return doc.RootElement.Clone();
        }
        catch (JsonException) { return null; }
    }
}
