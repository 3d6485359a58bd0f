using System.Text.Json.Serialization;

namespace BrariNia.Models;

public class AppSettings
{
    [JsonIgnore]
    public string ApiBase => BackendBase + Localization.StringTable.OY();

    [JsonIgnore]
    public string BackendBase
    {
        get
        {
            string host = (BackendHost ?? Localization.StringTable.cV()).Trim().TrimEnd('/');
            if (host.StartsWith(Localization.StringTable.pd()) || host.StartsWith(Localization.StringTable.pD()))
            {
                return host;
            }
            if (BackendPort == 443)
            {
                return Localization.StringTable.pD() + host;
            }
            if (BackendPort == 80)
            {
                return Localization.StringTable.pd() + host;
            }
            return $"{Localization.StringTable.pd()}{host}{Localization.StringTable.LazyString740()}{BackendPort}";
        }
    }

    public string BackendHost { get; set; } = Localization.StringTable.pA();

    public int BackendPort { get; set; } = 443;

    public bool MinimizeToTray { get; set; } = true;

    public bool AutoStart { get; set; }

    public bool VideoProcessingEnabled { get; set; } = true;

    public double WindowWidth { get; set; } = 1183.0;

    public double WindowHeight { get; set; } = 900.0;

    public double WindowLeft { get; set; } = double.NaN;

    public double WindowTop { get; set; } = double.NaN;

    public bool WindowMaximized { get; set; }

    public string Theme { get; set; } = Localization.StringTable.qO();

    public string Language { get; set; } = Localization.StringTable.cy();

    public string DouyinDownloadFolder { get; set; } = Localization.StringTable.cV();

    public int? LastAdminId { get; set; }
}
