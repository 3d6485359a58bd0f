/*
 * Drives the sign-in window: password login, SMS-code login, SMS registration, a password-reset
 * panel, and side cards showing admin contact details and payment status. Input arrives through
 * source-generated observable properties. The Can* properties gate the buttons, and the
 * [RelayCommand] methods validate input, call AuthService or ApiService, and turn failures into
 * display text through FriendlyLoginMessage, FriendlyMessage and FriendlyAudioProgressMessage.
 * User-facing strings are chosen by T from the _uyghurUi flag, so ApplyLanguage must raise change
 * notifications for computed text to refresh. Three DispatcherTimer countdowns, one each for
 * login, reset and registration codes, lock their send buttons for 60 seconds after a code is
 * sent, and Dispose stops them.
 */
using System;
using System.Linq;
using System.Text.RegularExpressions;
using System.Threading.Tasks;
using System.Diagnostics;
using System.Windows;
using BrariNia.Services;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;

namespace BrariNia.ViewModels;

public partial class LoginViewModel : ObservableObject
{
    /// <summary>
    /// _auth serves the password login, SMS login and registration calls; _api serves code sending,
    /// password reset, admin contact lookup and payment info.
    /// </summary>
    private readonly AuthService _auth;
    private readonly ApiService _api;
    /// <summary>
    /// Used only to prefix relative QR image paths in LoadContactInfoAsync, where its trailing
    /// slashes are trimmed before joining.
    /// </summary>
    private readonly string _backendBase;
    /// <summary>
    /// When null, LoadContactInfoAsync returns at once, so the contact card stays empty and
    /// IsAdminResolved stays false.
    /// </summary>
    private readonly int? _lastAdminId;
    /// <summary>
    /// Selects the language for T and for the layout properties; set in the constructor from saved
    /// settings and changed afterwards only by ApplyLanguage.
    /// </summary>
    private bool _uyghurUi;
    /// <summary>
    /// Each countdown pairs a timer with a remaining-seconds counter. The login, reset and register
    /// pairs are independent, so starting one never stops or resets another.
    /// </summary>
    private System.Windows.Threading.DispatcherTimer? _timer;
    private int _countdown;
    private System.Windows.Threading.DispatcherTimer? _resetTimer;
    private int _resetCountdown;
    private System.Windows.Threading.DispatcherTimer? _registerTimer;
    private int _registerCountdown;
    /// <summary>
    /// Read once when the view model is built, sent with every password login, SMS login and
    /// registration request, and exposed through DeviceId for copying to the clipboard.
    /// </summary>
    private readonly string _deviceId = BrariNia.Services.DeviceService.GetDeviceId();

    /// <summary>
    /// The generated Mode setter also raises IsLoginMode and IsRegisterMode, and, only when the
    /// value actually changes, runs OnModeChanged, which clears Error.
    /// </summary>
    [ObservableProperty] [NotifyPropertyChangedFor(nameof(IsLoginMode), nameof(IsRegisterMode))]
    private string _mode = BrariNia.Constants.AppStrings.LoginMode;

    /// <summary>
    /// Like Mode, a changed LoginMethod refreshes its two derived flags and clears Error through
    /// OnLoginMethodChanged.
    /// </summary>
    [ObservableProperty] [NotifyPropertyChangedFor(nameof(IsCodeLoginMethod), nameof(IsPasswordLoginMethod))]
    private string _loginMethod = BrariNia.Constants.AppStrings.PasswordLoginMethod;

    /// <summary>
    /// Phone feeds CanLogin, CanSmsLogin and CanRegister, so each edit re-evaluates all three
    /// button states.
    /// </summary>
    [ObservableProperty] [NotifyPropertyChangedFor(nameof(CanLogin), nameof(CanSmsLogin), nameof(CanRegister))]
    private string _phone = BrariNia.Constants.AppStrings.Empty;

    /// <summary>
    /// True while a login or registration request is running; the three Can* properties listed here
    /// turn false while it is set.
    /// </summary>
    [ObservableProperty] [NotifyPropertyChangedFor(nameof(CanLogin), nameof(CanSmsLogin), nameof(CanRegister))]
    private bool _isLoading;

    [ObservableProperty]
    private string _error = BrariNia.Constants.AppStrings.Empty;

    /// <summary>
    /// False for the 60-second window after a login code is sent; SendSmsCodeAsync returns early
    /// while it is false.
    /// </summary>
    [ObservableProperty]
    private bool _canSendCode = true;

    /// <summary>
    /// Holds the remaining seconds plus the resend suffix; while it is non-blank it replaces the
    /// send-code button caption.
    /// </summary>
    [ObservableProperty] [NotifyPropertyChangedFor(nameof(SmsCodeButtonText))]
    private string _countdownText = BrariNia.Constants.AppStrings.Empty;

    [ObservableProperty] [NotifyPropertyChangedFor(nameof(SmsCodeButtonText))]
    private bool _isSendingCode;

    /// <summary>
    /// Shows or hides the reset panel; ResetPasswordAsync checks it after its success pause so it
    /// does not close a panel the user already closed.
    /// </summary>
    [ObservableProperty]
    private bool _isResetPasswordOpen;

    /// <summary>
    /// Prefilled from Phone when the panel opens, and copied back to Phone when the panel closes
    /// with a non-blank value.
    /// </summary>
    [ObservableProperty] [NotifyPropertyChangedFor(nameof(CanResetPassword), nameof(ResetSmsCodeButtonText))]
    private string _resetPhone = BrariNia.Constants.AppStrings.Empty;

    [ObservableProperty] [NotifyPropertyChangedFor(nameof(CanResetPassword))]
    private string _resetSmsCode = BrariNia.Constants.AppStrings.Empty;

    [ObservableProperty] [NotifyPropertyChangedFor(nameof(CanResetPassword))]
    private string _resetNewPassword = BrariNia.Constants.AppStrings.Empty;

    [ObservableProperty] [NotifyPropertyChangedFor(nameof(CanResetPassword))]
    private string _resetConfirmPassword = BrariNia.Constants.AppStrings.Empty;

    [ObservableProperty] [NotifyPropertyChangedFor(nameof(CanResetPassword))]
    private bool _isResettingPassword;

    /// <summary>
    /// False during the reset-code countdown; SendResetSmsCodeAsync returns early while it is
    /// false.
    /// </summary>
    [ObservableProperty]
    private bool _canSendResetCode = true;

    [ObservableProperty] [NotifyPropertyChangedFor(nameof(ResetSmsCodeButtonText))]
    private bool _isSendingResetCode;

    [ObservableProperty] [NotifyPropertyChangedFor(nameof(ResetSmsCodeButtonText))]
    private string _resetCountdownText = BrariNia.Constants.AppStrings.Empty;

    /// <summary>
    /// ResetMessage carries both errors and confirmations in the reset panel; ResetSuccess tells
    /// the view which of the two it is.
    /// </summary>
    [ObservableProperty]
    private string _resetMessage = BrariNia.Constants.AppStrings.Empty;

    [ObservableProperty] [NotifyPropertyChangedFor(nameof(CanResetPassword))]
    private bool _resetSuccess;

    [ObservableProperty] [NotifyPropertyChangedFor(nameof(CanLogin))]
    private string _loginPassword = BrariNia.Constants.AppStrings.Empty;

    [ObservableProperty] [NotifyPropertyChangedFor(nameof(CanSmsLogin))]
    private string _loginSmsCode = BrariNia.Constants.AppStrings.Empty;

    /// <summary>
    /// Cleared whenever the register form is opened, and set to true in this class only by
    /// ShowAgreement after the dialog is accepted.
    /// </summary>
    [ObservableProperty] [NotifyPropertyChangedFor(nameof(CanLogin), nameof(CanSmsLogin), nameof(CanRegister))]
    private bool _hasAcceptedAgreement;

    [ObservableProperty] [NotifyPropertyChangedFor(nameof(CanRegister))]
    private string _regName = BrariNia.Constants.AppStrings.Empty;

    [ObservableProperty] [NotifyPropertyChangedFor(nameof(CanRegister))]
    private string _regPassword = BrariNia.Constants.AppStrings.Empty;

    [ObservableProperty] [NotifyPropertyChangedFor(nameof(CanRegister))]
    private string _regPasswordConfirm = BrariNia.Constants.AppStrings.Empty;

    /// <summary>
    /// Besides user input, LoginBySmsAsync fills this with the login code when an unregistered
    /// phone is redirected to registration.
    /// </summary>
    [ObservableProperty] [NotifyPropertyChangedFor(nameof(CanRegister))]
    private string _regCode = BrariNia.Constants.AppStrings.Empty;

    [ObservableProperty]
    private bool _canSendRegisterCode = true;

    [ObservableProperty] [NotifyPropertyChangedFor(nameof(RegisterSmsCodeButtonText))]
    private bool _isSendingRegisterCode;

    [ObservableProperty] [NotifyPropertyChangedFor(nameof(RegisterSmsCodeButtonText))]
    private string _registerCountdownText = BrariNia.Constants.AppStrings.Empty;


    /// <summary>
    /// The contact fields are filled only by LoadContactInfoAsync; they stay empty when no admin id
    /// was given or the lookup fails.
    /// </summary>
    [ObservableProperty]
    private string _contactPhone = BrariNia.Constants.AppStrings.Empty;

    [ObservableProperty]
    private string _contactWechat = BrariNia.Constants.AppStrings.Empty;

