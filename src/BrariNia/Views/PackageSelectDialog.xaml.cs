/*
 * Modal price-plan dialog, opened through `ShowSelect` or `ShowInfo`, which share one private
 * constructor and differ only in the `_infoOnly` flag. Both give the dialog the main window as
 * owner, or centre it on screen when there is none. In select mode, a plan button stores a plan
 * key and sets `DialogResult` to true, so `ShowSelect` returns that key; any other way of closing
 * returns null. In info mode, the plan buttons do nothing and only Cancel, Escape or the window
 * close dismiss the dialog. `ApplyLanguage` sets all visible text in Uyghur (right-to-left) or
 * Chinese.
 */
using System.Windows;
using System.Windows.Input;
using BrariNia.Services;

namespace BrariNia.Views
{
    public partial class PackageSelectDialog : Window
    {
        private readonly bool _isUyghur;
        private readonly bool _infoOnly;
        private readonly int _smallDayLimit;
        private readonly int _dayLimit;

        public string? SelectedPlanType { get; private set; }

        private PackageSelectDialog(string vipPrice, string svipPrice, string smallDayPrice, string dayPrice, bool isUyghur, bool infoOnly, int smallDayLimit, int dayLimit)
        {
            InitializeComponent();
            _isUyghur = isUyghur;
            _infoOnly = infoOnly;
            // A zero or negative limit falls back to 3 (small plan) or 10 (standard plan), the
            // same values as the public defaults.
            _smallDayLimit = smallDayLimit > 0 ? smallDayLimit : 3;
            _dayLimit = dayLimit > 0 ? dayLimit : 10;
            VipPriceText.Text = FormatPrice(vipPrice);
            SvipPriceText.Text = FormatPrice(svipPrice);
            SmallDayPriceText.Text = FormatPrice(smallDayPrice);
            DayPriceText.Text = FormatPrice(dayPrice);
            ApplyLanguage();
            // `DragMove` throws if the button is released before it runs, so such errors are
            // ignored.
            MouseLeftButtonDown += (_, _) => { try { DragMove(); } catch { } };
            KeyDown += (_, e) =>
            {
                if (e.Key == Key.Escape) Close();
            };
        }

        private static string FormatPrice(string price)
        {
            // A price that parses as a decimal (in the current culture) gets a yen sign and at
            // most two decimals, so "19.90" gives "¥19.9" and "30" gives "¥30". Text that does not
            // parse is shown unchanged.
            return decimal.TryParse(price, out var value)
                ? $"¥{value:0.##}"
                : price;
        }

        public static string? ShowSelect(string vipPrice, string svipPrice, string smallDayPrice, string dayPrice, bool isUyghur, int smallDayLimit = 3, int dayLimit = 10)
        {
            var dialog = new PackageSelectDialog(vipPrice, svipPrice, smallDayPrice, dayPrice, isUyghur, false, smallDayLimit, dayLimit);
            var owner = System.Windows.Application.Current?.MainWindow;
            if (owner != null)
            {
                dialog.Owner = owner;
            }
            else
            {
                dialog.WindowStartupLocation = WindowStartupLocation.CenterScreen;
            }

            var result = dialog.ShowDialog();
            // `DialogResult` is true only when `Select` ran, so Cancel, Escape and the window
            // close all give null.
            return result == true ? dialog.SelectedPlanType : null;
        }

        public static void ShowInfo(string vipPrice, string svipPrice, string smallDayPrice, string dayPrice, bool isUyghur, int smallDayLimit = 3, int dayLimit = 10)
        {
            var dialog = new PackageSelectDialog(vipPrice, svipPrice, smallDayPrice, dayPrice, isUyghur, true, smallDayLimit, dayLimit);
            var owner = System.Windows.Application.Current?.MainWindow;
            if (owner != null)
            {
                dialog.Owner = owner;
            }
            else
            {
                dialog.WindowStartupLocation = WindowStartupLocation.CenterScreen;
            }

            dialog.ShowDialog();
        }

