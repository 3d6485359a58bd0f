/*
 * Holds user preferences that are serialized to JSON, plus two computed backend addresses that are
 * left out of it.
 */
using System.Text.Json.Serialization;

namespace BrariNia.Models;

public class AppSettings
{
    [JsonIgnore]
    public string ApiBase => BackendBase + Localization.StringTable.ApiBasePathSuffix();

    [JsonIgnore]
    public string BackendBase
    {
        get
        {
            // A null host falls back to EmptyFieldDefault, and spaces and trailing slashes are
            // stripped. A host that already starts with either scheme is returned unchanged and
            // BackendPort is ignored.
            string host = (BackendHost ?? Localization.StringTable.EmptyFieldDefault()).Trim().TrimEnd('/');
            if (host.StartsWith(Localization.StringTable.HttpScheme()) || host.StartsWith(Localization.StringTable.HttpsScheme()))
            {
                return host;
            }
            if (BackendPort == 443)
            {
                return Localization.StringTable.HttpsScheme() + host;
            }
            if (BackendPort == 80)
            {
                return Localization.StringTable.HttpScheme() + host;
            }
            // Only ports other than 443 and 80 are written out: host "api" with port 8080 gives
            // HttpScheme + "api" + ColonSeparator + "8080".
            return $"{Localization.StringTable.HttpScheme()}{host}{Localization.StringTable.ColonSeparator()}{BackendPort}";
        }
    }

    public string BackendHost { get; set; } = Localization.StringTable.SettingsDefaultBackendHost();

    public int BackendPort { get; set; } = 443;

    public bool MinimizeToTray { get; set; } = true;

    public bool AutoStart { get; set; }

    public bool VideoProcessingEnabled { get; set; } = true;

    public double WindowWidth { get; set; } = 1183.0;

    public double WindowHeight { get; set; } = 900.0;

    /// <summary>
    /// NaN marks that no left or top position is set, and it compares unequal to every value,
    /// including itself.
    /// </summary>
    public double WindowLeft { get; set; } = double.NaN;

    public double WindowTop { get; set; } = double.NaN;

    public bool WindowMaximized { get; set; }

    public string Theme { get; set; } = Localization.StringTable.SettingsDefaultTheme();

    public string Language { get; set; } = Localization.StringTable.SettingsDefaultLanguage();

    public string DouyinDownloadFolder { get; set; } = Localization.StringTable.EmptyFieldDefault();

    public int? LastAdminId { get; set; }
}
