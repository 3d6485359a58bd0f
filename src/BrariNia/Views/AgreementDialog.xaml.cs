/*
 * Shows a modal window with two tabs, user terms and privacy policy, in Chinese or Uyghur, chosen
 * once from the saved language setting. ShowAgreement builds the window, gives it the main window
 * as owner when there is one, and blocks until it closes. The constructor sets _isUyghur,
 * localizes the fixed labels, then loads the requested tab; the tab buttons reload the body
 * through ShowPrivacy. Only Accept sets a true DialogResult, so cancel, Escape and the close
 * button all report false to the caller.
 */
using System.Windows;
using System.Windows.Media.Animation;
using WpfMouseButtonEventArgs = System.Windows.Input.MouseButtonEventArgs;
using WpfKeyEventArgs = System.Windows.Input.KeyEventArgs;
using WpfKey = System.Windows.Input.Key;

namespace BrariNia.Views;

public partial class AgreementDialog : Window
{
    private const string TermsTextZh = """
《用户协议》

欢迎使用 BrariNia。请在注册或申请会员前认真阅读本协议。点击“我已阅读，同意”即表示您已理解并接受以下内容。

1. 服务内容
本软件用于直播音频辅助、账号登录、会员状态展示、续费入口和相关客户端功能管理。您应按照软件提示和管理员授权范围使用本软件。

2. 账号与使用规则
您应使用真实、有效的信息注册或登录账号，不得转借、出售、共享账号，不得利用本软件从事违法违规或损害他人权益的行为。

3. 设备与运行环境
本软件需要配合真实麦克风、虚拟声卡及直播工具使用。由于设备驱动、系统设置、直播软件或网络环境导致的问题，请先按软件提示检查或联系管理员。

4. 会员与服务时间
会员类型、剩余时间、续费状态以软件显示和后台记录为准。会员到期、被限制或账号异常时，部分功能可能暂停使用。

5. 禁止行为
不得逆向分析、破解、绕过权限验证、恶意篡改客户端、干扰音频链路，或以任何方式损害软件、用户、管理员及第三方平台的权益。

6. 风险提示
直播音频效果会受到麦克风、声卡驱动、系统音量、直播软件采集方式和网络环境影响。正式直播前，请先测试音量、清晰度和稳定性。

7. 协议更新
我们可能根据功能变化、平台要求或管理需要更新本协议。更新后继续使用本软件，视为您接受更新后的内容。
""";

    private const string PrivacyTextZh = """
《隐私政策》

我们重视您的隐私。本政策说明 BrariNia 在登录、会员验证和直播辅助过程中可能处理的信息。

1. 可能收集的信息
软件可能处理手机号、设备标识、登录状态、会员时间、管理员关联信息、错误日志，以及必要的音频设备状态信息。

2. 使用目的
上述信息主要用于账号登录、验证码发送、会员权限验证、设备绑定、异常提示、售后排查和保障软件正常运行。

3. 音频数据说明
本软件在本机处理麦克风和虚拟声卡音频。除非您主动提供日志或说明，直播中的音频内容不会作为确认协议的一部分上传。

4. 第三方服务
短信、支付、直播平台、系统驱动或第三方工具可能按各自规则处理信息。请同时遵守相关服务的规则。

5. 信息安全
请妥善保管账号、密码和验证码，不要向他人泄露。发现账号或设备异常时，请及时联系管理员。

6. 联系与处理
如您对账号、会员、隐私或数据处理有疑问，可以通过软件内管理员联系方式咨询。
""";