    [ObservableProperty]
    private string _contactQrUrl = BrariNia.Constants.AppStrings.Empty;

    [ObservableProperty]
    private string _contactAlipayQrUrl = BrariNia.Constants.AppStrings.Empty;

    [ObservableProperty]
    private string _contactName = BrariNia.Constants.AppStrings.Empty;

    /// <summary>
    /// True when a phone number, a WeChat id or a WeChat QR image is present; the Alipay QR alone
    /// does not set it.
    /// </summary>
    [ObservableProperty]
    private bool _hasContactInfo;

    [ObservableProperty]
    private bool _hasQrCode;

    [ObservableProperty]
    private bool _hasAlipayQr;

    /// <summary>
    /// Set once in the constructor from whether an admin id was supplied; nothing else in this
    /// class changes it.
    /// </summary>
    [ObservableProperty]
    private bool _isAdminResolved;

    /// <summary>
    /// Start at their default constants and are replaced with pending text by LoadPaymentInfoAsync
    /// whether the request succeeds or fails.
    /// </summary>
    [ObservableProperty]
    private string _vipPrice = BrariNia.Constants.AppStrings.VipPriceDefault;

    [ObservableProperty]
    private string _svipPrice = BrariNia.Constants.AppStrings.SvipPriceDefault;

    [ObservableProperty]
    private string _exportPassPrice = BrariNia.Constants.AppStrings.ExportPassPriceDefault;

    /// <summary>
    /// The three payment flags come from the payment info response and are forced to false when
    /// that request throws.
    /// </summary>
    [ObservableProperty]
    private bool _onlinePaymentEnabled;

    [ObservableProperty]
    private bool _alipayEnabled;

    [ObservableProperty]
    private bool _wechatpayEnabled;

    /// <summary>
    /// Stored strings rebuilt by NotifyPaymentText from the payment flags; they do not follow flag
    /// changes on their own.
    /// </summary>
    [ObservableProperty]
    private string _alipayStatusText = BrariNia.Constants.AppStrings.NotConfigured;

    [ObservableProperty]
    private string _wechatpayStatusText = BrariNia.Constants.AppStrings.NotConfigured;

    [ObservableProperty]
    private string _paymentGuideText = BrariNia.Constants.AppStrings.PaymentGuideDefault;

    [ObservableProperty]
    private string _paymentMethodText = BrariNia.Constants.AppStrings.PaymentMethodDefault;

    /// <summary>
    /// Each flag compares against one constant, so a Mode or LoginMethod holding any other value
    /// makes both flags in its pair false.
    /// </summary>
    public bool IsLoginMode => Mode == BrariNia.Constants.AppStrings.LoginMode;
    public bool IsRegisterMode => Mode == BrariNia.Constants.AppStrings.RegisterMode;
    public bool IsCodeLoginMethod => LoginMethod == BrariNia.Constants.AppStrings.CodeLoginMethod;
    public bool IsPasswordLoginMethod => LoginMethod == BrariNia.Constants.AppStrings.PasswordLoginMethod;
    public string DeviceId => _deviceId;

    /// <summary>
    /// Checks only that Phone has exactly 11 characters and the password at least 6; digits and
    /// surrounding spaces are checked later in LoginAsync and the send-code methods.
    /// </summary>
    public bool CanLogin => !IsLoading && Phone.Length == 11 && LoginPassword.Length >= 6;
    /// <summary>
    /// The code is trimmed before its length check, so a 4-digit code with spaces around it still
    /// enables the button.
    /// </summary>
    public bool CanSmsLogin => !IsLoading && Phone.Length == 11 && LoginSmsCode.Trim().Length >= 4;

    /// <summary>
    /// Caption priority: a running countdown's text first, then the loading text while a send is in
    /// flight, then the get-code text. For example, while CountdownText holds 42 seconds plus the
    /// suffix, that text shows even if IsSendingCode is true.
    /// </summary>
    public string SmsCodeButtonText => string.IsNullOrWhiteSpace(CountdownText)
        ? IsSendingCode ? T(BrariNia.Constants.AppStrings.Loading, BrariNia.Constants.AppStrings.UyghurLoading) : T(BrariNia.Constants.AppStrings.GetCode, BrariNia.Constants.AppStrings.UyghurGetCode)
        : CountdownText;

    /// <summary>
    /// Mirrors the checks in ResetPasswordAsync and adds that no request may be in flight: an
    /// 11-character phone, a trimmed code of at least 4 characters, and a new password of at least
    /// 6 characters that matches its confirmation exactly (ordinal string equality).
    /// </summary>
    public bool CanResetPassword => !IsLoading
                                     && !IsResettingPassword
                                     && ResetPhone.Length == 11
                                     && ResetSmsCode.Trim().Length >= 4
                                     && ResetNewPassword.Length >= 6
                                     && ResetNewPassword == ResetConfirmPassword;

    /// <summary>
    /// Same priority as SmsCodeButtonText, but with the sending-code text while a reset code
    /// request is in flight.
    /// </summary>
    public string ResetSmsCodeButtonText => string.IsNullOrWhiteSpace(ResetCountdownText)
        ? IsSendingResetCode ? T(BrariNia.Constants.AppStrings.SendingCode, BrariNia.Constants.AppStrings.UyghurSendingCode) : T(BrariNia.Constants.AppStrings.GetCode, BrariNia.Constants.AppStrings.UyghurGetCode)
        : ResetCountdownText;

    /// <summary>
    /// Same caption rule for the registration form, driven by its own countdown and sending flag.
    /// </summary>
    public string RegisterSmsCodeButtonText => string.IsNullOrWhiteSpace(RegisterCountdownText)
        ? IsSendingRegisterCode ? T(BrariNia.Constants.AppStrings.SendingCode, BrariNia.Constants.AppStrings.UyghurSendingCode) : T(BrariNia.Constants.AppStrings.GetCode, BrariNia.Constants.AppStrings.UyghurGetCode)
        : RegisterCountdownText;

    /// <summary>
    /// For Uyghur the three text options switch to Ideal formatting, Animated hinting and Auto
    /// rendering; otherwise Display, Fixed and ClearType are used. These three properties refresh
    /// only through the all-properties notification in ApplyLanguage.
    /// </summary>
    public System.Windows.Media.TextFormattingMode LoginTextFormattingMode => _uyghurUi ? System.Windows.Media.TextFormattingMode.Ideal : System.Windows.Media.TextFormattingMode.Display;
    public System.Windows.Media.TextHintingMode LoginTextHintingMode => _uyghurUi ? System.Windows.Media.TextHintingMode.Animated : System.Windows.Media.TextHintingMode.Fixed;
    public System.Windows.Media.TextRenderingMode LoginTextRenderingMode => _uyghurUi ? System.Windows.Media.TextRenderingMode.Auto : System.Windows.Media.TextRenderingMode.ClearType;

    /// <summary>
    /// Unlike CanLogin, registration also needs the accepted agreement. The code is trimmed before
    /// its length check, but the two passwords are compared exactly as typed.
    /// </summary>
    public bool CanRegister => !IsLoading
                                && HasAcceptedAgreement
                                && Phone.Length == 11
                                && RegPassword.Length >= 6
                                && RegPassword == RegPasswordConfirm
                                && RegCode.Trim().Length >= 4;

    /// <summary>
    /// Everything that calls T needs _uyghurUi, so the language is read first. NotifyPaymentText
    /// then fills the payment texts from the default false flags so the card has text before any
    /// load finishes. The two loads are discarded tasks: the constructor does not wait for them,
    /// and each method catches its own exceptions.
    /// </summary>
    public LoginViewModel(AuthService auth, ApiService api, string backendBase, int? lastAdminId = null)
    {
        _auth = auth;
        _api = api;
        _backendBase = backendBase;
        _lastAdminId = lastAdminId;
        // The saved language is compared case-insensitively with the Uyghur constant, and anything
        // else means Chinese; ApplyLanguage decides the same question through
        // LanguageSwitchService.IsUyghur.
        _uyghurUi = string.Equals(App.SettingsService.Settings.Language, BrariNia.Constants.AppStrings.UyghurLanguage, StringComparison.OrdinalIgnoreCase);
        IsAdminResolved = lastAdminId.HasValue;
        NotifyPaymentText();
        _ = LoadContactInfoAsync();
        _ = LoadPaymentInfoAsync();
    }

    /// <summary>
    /// Returns early when the language is unchanged, so repeated calls raise no notifications.
    /// Payment texts are rebuilt before the broadcast so they are already in the new language when
    /// bindings re-read them.
    /// </summary>
    public void ApplyLanguage(string language)
    {
        var isUyghur = LanguageSwitchService.IsUyghur(language);
        if (_uyghurUi == isUyghur) return;
        _uyghurUi = isUyghur;
        NotifyPaymentText();
        // An empty property name tells WPF bindings that every property changed, which refreshes
        // all T-based computed text at once. Stored strings such as Error, ResetMessage, the
        // countdown texts and the prices are not recomputed and keep their old language until they
        // are next assigned.
        OnPropertyChanged(string.Empty);
    }

    /// <summary>
    /// Moving between the login and register forms drops the previous form's error so it does not
    /// appear on the other form.
    /// </summary>
    partial void OnModeChanged(string value)
    {
        Error = string.Empty;
    }

    partial void OnLoginMethodChanged(string value)
    {
        Error = string.Empty;
    }

