namespace Zugzwang.Infrastructure.Services;

/// <summary>
/// Réglages de l'API officielle de la FFE (section « FfeApi » d'appsettings.json ;
/// la clé peut venir de la table AppSettings de Turso, l'activation de sync-state.json).
/// </summary>
public class FfeApiOptions
{
    public bool Enabled { get; set; }
    public string BaseUrl { get; set; } = "";
    public string? ApiKey { get; set; }
}

/// <summary>Réglages du site de la FFE (section « FfeSite » d'appsettings.json : BaseUrl).</summary>
public class FfeSiteOptions
{
    public string BaseUrl { get; set; } = "";
}

/// <summary>Réglages FIDE (section « Fide » d'appsettings.json : SiteUrl = site des classements, ApiUrl = API).</summary>
public class FideOptions
{
    public string SiteUrl { get; set; } = "";
    public string ApiUrl { get; set; } = "";
}
