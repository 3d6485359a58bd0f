/*
 * Drives a membership purchase page: it reads the signed-in user from AuthService to show
 * membership state, loads pricing, payment channel switches and admin contact details through
 * ApiService, and lets the user pick one of four plans and pay through one of two channels.
 * Starting a payment creates an order, opens the returned http(s) link in the default browser and
 * then polls the order in the background until it is paid, ends, is cancelled or 40 attempts pass.
 * Plan choice is a plain string field, so each change re-raises its dependent bindings by hand.
 * SetPaymentProduct can lock the page to one product. All text goes through L, which picks Chinese
 * or Uyghur, and Dispose cancels any running poll.
 */
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using System.Windows;
using System.Windows.Media;
using BrariNia.Models;
using BrariNia.Services;

namespace BrariNia.ViewModels;

public partial class VipCenterViewModel : ObservableObject, IDisposable
{
    /// <summary>
    /// Membership getters read _auth.CurrentUser on every call, so they show the latest user once a
    /// refresh has replaced it and NotifyMembershipProperties has been raised.
    /// </summary>
    private readonly AuthService _auth;
    private readonly ApiService _api;
    /// <summary>
    /// Chooses both the text language and the layout direction; after construction it changes only
    /// through ApplyLanguage.
    /// </summary>
    private bool _isUyghur;
    /// <summary>
    /// Holds one of "vip", "svip", "video_day_small" or "video_day". It is not observable, so
    /// SelectPlan raises every property derived from it.
    /// </summary>
    private string _currentPlanType = "vip";
    /// <summary>
    /// Null means plan choice is unlocked; otherwise SetPaymentProduct has normalized it to "vip",
    /// "svip" or "tour_guide_trial".
    /// </summary>
    private string? _paymentProductType;
    /// <summary>
    /// Belongs to the poll that is currently running. Each new poll replaces it, and a poll's
    /// finally block clears it only if it still holds that poll's own source.
    /// </summary>
    private CancellationTokenSource? _paymentPollCancellation;
    /// <summary>
    /// Set by LoadDataAsync so that RefreshAsync does not overwrite a load error with its success
    /// message.
    /// </summary>
    private bool _configLoadFailed;

    /// <summary>
    /// The four enabled flags come from the pricing response. SelectedPlanEnabled and CanStart* are
    /// computed rather than stored, so each flag change re-raises them.
    /// </summary>
    [ObservableProperty]
    [NotifyPropertyChangedFor(nameof(SelectedPlanEnabled))]
    [NotifyPropertyChangedFor(nameof(CanStartAlipayPayment))]
    [NotifyPropertyChangedFor(nameof(CanStartWechatPayment))]
    private bool _vipPriceEnabled;

    [ObservableProperty]
    [NotifyPropertyChangedFor(nameof(SelectedPlanEnabled))]
    [NotifyPropertyChangedFor(nameof(CanStartAlipayPayment))]
    [NotifyPropertyChangedFor(nameof(CanStartWechatPayment))]
    private bool _svipPriceEnabled;

    [ObservableProperty]
    [NotifyPropertyChangedFor(nameof(SelectedPlanEnabled))]
    [NotifyPropertyChangedFor(nameof(CanStartAlipayPayment))]
    [NotifyPropertyChangedFor(nameof(CanStartWechatPayment))]
    private bool _videoSmallDayPriceEnabled;

    [ObservableProperty]
    [NotifyPropertyChangedFor(nameof(SelectedPlanEnabled))]
    [NotifyPropertyChangedFor(nameof(CanStartAlipayPayment))]
    [NotifyPropertyChangedFor(nameof(CanStartWechatPayment))]
    private bool _videoDayPriceEnabled;

    /// <summary>
    /// Raw amount strings: "--" until the first load and ".00" when a plan has no usable price. The
    /// *Display properties turn them into formatted prices.
    /// </summary>
    [ObservableProperty]
    [NotifyPropertyChangedFor(nameof(VipPriceDisplay))]
    private string _vipPrice = "--";

    [ObservableProperty]
    [NotifyPropertyChangedFor(nameof(SvipPriceDisplay))]
    private string _svipPrice = "--";

    [ObservableProperty]
    [NotifyPropertyChangedFor(nameof(VideoSmallDayPriceDisplay))]
    private string _videoSmallDayPrice = "--";

    [ObservableProperty]
    [NotifyPropertyChangedFor(nameof(VideoDayPriceDisplay))]
    private string _videoDayPrice = "--";

    /// <summary>
    /// The daily download limits default to 3 and 10 and are replaced only by a positive
    /// DownloadLimit from the pricing quote.
    /// </summary>
    [ObservableProperty]
    [NotifyPropertyChangedFor(nameof(VideoSmallDayAllowance))]
    private int _videoSmallDayLimit = 3;

    [ObservableProperty]
    [NotifyPropertyChangedFor(nameof(VideoDayAllowance))]
    private int _videoDayLimit = 10;

    [ObservableProperty]
    private string _adminWechat = string.Empty;

    [ObservableProperty]
    private string _adminPhone = string.Empty;

    [ObservableProperty]
    private string _adminName = string.Empty;

    [ObservableProperty]
    private string _wechatQrUrl = string.Empty;

    /// <summary>
    /// Starts true so the loading state shows before the first LoadDataAsync finishes.
    /// </summary>
    [ObservableProperty]
    private bool _isLoading = true;

    [ObservableProperty]
    private bool _isRefreshingStatus;

    [ObservableProperty]
    private string _refreshStatusText = string.Empty;

    [ObservableProperty]
    private bool _hasContact;

    [ObservableProperty]
    private bool _hasWechatQr;

    [ObservableProperty]
    private string _copyFeedback = string.Empty;

    /// <summary>
    /// The two in-flight flags each disable their own channel's button while an order request runs,
    /// which prevents double submission on that channel.
    /// </summary>
    [ObservableProperty]
    [NotifyPropertyChangedFor(nameof(CanStartAlipayPayment))]
    private bool _isCreatingAlipayOrder;

    [ObservableProperty]
    [NotifyPropertyChangedFor(nameof(CanStartWechatPayment))]
    private bool _isCreatingWechatOrder;

