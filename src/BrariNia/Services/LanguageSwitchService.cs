/*
 * Switches the WPF interface between Chinese and Uyghur. LanguageSwitchService.ApplyLanguage
 * stores the chosen code, applies the culture and sets every open window's font. It then notifies
 * the app view model and has UiLocalizationService restyle the main window and walk its visual and
 * logical trees. The walk replaces unbound text in TextBlocks, Runs, headers, content and tooltips
 * with entries from a fixed Chinese-to-Uyghur table, and records each replaced source in a weak
 * per-element table. Switching back restores a value only while it still shows that translation.
 * Uyghur-script paragraphs are also forced right-to-left, with their earlier local direction and
 * alignment saved so they can be put back.
 */
using System.Runtime.CompilerServices;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Data;
using System.Windows.Documents;
using System.Windows.Media;

namespace BrariNia.Services;

/// <summary>
/// Reversible, binding-safe visual localization. It emits environment strings
/// only; no user's acknowledged text is mapped to another human language.
/// </summary>
public static class UiLocalizationService
{
    /// <summary>
    /// These are the same FontFamily instances that LanguageSwitchService exposes, read once when
    /// this class is first used.
    /// </summary>
    private static readonly FontFamily ugFont = LanguageSwitchService.UyghurFont;
    private static readonly FontFamily zhFont = LanguageSwitchService.ChineseFont;

    /// <summary>
    /// Reads the stored setting on every call instead of caching it, so Apply and ApplyWindowChrome
    /// follow whatever was last saved. A missing SettingsService gives null, which IsUyghur treats
    /// as Chinese.
    /// </summary>
    public static bool IsUyghurMode =>
        LanguageSwitchService.IsUyghur(App.SettingsService?.Settings.Language);

    /// <summary>Apply weight-normalized typography to a fixed popup/window.</summary>
    public static void ApplyWindowChrome(Window window)
    {
        var ug = IsUyghurMode;
        // These are plain local assignments, so they take precedence over any style setter for
        // these window properties.
        window.FontFamily = ug ? ugFont : zhFont;
        window.FlowDirection = ug ? FlowDirection.RightToLeft : FlowDirection.LeftToRight;
        // Language is inherited by the window's elements and sets the culture that their bindings
        // use for formatting when no ConverterCulture is given.
        window.Language = System.Windows.Markup.XmlLanguage.GetLanguage(ug ? "ug-CN" : "zh-CN");
        TextOptions.SetTextFormattingMode(window, ug
            ? TextFormattingMode.Ideal : TextFormattingMode.Display);
        TextOptions.SetTextHintingMode(window, ug
            ? TextHintingMode.Animated : TextHintingMode.Fixed);
        TextOptions.SetTextRenderingMode(window, ug
            ? TextRenderingMode.Auto : TextRenderingMode.ClearType);
    }

    /// <summary>
    /// Memory of what was replaced on one element. Text, Header, Content and ToolTip hold the
    /// source string from before translation. FlowDirection and TextAlignment hold ReadLocalValue
    /// results (UnsetValue, a binding expression or a value), and HasTextDirection marks that those
    /// two were captured. One instance can fill several fields, for example a Button's content and
    /// its tooltip.
    /// </summary>
    private sealed class LocalizedElementState
    {
        public string? Text { get; set; }
        public string? Header { get; set; }
        public string? Content { get; set; }
        public string? ToolTip { get; set; }
        public object? FlowDirection { get; set; }
        public object? TextAlignment { get; set; }
        public bool HasTextDirection { get; set; }
    }

    /// <summary>
    /// ConditionalWeakTable does not keep its keys alive, so discarded elements drop their state
    /// with them. An element with no entry was never translated and is left alone when switching
    /// back.
    /// </summary>
    private static readonly ConditionalWeakTable<DependencyObject, LocalizedElementState> originals = new();