    /// <summary>
    /// Picks the Uyghur string when _uyghurUi is set, otherwise the Chinese one; both arguments are
    /// evaluated before the choice, as with any C# method call.
    /// </summary>
    private string T(string chinese, string uyghur) => _uyghurUi ? uyghur : chinese;
    /// <summary>
    /// Uyghur text is laid out right to left, and the font pair switches with it.
    /// </summary>
    public System.Windows.FlowDirection LoginFlowDirection => _uyghurUi ? System.Windows.FlowDirection.RightToLeft : System.Windows.FlowDirection.LeftToRight;
    public System.Windows.Media.FontFamily LoginFontFamily => _uyghurUi ? LanguageSwitchService.UyghurFont : LanguageSwitchService.ChineseFont;
    public System.Windows.Media.FontFamily LoginBoldFontFamily => _uyghurUi ? LanguageSwitchService.UyghurBoldFont : LanguageSwitchService.ChineseFont;
    /// <summary>
    /// The client version leads the subtitle in both languages, followed by the translated
    /// workbench text.
    /// </summary>
    public string BrandSubtitleText => BrariNia.Services.UpdateService.CurrentVersion + " " + T(BrariNia.Constants.AppStrings.LiveOperationsWorkbench, BrariNia.Constants.AppStrings.UyghurLiveOperationsWorkbench);
    public string AudioServiceText => T(BrariNia.Constants.AppStrings.BuiltInAudioServiceComponent, BrariNia.Constants.AppStrings.UyghurBuiltInAudioServiceComponent);
    public string AudioServiceStatusText => T(BrariNia.Constants.AppStrings.Ready, BrariNia.Constants.AppStrings.UyghurReady);
    public string DevicePathText => T(BrariNia.Constants.AppStrings.DeviceChannel, BrariNia.Constants.AppStrings.UyghurDeviceChannel);
    public string DevicePathStatusText => T(BrariNia.Constants.AppStrings.DefaultText, BrariNia.Constants.AppStrings.UyghurDefaultText);
    public string ClientUpdateServiceText => T(BrariNia.Constants.AppStrings.ClientUpdate, BrariNia.Constants.AppStrings.UyghurClientUpdate);
    public string ClientUpdateStatusText => T(BrariNia.Constants.AppStrings.ClientUpdateStatus, BrariNia.Constants.AppStrings.UyghurClientUpdateStatus);
    public string AgreementJoinText => T(BrariNia.Constants.AppStrings.And, BrariNia.Constants.AppStrings.UyghurAnd);
    public string LoginHeroTitle => T(BrariNia.Constants.AppStrings.LiveAssistant, BrariNia.Constants.AppStrings.UyghurLiveAssistant);
    public string LoginHeroSubtitle => T(BrariNia.Constants.AppStrings.LoginHeroSubtitleLiveStyle, BrariNia.Constants.AppStrings.UyghurLoginHeroSubtitleLiveStyle);
    public string CodeLoginTabText => T(BrariNia.Constants.AppStrings.CodeLogin, BrariNia.Constants.AppStrings.UyghurCodeLogin);
    public string PasswordLoginTabText => T(BrariNia.Constants.AppStrings.PasswordLogin, BrariNia.Constants.AppStrings.UyghurPasswordLogin);
    public string PhoneLabelText => T(BrariNia.Constants.AppStrings.Phone, BrariNia.Constants.AppStrings.UyghurPhone);
    public string PhonePlaceholderText => T(BrariNia.Constants.AppStrings.PhonePlaceholder, BrariNia.Constants.AppStrings.UyghurPhonePlaceholder);
    public string SmsCodeLabelText => T(BrariNia.Constants.AppStrings.SmsCode, BrariNia.Constants.AppStrings.UyghurSmsCode);
    public string SmsCodePlaceholderText => T(BrariNia.Constants.AppStrings.SmsCodePlaceholder, BrariNia.Constants.AppStrings.UyghurSmsCodePlaceholder);
    public string AgreementPrefixText => T(BrariNia.Constants.AppStrings.AgreementPrefix, BrariNia.Constants.AppStrings.UyghurAgreementPrefix);
    public string TermsLinkText => T(BrariNia.Constants.AppStrings.TermsOfService, BrariNia.Constants.AppStrings.UyghurTermsOfService);
    public string PrivacyLinkText => T(BrariNia.Constants.AppStrings.PrivacyPolicy, BrariNia.Constants.AppStrings.UyghurPrivacyPolicy);
    public string LoginButtonText => T(BrariNia.Constants.AppStrings.Login, BrariNia.Constants.AppStrings.UyghurLogin);
    public string LoggingInText => T(BrariNia.Constants.AppStrings.LoggingIn, BrariNia.Constants.AppStrings.UyghurLoggingIn);
    public string NoAccountText => T(BrariNia.Constants.AppStrings.NoAccount, BrariNia.Constants.AppStrings.UyghurNoAccount);
    public string NoAccountPromptText => T(BrariNia.Constants.AppStrings.NoAccountPrompt, BrariNia.Constants.AppStrings.UyghurNoAccountPrompt);
    public string PasswordLabelText => T(BrariNia.Constants.AppStrings.Password, BrariNia.Constants.AppStrings.UyghurPassword);
    public string PasswordPlaceholderText => T(BrariNia.Constants.AppStrings.PasswordPlaceholder, BrariNia.Constants.AppStrings.UyghurPasswordPlaceholder);
    public string RememberPasswordText => T(BrariNia.Constants.AppStrings.RememberPassword, BrariNia.Constants.AppStrings.UyghurRememberPassword);
    public string ForgotPasswordText => T(BrariNia.Constants.AppStrings.ForgotPassword, BrariNia.Constants.AppStrings.UyghurForgotPassword);
    public string ForgotPasswordTitleText => T(BrariNia.Constants.AppStrings.ResetPassword, BrariNia.Constants.AppStrings.UyghurResetPassword);
    public string ForgotPasswordHintText => T(BrariNia.Constants.AppStrings.ResetPasswordHint, BrariNia.Constants.AppStrings.UyghurResetPasswordHint);
    public string ResetPhoneLabelText => T(BrariNia.Constants.AppStrings.AccountPhone, BrariNia.Constants.AppStrings.UyghurAccountPhone);
    public string ResetSmsCodeLabelText => T(BrariNia.Constants.AppStrings.VerificationCode, BrariNia.Constants.AppStrings.UyghurVerificationCode);
    public string ResetSmsCodePlaceholderText => T(BrariNia.Constants.AppStrings.ResetSmsCodePlaceholder, BrariNia.Constants.AppStrings.UyghurResetSmsCodePlaceholder);
    public string ResetNewPasswordLabelText => T(BrariNia.Constants.AppStrings.NewPassword, BrariNia.Constants.AppStrings.UyghurNewPassword);
    public string ResetConfirmPasswordLabelText => T(BrariNia.Constants.AppStrings.ConfirmNewPassword, BrariNia.Constants.AppStrings.UyghurConfirmNewPassword);
    public string ResetPasswordButtonText => T(BrariNia.Constants.AppStrings.ResetPasswordButton, BrariNia.Constants.AppStrings.UyghurResetPasswordButton);
    public string ResetCancelButtonText => T(BrariNia.Constants.AppStrings.Cancel, BrariNia.Constants.AppStrings.UyghurCancel);
    public string RegisterButtonText => T(BrariNia.Constants.AppStrings.Register, BrariNia.Constants.AppStrings.UyghurRegister);
    public string RegisterTitleText => T(BrariNia.Constants.AppStrings.RegisterAccount, BrariNia.Constants.AppStrings.UyghurRegisterAccount);
    public string RegisterHintText => T(BrariNia.Constants.AppStrings.RegisterHint, BrariNia.Constants.AppStrings.UyghurRegisterHint);
    public string RegisterSmsCodeLabelText => T(BrariNia.Constants.AppStrings.VerificationCode, BrariNia.Constants.AppStrings.UyghurVerificationCode);
    public string RegisterPasswordLabelText => T(BrariNia.Constants.AppStrings.SetPassword, BrariNia.Constants.AppStrings.UyghurSetPassword);
    public string RegisterConfirmPasswordLabelText => T(BrariNia.Constants.AppStrings.ConfirmPassword, BrariNia.Constants.AppStrings.UyghurConfirmPassword);
    public string RegisterSubmitText => T(BrariNia.Constants.AppStrings.RegisterAndLogin, BrariNia.Constants.AppStrings.UyghurRegisterAndLogin);
    public string BackToLoginText => T(BrariNia.Constants.AppStrings.Cancel, BrariNia.Constants.AppStrings.UyghurBack);
    public string WechatLoginTitleText => T(BrariNia.Constants.AppStrings.WechatLogin, BrariNia.Constants.AppStrings.UyghurWechatLogin);
    public string WechatNotConnectedText => T(BrariNia.Constants.AppStrings.NotConnected, BrariNia.Constants.AppStrings.UyghurNotConnected);
    public string ContactTitleText => T(BrariNia.Constants.AppStrings.ContactUs, BrariNia.Constants.AppStrings.UyghurContactUs);
    public string ContactHintText => T(BrariNia.Constants.AppStrings.OpenWechatScanQrCode, BrariNia.Constants.AppStrings.UyghurOpenWechatScanQrCode);
    public string SideTitleText => T(BrariNia.Constants.AppStrings.WelcomeTitle, BrariNia.Constants.AppStrings.UyghurWelcomeTitle);
    public string SideSubtitleText => T(BrariNia.Constants.AppStrings.WelcomeSubtitle, BrariNia.Constants.AppStrings.UyghurWelcomeSubtitle);
    public string FeatureOneTitleText => T(BrariNia.Constants.AppStrings.LiveAssist, BrariNia.Constants.AppStrings.UyghurLiveAssist);
    public string FeatureOneDescText => T(BrariNia.Constants.AppStrings.LiveAssistDescription, BrariNia.Constants.AppStrings.UyghurLiveAssistDescription);
    public string FeatureTwoTitleText => T(BrariNia.Constants.AppStrings.AudioVideoSwitch, BrariNia.Constants.AppStrings.UyghurAudioVideoSwitch);
    public string FeatureTwoDescText => T(BrariNia.Constants.AppStrings.AudioVideoSwitchDescription, BrariNia.Constants.AppStrings.UyghurAudioVideoSwitchDescription);
    public string FeatureThreeTitleText => T(BrariNia.Constants.AppStrings.PushAndProtection, BrariNia.Constants.AppStrings.UyghurPushAndProtection);
    public string FeatureThreeDescText => T(BrariNia.Constants.AppStrings.PushAndProtectionDescription, BrariNia.Constants.AppStrings.UyghurPushAndProtectionDescription);