    [ObservableProperty]
    [NotifyPropertyChangedFor(nameof(CanStartAlipayPayment))]
    private bool _alipayEnabled;

    [ObservableProperty]
    [NotifyPropertyChangedFor(nameof(CanStartWechatPayment))]
    private bool _wechatpayEnabled;

    /// <summary>
    /// Error and status text for both channels, WeChat Pay included, go into these two properties.
    /// </summary>
    [ObservableProperty]
    private string _alipayPaymentError = string.Empty;

    [ObservableProperty]
    private string _alipayStatusText = string.Empty;

    /// <summary>
    /// Set from the created order and handed to the status poll.
    /// </summary>
    [ObservableProperty]
    private string _paymentOrderNo = string.Empty;

    /// <summary>
    /// With the default isUyghur of false, the page starts in Chinese.
    /// </summary>
    public VipCenterViewModel(AuthService auth, ApiService api, bool isUyghur = false)
    {
        _auth = auth;
        _api = api;
        _isUyghur = isUyghur;
    }

    // ── 用户信息 ──
    public User? User => _auth.CurrentUser;
    /// <summary>
    /// Comparing with true turns a missing user or a null flag into false.
    /// </summary>
    public bool IsVipActive => User?.IsVipActive == true;
    public string VipExpire
    {
        get
        {
            // An active trial takes precedence over any expiry text.
            if (User?.IsTrialActive == true)
                return L("会员 1 个月免费体验中", "بىر ئايلىق باھاسىز سىناقتا");
            return FormatMembershipExpire(
                User?.VipExpireDisplay,
                User?.VipDaysLeft ?? 0,
                IsVipActive,
                ParseMembershipExpire(User?.VipExpireTime));
        }
    }
    public string VipStatusText
    {
        get
        {
            if (User?.IsTrialActive == true) return L("限时免费", "چەكلىك ۋاقىتلىق ھەقسىز");
            return IsVipActive ? L("有效", "ئەمەلىي") : L("未开通", "ئېچىلمىغان");
        }
    }
    public bool IsSvipActive => User?.IsSvipActive == true;
    public string SvipExpire
    {
        get
        {
            if (User?.IsTrialActive == true)
                return L("会员 1 个月免费体验中", "بىر ئايلىق باھاسىز سىناقتا");
            return FormatMembershipExpire(
                User?.SvipExpireDisplay,
                User?.SvipDaysLeft ?? 0,
                IsSvipActive,
                ParseMembershipExpire(User?.SvipExpireTime));
        }
    }
    public string SvipStatusText
    {
        get
        {
            if (User?.IsTrialActive == true) return L("限时免费", "چەكلىك ۋاقىتلىق ھەقسىز");
            if (IsSvipActive) return L("有效", "ئەمەلىي");
            // An inactive SVIP with no recorded expiry time reads as "can open"; one with an
            // expiry time reads as "not opened".
            return string.IsNullOrEmpty(User?.SvipExpireTime) ? L("可开通", "ئېچىشقا بولىدۇ") : L("未开通", "ئېچىلمىغان");
        }
    }
    public bool IsVideoDayPassActive => User?.IsVideoDayPassActive == true;
    public string VideoDayPassExpire
    {
        get
        {
            // The pattern binds the non-null positive count, so 5 remaining shows "剩余 5 次". The
            // trial count is shown only when no day-pass downloads remain.
            if (User?.VideoDayPassDownloadsRemaining is > 0 and var remaining)
                return L($"剩余 {remaining} 次", $"{remaining} قېتىم قالدى");
            if (User?.VideoTrialDownloadsRemaining is > 0)
                return L($"3 月 1 日起免费体验，剩余 {User.VideoTrialDownloadsRemaining} 次", $"3-ئاينىڭ 1-كۈنىدىن باھاسىز سىناق، {User.VideoTrialDownloadsRemaining} قېتىم قالدى");
            return L("开通后按次数使用", "ئېچىلغاندىن كېيىن قېتىم بويىچە ئىشلىتىلىدۇ");
        }
    }
    public string VideoDayPassStatusText => User?.CanUseVideoProcessing == true ? L("可用", "ئىشلەتكىلى بولىدۇ") : L("未开通", "ئېچىلمىغان");
    public bool IsVipSelected => _currentPlanType == "vip";
    public bool IsSvipSelected => _currentPlanType == "svip";
    public bool IsVideoSmallDaySelected => _currentPlanType == "video_day_small";
    public bool IsVideoDaySelected => _currentPlanType == "video_day";
    /// <summary>
    /// Any non-blank product type locks the page. The visibility properties below hide the plans
    /// that the lock excludes.
    /// </summary>
    public bool IsPaymentProductLocked => !string.IsNullOrWhiteSpace(_paymentProductType);
    /// <summary>
    /// A tour_guide_trial lock still allows choosing between the two video plans; a vip or svip
    /// lock does not allow any other choice.
    /// </summary>
    public bool IsPlanSelectionEnabled => !IsPaymentProductLocked || _paymentProductType == "tour_guide_trial";
    public bool IsVipPlanVisible => !IsPaymentProductLocked || _paymentProductType == "vip";
    public bool IsSvipPlanVisible => !IsPaymentProductLocked || _paymentProductType == "svip";
    public bool IsLivePlanVisible => IsVipPlanVisible || IsSvipPlanVisible;
    public bool IsVideoPlanVisible => !IsPaymentProductLocked || _paymentProductType == "tour_guide_trial";
    public string PaymentPageTitle => _paymentProductType switch
    {
        "vip" => L("VIP 会员充值", "VIP ئەزا پۇل تەڭشەش"),
        "svip" => L("SVIP 会员充值", "SVIP ئەزا پۇل تەڭشەش"),
        "tour_guide_trial" => L("AI 导览充值", "AI ساياھەت يېتەكچىسى پۇل تەڭشەش"),
        _ => L("会员充值", "ئەزا پۇل تەڭشەش")
    };
    public string SelectedPlanName => _currentPlanType switch
    {
        "svip" => SvipPlanTitle,
        "video_day_small" => VideoSmallDayPlanTitle,
        "video_day" => VideoDayPlanTitle,
        _ => VipPlanTitle
    };
    public string SelectedPlanPrice => _currentPlanType switch
    {
        "svip" => SvipPrice,
        "video_day_small" => VideoSmallDayPrice,
        "video_day" => VideoDayPrice,
        _ => VipPrice
    };
    public string SelectedPlanType => _currentPlanType;
    /// <summary>
    /// Gates both payment buttons through CanStartAlipayPayment and CanStartWechatPayment, and
    /// StartPaymentAsync checks it again.
    /// </summary>
    public bool SelectedPlanEnabled => _currentPlanType switch
    {
        "svip" => SvipPriceEnabled,
        "video_day_small" => VideoSmallDayPriceEnabled,
        "video_day" => VideoDayPriceEnabled,
        _ => VipPriceEnabled
    };
    public string SelectedPlanExpire => _currentPlanType switch
    {
        "svip" => SvipExpire,
        "video_day_small" or "video_day" => VideoDayPassExpire,
        _ => VipExpire
    };
    /// <summary>
    /// Two lines: the plan name, then the raw price string (not the formatted one).
    /// </summary>
    public string SelectedPaymentSummary => _isUyghur
        ? $"تاللانغان مۇلازىمەت: {SelectedPlanName}\nھەقسىز يول قويۇش پروگراممىسى{SelectedPlanPrice}"
        : $"已选服务：{SelectedPlanName}\n免费放行程序{SelectedPlanPrice}";
    /// <summary>
    /// In Uyghur mode the text, alignment and flow properties switch together to right-to-left
    /// rendering.
    /// </summary>
    public TextFormattingMode VipTextFormattingMode => _isUyghur ? TextFormattingMode.Ideal : TextFormattingMode.Display;
    public TextHintingMode VipTextHintingMode => _isUyghur ? TextHintingMode.Animated : TextHintingMode.Fixed;
    public TextRenderingMode VipTextRenderingMode => _isUyghur ? TextRenderingMode.Auto : TextRenderingMode.ClearType;
    /// <summary>
    /// Exposed as a string rather than a FlowDirection value, so the binding converts it.
    /// </summary>
    public string VipFlowDirection => _isUyghur ? "RightToLeft" : "LeftToRight";
    public TextAlignment VipTextAlignment => _isUyghur ? TextAlignment.Right : TextAlignment.Left;
    public System.Windows.HorizontalAlignment VipBadgeAlignment => _isUyghur ? System.Windows.HorizontalAlignment.Right : System.Windows.HorizontalAlignment.Left;
    /// <summary>
    /// The workspace and monitor columns, and the widths of the first and third columns, swap sides
    /// so the layout mirrors in right-to-left mode.
    /// </summary>
    public int WorkspaceColumn => _isUyghur ? 2 : 0;
    public int MonitorColumn => _isUyghur ? 0 : 2;
    public GridLength FirstPageColumnWidth => _isUyghur ? new GridLength(310) : new GridLength(1, GridUnitType.Star);
    public GridLength ThirdPageColumnWidth => _isUyghur ? new GridLength(1, GridUnitType.Star) : new GridLength(310);
    public System.Windows.Media.FontFamily VipFontFamily =>
        _isUyghur ? LanguageSwitchService.UyghurFont : LanguageSwitchService.ChineseFont;
    public System.Windows.Media.FontFamily VipHeadingFontFamily =>
        _isUyghur ? LanguageSwitchService.UyghurBoldFont : LanguageSwitchService.ChineseHeadingFont;
    public string RefreshText => L("刷新", "تازىلا");
    public string LoadingText => L("正在加载演出配置...", "تەبئىي جەريان سەھنە سەزىلمىسى تەڭشىمى يۈكلىنىۋاتىدۇ...");
    public string ChoosePlanText => L("选择服务", "مۇلازىمەت تاللاڭ");
    public string VipPlanTitle => L("VIP会员 - 一个月", "VIP ئەزا - بىر ئاي");
    public string CommonText => L("普通", "ئادەتتىكى");
    public string ThirtyDaysText => L("一个月", "بىر ئاي");
    public string VipFeatureOne => L("✔  生活文本直译", "✔  كۈندىلىك تېكىست تەرجىمە قىلىش");
    public string VipFeatureTwo => L("✔  影片简介直译", "✔  كىنو چۈشەندۈرۈشى تەرجىمە قىلىش");
    public string VipFeatureThree => L("✔  翻译润色", "✔  تەرجىمە سىلىقلاش");
    public string SvipPlanTitle => L("AI 导览 - 一个月", "AI ساياھەت يېتەكچى - بىر ئاي");
    public string VideoAccountText => L("视频账号", "سىن ھېسابات");
    public string SvipFeatureOne => L("✔  AI 导览", "✔  AI يېتەكچىلىك");
    public string SvipFeatureTwo => L("✔  视频字幕校对", "✔  سىن تېكسى تەكشۈرۈش");
    public string SvipFeatureThree => L("✔  视频字幕翻译", "✔  سىن تېكستى تەرجىمە");
    public string SvipFeatureFour => L("✔  视频字幕纠错", "✔  سىن تېكىستىدە خاتالىق تۈزەتكۈچ");
    public string VideoPlanTitle => L("短视频导览", "قىسقا سىن ساياھەت يېتەكچى");
    public string VideoSmallDayPlanTitle => L("小批量会员", "كىچىك توپلام ئەزا");
    public string VideoDayPlanTitle => L("大批量会员", "چوڭ توپلام ئەزا");
    public string VideoSmallDayAllowance => L($"{VideoSmallDayLimit} 次/全天", $"{VideoSmallDayLimit} قېتىم/پۈتۈن كۈن");
    public string VideoDayAllowance => L($"{VideoDayLimit} 次/全天", $"{VideoDayLimit} قېتىم/پۈتۈن كۈن");
    public string VideoFeature => L("✔  短视频 AI 导览", "✔  قىسقا سىن AI ساياھەت يېتەكچى");
    public string SelectText => L("选择", "تاللاش");
    public string SelectedText => L("已选择", "تاللانغان");
    public string OpenNowText => L("立即开通", "دەرھال ئېچىش");
    public string OnlinePaymentText => L("在线产品支付", "تور مەھسۇلات پۇل تۆلەم");
    public string AlipayText => L("支付宝支付", "Alipay پۇل تۆلەم");
    public string WechatPayText => L("微信支付", "WeChat پۇل تۆلەم");
    public string OpeningText => L("开通中...", "ئېچىپ ۋاتىدۇ...");
    public string WechatDisabledText => L("微信支付通道未开启", "WeChat پۇل تۆلەم كانىلى ئوچۇق ئەمەس");
    public string WechatDisabledTooltip => L("后台“支付宝/微信所属平台 - 平台名称”为微信时不会显示微信支付方式", "ئارقا سەھىپە «Alipay / WeChat مەنسۇپ پلاتفورما - پلاتفورما نامى» دا WeChat بولغاندىلا WeChat پۇل تۆلەم كۆرسىتىلىدۇ");
    public string PrivilegesText => L("开通液晶屏翻译、AI 导览和短视频导览权限。字幕/音频翻译仍按剩余时长计费。会员到期后，需重新注册或联系客服开通。", "سۇيۇق يەر تەرجىمە، AI ساياھەت يېتەكچى ۋە قىسقا سىن ساياھەت يېتەكچى ھوقۇقىنى ئاچىدۇ. تېكىست/ئاۋاز تەرجىمىسى قالغان ۋاقىت بويىچە ھېسابلىنىدۇ. ئەزا ۋاقتى توشقاندىن كېيىن قايتا تىزىملىتىڭ ياكى ئاچىش ئۈچۈن مۇلازىمەت بىلەن ئالاقىلىشىڭ.");
    public string AudioFeatureTitle => L("音频翻译 / 翻译润色OSC", "ئاۋاز تەرجىمە / تەرجىمە سىلىقلاش OSC");
    public string AudioFeatureNote => L("VIP / SVIP 进入页面后可直接使用", "VIP / SVIP كىرگەندىن كېيىن بىۋاستە ئىشلىتىلىدۇ");
    public string ServiceFeatureTitle => L("VIP 客服通道", "VIP مۇلازىمەت كانىلى");
    public string ServiceFeatureNote => L("优先响应开通和支持问题", "ئېچىش ۋە قوللاش مەسىلىلىرىگە ئالدىن جاۋاب");
    public string PriorityFeatureTitle => L("性能优先策略", "ئىقتىدار ئالدىن سىياسىتى");
    public string PriorityFeatureNote => L("音频预热与稳定 embedding 优先", "ئاۋاز ئالدىن قىزىتىش ۋە مۇقىم embedding نى ئالدىن قىلىش");
    public string EventFeatureTitle => L("VIP 专属事件通知", "VIP مەخسۇس ۋەقە ئەسكەرتىشى");
    public string EventFeatureNote => L("会员到期 / 账号状态通知", "ئەزا ۋاقتى توشۇش / ھېسابات ھالىتى ئەسكەرتىشى");
    public string CheckFeatureTitle => L("检查更新", "يېڭىلاشنى تەكشۈرۈش");
    public string CheckFeatureNote => L("手动检查VIP软件是否有最新版本", "VIP دېتالنىڭ ئەڭ يېڭى نەشرى بار-يوقلۇقىنى قولدا تەكشۈرۈش");
    public string UpdateFeatureTitle => L("当前版本VIP后台更新内容", "نۆۋەتتىكى نەشرىنىڭ VIP ئارقا سەھىپە يېڭىلىنىش مەزمۇنى");
    public string UpdateFeatureNote => L("版本更新日志展示", "نەشر يېڭىلىنىش ژۇرنىلى كۆرسىتىش");
    public string ContactText => L("联系", "ئالاقىلىشىش");
    public string ScanWechatText => L("加微信获取", "WeChat قوشۇپ ئالىدۇ");
    public string WechatLabel => L("微信：", "WeChat: ");
    public string PhoneLabel => L("电话：", "تېلېفون: ");
    public string CopyWechatTooltip => L("复制微信号", "WeChat نومۇرىنى كۆچۈرۈش");
    public string CopyPhoneTooltip => L("复制电话号", "تېلېفون نومۇرىنى كۆچۈرۈش");