    /// <summary>
    /// Weight-normalized environment text only; no substitution of the
    /// acknowledged source language.
    /// </summary>
    private static readonly IReadOnlyDictionary<string, string> uyghurTexts =
        new Dictionary<string, string>
        {
            ["设置"] = "تەڭشەك",
            ["开始"] = "باشلاش",
            ["停止"] = "توختات",
            ["启动服务"] = "مۇلازىمەتنى قوزغات",
            ["停止服务"] = "مۇلازىمەتنى توختات",
            ["管理模式"] = "باشقۇرۇش ھالىتى",
            ["基本设置"] = "ئاساسىي تەڭشەك",
            ["界面"] = "كۆرۈنۈش",
            ["界面语言"] = "كۆرۈنۈش تىلى",
            ["配置"] = "سەپلىمە",
            ["编辑配置"] = "سەپلىمە تەھرىرلەش",
            ["显示背景图五秒"] = "تەگلىك سۈرەتنى 5 سېكۇنت كۆرسەت",
            ["客户端编辑"] = "خېرىدار تەھرىرلەش",
            ["删除"] = "ئۆچۈر",
            ["清空"] = "تازىلا",
            ["关于"] = "ھەققىدە",
            ["更新"] = "يېڭىلا",
            ["检查更新"] = "يېڭىلانمىنى تەكشۈر",
            ["诊断"] = "دىئاگنوز",
            ["帮助"] = "ياردەم",
            ["说明"] = "چۈشەندۈرۈش",
            ["状态"] = "ھالەت",
            ["服务"] = "مۇلازىمەت",
            ["服务地址"] = "مۇلازىمەت ئادرېسى",
            ["监听端口"] = "ئاڭلايدىغان پورت",
            ["运行状态"] = "ئىجرا ھالىتى",
            ["运行下载"] = "قوزغات ۋە چۈشۈر",
            ["运行日志"] = "يۈرۈش خاتىرىسى",
            ["运行环境"] = "ئىجرا مۇھىتى",
            ["查看"] = "كۆر",
            ["复制"] = "كۆچۈر",
            ["复制 ID"] = "ID نى كۆچۈر",
            ["分享 ID"] = "ID نى ئۈلەش",
            ["复制链接"] = "ئۇلانما كۆچۈر",
            ["打赏二维码"] = "ۋاراق ۋاقىت رېشاتا كودى",
            ["扫描 QR 码"] = "QR كودنى سىكاناپ ئوقۇ",
            ["在浏览器打开"] = "توركۆرگۈدە ئۇلانما",
            ["域名/英文地址"] = "دائىرە نام/ئىنگلىزچە ئادرېس",
            ["域名 / 英文地址"] = "دائىرە نام / ئىنگلىزچە ئادرېس",
            ["选择模式"] = "مودېل تاللاش",
            ["主题配色"] = "ئۇسلۇپ رەڭدان",
            ["主题色"] = "ئۇسلۇپ رەڭگى",
            ["声卡密钥存储"] = "دېڭىز كارتا ئاچقۇچ ساقلاش",
            ["客户端表单源"] = "خېرىدار جەدۋەل مەنبەسى",
            ["客户端控制代码"] = "خېرىدار كونترول كودى",
            ["客户端表单定义"] = "خېرىدار جەدۋەل ئېنىقلىمىسى",
            ["访问控制"] = "زىيارەت كونترول قىلىش",
            ["系统托盘"] = "سىستېما تاختا بريوكتى",
            ["识图报告"] = "رەسىم تونۇدۇرۇش دوكلاتى",
            ["会话导出"] = "سۆھبەت چىقىرىش",
            ["镰装"] = "چەشنە",
            ["导出"] = "چىقىر",
            ["管理"] = "باشقۇر",
            ["发现"] = "بايقا",
            ["拒绝"] = "رەت ئەت",
            ["更新包"] = "ئۆدكۈنلۈك بۆلەك",
            ["音频"] = "ئاۋاز",
            ["放大"] = "چوڭايت",
            ["缩小"] = "كىچىكلەت",
            ["最大化"] = "چوڭايت",
            ["关闭"] = "تاقا",
            ["清空记录"] = "خاتىرىنى تازىلا",
            ["清空日志"] = "خاتىرىنى تازىلا",
            ["刷新"] = "ياڭىلا",
            ["退出"] = "چېكىن",
            ["主题"] = "ئۇسلۇپ",
            ["版本"] = "نەشر",
            ["保存"] = "ساقلا",
            ["取消"] = "ئەمەلدىن قالدۇر",
            ["完成"] = "تامام",
            ["下载"] = "چۈشۈر",
            ["重启"] = "قايتا قوزغات",
            ["重新检查"] = "قايتا تەكشۈر",
            ["没有可保存的配置。"] = "ساقلايدىغان سەپلىمە يوق.",
            ["保存配置"] = "سەپلىمە ساقلا",
            ["伴声、参赛、ISU 等"] = "دېڭىز جۈر، دېڭىز قاتناش، ISU قاتارلىق",
            ["附新文件"] = "يېڭى ھۆججەت قوش",
            ["界面与本地数据"] = "كۆرۈنۈش ۋە يەرلىك سانلىق مەلۇمات",
            ["运行环境与依赖"] = "ئىجرا مۇھىتى ۋە تايانچىلار",
            ["自动刷新：关"] = "ئۆزلۈكىدىن يېڭىلا: تاقاق",
            ["自动刷新：开"] = "ئۆزلۈكىدىن يېڭىلا: ئېچىق",
            ["复制日志"] = "خاتىرىنى كۆچۈر",
            ["$1 / $2 个网络地址"] = "$1 / $2 تور ئادرېس",
            ["当前已选：无"] = "ھازىر تاللانغىنى: يوق",
            ["声卡选择"] = "دېڭىز كارتا تاللاش",
            ["情景视频/图反采集🔥"] = "سەھنە سىنە/رەسىم قايتا توپلاش 🔥",
            ["操作设置"] = "مەشغۇلات تەڭشەك",
            ["摄像头🔥"] = "كامېرا 🔥",
            ["ONVIF代理"] = "ONVIF پروكسى",
            ["激进全局AEC"] = "ئېغىر گلوبال AEC",
            ["侧路累积AEC"] = "يان يول يىغىنچاق AEC",
            ["注销当前账号"] = "نۆۋەتتىكى ھېسابتىن چىقىش",
            ["确认删除此项吗？"] = "بۇ تۈرنى ئۆچۈرۈشنى جەزملەمسىز؟",
            ["内容较多时自动分块发送"] = "مەزمۇن كۆپ بولسا ئۆزلۈكىدىن پارچە ئەۋەتىلىدۇ",
            ["开发与诊断"] = "ئاچقۇچىلىق ۋە دىئاگنوز",
            ["动作模式：自动监听（后台全自动新增动作）"] =
                "مەشغۇلات مودېلى: ھەرىكەتنى ئاڭلايدۇ (ئارقا پلاندا ھەرىكەتنى ئۆزلۈكىدىن قوشىدۇ)",
            ["动作模式：右 Ctrl 锁定按住（按一次开始监听，再按一次停止）"] =
                "مەشغۇلات مودېلى: ئوڭ Ctrl بىلەن قۇلۇپلاپ بېسىپ تۇرۇش (بىر قېتىم بېسىپ باشلايدۇ، يەنە بىر قېتىم توختىتىدۇ)",
            ["更新进度、错误信息"] = "يېڭىلانمىنىڭ ھالەت ۋە خاتالىق ئۇچۇرلىرى",
            ["离线已切换至 Whisper 引擎 (CPU 极速兼容)"] =
                "ئۇلانمىسىز ھالىتى گې قايتۇرىلغان، نۆۋەتتىكى خىزمەت گۈنجى بوشلاپ خاتىرىلەنگەن",
            ["离线解码目录"] = "ئۇلانمىسىز دېكودلاش بوغچىسى",
            ["离线语音模型目录"] = "ئۇلانمىسىز ئاۋاز مودېل بوغچىسى",
            ["服务端离线语音引擎地址"] = "مۇلازىمەت ئۇلانمىسىز ئاۋاز ماتورى ئادرېسى",
            ["STT 服务"] = "STT مۇلازىمەت",
            ["本地发行包"] = "يەرلىك تارقىتىش بوغچىسى",
            ["正在解码配置…"] = "سەپلىمە دېكودلاۋاتىدۇ…",
            ["正在导入目录配置，请稍后…"] = "بوغچا سەپلىمىسى ئىمپورتلاۋاتىدۇ، سەل كۈتۈڭ…",
            ["已生成客户端控制码。请复制并发送给客户端，例如：演示 | CODE=979756684"] =
                "خېرىدار Code ھاسىل بولدى. نۇسخىلاپ خېرىدارغا ئەۋەتىڭ، مەسىلەن: دېمو | CODE=979756684",
            ["服务端尚未启动。点击“启动服务”后会自动开启访问控制；完成下方设置后，再让客户端使用 kch 连接。"] =
                "مۇلازىمەت تېخى قوزغالمىدى. «مۇلازىمەت قوزغات» نى بېسىڭ، ئاندىن زىيارەت كونترول قىلىش ئاپتوماتىك ئېچىلىدۇ؛ تۆۋەندىكى تەڭشەكنى تاماملىغاندىن كېيىن خېرىدار kch ئارقىلىق ئۇلانسۇن.",
            ["支持当前声卡选择、麦克风、降噪、AGC、系统音频压制与 AEC 回声消除 / AEC3 / 双边缘 AEC / 激进全局 AEC / 侧路累积 AEC（Android 本地调用系统引擎；在线与离线模式均在客户端前处理）"] =
                "نۆۋەتتىكى دېڭىز كارتا تاللاش، مىكروفون، شاۋقۇن ئازايتىش، AGC، سىستېما ئاۋازى باستۇرۇش ۋە AEC ئەكس سادا ئۆچۈرۈشنى قوللايدۇ / AEC3 / قوش چەت AEC / ئېغىر گلوبال AEC / يان يول يىغىنچاق AEC (Android يەرلىك سىستېما ماتورىنى چاقىرىدۇ؛ توردا ۋە ئۇلانمىسىز ھالەتلەرنىڭ ھەممىسى ئالدى بىر تەرەپ قىلىدۇ)",
            ["懒得切窗口时直接在悬浮层里发话，会自动投递给 AI。"] =
                "(كۆزنەك ئالماشتۇرغاڭ كەلمىسە، قېلىپ قاتلاممىدا تىلوچە سۆزلەڭ، AI گە ئاپتوماتىك تاپشۇرۇلىدۇ)",
            ["鼠标指向按钮时会显示提示；若看不到，说明本机通常是长按。"] =
                "(مائۇس توپچىنى كۆرسەتكەندە چۈشەندۈرۈش كۆرۈنىدۇ؛ كۆرۈنمىسە ئادەتتە مودا باسماق (长按) ئىكەنلىكىنى بىلدۈرىدۇ)",
            ["这里只用于小窗口状态条；主页面与视频窗口不受影响。"] =
                "(بۇ يەردە پەقەت كىچىك كۆزنەك ھالەت بالداقى ئۈچۈن؛ باش بەت ۋە سىن كۆزنىكى تەسىرلەنمەيدۇ)",
        };