    // Uyghur mode： keep the Chinese legal basis intact, but give the reader
    // a readable Uyghur explanation instead of mixed Chinese text.
    private const string TermsTextUg = """
《ئىشلەتكۈچى كېلىشىمى》

BrariNia نى ئىشلىتىشتىن بۇرۇن بۇ كېلىشىمنى ئوقۇڭ. «ئوقۇدۇم، قوشۇلىمەن» نى باسسىڭىز، تۆۋەندىكى مەزمۇنلارنى چۈشەنگەن ۋە قوبۇل قىلغان بولىسىز.

1. مۇلازىمەت مەزمۇنى
بۇ يۇمشاق دېتال جىبو ئاۋازىغا ياردەم بېرىش، ھېساباتقا كىرىش، ئەزا ھالىتىنى كۆرسىتىش ۋە مۇناسىۋەتلىك ئىقتىدارلارنى باشقۇرۇش ئۈچۈن ئىشلىتىلىدۇ.

2. ھېسابات قائىدىسى
راست ۋە كۈچكە ئىگە ئۇچۇر بىلەن كىرىڭ ياكى ئىلتىماس قىلىڭ. ھېساباتنى باشقىلارغا بېرىش، سېتىش ياكى قائىدىگە خىلاپ ئىشلىتىشكە بولمايدۇ.

3. ئۈسكۈنە مۇھىتى
يۇمشاق دېتال ھەقىقىي مىكروفون، مەۋھۇم ئاۋاز كارتىسى ۋە جىبو قورالى بىلەن بىللە ئىشلىتىلىدۇ. ئۈسكۈنە ياكى قوزغاتقۇچ مەسىلىسى بولسا ئاۋۋال تەكشۈرۈڭ.

4. ئەزا ۋاقتى
ئەزا تۈرى، قالغان ۋاقىت ۋە يېڭىلاش ھالىتى يۇمشاق دېتال ۋە ئارقا سۇپىدىكى خاتىرە بويىچە بېكىتىلىدۇ.

5. چەكلەنگەن ئىشلار
يۇمشاق دېتالنى يېشىش، ھوقۇق تەكشۈرۈشىدىن ئايلىنىپ ئۆتۈش، ئاۋاز يولىنى قالايمىقانلاشتۇرۇش ياكى باشقىلارنىڭ ھوقۇقىغا زىيان يەتكۈزۈش چەكلىنىدۇ.

6. خەتەر ئەسكەرتىشى
جانلىق ئاۋاز ئۈنۈمى مىكروفون، ئاۋاز كارتىسى، سىستېما ئاۋازى، تارقىتىش قورالى ۋە تور مۇھىتىغا باغلىق. ئىشلىتىشتىن بۇرۇن سىناپ بېقىڭ.
""";

    private const string PrivacyTextUg = """
《مەخپىيەتلىك سىياسىتى》

بىز مەخپىيەتلىكىڭىزگە ئەھمىيەت بېرىمىز. بۇ سىياسەت كىرىش، ئەزا تەكشۈرۈش ۋە جىبو ياردىمى جەريانىدا بىر تەرەپ قىلىنىدىغان ئۇچۇرلارنى چۈشەندۈرىدۇ.

1. ئۇچۇرلار
تېلېفون نومۇرى، ئۈسكۈنە كىملىكى، كىرىش ھالىتى، ئەزا ۋاقتى، باشقۇرغۇچى ئۇچۇرى، خاتالىق خاتىرىسى ۋە زۆرۈر ئاۋاز ئۈسكۈنىسى ھالىتى بىر تەرەپ قىلىنىشى مۇمكىن.

2. ئىشلىتىش مەقسىتى
بۇ ئۇچۇرلار كىرىش، تەكشۈرۈش كودى ئەۋەتىش، ئەزا ھوقۇقىنى تەكشۈرۈش، ئۈسكۈنە باغلاش، خاتالىقنى تېپىش ۋە نورمال ئىشلىتىشنى كاپالەتلەندۈرۈش ئۈچۈن ئىشلىتىلىدۇ.

3. ئاۋاز سانلىق مەلۇماتى
مىكروفون ۋە مەۋھۇم ئاۋاز كارتىسىدىكى ئاۋاز ئاساسەن كومپيۇتېرىڭىزدا بىر تەرەپ قىلىنىدۇ. سىز ئۆزىڭىز يوللىمىسىڭىز، جانلىق ئاۋاز مەزمۇنى بۇ كېلىشىمنى جەزملەشتۈرۈش ئۈچۈن يوللانمايدۇ.
""";

    /// <summary>
    /// Read once in the constructor, so changing the language while the dialog is open does not
    /// relocalize it. ShowPrivacy picks between the Ug and Zh constants from this flag.
    /// </summary>
    private readonly bool _isUyghur;

    private AgreementDialog(bool showPrivacyFirst)
    {
        InitializeComponent();
        // This is a case-insensitive exact match, so "UG-cn" counts as Uyghur and every other
        // value falls back to Chinese. It must be set before ApplyLanguage and ShowPrivacy,
        // because both read it.
        _isUyghur = string.Equals(App.SettingsService.Settings.Language, "ug-CN", System.StringComparison.OrdinalIgnoreCase);
        ApplyLanguage();

        MouseLeftButtonDown += (_, _) =>
        {
            // DragMove throws InvalidOperationException if the left button is already up when it
            // runs, and the empty catch keeps that click from crashing the dialog.
            try { DragMove(); } catch { }
        };
        KeyDown += (_, e) =>
        {
            // Escape closes without setting DialogResult, which ShowAgreement reports as not
            // accepted.
            if (e.Key == System.Windows.Input.Key.Escape)
                Close();
        };

        // The first tab loads after localization, so the body language matches the chrome; passing
        // false opens the terms tab.
        ShowPrivacy(showPrivacyFirst);
    }