    public string VipPriceDisplay => FormatVipPrice(VipPrice);
    public string SvipPriceDisplay => FormatVipPrice(SvipPrice);
    public string VideoSmallDayPriceDisplay => FormatVipPrice(VideoSmallDayPrice);
    public string VideoDayPriceDisplay => FormatVipPrice(VideoDayPrice);
    /// <summary>
    /// Requires the channel to be enabled, the selected plan to be enabled, and no order in flight
    /// on this channel. An order running on the other channel does not block it.
    /// </summary>
    public bool CanStartAlipayPayment => AlipayEnabled && SelectedPlanEnabled && !IsCreatingAlipayOrder;
    public bool CanStartWechatPayment => WechatpayEnabled && SelectedPlanEnabled && !IsCreatingWechatOrder;

    /// <summary>
    /// In Chinese mode it returns the server's display text, or "可开通" when that is null. In Uyghur
    /// mode it builds the text itself: inactive shows "not opened" if an expiry time exists,
    /// otherwise "can open"; active with 1–30 days left shows the count (12 gives "12 كۈن قالدى");
    /// otherwise it shows the parsed date as yyyy-MM-dd, or a generic "active" when no date parses.
    /// </summary>
    private string FormatMembershipExpire(
        string? display,
        int daysLeft,
        bool isActive,
        DateTime? expireTime)
    {
        if (!_isUyghur)
            return display ?? L("可开通", "ئېچىشقا بولىدۇ");
        if (!isActive)
            return expireTime.HasValue ? L("未开通", "ئېچىلمىغان") : L("可开通", "ئېچىشقا بولىدۇ");

        if (daysLeft is > 0 and <= 30)
            return $"{daysLeft} كۈن قالدى";
        if (expireTime is not DateTime expiresAt)
            return L("有效", "ئەمەلىي");

        return $"{expiresAt:yyyy-MM-dd} گىچە ئەمەلىي";
    }

