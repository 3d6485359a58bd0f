/*
 * Swaps the application's light or dark resource dictionary among the merged dictionaries. Any
 * theme value other than "dark", compared case-insensitively, selects the light theme.
 */
using System.Windows;

namespace BrariNia.Services;

public static class ThemeService
{
    public static bool IsDark(string theme) => String.Equals(theme, "dark", StringComparison.OrdinalIgnoreCase);

    public static void ApplyTheme(string theme)
    {
        var merged = Application.Current.Resources.MergedDictionaries;
        // 移除旧主题资源
        var old = merged.FirstOrDefault(m => m.Source?.OriginalString.Contains("LightTheme", StringComparison.OrdinalIgnoreCase) == true
                                          || m.Source?.OriginalString.Contains("DarkTheme", StringComparison.OrdinalIgnoreCase) == true);
        var newTheme = new ResourceDictionary
        {
            Source = new Uri(IsDark(theme)
                ? "pack://application:,,,/Themes/DarkTheme.xaml"
                : "pack://application:,,,/Themes/LightTheme.xaml", UriKind.Absolute)
        };
        if (old != null)
        {
            var index = merged.IndexOf(old);
            // Replacing at the same index keeps the theme's place in lookup order, so dictionaries
            // merged after it still override its keys.
            merged[index] = newTheme;
        }
        else
        {
            // On first use the theme goes to the front, where it has the lowest precedence of all
            // merged dictionaries.
            merged.Insert(0, newTheme);
        }
    }
}