    public static bool ShowAgreement(bool showPrivacyFirst = false)
    {
        var dialog = new AgreementDialog(showPrivacyFirst);
        // With no Application or no main window, the dialog gets no owner and is centered on the
        // screen instead.
        var owner = Application.Current?.MainWindow;
        if (owner is not null)
        {
            dialog.Owner = owner;
        }
        else
        {
            dialog.WindowStartupLocation = WindowStartupLocation.CenterScreen;
        }

        // ShowDialog returns bool?, and comparing with true maps both false and null to false.
        return dialog.ShowDialog() == true;
    }

    private void ApplyLanguage()
    {
        // RightToLeft mirrors the whole window layout for Uyghur, and LanguageSwitchService
        // supplies the font for each language.
        FlowDirection = _isUyghur ? System.Windows.FlowDirection.RightToLeft : System.Windows.FlowDirection.LeftToRight;
        FontFamily = _isUyghur ? BrariNia.Services.LanguageSwitchService.UyghurFont : BrariNia.Services.LanguageSwitchService.ChineseFont;
        HeaderTitleText.Text = _isUyghur ? "كېلىشىمنى ئوقۇپ جەزملەش" : "阅读并确认协议";
        HeaderSubtitleText.Text = _isUyghur
            ? "تىزىملىتىش ياكى ئەزا ئىلتىماس قىلىشتىن بۇرۇن، تۆۋەندىكى مەزمۇنلارنى ئوقۇڭ."
            : "注册或申请会员前，请先阅读以下内容。";
        TermsTabButton.Content = _isUyghur ? "ئىشلەتكۈچى كېلىشىمى" : "用户协议";
        PrivacyTabButton.Content = _isUyghur ? "مەخپىيەتلىك سىياسىتى" : "隐私政策";
        ReadCheckBox.Content = _isUyghur ? "مەن «ئىشلەتكۈچى كېلىشىمى» ۋە «مەخپىيەتلىك سىياسىتى»نى ئوقۇپ قوشۇلدۇم" : "我已阅读并同意《用户协议》和《隐私政策》";
        CancelButton.Content = _isUyghur ? "ھازىرچە قوشۇلمايمەن" : "暂不确认";
        AcceptButton.Content = _isUyghur ? "ئوقۇدۇم، قوشۇلىمەن" : "我已阅读，同意";
        CloseButton.ToolTip = _isUyghur ? "تاقاش" : "关闭";
        AgreementContentText.TextAlignment = System.Windows.TextAlignment.Left;
    }

    private void TermsTabButton_Click(object sender, RoutedEventArgs e) => ShowPrivacy(false);

    private void PrivacyTabButton_Click(object sender, RoutedEventArgs e) => ShowPrivacy(true);

    private void ReadCheckBox_Changed(object sender, RoutedEventArgs e)
    {
        // IsChecked is bool?, so an indeterminate (null) state also leaves Accept disabled.
        AcceptButton.IsEnabled = ReadCheckBox.IsChecked == true;
    }

    private void AcceptButton_Click(object sender, RoutedEventArgs e) => Accept();

    private void CancelButton_Click(object sender, RoutedEventArgs e) => Close();

    private void Accept()
    {
        // This is the only place DialogResult becomes true, which is what makes ShowAgreement
        // return true.
        DialogResult = true;
        Close();
    }

    private void ShowPrivacy(bool showPrivacy)
    {
        // Language picks the Ug or Zh pair and showPrivacy picks policy over terms. For example,
        // Uyghur with showPrivacy false shows TermsTextUg.
        AgreementContentText.Text = _isUyghur
            ? (showPrivacy ? PrivacyTextUg : TermsTextUg)
            : (showPrivacy ? PrivacyTextZh : TermsTextZh);

        // Only one tab button carries the "Active" tag at a time, and the other is cleared to
        // null.
        TermsTabButton.Tag = showPrivacy ? null : "Active";
        PrivacyTabButton.Tag = showPrivacy ? "Active" : null;
        // The previous tab may have been scrolled down, so the scroll position is reset to open
        // the new text at its start.
        ContentScrollViewer.ScrollToTop();
    }
}