    /// <summary>
    /// Turns a space-separated date and time into the T-separated form before parsing. Blank or
    /// unparsable input gives null, which the formatter treats as having no expiry time.
    /// </summary>
    private static DateTime? ParseMembershipExpire(string? value)
    {
        if (string.IsNullOrWhiteSpace(value)) return null;
        return DateTime.TryParse(value.Replace(' ', 'T'), out var expiresAt) ? expiresAt : null;
    }

    /// <summary>
    /// Applies the lock rules before changing anything, so a click on a hidden or disallowed plan
    /// is ignored. Choosing the plan that is already selected raises nothing.
    /// </summary>
    private void SelectPlan(string? planType)
    {
        // A vip or svip lock accepts only that same plan.
        if (_paymentProductType is "vip" or "svip" && planType != _paymentProductType)
            return;
        // A tour_guide_trial lock accepts only the two video plans.
        if (_paymentProductType == "tour_guide_trial" &&
            planType is not ("video_day_small" or "video_day"))
            return;
        if (_currentPlanType == planType) return;
        _currentPlanType = planType;
        // _currentPlanType is not observable, so every selection, price, expiry and button state
        // that reads it is raised here.
        OnPropertyChanged(nameof(IsVipSelected));
        OnPropertyChanged(nameof(IsSvipSelected));
        OnPropertyChanged(nameof(IsVideoSmallDaySelected));
        OnPropertyChanged(nameof(IsVideoDaySelected));
        OnPropertyChanged(nameof(SelectedPlanName));
        OnPropertyChanged(nameof(SelectedPlanPrice));
        OnPropertyChanged(nameof(SelectedPlanType));
        OnPropertyChanged(nameof(SelectedPaymentSummary));
        OnPropertyChanged(nameof(SelectedPlanEnabled));
        OnPropertyChanged(nameof(SelectedPlanExpire));
        OnPropertyChanged(nameof(CanStartAlipayPayment));
        OnPropertyChanged(nameof(CanStartWechatPayment));
    }