    /// <summary>
    /// Only Mode changes here, so register fields keep what was typed; the mode change still clears
    /// Error.
    /// </summary>
    [RelayCommand]
    private void SwitchToLogin()
    {
        Mode = BrariNia.Constants.AppStrings.LoginMode;
    }

    /// <summary>
    /// Error is cleared explicitly because OnModeChanged runs only when Mode actually changes,
    /// which is not the case when the register form is already open. Code, passwords and agreement
    /// are wiped so each visit starts blank, while Phone is kept so the login number carries over.
    /// </summary>
    [RelayCommand]
    private void SwitchToRegister()
    {
        Error = string.Empty;
        RegCode = string.Empty;
        RegPassword = string.Empty;
        RegPasswordConfirm = string.Empty;
        HasAcceptedAgreement = false;
        Mode = BrariNia.Constants.AppStrings.RegisterMode;
    }

    [RelayCommand]
    private void SwitchToCodeLogin()
    {
        LoginMethod = BrariNia.Constants.AppStrings.CodeLoginMethod;
    }

    [RelayCommand]
    private void SwitchToPasswordLogin()
    {
        LoginMethod = BrariNia.Constants.AppStrings.PasswordLoginMethod;
    }

    /// <summary>
    /// Opens the agreement dialog with showPrivacyFirst false; accepting it sets
    /// HasAcceptedAgreement, and declining leaves the flag as it was.
    /// </summary>
    [RelayCommand]
    private void OpenTermsPage()
    {
        ShowAgreement(showPrivacyFirst: false);
    }

    /// <summary>
    /// Same dialog, asked to show the privacy text first.
    /// </summary>
    [RelayCommand]
    private void OpenPrivacyPage()
    {
        ShowAgreement(showPrivacyFirst: true);
    }

    /// <summary>
    /// An alias command for the same reset-and-switch steps as SwitchToRegister.
    /// </summary>
    [RelayCommand]
    private void OpenRegisterPage()
    {
        SwitchToRegister();
    }

    /// <summary>
    /// Starts the reset panel from the login phone, trimmed, and wipes any earlier code, passwords
    /// and message so stale text from a previous attempt never shows.
    /// </summary>
    [RelayCommand]
    private void OpenForgotPassword()
    {
        ResetPhone = Phone.Trim();
        ResetSmsCode = string.Empty;
        ResetNewPassword = string.Empty;
        ResetConfirmPassword = string.Empty;
        ResetMessage = string.Empty;
        ResetSuccess = false;
        IsResetPasswordOpen = true;
    }

    /// <summary>
    /// Tears the reset panel down and hands its phone back to the login form.
    /// </summary>
    [RelayCommand]
    private void CloseForgotPassword()
    {
        // The phone is read first so it can still be copied to the login form after the panel
        // state is cleared.
        var phone = ResetPhone.Trim();
        // Stopping and dropping the reset timer and re-enabling the send button means reopening
        // the panel allows a new code at once, even mid-countdown.
        _resetTimer?.Stop();
        _resetTimer = null;
        _resetCountdown = 0;
        CanSendResetCode = true;
        ResetCountdownText = string.Empty;
        IsResetPasswordOpen = false;
        ResetSmsCode = string.Empty;
        ResetNewPassword = string.Empty;
        ResetConfirmPassword = string.Empty;
        ResetMessage = string.Empty;
        ResetSuccess = false;
        // A blank reset phone leaves the login form untouched. Otherwise the login form switches
        // to password login with an empty password, ready for the new password.
        if (!string.IsNullOrWhiteSpace(phone))
        {
            Phone = phone;
            LoginPassword = string.Empty;
            LoginMethod = BrariNia.Constants.AppStrings.PasswordLoginMethod;
        }
    }

    /// <summary>
    /// Requests a reset code for the panel's phone. Errors and the confirmation both go to
    /// ResetMessage, and only a confirmed send starts the 60-second lock.
    /// </summary>
    [RelayCommand]
    private async Task SendResetSmsCodeAsync()
    {
        // Guards against double sends while the countdown runs or a request is still in flight.
        if (!CanSendResetCode || IsSendingResetCode) return;

        var phone = ResetPhone.Trim();
        // Checked against the RegexCnPhone pattern on the trimmed value, unlike SendSmsCodeAsync,
        // which checks length and digits by hand.
        if (!Regex.IsMatch(phone, BrariNia.Constants.AppStrings.RegexCnPhone))
        {
            ResetSuccess = false;
            ResetMessage = T(BrariNia.Constants.AppStrings.PhoneError, BrariNia.Constants.AppStrings.UyghurPhoneError);
            return;
        }

        ResetMessage = string.Empty;
        ResetSuccess = false;
        IsSendingResetCode = true;
        try
        {
            // On failure the backend Error, or Message when Error is null, is translated through
            // FriendlyMessage; the countdown is not started, so the user can retry at once.
            var result = await _api.SendPasswordResetSmsCodeAsync(phone);
            if (!result.Success)
            {
                ResetMessage = FriendlyMessage(result.Error ?? result.Message);
                return;
            }

            ResetSuccess = true;
            ResetMessage = T(BrariNia.Constants.AppStrings.ResetSmsSent, BrariNia.Constants.AppStrings.UyghurResetSmsSent);
            // The countdown starts only after the backend confirms the send.
            StartResetChallengeCountdown(60);
        }
        catch
        {
            // Any exception, not only a network failure, is reported with the network-error text.
            ResetSuccess = false;
            ResetMessage = T(BrariNia.Constants.AppStrings.NetworkError, BrariNia.Constants.AppStrings.UyghurNetworkError);
        }
        finally
        {
            // Runs on every path, so the button caption falls back to the countdown or get-code
            // text.
            IsSendingResetCode = false;
        }
    }

    /// <summary>
    /// Each validation failure stops with its own message before any request is made; the checks
    /// run in the order phone, code, length, match. For example, an 8-character password typed
    /// twice identically reports the minimum-length hint, not a mismatch.
    /// </summary>
    [RelayCommand]
    private async Task ResetPasswordAsync()
    {
        var phone = ResetPhone.Trim();
        if (!Regex.IsMatch(phone, BrariNia.Constants.AppStrings.RegexCnPhone))
        {
            ResetSuccess = false;
            ResetMessage = T(BrariNia.Constants.AppStrings.PhoneError, BrariNia.Constants.AppStrings.UyghurPhoneError);
            return;
        }

        // 提交前给出前端可见的验证码错误提示，避免点击按钮没有任何反馈
        if (string.IsNullOrWhiteSpace(ResetSmsCode) || ResetSmsCode.Trim().Length < 4)
        {
            ResetSuccess = false;
            ResetMessage = T(BrariNia.Constants.AppStrings.ResetSmsCodePlaceholder, BrariNia.Constants.AppStrings.UyghurResetSmsCodePlaceholder);
            return;
        }

        if (ResetNewPassword.Length < 6)
        {
            ResetSuccess = false;
            ResetMessage = T(BrariNia.Constants.AppStrings.NewPasswordMinHint, BrariNia.Constants.AppStrings.UyghurNewPasswordMinHint);
            return;
        }

        if (ResetNewPassword != ResetConfirmPassword)
        {
            ResetSuccess = false;
            ResetMessage = T(BrariNia.Constants.AppStrings.PasswordConfirmMismatch, BrariNia.Constants.AppStrings.UyghurPasswordConfirmMismatch);
            return;
        }

        // IsResettingPassword disables the submit button through CanResetPassword for the whole
        // request and the pause after success.
        IsResettingPassword = true;
        ResetSuccess = false;
        ResetMessage = string.Empty;
        try
        {
            // Sends the trimmed code but both passwords exactly as typed, so spaces inside a
            // password are kept.
            var result = await _api.ResetPasswordAsync(phone, ResetSmsCode.Trim(), ResetNewPassword, ResetConfirmPassword);
            if (!result.Success)
            {
                ResetMessage = FriendlyMessage(result.Error ?? result.Message);
                return;
            }

            ResetSuccess = true;
            ResetMessage = T(BrariNia.Constants.AppStrings.ResetPasswordSuccess, BrariNia.Constants.AppStrings.UyghurResetPasswordSuccess);
            // The success message stays visible for 1.2 seconds; IsResettingPassword is still true
            // then, so the button cannot resubmit during the pause.
            await Task.Delay(1200);
            // The user may close the panel during the pause; the check skips a second close in
            // that case. When it does run, CloseForgotPassword moves the phone to the login form
            // in password mode.
            if (IsResetPasswordOpen) CloseForgotPassword();
        }
        catch
        {
            ResetSuccess = false;
            ResetMessage = T(BrariNia.Constants.AppStrings.NetworkError, BrariNia.Constants.AppStrings.UyghurNetworkError);
        }
        finally
        {
            IsResettingPassword = false;
        }
    }