    /// <summary>
    /// Entry point for a loaded element tree. It reads the mode once so the whole walk uses one
    /// consistent value. SetCurrentValue sets the root font without replacing its value source, a
    /// data-bound font is left to its binding, and descendants inherit the font unless they set
    /// their own.
    /// </summary>
    public static void Apply(FrameworkElement root)
    {
        var ug = IsUyghurMode;
        if (!BindingOperations.IsDataBound(root, TextElement.FontFamilyProperty))
            root.SetCurrentValue(TextElement.FontFamilyProperty, ug ? ugFont : zhFont);
        // A fresh visited set is created on each call, so repeated Apply calls reach every node
        // again.
        WalkApply(root, new HashSet<DependencyObject>(), ug);
    }

    /// <summary>
    /// Depth-first walk: the node itself, then its visual children, then its logical children. The
    /// visited set is shared across the whole recursion, so a node reachable through both trees is
    /// processed only once.
    /// </summary>
    private static void WalkApply(
        DependencyObject current, HashSet<DependencyObject> visited, bool ug)
    {
        if (!visited.Add(current))
            return; // logical children may become visual children of this tree
        ApplyNode(current, ug);
        // Visual descendants (StackPanel/Border/Grid chains) are where TextBlock
        // actually lives in loosely-structured panels; logical-only walking
        // missed them, leaving visible Chinese in inactive Uyghur views.
        var visualCount = 0;
        try { visualCount = VisualTreeHelper.GetChildrenCount(current); }
        catch { /* not all nodes support visual traversal */ }
        for (var i = 0; i < visualCount; i++)
            WalkApply(VisualTreeHelper.GetChild(current, i), visited, ug);
        // Logical children can include non-DependencyObject items such as plain strings; only
        // DependencyObjects are walked.
        if (current is FrameworkElement fe)
            foreach (var logical in LogicalTreeHelper.GetChildren(fe))
                if (logical is DependencyObject child)
                    WalkApply(child, visited, ug);
    }