        private void ApplyLanguage()
        {
            FlowDirection = _isUyghur ? System.Windows.FlowDirection.RightToLeft : System.Windows.FlowDirection.LeftToRight;
            FontFamily = _isUyghur ? LanguageSwitchService.UyghurFont : LanguageSwitchService.ChineseFont;
            CloseButton.ToolTip = _isUyghur ? "تاقاش" : "关闭";

            foreach (var priceText in new[] { VipPriceText, SvipPriceText, SmallDayPriceText, DayPriceText })
            {
                // Prices stay left-to-right even in the right-to-left layout, so the currency sign
                // and digits keep their order.
                priceText.FlowDirection = System.Windows.FlowDirection.LeftToRight;
                priceText.TextAlignment = _isUyghur ? TextAlignment.Left : TextAlignment.Right;
            }

            if (_isUyghur)
            {
                TitleText.Text = _infoOnly ? "تاۋسەننى كۆرۈش" : "تاۋسەن تاللاش";
                SubtitleText.Text = _infoOnly
                    ? "تاۋسەن باھاسى ۋە مەزمۇنىنى كۆرۈپ بولۇپ، ئاندىن كىرىش بىتىگە قايتىسىز."
                    : "ھېسابات ئىلتىماسىنى داۋاملاشتۇرۇش ئۈچۈن ئالدى بىلەن تاۋسەن تاللاڭ.";
                VipTitleText.Text = "VIP دوۋيىن جىبو";
                VipDescText.Text = "30 كۈن جىبو ئاۋاز يولى";
                SvipTitleText.Text = "SVIP شىپىڭخاۋ جىبو";
                SvipDescText.Text = "30 كۈن شىپىڭخاۋ جىبو";
                SmallDayTitleText.Text = "ئاز مىقداردىكى ۋىدېئو پىلانى";
                SmallDayDescText.Text = $"{_smallDayLimit} ۋىدېئو";
                DayTitleText.Text = "ئۆلچەملىك ۋىدېئو پىلانى";
                DayDescText.Text = $"{_dayLimit} ۋىدېئو";
                HintText.Text = _infoOnly
                    ? "كۆرۈپ بولغاندىن كېيىن كىرىش بىتىگە قايتىسىز."
                    : "تاللىغاندىن كېيىن تىزىملىتىش بېتى ئېچىلىدۇ.";
                CancelButton.Content = _infoOnly ? "قايتىش" : "بىكار قىلىش";
                // The early return keeps the Chinese texts below from overwriting the Uyghur ones.
                return;
            }

            TitleText.Text = _infoOnly ? "了解套餐" : "选择开通套餐";
            SubtitleText.Text = _infoOnly
                ? "先看套餐价格和内容，再返回登录页面。"
                : "选择套餐后继续完成账号申请。";
            VipTitleText.Text = "VIP 抖音直播";
            VipDescText.Text = "30天音频处理";
            SvipTitleText.Text = "SVIP 视频号直播";
            SvipDescText.Text = "30天视频号直播";
            SmallDayTitleText.Text = "小量视频套餐";
            SmallDayDescText.Text = $"{_smallDayLimit}个视频";
            DayTitleText.Text = "标准视频套餐";
            DayDescText.Text = $"{_dayLimit}个视频";
            HintText.Text = _infoOnly ? "查看后可返回登录页。" : "选择后将打开注册页面。";
            CancelButton.Content = _infoOnly ? "返回" : "取消";
        }

        private void Select(string planType)
        {
            // In info mode, plan buttons are ignored, so `ShowInfo` never ends with a selection.
            if (_infoOnly) return;
            SelectedPlanType = planType;
            // Setting `DialogResult` before closing is what makes `ShowDialog` return true in
            // `ShowSelect`.
            DialogResult = true;
            Close();
        }

        /// <summary>
        /// These plan keys are the strings that `ShowSelect` returns to its caller.
        /// </summary>
        private void VipButton_Click(object sender, RoutedEventArgs e) => Select("monthly");

        private void SvipButton_Click(object sender, RoutedEventArgs e) => Select("svip");

        private void SmallDayButton_Click(object sender, RoutedEventArgs e) => Select("video_day_small");

        private void DayButton_Click(object sender, RoutedEventArgs e) => Select("video_day");

        private void CancelButton_Click(object sender, RoutedEventArgs e)
        {
            // Closing without setting `DialogResult` makes `ShowDialog` return false, so no plan
            // is returned.
            Close();
        }
    }
}
