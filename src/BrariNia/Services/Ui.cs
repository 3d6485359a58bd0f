/*
 * Each property picks the Chinese or Uyghur text at the moment it is read, so callers must read it
 * again after the interface language changes.
 */
namespace BrariNia.Services;

/// <summary>设置页后端地址一栏的文字与默认主机（随界面语言）。</summary>
public static class Ui
{
    /// <summary>
    /// Re-exports the settings default so the settings page can take it from here.
    /// </summary>
    public const string DefaultBackendHost = SettingsService.DefaultBackendHost;

    public static string BackendHelp => L(
        "填写后端服务器的域名或 IP 和端口：443 端口使用 https，80 端口使用 http，其他端口以 http://主机:端口 访问。",
        "ئارقا سۇپا مۇلازىمېتىرىنىڭ دومېن نامى ياكى IP ئادرېسى ۋە پورتىنى كىرگۈزۈڭ: 443 پورت https، 80 پورت http، باشقا پورتلار http://ئادرېس:پورت شەكلىدە زىيارەت قىلىنىدۇ.");

    public static string BackendPreviewPrefix => L("预览：", "ئالدىن كۆرۈش: ");

    public static string RestoreDefault => L("恢复默认", "كۆڭۈلدىكىگە قايتۇرۇش");

    private static string L(string zh, string ug) => UiLocalizationService.IsUyghurMode ? ug : zh;
}