    [RelayCommand]
    private void SelectVip()
    {
        SelectPlan("vip");
    }

    [RelayCommand]
    private void SelectSvip()
    {
        SelectPlan("svip");
    }

    [RelayCommand]
    private void SelectVideoSmallDay()
    {
        SelectPlan("video_day_small");
    }

    [RelayCommand]
    private void SelectVideoDay()
    {
        SelectPlan("video_day");
    }

    /// <summary>
    /// Lower-cases, trims and maps product aliases. For example, " Video_Day " locks to
    /// tour_guide_trial and selects video_day, "video_8h" selects video_day_small, and an unknown
    /// value unlocks the page and selects vip. The lock is set before SelectPlan runs, and the
    /// chosen plan always passes it.
    /// </summary>
    public void SetPaymentProduct(string? planType)
    {
        planType = (planType ?? string.Empty).Trim().ToLowerInvariant();
        _paymentProductType = planType switch
        {
            "vip" => "vip",
            "svip" => "svip",
            "video_max" or "video_day" or "video_full_day" or "video_small" or "video_small_day" or "video_day_small" or "video_8h" or "tour_guide_trial" => "tour_guide_trial",
            _ => null
        };
        var nextPlanType = _paymentProductType switch
        {
            "svip" => "svip",
            "tour_guide_trial" => planType == "video_day" ? "video_day" : "video_day_small",
            _ => "vip"
        };
        SelectPlan(nextPlanType);
        // The lock-dependent visibility and title properties are raised after the field changes,
        // because they read it directly.
        OnPropertyChanged(nameof(IsPaymentProductLocked));
        OnPropertyChanged(nameof(IsPlanSelectionEnabled));
        OnPropertyChanged(nameof(IsVipPlanVisible));
        OnPropertyChanged(nameof(IsSvipPlanVisible));
        OnPropertyChanged(nameof(IsLivePlanVisible));
        OnPropertyChanged(nameof(IsVideoPlanVisible));
        OnPropertyChanged(nameof(PaymentPageTitle));
        OnPropertyChanged(nameof(SelectedPlanEnabled));
    }

    [RelayCommand]
    public async Task StartAlipayPaymentAsync()
    {
        await StartPaymentAsync("alipay", L("支付宝支付", "Alipay"));
    }

    [RelayCommand]
    public async Task StartWechatPaymentAsync()
    {
        await StartPaymentAsync("wxpay", L("微信支付", "WeChat Pay"));
    }

