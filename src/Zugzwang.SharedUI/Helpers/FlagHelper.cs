/*
 * Maps three-letter FIDE federation codes to lowercase flag codes through a fixed lookup table
 * built once when the type is first used. GetIso2 trims and uppercases its input before looking it
 * up. It returns an empty string both for blank input and for unknown codes, so callers never
 * receive null. HasFlag is defined purely through GetIso2 and is true exactly when that lookup
 * yields a non-empty code. A few entries map to subdivision codes such as "gb-eng" or "gb-wls", so
 * a result is not always two letters long.
 */
namespace Zugzwang.SharedUI.Helpers;

/// <summary>
/// Utilitaire pour obtenir le code ISO2 du drapeau a partir d'un code FIDE.
/// FIDE utilise des codes 3 lettres (FRA, GER, ESP) alors que flag-icons utilise ISO 2 lettres (fr, de, es).
/// </summary>
public static class FlagHelper
{
    /// <summary>
    /// The dictionary uses the default case-sensitive comparer, so every key is stored uppercase
    /// and lookups must be uppercased to match. Values are lowercase. The index-initializer syntax
    /// sets entries through the indexer, so a repeated key would silently overwrite the earlier
    /// value instead of throwing.
    /// </summary>
    private static readonly Dictionary<string, string> FideToIso2 = new()
    {
        ["AFG"] = "af", ["ALB"] = "al", ["ALG"] = "dz", ["AND"] = "ad", ["ANG"] = "ao", ["ANT"] = "ag",
        ["ARG"] = "ar", ["ARM"] = "am", ["ARU"] = "aw", ["AUS"] = "au", ["AUT"] = "at", ["AZE"] = "az",
        ["BAH"] = "bs", ["BAN"] = "bd", ["BAR"] = "bb", ["BDI"] = "bi", ["BEL"] = "be", ["BEN"] = "bj",
        ["BER"] = "bm", ["BHU"] = "bt", ["BIH"] = "ba", ["BLR"] = "by", ["BOL"] = "bo", ["BOT"] = "bw",
        ["BRA"] = "br", ["BRN"] = "bh", ["BUL"] = "bg", ["BUR"] = "bf", ["CAM"] = "kh", ["CAN"] = "ca",
        ["CAY"] = "ky", ["CGO"] = "cg", ["CHI"] = "cl", ["CHN"] = "cn", ["CIV"] = "ci", ["CMR"] = "cm",
        ["COL"] = "co", ["COM"] = "km", ["CPV"] = "cv", ["CRC"] = "cr", ["CRO"] = "hr", ["CUB"] = "cu",
        ["CYP"] = "cy", ["CZE"] = "cz", ["DEN"] = "dk", ["DJI"] = "dj", ["DOM"] = "do", ["ECU"] = "ec",
        ["EGY"] = "eg", ["ENG"] = "gb-eng", ["ERI"] = "er", ["ESA"] = "sv", ["ESP"] = "es", ["EST"] = "ee",
        ["ETH"] = "et", ["FIN"] = "fi", ["FIJ"] = "fj", ["FRA"] = "fr", ["GAB"] = "ga", ["GAM"] = "gm",
        ["GEO"] = "ge", ["GER"] = "de", ["GHA"] = "gh", ["GRE"] = "gr", ["GUA"] = "gt", ["GUB"] = "gw",
        ["GUI"] = "gn", ["GUM"] = "gu", ["GUY"] = "gy", ["HAI"] = "ht", ["HKG"] = "hk", ["HON"] = "hn",
        ["HUN"] = "hu", ["INA"] = "id", ["IND"] = "in", ["IRI"] = "ir", ["IRL"] = "ie", ["IRQ"] = "iq",
        ["ISL"] = "is", ["ISR"] = "il", ["ITA"] = "it", ["JAM"] = "jm", ["JOR"] = "jo", ["JPN"] = "jp",
        ["KAZ"] = "kz", ["KEN"] = "ke", ["KGZ"] = "kg", ["KOR"] = "kr", ["KSA"] = "sa", ["KUW"] = "kw",
        ["LAO"] = "la", ["LAT"] = "lv", ["LBA"] = "ly", ["LBN"] = "lb", ["LES"] = "ls", ["LIB"] = "lr",
        ["LIE"] = "li", ["LTU"] = "lt", ["LUX"] = "lu", ["MAC"] = "mo", ["MAD"] = "mg", ["MAR"] = "ma",
        ["MAS"] = "my", ["MAW"] = "mw", ["MDA"] = "md", ["MDV"] = "mv", ["MEX"] = "mx", ["MGL"] = "mn",
        ["MKD"] = "mk", ["MLI"] = "ml", ["MLT"] = "mt", ["MNE"] = "me", ["MOZ"] = "mz", ["MRI"] = "mu",
        ["MTN"] = "mr", ["MYA"] = "mm", ["NAM"] = "na", ["NCA"] = "ni", ["NED"] = "nl", ["NEP"] = "np",
        ["NGR"] = "ng", ["NOR"] = "no", ["NZL"] = "nz", ["OMA"] = "om", ["PAK"] = "pk", ["PAN"] = "pa",
        ["PAR"] = "py", ["PER"] = "pe", ["PHI"] = "ph", ["POL"] = "pl", ["POR"] = "pt", ["PRK"] = "kp",
        ["PUR"] = "pr", ["QAT"] = "qa", ["ROU"] = "ro", ["RSA"] = "za", ["RUS"] = "ru", ["RWA"] = "rw",
        ["SCO"] = "gb-sct", ["SEN"] = "sn", ["SEY"] = "sc", ["SGP"] = "sg", ["SKN"] = "kn", ["SLE"] = "sl",
        ["SLO"] = "si", ["SMR"] = "sm", ["SOL"] = "sb", ["SOM"] = "so", ["SRB"] = "rs", ["SRI"] = "lk",
        ["SSD"] = "ss", ["STP"] = "st", ["SUD"] = "sd", ["SUI"] = "ch", ["SUR"] = "sr", ["SVK"] = "sk",
        ["SWE"] = "se", ["SWZ"] = "sz", ["SYR"] = "sy", ["TAN"] = "tz", ["THA"] = "th", ["TJK"] = "tj",
        ["TKM"] = "tm", ["TOG"] = "tg", ["TPE"] = "tw", ["TTO"] = "tt", ["TUN"] = "tn", ["TUR"] = "tr",
        ["UAE"] = "ae", ["UGA"] = "ug", ["UKR"] = "ua", ["URU"] = "uy", ["USA"] = "us", ["UZB"] = "uz",
        ["VAN"] = "vu", ["VEN"] = "ve", ["VIE"] = "vn", ["VIN"] = "vc", ["WAL"] = "gb-wls", ["YEM"] = "ye",
        ["ZAM"] = "zm", ["ZIM"] = "zw",
    };

    /// <summary>
    /// Convertit un code FIDE 3 lettres en code ISO2 pour flag-icons.
    /// </summary>
    public static string GetIso2(string fideCode)
    {
        // Null, empty or whitespace-only input returns "" here, before Trim is reached, so Trim is
        // never called on null.
        if (string.IsNullOrWhiteSpace(fideCode))
            return "";

        // For example, " ger " trims to "ger", uppercases to "GER" and is found, giving "de".
        // "XYZ" is not in the table and yields "".
        return FideToIso2.TryGetValue(fideCode.Trim().ToUpper(), out var iso2)
            ? iso2
            : "";
    }

    /// <summary>
    /// Verifie si un code FIDE a un equivalent ISO2 valide.
    /// </summary>
    public static bool HasFlag(string fideCode) => !string.IsNullOrEmpty(GetIso2(fideCode));
}