    /// <summary>
    /// Opens the url through the shell so the system default handler is used; any failure becomes
    /// an Error built from displayName plus the open-failed suffix in the current language.
    /// </summary>
    private void OpenExternalLink(string url, string displayName)
    {
        try
        {
            Process.Start(new ProcessStartInfo(url) { UseShellExecute = true });
        }
        catch
        {
            Error = T(displayName + BrariNia.Constants.AppStrings.OpenFailedSuffix, displayName + BrariNia.Constants.AppStrings.UyghurOpenFailedSuffix);
        }
    }

    /// <summary>
    /// Returns true immediately when already accepted. Otherwise it shows the must-read error and
    /// then the dialog; accepting clears that error through ShowAgreement, while declining keeps it
    /// and returns false.
    /// </summary>
    private bool EnsureAgreementSelected(bool showPrivacyFirst = false)
    {
        if (HasAcceptedAgreement) return true;
        Error = T(BrariNia.Constants.AppStrings.AgreementMustRead, BrariNia.Constants.AppStrings.UyghurAgreementMustRead);
        return ShowAgreement(showPrivacyFirst);
    }

    /// <summary>
    /// The dialog's return value is treated as acceptance; only a true result sets
    /// HasAcceptedAgreement and clears Error.
    /// </summary>
    private bool ShowAgreement(bool showPrivacyFirst)
    {
        var accepted = BrariNia.Views.AgreementDialog.ShowAgreement(showPrivacyFirst);
        if (!accepted) return false;
        HasAcceptedAgreement = true;
        Error = string.Empty;
        return true;
    }

    /// <summary>
    /// Turns a free-text backend message into display text by keyword tests in order, so the first
    /// match wins. A null or blank message gives the login-failed retry text; SendSmsCodeAsync can
    /// pass null here.
    /// </summary>
    private string FriendlyMessage(string message)
    {
        if (string.IsNullOrWhiteSpace(message)) return T(BrariNia.Constants.AppStrings.LoginFailedRetry, BrariNia.Constants.AppStrings.UyghurLoginFailedRetry);
        // A message that contains both a disabled keyword and a not-found keyword gets the
        // disabled text, because this test comes first.
        if (message.Contains(BrariNia.Constants.AppStrings.AccountDisabled) || message.Contains(BrariNia.Constants.AppStrings.Banned)) return T(BrariNia.Constants.AppStrings.AccountDisabledFriendly, BrariNia.Constants.AppStrings.UyghurAccountDisabledFriendly);
        if (message.Contains(BrariNia.Constants.AppStrings.AccountNotFound) || message.Contains(BrariNia.Constants.AppStrings.AccountNotFoundShort)) return T(BrariNia.Constants.AppStrings.AccountNotFoundRegister, BrariNia.Constants.AppStrings.UyghurAccountNotFoundRegister);
        // Attempt and install keywords are treated as audio-component progress and delegated to
        // FriendlyAudioProgressMessage.
        if (message.Contains(BrariNia.Constants.AppStrings.Attempt) || message.Contains(BrariNia.Constants.AppStrings.Install) || message.Contains(BrariNia.Constants.AppStrings.InstallShort))
        {
            return FriendlyAudioProgressMessage(message);
        }
        // For code-related messages the Chinese view shows the backend text unchanged, while the
        // Uyghur view gets a fixed code hint.
        if (message.Contains(BrariNia.Constants.AppStrings.SmsCode) || message.Contains(BrariNia.Constants.AppStrings.VerifyCodeError))
        {
            return T(message, BrariNia.Constants.AppStrings.UyghurVerifyCodeHint);
        }
        // Anything unmatched shows the raw backend text in Chinese and a generic request-failed
        // text in Uyghur.
        return T(message, BrariNia.Constants.AppStrings.UyghurRequestFailed);
    }

    /// <summary>
    /// Maps a login or registration failure to display text. The error code is tried first, and
    /// only when it matches no case is the backend message searched by keyword. A blank message
    /// with an unknown code gives the caller's fallback pair.
    /// </summary>
    private string FriendlyLoginMessage(string? code, string backendMessage, string fallbackChinese, string fallbackUyghur)
    {
        // A null code becomes empty; trimming and upper-casing make the match independent of
        // spacing and letter case in the code as received.
        var normalizedCode = (code ?? string.Empty).Trim().ToUpperInvariant();
        switch (normalizedCode)
        {
            // The three binding, device and activation limit codes share one message.
            case BrariNia.Constants.AppErrorCodes.MaxBindingsReached:
            case BrariNia.Constants.AppErrorCodes.MaxDevicesReached:
            case BrariNia.Constants.AppErrorCodes.MaxActivationsReached:
                return T(BrariNia.Constants.AppStrings.MaxBindingsReachedFriendly, BrariNia.Constants.AppStrings.UyghurMaxBindingsReachedFriendly);
            case BrariNia.Constants.AppErrorCodes.InvalidPassword:
                return T(BrariNia.Constants.AppStrings.InvalidPasswordMessage, BrariNia.Constants.AppStrings.UyghurInvalidPasswordMessage);
            case BrariNia.Constants.AppErrorCodes.InvalidSmsCode:
                return T(BrariNia.Constants.AppStrings.InvalidSmsCodeMessage, BrariNia.Constants.AppStrings.UyghurInvalidSmsCodeMessage);
            case BrariNia.Constants.AppErrorCodes.SmsCodeExpired:
                return T(BrariNia.Constants.AppStrings.SmsCodeExpiredMessage, BrariNia.Constants.AppStrings.UyghurSmsCodeExpiredMessage);
            case BrariNia.Constants.AppErrorCodes.DeviceConflict:
                return T(BrariNia.Constants.AppStrings.DeviceConflictMessage, BrariNia.Constants.AppStrings.UyghurDeviceConflictMessage);
            case BrariNia.Constants.AppErrorCodes.TooManyAttempts:
                return T(BrariNia.Constants.AppStrings.TooManyAttemptsMessage, BrariNia.Constants.AppStrings.UyghurTooManyAttemptsMessage);
            case BrariNia.Constants.AppErrorCodes.ClientVersionTooLow:
                return T(BrariNia.Constants.AppStrings.ClientVersionTooLowMessage, BrariNia.Constants.AppStrings.UyghurClientVersionTooLowMessage);
            case BrariNia.Constants.AppErrorCodes.AccountDisabled:
                return T(BrariNia.Constants.AppStrings.AccountDisabledMessage, BrariNia.Constants.AppStrings.UyghurAccountDisabledMessage);
            case BrariNia.Constants.AppErrorCodes.AccountBanned:
                return T(BrariNia.Constants.AppStrings.AccountBannedMessage, BrariNia.Constants.AppStrings.UyghurAccountBannedMessage);
            case BrariNia.Constants.AppErrorCodes.TokenInvalid:
                return T(BrariNia.Constants.AppStrings.TokenInvalidMessage, BrariNia.Constants.AppStrings.UyghurTokenInvalidMessage);
            case BrariNia.Constants.AppErrorCodes.PhoneNotRegistered:
                return T(BrariNia.Constants.AppStrings.PhoneNotRegisteredMessage, BrariNia.Constants.AppStrings.UyghurPhoneNotRegisteredMessage);
            case BrariNia.Constants.AppErrorCodes.PasswordNotSet:
                return T(BrariNia.Constants.AppStrings.PasswordNotSetMessage, BrariNia.Constants.AppStrings.UyghurPasswordNotSetMessage);
            case BrariNia.Constants.AppErrorCodes.PhoneAlreadyRegistered:
                return T(BrariNia.Constants.AppStrings.PhoneAlreadyRegisteredMessage, BrariNia.Constants.AppStrings.UyghurPhoneAlreadyRegisteredMessage);
            case BrariNia.Constants.AppErrorCodes.InvalidPhone:
                return T(BrariNia.Constants.AppStrings.InvalidPhoneMessage, BrariNia.Constants.AppStrings.UyghurInvalidPhoneMessage);
            case BrariNia.Constants.AppErrorCodes.NotRegistered:
                return T(BrariNia.Constants.AppStrings.NotRegisteredMessage, BrariNia.Constants.AppStrings.UyghurNotRegisteredMessage);
            case BrariNia.Constants.AppErrorCodes.SignatureInvalid:
                return T(BrariNia.Constants.AppStrings.SignatureInvalidMessage, BrariNia.Constants.AppStrings.UyghurSignatureInvalidMessage);
            case BrariNia.Constants.AppErrorCodes.RegistrationClosed:
                return T(BrariNia.Constants.AppStrings.RegistrationClosedMessage, BrariNia.Constants.AppStrings.UyghurRegistrationClosedMessage);
        }

        // With no recognised code and no message, the caller-supplied fallback pair is used.
        if (string.IsNullOrWhiteSpace(backendMessage)) return T(fallbackChinese, fallbackUyghur);

        // A device keyword together with a frequency or limit keyword is read as the same limit
        // case as the MaxBindingsReached code.
        if (backendMessage.Contains(BrariNia.Constants.AppStrings.DeviceKeyword)
            && (backendMessage.Contains(BrariNia.Constants.AppStrings.TooFrequent) || backendMessage.Contains(BrariNia.Constants.AppStrings.LimitKeyword) || backendMessage.Contains(BrariNia.Constants.AppStrings.LimitKeywordAlt)))
        {
            return T(BrariNia.Constants.AppStrings.MaxBindingsReachedFriendly, BrariNia.Constants.AppStrings.UyghurMaxBindingsReachedFriendly);
        }
        // The order of these tests decides overlaps: a message mentioning both the phone and a
        // verification code reaches this phone branch first. The English keyword is matched
        // case-insensitively, the other keywords with ordinal case-sensitive matching.
        if (backendMessage.Contains(BrariNia.Constants.AppStrings.Phone) || backendMessage.Contains(BrariNia.Constants.AppStrings.PhoneKeyword) || backendMessage.Contains(BrariNia.Constants.AppStrings.PhoneKeywordEn, StringComparison.OrdinalIgnoreCase))
        {
            return T(BrariNia.Constants.AppStrings.PhoneInvalidOrNotRegisteredMessage, BrariNia.Constants.AppStrings.UyghurPhoneInvalidOrNotRegisteredMessage);
        }
        // The login-method constant values are reused here and in the next test as keywords,
        // compared case-insensitively.
        if (backendMessage.Contains(BrariNia.Constants.AppStrings.SmsCode) || backendMessage.Contains(BrariNia.Constants.AppStrings.VerifyCodeError) || backendMessage.Contains(BrariNia.Constants.AppStrings.CodeLoginMethod, StringComparison.OrdinalIgnoreCase))
        {
            return T(BrariNia.Constants.AppStrings.VerifyCodeInvalid, BrariNia.Constants.AppStrings.UyghurVerifyCodeInvalid);
        }
        if (backendMessage.Contains(BrariNia.Constants.AppStrings.Password) || backendMessage.Contains(BrariNia.Constants.AppStrings.PasswordLoginMethod, StringComparison.OrdinalIgnoreCase))
        {
            return T(BrariNia.Constants.AppStrings.PasswordWrong, BrariNia.Constants.AppStrings.UyghurPasswordWrong);
        }
        if (backendMessage.Contains(BrariNia.Constants.AppStrings.DisabledKeyword) || backendMessage.Contains(BrariNia.Constants.AppStrings.DisabledKeywordAlt) || backendMessage.Contains(BrariNia.Constants.AppStrings.Banned))
        {
            return T(BrariNia.Constants.AppStrings.NotRegisteredMessage, BrariNia.Constants.AppStrings.UyghurNotRegisteredMessage);
        }
        if (backendMessage.Contains(BrariNia.Constants.AppStrings.AccountNotFound) || backendMessage.Contains(BrariNia.Constants.AppStrings.NotFoundKeywordAlt) || backendMessage.Contains(BrariNia.Constants.AppStrings.NotExistAlt))
        {
            return T(BrariNia.Constants.AppStrings.AccountDisabledMessage, BrariNia.Constants.AppStrings.UyghurAccountDisabledMessage);
        }
        if (backendMessage.Contains(BrariNia.Constants.AppStrings.NotRegistered) || backendMessage.Contains(BrariNia.Constants.AppStrings.NotFoundKeyword))
        {
            return T(BrariNia.Constants.AppStrings.NotRegisteredRegisterFirstMessage, BrariNia.Constants.AppStrings.UyghurTokenInvalidMessage);
        }
        // Frequency keywords alone, without a device keyword, get the retry-later text.
        if (backendMessage.Contains(BrariNia.Constants.AppStrings.TooFrequent) || backendMessage.Contains(BrariNia.Constants.AppStrings.TooFrequentShort))
        {
            return T(BrariNia.Constants.AppStrings.FrequentRetryLater, BrariNia.Constants.AppStrings.UyghurFrequentRetryLater);
        }
        // Network keywords are checked after every account-related test.
        if (backendMessage.Contains(BrariNia.Constants.AppStrings.Network) || backendMessage.Contains(BrariNia.Constants.AppStrings.NetworkEn, StringComparison.OrdinalIgnoreCase))
        {
            return T(BrariNia.Constants.AppStrings.NetworkError, BrariNia.Constants.AppStrings.UyghurNetworkError);
        }
        // A message that matches no keyword also ends in the caller's fallback pair.
        return T(fallbackChinese, fallbackUyghur);
    }

