using System.Text.Json.Serialization;
using BrariNia.Services;

namespace BrariNia.Models;

/// <summary>
/// JSON shape of an account. Several keys arrive in both snake_case and camelCase, and alias
/// properties map them onto one backing value.
/// </summary>
public class User
{
    [JsonPropertyName("id")]
    [JsonConverter(typeof(FlexibleIntConverter))]
    public int Id { get; set; }

    [JsonPropertyName("username")]
    public string Username { get; set; } = string.Empty;

    [JsonPropertyName("phone")]
    public string? Phone { get; set; }

    [JsonPropertyName("type")]
    public string? Type { get; set; }

    [JsonPropertyName("avatar")]
    public string? Avatar { get; set; }

    [JsonPropertyName("avatar_url")]
    public string? AvatarUrlSnake { get => Avatar; set { if (!string.IsNullOrWhiteSpace(value)) Avatar = value; } }

    [JsonPropertyName("avatarUrl")]
    public string? AvatarUrlCamel { get => Avatar; set { if (!string.IsNullOrWhiteSpace(value)) Avatar = value; } }

    [JsonPropertyName("headimgurl")]
    public string? HeadImageUrl { get => Avatar; set { if (!string.IsNullOrWhiteSpace(value)) Avatar = value; } }

    [JsonPropertyName("role")]
    [JsonConverter(typeof(FlexibleIntConverter))]
    public int Role { get; set; } = -1;

    [JsonPropertyName("vipExpireTime")]
    public string? VipExpireTime { get; set; }

    [JsonPropertyName("svipExpireTime")]
    public string? SvipExpireTime { get; set; }

    [JsonPropertyName("isSvip")]
    public bool? ServerSvipActive { get; set; }

    [JsonPropertyName("exportPassExpire")]
    public string? ExportPassExpire { get; set; }

    [JsonPropertyName("hasExportPass")]
    [JsonConverter(typeof(FlexibleBoolConverter))]
    public bool HasExportPass { get; set; }

    [JsonPropertyName("can_export")]
    public bool? CanExport { get; set; }

    [JsonPropertyName("exportLaunchLimit")]
    [JsonConverter(typeof(FlexibleIntConverter))]
    public int ExportLaunchLimit { get; set; }

    [JsonPropertyName("exportLaunchUsed")]
    [JsonConverter(typeof(FlexibleIntConverter))]
    public int ExportLaunchUsed { get; set; }

    [JsonPropertyName("exportLaunchRemaining")]
    [JsonConverter(typeof(FlexibleIntConverter))]
    public int ExportLaunchRemaining { get; set; }

    [JsonPropertyName("status")]
    public string? Status { get; set; }

    [JsonPropertyName("admin_id")]
    [JsonConverter(typeof(FlexibleNullableIntConverter))]
    public int? AdminId { get; set; }

    [JsonPropertyName("referrer_id")]
    [JsonConverter(typeof(FlexibleNullableIntConverter))]
    public int? ReferrerId { get; set; }

    [JsonPropertyName("is_new_user")]
    public bool IsNewUser { get; set; }

    [JsonPropertyName("is_trial")]
    public bool IsTrial { get; set; }

    [JsonPropertyName("isTrial")]
    public bool IsTrialCamel { get => IsTrial; set => IsTrial = value; }

    [JsonPropertyName("trialExpireTime")]
    public string? TrialExpireTime { get; set; }

    [JsonPropertyName("no_trial_reason")]
    public string? NoTrialReason { get; set; }

    [JsonPropertyName("membershipPauses")]
    public System.Collections.Generic.Dictionary<string, MembershipPauseState>? MembershipPauses { get; set; }

    /// <summary>
    /// A null dictionary or a missing key counts as not paused. The keys read here are "vip",
    /// "svip" and "export_msm".
    /// </summary>
    private bool IsMembershipPaused(string key)
    {
        return MembershipPauses != null
            && MembershipPauses.TryGetValue(key, out var pause)
            && pause.Paused;
    }

    [JsonPropertyName("video_day_pass_active")]
    public bool VideoDayPassActive { get; set; }

    [JsonPropertyName("videoDayPassActive")]
    public bool VideoDayPassActiveCamel { get => VideoDayPassActive; set => VideoDayPassActive = value; }

