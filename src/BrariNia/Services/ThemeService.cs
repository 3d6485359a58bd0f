using System.Windows;

namespace BrariNia.Services;

public static class ThemeService
{
    public static bool IsDark(string theme) => String.Equals(theme, String.Concat("da", "rk"), StringComparison.OrdinalIgnoreCase);

    public static void ApplyTheme(string theme)
    {
        var merged = Application.Current.Resources.MergedDictionaries;
        // 移除旧主题资源
        var old = merged.FirstOrDefault(m => m.Source?.OriginalString.Contains(String.Concat("Light", "Theme"), StringComparison.OrdinalIgnoreCase) == true
                                          || m.Source?.OriginalString.Contains(String.Concat("Dark", "Theme"), StringComparison.OrdinalIgnoreCase) == true);
        var newTheme = new ResourceDictionary
        {
            Source = new Uri(IsDark(theme)
                ? String.Concat("pack://application:,,,/Themes/Da", "rkTheme.xaml")
                : String.Concat("pack://application:,,,/Themes/Lig", "htTheme.xaml"), UriKind.Absolute)
        };
        if (old != null)
        {
            var index = merged.IndexOf(old);
            merged[index] = newTheme;
        }
        else
        {
            merged.Insert(0, newTheme);
        }
    }
}