    /// <summary>
    /// The type checks are separate ifs, not else-ifs, because one element can match several of
    /// them. A HeaderedContentControl is also a ContentControl and a FrameworkElement, so its
    /// header, content and tooltip can each be translated in one pass. In every branch a bound
    /// property is skipped, and in Chinese mode elements with no recorded state are not touched.
    /// </summary>
    private static void ApplyNode(DependencyObject node, bool ug)
    {
        if (node is TextBlock text)
        {
            if (ug)
            {
                // Translation requires no binding expression on Text and an exact key match. Extra
                // spaces or different punctuation miss the entry, which is why near-duplicate keys
                // such as the two slash spellings both appear in the table.
                if (BindingOperations.GetBindingExpressionBase(
                        text, TextBlock.TextProperty) is null
                    && uyghurTexts.TryGetValue(text.Text, out var translated))
                {
                    // GetValue creates the state on the first translation. No translation is
                    // itself a key, so a second Uyghur pass fails the lookup above and keeps the
                    // first recorded source.
                    var original = originals.GetValue(text, _ => new LocalizedElementState());
                    original.Text = text.Text;
                    if (!string.Equals(text.Text, translated, StringComparison.Ordinal))
                        text.SetCurrentValue(TextBlock.TextProperty, translated);
                }
            }
            else if (originals.TryGetValue(text, out var original)
                     && original.Text is not null && ShowsTranslationOf(text.Text, original.Text))
            {
                // Restores only while the current text still equals the translation of the
                // recorded source. If code set the text to something else after translating, that
                // newer value is kept.
                text.SetCurrentValue(TextBlock.TextProperty, original.Text);
            }

            // Runs inside the TextBlock's inlines follow the same rules, each under its own key in
            // the weak table; the loop iterates over a snapshot array of the inline collection.
            foreach (var run in text.Inlines.OfType<Run>().ToArray())
            {
                if (ug)
                {
                    if (BindingOperations.GetBindingExpressionBase(
                            run, Run.TextProperty) is null
                        && uyghurTexts.TryGetValue(run.Text, out var translated))
                    {
                        var original = originals.GetValue(run, _ => new LocalizedElementState());
                        original.Text = run.Text;
                        if (!string.Equals(run.Text, translated, StringComparison.Ordinal))
                            run.SetCurrentValue(Run.TextProperty, translated);
                    }
                }
                else if (originals.TryGetValue(run, out var original) && original.Text != null && ShowsTranslationOf(run.Text, original.Text))
                {
                    run.SetCurrentValue(Run.TextProperty, original.Text);
                }
            }

            // A paragraph holding Arabic-script text is directionally ambiguous
            // under a LeftToRight container. Anchoring the whole paragraph as
            // RightToLeft, aligned to its start, keeps its own wrap intact while
            // stopping it from leaking into the rest of the panel.
            if (ug && IsUyghurScript(text.Text))
            {
                // Shares the state object with the text translation above. The script test reads
                // the text after translation, so both freshly translated text and text that was
                // already Uyghur qualify.
                var paragraph = originals.GetValue(text, _ => new LocalizedElementState());
                // The earlier local values are captured only on the first Uyghur pass, so
                // restoring returns to the state from before any forced direction.
                if (!paragraph.HasTextDirection)
                {
                    paragraph.FlowDirection = text.ReadLocalValue(
                        FrameworkElement.FlowDirectionProperty);
                    paragraph.TextAlignment = text.ReadLocalValue(
                        TextBlock.TextAlignmentProperty);
                    paragraph.HasTextDirection = true;
                }
                if (text.FlowDirection != FlowDirection.RightToLeft)
                    text.SetCurrentValue(
                        FrameworkElement.FlowDirectionProperty,
                        FlowDirection.RightToLeft);
                if (text.TextAlignment != TextAlignment.Left)
                    text.SetCurrentValue(
                        TextBlock.TextAlignmentProperty,
                        TextAlignment.Left);
            }
            else if (!ug && originals.TryGetValue(text, out var paragraph)
                     && paragraph.HasTextDirection)
            {
                // In Chinese mode the recorded direction and alignment go back. HasTextDirection
                // stays set, so a later Uyghur pass keeps the first capture instead of recording
                // this restored state.
                RestoreOriginal(
                    text,
                    FrameworkElement.FlowDirectionProperty,
                    paragraph.FlowDirection);
                RestoreOriginal(
                    text,
                    TextBlock.TextAlignmentProperty,
                    paragraph.TextAlignment);
            }
        }
        // A header is translated only when it is a plain string; element or object headers are
        // left alone. Equals compares the object header with the string translation by value.
        if (node is HeaderedContentControl hcc)
        {
            if (ug && BindingOperations.GetBindingExpressionBase(
                    hcc, HeaderedContentControl.HeaderProperty) is null
                && hcc.Header is string h && uyghurTexts.TryGetValue(h, out var translated))
            {
                var original = originals.GetValue(hcc, _ => new LocalizedElementState());
                original.Header = h;
                if (!Equals(hcc.Header, translated))
                    hcc.SetCurrentValue(HeaderedContentControl.HeaderProperty, translated);
            }
            else if (!ug && originals.TryGetValue(hcc, out var original)
                     && original.Header is not null && ShowsTranslationOf(hcc.Header, original.Header))
                hcc.SetCurrentValue(HeaderedContentControl.HeaderProperty, original.Header);
        }
        // Covers any ContentControl whose Content is a plain string, such as a Button or the
        // content of a HeaderedContentControl. A TextBlock used as content is handled instead when
        // the walk reaches it.
        if (node is ContentControl cc)
        {
            if (ug && BindingOperations.GetBindingExpressionBase(
                    cc, ContentControl.ContentProperty) is null
                && cc.Content is string c && uyghurTexts.TryGetValue(c, out var translated))
            {
                var original = originals.GetValue(cc, _ => new LocalizedElementState());
                original.Content = c;
                if (!Equals(cc.Content, translated))
                    cc.SetCurrentValue(ContentControl.ContentProperty, translated);
            }
            else if (!ug && originals.TryGetValue(cc, out var original)
                     && original.Content is not null && ShowsTranslationOf(cc.Content, original.Content))
                cc.SetCurrentValue(ContentControl.ContentProperty, original.Content);
        }
        // A tooltip is translated only when it is a string; a ToolTip object or other tooltip
        // content is not.
        if (node is FrameworkElement fe)
        {
            if (ug && BindingOperations.GetBindingExpressionBase(
                    fe, FrameworkElement.ToolTipProperty) is null
                && fe.ToolTip is string tip && uyghurTexts.TryGetValue(tip, out var translated))
            {
                var original = originals.GetValue(fe, _ => new LocalizedElementState());
                original.ToolTip = tip;
                if (!Equals(fe.ToolTip, translated))
                    fe.SetCurrentValue(FrameworkElement.ToolTipProperty, translated);
            }
            else if (!ug && originals.TryGetValue(fe, out var original)
                     && original.ToolTip is not null && ShowsTranslationOf(fe.ToolTip, original.ToolTip))
                fe.SetCurrentValue(FrameworkElement.ToolTipProperty, original.ToolTip);
        }
    }