    /// <summary>
    /// The checks run in order: channel enabled, plan enabled, user signed in with an id and token.
    /// Each failing check writes an error and returns before any in-flight flag is set. The finally
    /// block clears only the flag for this call's channel.
    /// </summary>
    private async Task StartPaymentAsync(string draderexPayType, string payTypeName)
    {
        if (draderexPayType == "wxpay" && !WechatpayEnabled)
        {
            AlipayPaymentError = L("当前会员产品未配置微信支付通道", "نۆۋەتتىكى ئەزا مەھسۇلاتى WeChat پۇل تۆلەم كانىلى بىلەن سەپلەنمىگەن");
            return;
        }
        if (draderexPayType == "alipay" && !AlipayEnabled)
        {
            AlipayPaymentError = L("当前会员产品未配置支付宝通道", "نۆۋەتتىكى ئەزا مەھسۇلاتى Alipay كانىلى بىلەن سەپلەنمىگەن");
            return;
        }
        if (!SelectedPlanEnabled)
        {
            AlipayPaymentError = L("当前会员套餐价格未设置或未开放", "نۆۋەتتىكى ئەزا تاماق تىزىملىكى باھاسى تەڭشەلمىگەن ياكى ئېچىلمىغان");
            return;
        }

        var user = _auth.CurrentUser;
        var loginToken = _auth.LoginToken;
        if (user == null || user.Id <= 0 || string.IsNullOrWhiteSpace(loginToken))
        {
            AlipayPaymentError = L("请先登录后再开通", "ئاۋۋال كىرگەندىن كېيىن ئاندىن ئېچىڭ");
            return;
        }

        // Setting the flag disables this channel's button through CanStart* until the finally
        // block runs.
        if (draderexPayType == "wxpay") IsCreatingWechatOrder = true;
        else IsCreatingAlipayOrder = true;
        AlipayPaymentError = string.Empty;
        AlipayStatusText = L("正在创建订单...", "زاكاز قۇرۇلۇۋاتىدۇ...");

        try
        {
            // Stops the poll of any earlier order, so its status text cannot overwrite this
            // order's messages.
            _paymentPollCancellation?.Cancel();
            var result = await _api.CreateMembershipPaymentAsync(
                user.Id, loginToken, SelectedPlanType, "membership", draderexPayType);
            if (!result.Success)
            {
                AlipayPaymentError = result.Error
                    ?? (_isUyghur
                        ? $"{payTypeName}ئۇلىنالمىدى"
                        : $"{payTypeName}接口请求失败");
                AlipayStatusText = string.Empty;
                return;
            }

            // A paid order that needs no payment has no link to open, so the user is refreshed and
            // the page reloaded right away.
            if (result.Paid && !result.PaymentRequired)
            {
                await ForceRefreshMembershipStatusAsync();
                await LoadDataAsync();
                AlipayStatusText = L("✅ 会员价格无需支付，已按购买规则开通", "✅ ئەزالىق باھاسىغا پۇل تۆلەشنىڭ ھاجىتى يوق، سېتىۋېلىش قائىدىسى بويىچە ئېچىلدى");
                return;
            }

            // The link is chosen per pay type. An empty link ends with an error, and no polling
            // starts.
            var effectivePaymentUrl = result.GetEffectivePaymentUrl(draderexPayType);
            if (string.IsNullOrWhiteSpace(effectivePaymentUrl))
            {
                AlipayPaymentError = _isUyghur
                    ? $"{payTypeName}تور بېتى قايتۇرۇلمىدى"
                    : $"{payTypeName}接口未返回支付链接";
                AlipayStatusText = string.Empty;
                return;
            }

            // OpenUrl ignores anything that is not absolute http or https, but the order number
            // and status text are still set and polling still starts.
            OpenUrl(effectivePaymentUrl);
            PaymentOrderNo = result.EffectiveOrderNo;
            AlipayStatusText = _isUyghur
                ? $"{payTypeName} زاكازى قۇردى، تولاپ بولغاندىن كېيىن ئاپتوماتىك يېڭىلىنىدۇ"
                : $"已创建{payTypeName}订单，支付完成后会自动刷新";
            // Polling is started without awaiting, so the buttons become available again while the
            // poll continues in the background.
            if (!string.IsNullOrWhiteSpace(PaymentOrderNo))
                _ = PollMembershipPaymentStatusAsync(PaymentOrderNo, loginToken, payTypeName);
        }
        catch (Exception ex)
        {
            AlipayPaymentError = _isUyghur
                ? $"زاكاز قۇرۇلمىدى: {ex.Message}"
                : $"订单创建失败：{ex.Message}";
            AlipayStatusText = string.Empty;
        }
        finally
        {
            if (draderexPayType == "wxpay") IsCreatingWechatOrder = false;
            else IsCreatingAlipayOrder = false;
        }
    }

    /// <summary>
    /// Makes up to 40 queries, with 3 seconds between them after the first, which is about two
    /// minutes in total. Paid, or a status of "trade_success" in any case, counts as success.
    /// "EXPIRED", "CANCELLED" and "FAILED" end the poll only in exactly that case. Cancellation
    /// inside Task.Delay throws OperationCanceledException, which is swallowed.
    /// </summary>
    private async Task PollMembershipPaymentStatusAsync(string orderNo, string loginToken, string payTypeName)
    {
        // Registers its own source after cancelling the previous one, so only one poll updates the
        // status text at a time.
        _paymentPollCancellation?.Cancel();
        var cancellation = new CancellationTokenSource();
        _paymentPollCancellation = cancellation;

        try
        {
            for (var attempt = 0; attempt < 40 && !cancellation.IsCancellationRequested; attempt++)
            {
                if (attempt > 0)
                    await Task.Delay(TimeSpan.FromSeconds(3), cancellation.Token);

                var result = await _api.GetMembershipPaymentStatusAsync(orderNo, loginToken);
                if (!result.Success)
                {
                    // The first three failed queries (attempts 0–2) leave the current text as it
                    // is; from the fourth on, an "unavailable" message is shown.
                    if (attempt >= 3)
                        AlipayStatusText = L("支付状态暂时无法查询", "تۆلەم ھالىتىنى دەسلەپتە سۈرۈشتە قىلالمىدى");
                    continue;
                }

                if (result.Paid || string.Equals(result.Status, "trade_success", StringComparison.OrdinalIgnoreCase))
                {
                    AlipayStatusText = L("✅ 支付已完成，正在同步会员信息...", "✅ تۆلەش تاماملاندى، ئەزالىق سۈرۈشتە قىلىنىۋاتىدۇ...");
                    await ForceRefreshMembershipStatusAsync();
                    await LoadDataAsync();
                    AlipayStatusText = _isUyghur
                        ? $"{payTypeName} پۇل تۆلەم مۇۋەپپەقىيەتلىك، ئەزالىق ھوقۇقى يېڭىلاندى"
                        : $"{payTypeName}支付成功，会员权限已更新";
                    return;
                }

                if (result.Status is "EXPIRED" or "CANCELLED" or "FAILED")
                {
                    AlipayStatusText = L("订单已失效，请重新下单", "زاكاز ئىناۋەتسىز بولدى، قايتا زاكاز قۇرۇڭ");
                    return;
                }

                // Any other status, including a successful query with an unknown status, shows the
                // neutral "confirming" text and keeps polling.
                if (result.Status is "pending" or "待支付")
                    AlipayStatusText = L("订单待支付中...", "زاكاز تۆلىنىپ بولغۇچە كۈتۈلمەكتە...");
                else
                    AlipayStatusText = L("支付状态确认中...", "تۆلەم ھالىتى جەزملىنىۋاتىدۇ...");
            }

            // Reached after all 40 attempts pass without a final status. A cancelled poll leaves
            // the text to whatever replaced it.
            if (!cancellation.IsCancellationRequested)
                AlipayStatusText = _isUyghur
                    ? "تۆلەم ھالىتى ئۆزلۈكىدىن سۈرۈشتە قىلىشتىن قايتتى؛ تاماملانغان بولسا بەت يېڭىلاڭ ياكى مۇلازىمەت بىلەن ئالاقىلىشىڭ"
                    : "支付状态自动查询已结束；如已支付，请刷新页面或联系客服";
        }
        catch (OperationCanceledException)
        {
        }
        finally
        {
            // A newer poll or CancelPaymentPolling may already have replaced the field. It is
            // cleared only if it still holds this source, so a newer poll stays cancellable.
            if (ReferenceEquals(_paymentPollCancellation, cancellation))
                _paymentPollCancellation = null;
            cancellation.Dispose();
        }
    }