    /// <summary>
    /// Maps component install or update progress text to a short status. A blank message, or one
    /// matching no keyword, gives the starting-audio text.
    /// </summary>
    private string FriendlyAudioProgressMessage(string message)
    {
        if (string.IsNullOrWhiteSpace(message))
            return T(BrariNia.Constants.AppStrings.FriendlyStartingAudio, BrariNia.Constants.AppStrings.UyghurFriendlyStartingAudio);

        // For retry, checking and download messages the Chinese view shows the raw text, while the
        // Uyghur view gets a fixed phrase.
        if (message.Contains(BrariNia.Constants.AppStrings.Retry) || message.Contains(BrariNia.Constants.AppStrings.Attempt))
            return T(message, BrariNia.Constants.AppStrings.UyghurIdle);
        if (message.Contains(BrariNia.Constants.AppStrings.Checking))
            return T(message, BrariNia.Constants.AppStrings.UyghurFriendlyCheckingAppSecurity);
        if (message.Contains(BrariNia.Constants.AppStrings.Download) || message.Contains(BrariNia.Constants.AppStrings.Update) || message.Contains(BrariNia.Constants.AppStrings.DownloadShort))
            return T(message, BrariNia.Constants.AppStrings.UyghurFriendlyDownloadingPackage);
        // The English starting keyword is matched case-insensitively, so any letter case is
        // recognised.
        if (message.Contains(BrariNia.Constants.AppStrings.StartingAudio) || message.Contains(BrariNia.Constants.AppStrings.Starting, StringComparison.OrdinalIgnoreCase))
            return T(BrariNia.Constants.AppStrings.FriendlyStartingService, BrariNia.Constants.AppStrings.UyghurFriendlyStartingService);
        if (message.Contains(BrariNia.Constants.AppStrings.Install) || message.Contains(BrariNia.Constants.AppStrings.InstallShort) || message.Contains(BrariNia.Constants.AppStrings.InstallEn, StringComparison.OrdinalIgnoreCase))
            return T(BrariNia.Constants.AppStrings.FriendlyInstallingComponents, BrariNia.Constants.AppStrings.UyghurFriendlyInstallingComponents);
        if (message.Contains(BrariNia.Constants.AppStrings.RepairShort) || message.Contains(BrariNia.Constants.AppStrings.Repair, StringComparison.OrdinalIgnoreCase))
            return T(BrariNia.Constants.AppStrings.FriendlyRepairingComponents, BrariNia.Constants.AppStrings.UyghurFriendlyRepairingComponents);
        if (message.Contains(BrariNia.Constants.AppStrings.Network) || message.Contains(BrariNia.Constants.AppStrings.NetworkEn, StringComparison.OrdinalIgnoreCase))
            return T(BrariNia.Constants.AppStrings.NetworkError, BrariNia.Constants.AppStrings.UyghurNetworkError);
        return T(BrariNia.Constants.AppStrings.FriendlyStartingAudio, BrariNia.Constants.AppStrings.UyghurFriendlyStartingAudio);
    }

    /// <summary>
    /// 在登录/收款页加载后台"联系电话 / 微信号 / 二维码"，用于需要对接/升级年度账号的提示。
    /// </summary>
    private async Task LoadContactInfoAsync()
    {
        // Without an admin id there is nothing to look up, and all contact fields keep their empty
        // defaults.
        if (!_lastAdminId.HasValue) return;

        try
        {
            var info = await _api.GetAdminContactAsync(_lastAdminId.Value);
            ContactPhone = info.Phone;
            ContactWechat = info.Wechat;
            ContactName = info.AdminName;
            // A path that does not start with "http" (which also covers "https") is treated as
            // relative: the base with trailing slashes removed, then the media prefix, then the
            // path with leading slashes removed. For example, a base ending in "/" and a path
            // "/qr/a.png" join with no doubled slash.
            var qr = info.WechatQr;
            if (!string.IsNullOrEmpty(qr) && !qr.StartsWith("http"))
                qr = _backendBase.TrimEnd('/') + BrariNia.Constants.ApiPaths.PortalMediaPrefix + qr.TrimStart('/');
            if (!string.IsNullOrEmpty(qr))
            {
                // A version parameter with the current Unix seconds is appended, using the
                // ampersand form when the URL already has a query, so each load asks for a fresh
                // image instead of a cached one.
                var cacheBust = qr.Contains('?') ? BrariNia.Constants.AppStrings.UrlCacheBustAmpersand : BrariNia.Constants.AppStrings.UrlCacheBustQuestion;
                qr = qr + cacheBust + BrariNia.Constants.AppStrings.UrlV + DateTimeOffset.UtcNow.ToUnixTimeSeconds();
            }
            ContactQrUrl = qr;
            var alipayQr = info.AlipayQr;
            // The Alipay QR goes through the same absolute-path and cache-busting steps as the
            // WeChat QR above.
            if (!string.IsNullOrEmpty(alipayQr) && !alipayQr.StartsWith("http"))
                alipayQr = _backendBase.TrimEnd('/') + BrariNia.Constants.ApiPaths.PortalMediaPrefix + alipayQr.TrimStart('/');
            if (!string.IsNullOrEmpty(alipayQr))
            {
                var cacheBust = alipayQr.Contains('?') ? BrariNia.Constants.AppStrings.UrlCacheBustAmpersand : BrariNia.Constants.AppStrings.UrlCacheBustQuestion;
                alipayQr = alipayQr + cacheBust + BrariNia.Constants.AppStrings.UrlV + DateTimeOffset.UtcNow.ToUnixTimeSeconds();
            }
            ContactAlipayQrUrl = alipayQr;
            // The Has* flags are set after the URLs, so any visibility trigger bound to them sees
            // URLs that are already built.
            HasQrCode = !string.IsNullOrEmpty(qr);
            HasAlipayQr = !string.IsNullOrEmpty(alipayQr);
            HasContactInfo = !string.IsNullOrEmpty(info.Phone) || !string.IsNullOrEmpty(info.Wechat) || HasQrCode;
        }
        catch
        {
            // 后台联系人信息加载失败时，静默降级：卡片留空，不影响登录/收款页其它功能。
        }
    }