    /// <summary>
    /// True while a property still shows the translation applied to its recorded
    /// source text; text that code set afterwards is kept when switching back.
    /// </summary>
    private static bool ShowsTranslationOf(object? current, string source) =>
        uyghurTexts.TryGetValue(source, out var translated) && Equals(current, translated);

    /// <summary>
    /// Restores a formatting property to its recorded local state: UnsetValue
    /// means there was no local value (so clear it, leaving inheritance/style
    /// intact), a binding expression is refreshed via UpdateTarget, and any
    /// other local value goes back through SetCurrentValue.
    /// </summary>
    private static void RestoreOriginal(
        DependencyObject node, DependencyProperty property, object? original)
    {
        if (original == DependencyProperty.UnsetValue)
        {
            node.ClearValue(property);
            return;
        }
        if (original is BindingExpressionBase binding)
        {
            // SetCurrentValue left the binding attached, so UpdateTarget just re-reads its source.
            binding.UpdateTarget();
            return;
        }
        // A null leaves the property as it is.
        if (original is not null) node.SetCurrentValue(property, original);
    }

    /// <summary>
    /// True when the text contains any Arabic-script character, which makes the
    /// enclosing paragraph directionally ambiguous.
    /// </summary>
    private static bool IsUyghurScript(string? value)
    {
        // Returns at the first character in any of the three ranges. Text made only of Chinese
        // characters, Latin letters and ASCII digits 0-9 returns false, while a single
        // Arabic-script letter anywhere, even after "ID ", returns true.
        if (string.IsNullOrEmpty(value)) return false;
        foreach (var c in value)
            if ((c >= 0x0600 && c <= 0x06FF)   // Arabic block incl. numerals ۰-۹ (U+06F0-06F9)
                || (c >= 0x0750 && c <= 0x077F) // Arabic Supplement
                || (c >= 0x08A0 && c <= 0x08FF)) // Arabic Extended-A
                return true;
        return false;
    }
}