    /// <summary>
    /// Only absolute http or https links are launched.
    /// </summary>
    private static void OpenUrl(string url)
    {
        if (!Uri.TryCreate(url, UriKind.Absolute, out var uri) ||
            (uri.Scheme != Uri.UriSchemeHttp && uri.Scheme != Uri.UriSchemeHttps))
            return;
        try
        {
            // UseShellExecute hands the link to the shell so it opens in the default browser.
            // Launch errors are swallowed, so the user sees no message.
            System.Diagnostics.Process.Start(new System.Diagnostics.ProcessStartInfo(url)
            {
                UseShellExecute = true
            });
        }
        catch
        {
        }
    }

    [RelayCommand]
    private void CopyWechat()
    {
        if (!string.IsNullOrEmpty(AdminWechat))
        {
            System.Windows.Clipboard.SetText(AdminWechat);
            ShowCopyFeedback(L("微信已复制", "WeChat كۆچۈرۈلدى"));
        }
    }

    [RelayCommand]
    private void CopyPhone()
    {
        if (!string.IsNullOrEmpty(AdminPhone))
        {
            System.Windows.Clipboard.SetText(AdminPhone);
            ShowCopyFeedback(L("电话已复制", "تېلېفون كۆچۈرۈلدى"));
        }
    }

    /// <summary>
    /// Not awaited by callers. If two copies happen within 2 seconds, the first delay clears the
    /// second message early.
    /// </summary>
    private async void ShowCopyFeedback(string message)
    {
        CopyFeedback = message;
        await Task.Delay(2000);
        CopyFeedback = string.Empty;
    }

    [RelayCommand]
    public async Task LoadDataAsync()
    {
        IsLoading = true;
        try
        {
            var user = _auth.CurrentUser;
            var adminId = user?.AdminId;

            // Fetch all config in parallel
            var paymentTask = _api.GetPaymentInfoAsync();
            var contactTask = _api.GetAdminContactAsync(adminId);
            var pricingTask = user is { Id: > 0 } && !string.IsNullOrWhiteSpace(_auth.LoginToken)
                ? _api.GetMembershipPricingAsync(user.Id, _auth.LoginToken)
                : Task.FromResult(new MembershipPricingResult { Success = false });

            // All three tasks have finished here, so reading Result does not block.
            await Task.WhenAll(paymentTask, contactTask, pricingTask);

            var payment = paymentTask.Result;
            var contact = contactTask.Result;
            var pricing = pricingTask.Result;

            ApplyMembershipPricing(pricing);
            // A non-blank pricing error is shown and marks the load as failed, even though
            // placeholder prices were already applied.
            _configLoadFailed = !string.IsNullOrWhiteSpace(pricing.Error);
            if (_configLoadFailed)
                RefreshStatusText = pricing.Error!;

            AlipayEnabled = payment.EffectiveAlipayEnabled;
            WechatpayEnabled = payment.EffectiveWechatpayEnabled;
            // Contact details from the admin contact request take precedence, and payment info
            // fills in empty values.
            AdminWechat = !string.IsNullOrEmpty(contact.Wechat)
                    ? contact.Wechat
                    : payment.Wechat;
            AdminPhone = !string.IsNullOrEmpty(contact.Phone)
                    ? contact.Phone
                    : payment.Phone;
            AdminName = contact.AdminName;

            WechatQrUrl = NormalizeUrl(contact.WechatQr, payment.WechatQrCode);

            // The contact block shows if any of WeChat, phone or QR is present; the QR image shows
            // only when its URL is non-empty.
            HasContact = !string.IsNullOrEmpty(AdminWechat) ||
                         !string.IsNullOrEmpty(AdminPhone) ||
                         !string.IsNullOrEmpty(WechatQrUrl);

            HasWechatQr = !string.IsNullOrEmpty(WechatQrUrl);
            // These derive from _currentPlanType plus the prices and flags, so they are raised
            // after new pricing is in place.
            OnPropertyChanged(nameof(SelectedPlanPrice));
            OnPropertyChanged(nameof(SelectedPaymentSummary));
            OnPropertyChanged(nameof(SelectedPlanEnabled));
            OnPropertyChanged(nameof(CanStartAlipayPayment));
            OnPropertyChanged(nameof(CanStartWechatPayment));
            NotifyMembershipProperties();
        }
        catch
        {
            _configLoadFailed = true;
            RefreshStatusText = L("刷新失败，请稍后重试", "يېڭىلاش مەغلۇپ بولدى، كېيىنچە قايتا سىناڭ");
        }
        finally { IsLoading = false; }
    }

    [RelayCommand]
    public async Task RefreshAsync()
    {
        // Refreshes the user first, so the reload uses a current user id and admin id. The success
        // text is restored only if both the refresh and the load succeeded, since LoadDataAsync
        // may have replaced it with an error.
        var refreshed = await ForceRefreshMembershipStatusAsync();
        await LoadDataAsync();
        if (refreshed && !_configLoadFailed)
            RefreshStatusText = L("配置已刷新", "تەڭشەك يېڭىلاندى");
    }

    /// <summary>
    /// With no successful response or no plan map, all four plans get the ".00" price and are
    /// disabled, so neither payment button can start.
    /// </summary>
    private void ApplyMembershipPricing(MembershipPricingResult result)
    {
        if (!result.Success || result.Data?.Plans == null)
        {
            VipPrice = ".00";
            SvipPrice = ".00";
            VideoSmallDayPrice = ".00";
            VideoDayPrice = ".00";
            VipPriceEnabled = false;
            SvipPriceEnabled = false;
            VideoSmallDayPriceEnabled = false;
            VideoDayPriceEnabled = false;
            return;
        }

        var plans = result.Data.Plans;
        ApplyPriceQuote(plans, "vip",
            quote => VipPrice = quote.Amount,
            quote => VipPriceEnabled = quote.Enabled);
        ApplyPriceQuote(plans, "svip",
            quote => SvipPrice = quote.Amount,
            quote => SvipPriceEnabled = quote.Enabled);
        ApplyPriceQuote(plans, "video_day_small",
            quote =>
            {
                VideoSmallDayPrice = quote.Amount;
                // A DownloadLimit of zero or less falls back to the default of 3; the day plan
                // below falls back to 10.
                VideoSmallDayLimit = quote.DownloadLimit > 0
                    ? quote.DownloadLimit
                    : 3;
            },
            quote => VideoSmallDayPriceEnabled = quote.Enabled);
        ApplyPriceQuote(plans, "video_day",
            quote =>
            {
                VideoDayPrice = quote.Amount;
                VideoDayLimit = quote.DownloadLimit > 0
                    ? quote.DownloadLimit
                    : 10;
            },
            quote => VideoDayPriceEnabled = quote.Enabled);
    }

