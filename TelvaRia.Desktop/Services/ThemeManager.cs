/*
 * Switches the application between the light and dark theme resource dictionaries and sets the
 * brand accent brush from the business type. Apply replaces whichever merged dictionary came from
 * a Theme.xaml file and records the choice in Current, which Toggle reads to pick the opposite
 * theme. Both methods change Application.Current resources, so they need a running WPF
 * application.
 */
using System.Windows;
using System.Windows.Media;
using TelvaRia.Core.Enums;

namespace TelvaRia.Desktop.Services;

/// <summary>
/// Owns the active theme dictionary and the single business accent color.
/// </summary>
public static class ThemeManager
{
    /// <summary>
    /// Starts as Light without loading anything, so it only matches what is on screen once Apply
    /// has run.
    /// </summary>
    public static AppTheme Current { get; private set; } = AppTheme.Light;

    public static void Apply(AppTheme theme)
    {
        var name = theme == AppTheme.Dark ? "Dark" : "Light";
        var source = new Uri($"pack://application:,,,/Themes/{name}Theme.xaml");
        var dict = new ResourceDictionary { Source = source };

        // Swap the existing theme dictionary instead of stacking several copies.
        var merged = Application.Current.Resources.MergedDictionaries;
        // Only the first merged dictionary whose source contains "Theme.xaml" is removed; all
        // other merged dictionaries stay in place.
        var existing = merged.FirstOrDefault(d => d.Source?.OriginalString.Contains("Theme.xaml") == true);
        if (existing is not null) merged.Remove(existing);
        merged.Add(dict);

        Current = theme;
    }

    public static void Toggle() => Apply(Current == AppTheme.Light ? AppTheme.Dark : AppTheme.Light);

    public static void SetAccentColor(BusinessType type)
    {
        // Any business type not listed falls through to purple.
        var color = type switch
        {
            BusinessType.Restaurant  => Color.FromRgb(46, 204, 113),   // green
            BusinessType.Pharmacy    => Color.FromRgb(59, 130, 246),   // blue
            BusinessType.Grocery     => Color.FromRgb(245, 158, 11),   // amber
            BusinessType.Boutique    => Color.FromRgb(236, 72, 153),  // pink
            BusinessType.Hardware    => Color.FromRgb(239, 68, 68),    // red
            _                        => Color.FromRgb(139, 92, 246),   // purple
        };

        // Replacing the resource entry lets elements that use it as a dynamic resource pick up the
        // new color.
        Application.Current.Resources["BrandAccentBrush"] = new SolidColorBrush(color);
    }
}