/// <summary>界面语言（zh-CN / ug-CN）与对应字体的切换。</summary>
public static class LanguageSwitchService
{
    /// <summary>
    /// These two codes are what settings store and what XmlLanguage receives. Comparisons go
    /// through IsUyghur rather than direct equality.
    /// </summary>
    public const string ChineseLanguage = "zh-CN";
    public const string UyghurLanguage = "ug-CN";
    /// <summary>确认弹窗的取消按钮文字；AlertDialog 会在维吾尔语界面自行换成译文。</summary>
    public const string CancelButtonText = "取消";

    public static readonly FontFamily ChineseFont = new("Microsoft YaHei UI, Microsoft YaHei");
    public static readonly FontFamily ChineseHeadingFont = new("Microsoft YaHei, Microsoft YaHei UI");
    /// <summary>
    /// Each FontFamily string lists a primary family and a fallback. WPF takes glyphs the first
    /// lacks from the next, so Chinese characters mixed into Uyghur text still render.
    /// </summary>
    public static readonly FontFamily UyghurFont = new("Microsoft Uighur, Microsoft YaHei UI");
    public static readonly FontFamily UyghurBoldFont = new("Microsoft Uighur Bold, Microsoft Uighur");

    /// <summary>
    /// Trims and ignores case, so " UG-cn " counts as Uyghur. Null, empty and every other code
    /// count as Chinese throughout this document.
    /// </summary>
    public static bool IsUyghur(string? language) =>
        string.Equals(language?.Trim(), UyghurLanguage, StringComparison.OrdinalIgnoreCase);