    /// <summary>
    /// Fetches which payment channels are on and refreshes the card text. A failure switches every
    /// channel off, so the card never shows a channel as ready after an error.
    /// </summary>
    private async Task LoadPaymentInfoAsync()
    {
        try
        {
            var info = await _api.GetPaymentInfoAsync();
            // The price fields get the pending text on success as well as on failure; no price
            // comes from the response here.
            VipPrice = T(BrariNia.Constants.AppStrings.Pending, BrariNia.Constants.AppStrings.UyghurPending);
            SvipPrice = T(BrariNia.Constants.AppStrings.Pending, BrariNia.Constants.AppStrings.UyghurPending);
            ExportPassPrice = T(BrariNia.Constants.AppStrings.Pending, BrariNia.Constants.AppStrings.UyghurPending);
            // The Effective* values from the response are used as the flags.
            AlipayEnabled = info.EffectiveAlipayEnabled;
            WechatpayEnabled = info.EffectiveWechatpayEnabled;
            OnlinePaymentEnabled = info.EffectiveOnlinePaymentEnabled;
        }
        catch
        {
            VipPrice = T(BrariNia.Constants.AppStrings.Pending, BrariNia.Constants.AppStrings.UyghurPending);
            SvipPrice = T(BrariNia.Constants.AppStrings.Pending, BrariNia.Constants.AppStrings.UyghurPending);
            ExportPassPrice = T(BrariNia.Constants.AppStrings.Pending, BrariNia.Constants.AppStrings.UyghurPending);
            AlipayEnabled = false;
            WechatpayEnabled = false;
            OnlinePaymentEnabled = false;
        }
        finally
        {
            // The status and guide texts are stored strings, so they are rebuilt here after the
            // flags change on either path.
            NotifyPaymentText();
        }
    }

    /// <summary>
    /// Rebuilds the stored payment texts from the three flags in the current language; it is called
    /// from the constructor, after each payment load and on language change.
    /// </summary>
    private void NotifyPaymentText()
    {
        AlipayStatusText = AlipayEnabled ? T(BrariNia.Constants.AppStrings.PaymentReady, BrariNia.Constants.AppStrings.UyghurPaymentReady) : T(BrariNia.Constants.AppStrings.NotConfigured, BrariNia.Constants.AppStrings.UyghurNotConfigured);
        WechatpayStatusText = WechatpayEnabled ? T(BrariNia.Constants.AppStrings.PaymentReady, BrariNia.Constants.AppStrings.UyghurPaymentReady) : T(BrariNia.Constants.AppStrings.NotConfigured, BrariNia.Constants.AppStrings.UyghurNotConfigured);
        PaymentGuideText = OnlinePaymentEnabled
            ? T(BrariNia.Constants.AppStrings.AfterLoginCanRechargeOrReenter, BrariNia.Constants.AppStrings.UyghurAfterLoginCanRechargeOrReenter)
            : T(BrariNia.Constants.AppStrings.PaymentInterfaceNotDockedByDistributor, BrariNia.Constants.AppStrings.UyghurPaymentInterfaceNotDockedByDistributor);
        // The method line embeds the two status texts just assigned above, so those two lines must
        // run first or this line would show the previous status.
        PaymentMethodText = T(BrariNia.Constants.AppStrings.PaymentPageMethodZh + AlipayStatusText + BrariNia.Constants.AppStrings.PaymentPageMethodMid + WechatpayStatusText, BrariNia.Constants.AppStrings.PaymentPageMethodUg + AlipayStatusText + BrariNia.Constants.AppStrings.PaymentPageMethodMidUg + WechatpayStatusText);
    }

    /// <summary>
    /// Same guard, send and countdown pattern as the reset code, but errors go to the shared Error
    /// field and the phone comes from the main form.
    /// </summary>
    [RelayCommand]
    private async Task SendRegisterSmsCodeAsync()
    {
        if (!CanSendRegisterCode || IsSendingRegisterCode) return;

        // The trimmed Phone is validated with RegexCnPhone and sent trimmed.
        var phone = Phone.Trim();
        if (!Regex.IsMatch(phone, BrariNia.Constants.AppStrings.RegexCnPhone))
        {
            Error = T(BrariNia.Constants.AppStrings.PhoneError, BrariNia.Constants.AppStrings.UyghurPhoneError);
            return;
        }

        Error = string.Empty;
        IsSendingRegisterCode = true;
        try
        {
            var result = await _api.SendRegistrationSmsCodeAsync(phone);
            if (!result.Success)
            {
                Error = FriendlyMessage(result.Error ?? result.Message);
                return;
            }

            // The register lock starts only after a confirmed send, independent of the login-code
            // countdown.
            StartRegisterCountdown(60);
        }
        catch
        {
            Error = T(BrariNia.Constants.AppStrings.NetworkError, BrariNia.Constants.AppStrings.UyghurNetworkError);
        }
        finally
        {
            IsSendingRegisterCode = false;
        }
    }

    /// <summary>
    /// Sends a login code. Validation here is stricter than CanSmsLogin: exactly 11 characters, all
    /// of them digits.
    /// </summary>
    [RelayCommand]
    private async Task SendSmsCodeAsync()
    {
        if (!CanSendCode || IsSendingCode) return;

        // Because this requires 11 digits, the untrimmed Phone sent below cannot carry spaces.
        if (string.IsNullOrWhiteSpace(Phone) || Phone.Length != 11 || !Phone.All(char.IsDigit))
        {
            Error = T(BrariNia.Constants.AppStrings.PhoneError, BrariNia.Constants.AppStrings.UyghurPhoneError);
            return;
        }

        Error = string.Empty;
        IsSendingCode = true;
        // The extra CountdownText notification makes bindings on CountdownText re-read it, as the
        // finally block does again after the request.
        OnPropertyChanged(nameof(CountdownText));

        try
        {
            var result = await _api.SendSmsCodeAsync(Phone);
            if (!result.Success)
            {
                // Only result.Error is passed, with no fallback to result.Message; a null Error
                // becomes the retry text inside FriendlyMessage.
                Error = FriendlyMessage(result.Error);
                return;
            }

            // 60-second lock; the caption shows the countdown from the first second.
            StartCountdownInProperties(60);
        }
        catch
        {
            Error = T(BrariNia.Constants.AppStrings.NetworkError, BrariNia.Constants.AppStrings.UyghurNetworkError);
        }
        finally
        {
            IsSendingCode = false;
            OnPropertyChanged(nameof(CountdownText));
        }
    }

    /// <summary>
    /// Copies the same device id that is sent with login and registration requests.
    /// </summary>
    [RelayCommand]
    private void CopyDeviceId()
    {
        Clipboard.SetText(DeviceId);
    }

    /// <summary>
    /// Validates the phone length and the minimum password length, then logs in with the device id.
    /// An exception from LoginByPasswordAsync is not caught here; the finally block still clears
    /// IsLoading before it propagates.
    /// </summary>
    [RelayCommand]
    private async Task LoginAsync()
    {
        if (string.IsNullOrWhiteSpace(Phone) || Phone.Length != 11)
        {
            Error = T(BrariNia.Constants.AppStrings.PhoneError, BrariNia.Constants.AppStrings.UyghurPhoneError);
            return;
        }
        if (string.IsNullOrWhiteSpace(LoginPassword) || LoginPassword.Length < 6)
        {
            Error = T(BrariNia.Constants.AppStrings.PasswordMinHint, BrariNia.Constants.AppStrings.UyghurPasswordMinHint);
            return;
        }

        Error = string.Empty;
        IsLoading = true;
        try
        {
            // Only a failed result changes state here, through FriendlyLoginMessage with the
            // password-login fallback text.
            var (success, msg, code) = await _auth.LoginByPasswordAsync(Phone, LoginPassword, DeviceId);
            if (!success) Error = FriendlyLoginMessage(code, msg, BrariNia.Constants.AppStrings.PasswordLoginFailed, BrariNia.Constants.AppStrings.UyghurPasswordLoginFailed);
        }
        finally
        {
            IsLoading = false;
        }
    }