    [JsonPropertyName("video_day_pass_expire_at")]
    public string? VideoDayPassExpireAt { get; set; }

    [JsonPropertyName("videoDayPassExpireAt")]
    public string? VideoDayPassExpireAtCamel { get => VideoDayPassExpireAt; set { if (!string.IsNullOrWhiteSpace(value)) VideoDayPassExpireAt = value; } }

    [JsonPropertyName("video_day_pass_downloads_remaining")]
    public int? VideoDayPassDownloadsRemaining { get; set; }

    [JsonPropertyName("videoDayPassDownloadsRemaining")]
    public int? VideoDayPassDownloadsRemainingCamel { get => VideoDayPassDownloadsRemaining; set => VideoDayPassDownloadsRemaining = value; }

    [JsonPropertyName("video_day_pass_download_limit")]
    public int? VideoDayPassDownloadLimit { get; set; }

    [JsonPropertyName("videoDayPassDownloadLimit")]
    public int? VideoDayPassDownloadLimitCamel { get => VideoDayPassDownloadLimit; set => VideoDayPassDownloadLimit = value; }

    [JsonPropertyName("video_balance")]
    public decimal? VideoBalance { get; set; }

    [JsonPropertyName("trial_downloads_remaining")]
    public int? VideoTrialDownloadsRemaining { get; set; }

    [JsonIgnore]
    public bool CanUseVideoProcessing
        => IsVideoDayPassActive || (VideoBalance is > 0) || (VideoTrialDownloadsRemaining is > 0);

    [JsonIgnore]
    public bool HasServerIdentity
        => Id > 0
            && !string.IsNullOrWhiteSpace(Username)
            && !string.Equals(Username.Trim(), "TrustedSubscription", StringComparison.OrdinalIgnoreCase);

    [JsonIgnore]
    public bool IsAdmin => false;

    [JsonIgnore]
    public bool IsTrialActive
    {
        get
        {
            if (!IsTrial) return false;
            // When no trial expiry is given, the VIP expiry stands in for it.
            var exp = !string.IsNullOrWhiteSpace(TrialExpireTime) ? TrialExpireTime : VipExpireTime;
            if (string.IsNullOrEmpty(exp)) return false;
            // Spaces become 'T' before parsing, so "yyyy-MM-dd HH:mm:ss" parses like ISO form.
            // Parsing uses the current culture, and the result is compared with local time.
            return DateTime.TryParse(exp.Replace(' ', 'T'), out var dt) && dt > DateTime.Now;
        }
    }

    [JsonIgnore]
    public TimeSpan? TrialRemaining
    {
        get
        {
            if (!IsTrialActive) return null;
            var exp = !string.IsNullOrWhiteSpace(TrialExpireTime) ? TrialExpireTime : VipExpireTime;
            if (!string.IsNullOrWhiteSpace(exp)
                && DateTime.TryParse(exp.Replace(' ', 'T'), out var dt))
            {
                return dt - DateTime.Now;
            }
            return null;
        }
    }

    [JsonIgnore]
    public string? AvatarUrl
    {
        get
        {
            if (string.IsNullOrEmpty(Avatar)) return null;
            // Absolute URLs pass through unchanged. For example, "a.png" becomes
            // "{base}/uploads/a.png", while "/x.png" becomes "{base}/x.png".
            if (Avatar.StartsWith("http://") || Avatar.StartsWith("https://")) return Avatar;
            // This fallback base applies only when the settings service is null.
            var baseUrl = App.SettingsService?.Settings.BackendBase ?? "https://api.example";
            if (Avatar.StartsWith("/uploads/") || Avatar.StartsWith("/static/"))
                return $"{baseUrl}{Avatar}";
            if (!Avatar.StartsWith("/"))
                return $"{baseUrl}/uploads/{Avatar}";
            return $"{baseUrl}{Avatar}";
        }
    }

    [JsonIgnore]
    public bool IsVipActive
    {
        get
        {
            if (string.IsNullOrEmpty(VipExpireTime)) return false;
            if (IsMembershipPaused("vip")) return false;
            return DateTime.TryParse(VipExpireTime.Replace(' ', 'T'), out var dt) && dt > DateTime.Now;
        }
    }