    /// <summary>
    /// Two-state toggle. Only a Uyghur code returns "zh-CN"; null, "zh-CN" or an unrecognised code
    /// such as "en" all return "ug-CN".
    /// </summary>
    public static string ToggleLanguage(string? language) => IsUyghur(language) ? ChineseLanguage : UyghurLanguage;

    /// <summary>所有已打开窗口改用该语言的正文字体。</summary>
    public static void ApplyTypography(string language)
    {
        // The font is set as a local value on each window. Unlike ApplyWindowChrome, it changes no
        // flow direction or text rendering options.
        var font = IsUyghur(language) ? UyghurFont : ChineseFont;
        foreach (Window window in Application.Current.Windows)
            window.FontFamily = font;
    }

    public static void ApplyLanguage(SettingsService settings, string language)
    {
        // Must come before the UiLocalizationService calls below. Those read the mode from
        // App.SettingsService, not from language, so when that is the same instance as settings,
        // this assignment is what switches them.
        settings.Settings.Language = language;
        settings.SaveSettings();
        App.ApplyLanguageCulture(language);
        ApplyTypography(language);
        App.AppViewModel?.ApplyLanguage(language);
        // Only the main window gets direction, rendering options and text translation. Other open
        // windows get just the font from ApplyTypography.
        if (Application.Current.MainWindow is { } main)
        {
            UiLocalizationService.ApplyWindowChrome(main);
            UiLocalizationService.Apply(main);
        }
    }
}