    /// <summary>
    /// Logs in with a phone and code. When the backend reports that the phone is unknown, it
    /// redirects to the register form instead of showing an error.
    /// </summary>
    [RelayCommand]
    private async Task LoginBySmsAsync()
    {
        if (string.IsNullOrWhiteSpace(Phone) || Phone.Length != 11)
        {
            Error = T(BrariNia.Constants.AppStrings.PhoneError, BrariNia.Constants.AppStrings.UyghurPhoneError);
            return;
        }
        if (string.IsNullOrWhiteSpace(LoginSmsCode) || LoginSmsCode.Trim().Length < 4)
        {
            Error = T(BrariNia.Constants.AppStrings.ResetSmsCodePlaceholder, BrariNia.Constants.AppStrings.UyghurSmsCodeRequired);
            return;
        }

        Error = string.Empty;
        IsLoading = true;
        try
        {
            var (success, msg, code) = await _auth.LoginBySmsAsync(Phone, LoginSmsCode.Trim(), DeviceId);
            if (!success)
            {
                // An unregistered phone moves the user to registration, keeping the phone and
                // reusing the login code as the registration code so no second code is needed.
                if (ShouldStartRegisterFromSmsLogin(code, msg))
                {
                    // IsLoading is cleared before the mode switch so the register form does not
                    // open disabled; the finally block still runs after the return below.
                    IsLoading = false;
                    RegCode = LoginSmsCode.Trim();
                    HasAcceptedAgreement = false;
                    // The mode change clears Error through OnModeChanged. Since SwitchToRegister
                    // is not called, any earlier registration passwords are kept.
                    Mode = BrariNia.Constants.AppStrings.RegisterMode;
                    return;
                }

                Error = FriendlyLoginMessage(code, msg, BrariNia.Constants.AppStrings.SmsLoginFailed, BrariNia.Constants.AppStrings.UyghurSmsLoginFailed);
            }
        }
        finally
        {
            IsLoading = false;
        }
    }

    /// <summary>
    /// Validates phone, password length, password match and code first; the agreement comes last so
    /// the dialog appears only when the rest of the form is valid.
    /// </summary>
    [RelayCommand]
    private async Task RegisterAsync()
    {
        if (string.IsNullOrWhiteSpace(Phone) || Phone.Length != 11)
        {
            Error = T(BrariNia.Constants.AppStrings.PhoneError, BrariNia.Constants.AppStrings.UyghurPhoneError);
            return;
        }

        if (string.IsNullOrWhiteSpace(RegPassword) || RegPassword.Length < 6)
        {
            Error = T(BrariNia.Constants.AppStrings.RegisterPasswordMinHint, BrariNia.Constants.AppStrings.UyghurRegisterPasswordMinHint);
            return;
        }

        if (RegPassword != RegPasswordConfirm)
        {
            Error = T(BrariNia.Constants.AppStrings.RegisterPasswordConfirmMismatch, BrariNia.Constants.AppStrings.UyghurRegisterPasswordConfirmMismatch);
            return;
        }

        if (string.IsNullOrWhiteSpace(RegCode) || RegCode.Trim().Length < 4)
        {
            Error = T(BrariNia.Constants.AppStrings.ResetSmsCodePlaceholder, BrariNia.Constants.AppStrings.UyghurResetSmsCodePlaceholder);
            return;
        }

        // EnsureAgreementSelected returns false when the user declines the dialog, which stops
        // registration with the must-read error still showing.
        if (!HasAcceptedAgreement && !EnsureAgreementSelected(false))
        {
            return;
        }

        Error = string.Empty;
        IsLoading = true;
        try
        {
            // Phone and code are trimmed here, while the passwords are sent as typed, matching the
            // exact comparison done above.
            var (success, msg, code) = await _auth.RegisterBySmsAsync(Phone.Trim(), RegPassword, RegPasswordConfirm, DeviceId, RegCode.Trim());
            if (!success)
            {
                Error = FriendlyLoginMessage(code, msg, BrariNia.Constants.AppStrings.RegisterFailedFriendly, BrariNia.Constants.AppStrings.UyghurRegisterFailedFriendly);
            }
        }
        finally
        {
            IsLoading = false;
        }
    }

    /// <summary>
    /// Starts or restarts the login-code lock. With seconds = 60 the caption shows 60 at once, each
    /// tick lowers it by one, and the tick that reaches 0 stops the timer, clears the text and
    /// re-enables sending, about 60 seconds later.
    /// </summary>
    private void StartCountdownInProperties(int seconds)
    {
        _countdown = seconds;
        CanSendCode = false;
        UpdateCountdownText();
        // The old timer is stopped before it is replaced, so two timers never decrement the same
        // counter.
        _timer?.Stop();
        _timer = new System.Windows.Threading.DispatcherTimer { Interval = TimeSpan.FromSeconds(1) };
        // Ticks run on the dispatcher of the thread that created the timer, so the bound
        // properties change on that thread.
        _timer.Tick += (_, _) =>
        {
            _countdown--;
            // Using <= 0 rather than == 0 ends the countdown even if the counter is already at or
            // below zero.
            if (_countdown <= 0)
            {
                _timer.Stop();
                CanSendCode = true;
                CountdownText = string.Empty;
            }
            else
            {
                UpdateCountdownText();
            }
        };
        _timer.Start();
    }

    /// <summary>
    /// Builds the caption from the counter and the resend suffix in the current language; the extra
    /// notification repeats the one raised by the setter.
    /// </summary>
    private void UpdateCountdownText()
    {
        CountdownText = $"{_countdown}{T(BrariNia.Constants.AppStrings.SecondsResend, BrariNia.Constants.AppStrings.UyghurSecondsResend)}";
        OnPropertyChanged(nameof(CountdownText));
    }

    /// <summary>
    /// Same countdown pattern as the login code, using the reset counter and the reset send flag.
    /// </summary>
    private void StartResetChallengeCountdown(int seconds)
    {
        _resetCountdown = seconds;
        CanSendResetCode = false;
        UpdateResetCountdownText();
        _resetTimer?.Stop();
        _resetTimer = new System.Windows.Threading.DispatcherTimer { Interval = TimeSpan.FromSeconds(1) };
        _resetTimer.Tick += (_, _) =>
        {
            _resetCountdown--;
            if (_resetCountdown <= 0)
            {
                // Null-conditional because CloseForgotPassword and Dispose set this field to null.
                _resetTimer?.Stop();
                CanSendResetCode = true;
                ResetCountdownText = string.Empty;
            }
            else
            {
                UpdateResetCountdownText();
            }
        };
        _resetTimer.Start();
    }

    private void UpdateResetCountdownText()
    {
        ResetCountdownText = $"{_resetCountdown}{T(BrariNia.Constants.AppStrings.SecondsResend, BrariNia.Constants.AppStrings.UyghurSecondsResend)}";
    }

    /// <summary>
    /// Same countdown pattern again, for the registration code.
    /// </summary>
    private void StartRegisterCountdown(int seconds)
    {
        _registerCountdown = seconds;
        CanSendRegisterCode = false;
        UpdateRegisterCountdownText();
        _registerTimer?.Stop();
        _registerTimer = new System.Windows.Threading.DispatcherTimer { Interval = TimeSpan.FromSeconds(1) };
        _registerTimer.Tick += (_, _) =>
        {
            _registerCountdown--;
            if (_registerCountdown <= 0)
            {
                _registerTimer.Stop();
                CanSendRegisterCode = true;
                RegisterCountdownText = string.Empty;
            }
            else
            {
                UpdateRegisterCountdownText();
            }
        };
        _registerTimer.Start();
    }

    private void UpdateRegisterCountdownText()
    {
        RegisterCountdownText = $"{_registerCountdown}{T(BrariNia.Constants.AppStrings.SecondsResend, BrariNia.Constants.AppStrings.UyghurSecondsResend)}";
    }

    /// <summary>
    /// Stops all three countdown timers and drops them; counters and texts keep their current
    /// values.
    /// </summary>
    public void Dispose()
    {
        _timer?.Stop();
        _timer = null;
        _resetTimer?.Stop();
        _resetTimer = null;
        _registerTimer?.Stop();
        _registerTimer = null;
    }

    /// <summary>
    /// Decides whether a failed SMS login means the phone has no account. A null code concatenates
    /// as empty, so the backend message alone can still trigger registration.
    /// </summary>
    internal bool ShouldStartRegisterFromSmsLogin(string? code, string backendMessage)
    {
        // Joining the code and the message with a separator lets one Contains search cover both.
        var combined = (code + BrariNia.Constants.AppStrings.CodeMessageSeparator + backendMessage).Trim();
        if (string.IsNullOrWhiteSpace(combined)) return false;
        // The error-code constants are matched case-insensitively, while the last three AppStrings
        // keywords use ordinal case-sensitive matching.
        return combined.Contains(BrariNia.Constants.AppErrorCodes.PhoneNotRegistered, StringComparison.OrdinalIgnoreCase)
            || combined.Contains(BrariNia.Constants.AppErrorCodes.AccountNotFound, StringComparison.OrdinalIgnoreCase)
            || combined.Contains(BrariNia.Constants.AppErrorCodes.NotRegistered, StringComparison.OrdinalIgnoreCase)
            || combined.Contains(BrariNia.Constants.AppErrorCodes.UserNotFound, StringComparison.OrdinalIgnoreCase)
            || combined.Contains(BrariNia.Constants.AppErrorCodes.NotFoundLower, StringComparison.OrdinalIgnoreCase)
            || combined.Contains(BrariNia.Constants.AppStrings.NotExist)
            || combined.Contains(BrariNia.Constants.AppStrings.NotRegistered) || combined.Contains(BrariNia.Constants.AppStrings.NotFoundKeyword);
    }
}