    [JsonIgnore]
    public bool IsSvipActive
    {
        get
        {
            // A server-sent flag overrides both the expiry time and any pause.
            if (ServerSvipActive.HasValue)
                return ServerSvipActive.Value;
            if (string.IsNullOrEmpty(SvipExpireTime)) return false;
            if (IsMembershipPaused("svip")) return false;
            return DateTime.TryParse(SvipExpireTime.Replace(' ', 'T'), out var dt) && dt > DateTime.Now;
        }
    }

    [JsonIgnore]
    public int VipDaysLeft
    {
        get
        {
            if (string.IsNullOrEmpty(VipExpireTime)) return 0;
            if (!DateTime.TryParse(VipExpireTime.Replace(' ', 'T'), out var dt)) return 0;
            // Partial days round up, so 0.2 days left gives 1. Past dates clamp to 0.
            return Math.Max(0, (int)Math.Ceiling((dt - DateTime.Now).TotalDays));
        }
    }

    [JsonIgnore]
    public int SvipDaysLeft
    {
        get
        {
            if (string.IsNullOrEmpty(SvipExpireTime)) return 0;
            if (!DateTime.TryParse(SvipExpireTime.Replace(' ', 'T'), out var dt)) return 0;
            return Math.Max(0, (int)Math.Ceiling((dt - DateTime.Now).TotalDays));
        }
    }

    /// <summary>UI text for VIP expiry: date when more than 30 days left; "剩余 N 天" when within 30 days; 已过期 if past; 未开通 if none.</summary>
    [JsonIgnore]
    public string VipExpireDisplay
    {
        get
        {
            if (string.IsNullOrEmpty(VipExpireTime)) return "未开通";
            // An unparseable date shows the same text as no membership at all.
            if (!DateTime.TryParse(VipExpireTime.Replace(' ', 'T'), out var dt)) return "未开通";
            if (dt <= DateTime.Now) return "已过期";
            // This rounds up, so 30.4 days gives 31 and the date form is shown.
            var days = (int)Math.Ceiling((dt - DateTime.Now).TotalDays);
            if (days > 30) return $"{dt:yyyy-MM-dd} 剩余";
            return $"剩余 {days} 天";
        }
    }

    /// <summary>UI text for SVIP expiry: date when more than 30 days left; "剩余 N 天" when within 30 days; 已过期 if past; 未开通 if none.</summary>
    [JsonIgnore]
    public string SvipExpireDisplay
    {
        get
        {
            if (string.IsNullOrEmpty(SvipExpireTime)) return "未开通";
            if (!DateTime.TryParse(SvipExpireTime.Replace(' ', 'T'), out var dt)) return "未开通";
            if (dt <= DateTime.Now) return "已过期";
            var days = (int)Math.Ceiling((dt - DateTime.Now).TotalDays);
            if (days > 30) return $"{dt:yyyy-MM-dd} 剩余";
            return $"剩余 {days} 天";
        }
    }

    [JsonIgnore]
    public DateTime? ExportPassExpireDate
    {
        get
        {
            if (string.IsNullOrWhiteSpace(ExportPassExpire)) return null;
            if (!DateTime.TryParse(ExportPassExpire.Replace(' ', 'T'), out var dt)) return null;
            return dt;
        }
    }

    [JsonIgnore]
    public bool IsExportPassActive
    {
        get
        {
            if (IsMembershipPaused("export_msm")) return false;
            var exp = ExportPassExpireDate;
            return exp.HasValue && exp.Value > DateTime.Now;
        }
    }

    [JsonIgnore]
    public bool IsVideoDayPassActive => VideoDayPassDownloadsRemaining is int remaining ? remaining > 0 : VideoDayPassActive;

    [JsonIgnore]
    public string ExportPassDisplay
    {
        get
        {
            var exp = ExportPassExpireDate;
            if (!exp.HasValue) return "未开通";
            if (exp.Value <= DateTime.Now) return "已过期";
            var days = Math.Max(1, (int)Math.Ceiling((exp.Value - DateTime.Now).TotalDays));
            if (days > 30) return $"到期时间{exp.Value:yyyy.MM.dd}";
            return $"剩余 {days} 天";
        }
    }
}

public sealed class MembershipPauseState
{
    [JsonPropertyName("paused")]
    public bool Paused { get; set; }
}