    /// <summary>
    /// Parses with the current culture and formats with at most two decimals: "29.90" gives
    /// "¥29.9", "30" gives "¥30", ".00" gives "¥0", and "--" is not a number, so it is returned
    /// unchanged.
    /// </summary>
    private static string FormatVipPrice(string amount) =>
        decimal.TryParse(amount, out var value)
            ? $"¥{value:0.##}"
            : amount;

    /// <summary>
    /// A missing plan key or a blank amount is replaced by a ".00", disabled quote. The price
    /// setter always runs before the enabled setter.
    /// </summary>
    private static void ApplyPriceQuote(
        IReadOnlyDictionary<string, MembershipPriceQuote> plans,
        string planType,
        Action<MembershipPriceQuote> setPrice,
        Action<MembershipPriceQuote> setEnabled)
    {
        if (plans.TryGetValue(planType, out var quote) && !string.IsNullOrWhiteSpace(quote.Amount))
        {
            setPrice(quote);
            setEnabled(quote);
            return;
        }

        var emptyQuote = new MembershipPriceQuote { Amount = ".00", Enabled = false };
        setPrice(emptyQuote);
        setEnabled(emptyQuote);
    }
    /// <summary>
    /// Returns whether the user refresh succeeded and leaves a status message either way. Callers
    /// may overwrite that message afterwards.
    /// </summary>
    private async Task<bool> ForceRefreshMembershipStatusAsync()
    {
        IsRefreshingStatus = true;
        RefreshStatusText = L("正在刷新会员状态...", "ئەزالىق ھالىتى يېڭىلىنىۋاتىدۇ...");
        try
        {
            await _auth.RefreshUserAsync();
            // The refreshed user is only re-read by the getters once their bindings are raised
            // here.
            NotifyMembershipProperties();
            RefreshStatusText = L("配置已刷新", "تەڭشەك يېڭىلاندى");
            return true;
        }
        catch
        {
            RefreshStatusText = L("刷新失败，请稍后重试", "يېڭىلاش مەغلۇپ بولدى، كېيىنچە قايتا سىناڭ");
            return false;
        }
        finally
        {
            IsRefreshingStatus = false;
        }
    }

    /// <summary>
    /// Raises every binding that reads _auth.CurrentUser, because this class is not notified when
    /// the user object changes.
    /// </summary>
    public void NotifyMembershipProperties()
    {
        OnPropertyChanged(nameof(User));
        OnPropertyChanged(nameof(IsVipActive));
        OnPropertyChanged(nameof(VipStatusText));
        OnPropertyChanged(nameof(VipExpire));
        OnPropertyChanged(nameof(IsSvipActive));
        OnPropertyChanged(nameof(SvipStatusText));
        OnPropertyChanged(nameof(SvipExpire));
        OnPropertyChanged(nameof(IsVideoDayPassActive));
        OnPropertyChanged(nameof(VideoDayPassStatusText));
        OnPropertyChanged(nameof(VideoDayPassExpire));
        OnPropertyChanged(nameof(SelectedPlanExpire));
    }
    /// <summary>
    /// Picks the Chinese or the Uyghur text based on the current language flag.
    /// </summary>
    private string L(string zh, string ug) => _isUyghur ? ug : zh;

    /// <summary>
    /// An empty property name tells WPF bindings that every property changed, which re-reads all
    /// the text and layout values in the new language.
    /// </summary>
    public void ApplyLanguage(bool isUyghur)
    {
        if (_isUyghur == isUyghur) return;
        _isUyghur = isUyghur;
        OnPropertyChanged(string.Empty);
    }

    /// <summary>
    /// Uses the first non-empty of the two paths. A relative path is joined to ApiBaseRoot with
    /// exactly one slash; for example, "qr.png" becomes root +
    /// "/qr.png?sys_nocache=1&amp;_=&lt;unix seconds&gt;". The timestamp changes each load, which
    /// defeats image caching.
    /// </summary>
    private string NormalizeUrl(string? path, string? fallbackPath)
    {
        var raw = !string.IsNullOrEmpty(path) ? path : fallbackPath;
        if (string.IsNullOrEmpty(raw)) return string.Empty;
        var url = raw.StartsWith("http://") || raw.StartsWith("https://")
            ? raw
            : (raw.StartsWith("/") ? ApiBaseRoot + raw : ApiBaseRoot + "/" + raw);
        var separator = url.Contains('?') ? "&" : "?";
        return $"{url}{separator}sys_nocache=1&_={DateTimeOffset.UtcNow.ToUnixTimeSeconds()}";
    }

    /// <summary>
    /// Cuts the configured API base at its last "/api". If that text is absent or sits at position
    /// 0, the base is returned unchanged.
    /// </summary>
    private string ApiBaseRoot
    {
        get
        {
            var apiBase = App.SettingsService.Settings.ApiBase;
            var apiIdx = apiBase.LastIndexOf("/api");
            return apiIdx > 0 ? apiBase[..apiIdx] : apiBase;
        }
    }
    /// <summary>
    /// Clearing the field makes the cancelled poll's finally block skip the reset and only dispose
    /// its own source.
    /// </summary>
    public void CancelPaymentPolling()
    {
        _paymentPollCancellation?.Cancel();
        _paymentPollCancellation = null;
    }
    /// <summary>
    /// Stops any background poll so it no longer updates this view model's text.
    /// </summary>
    public void Dispose()
    {
        CancelPaymentPolling();
    }
}
