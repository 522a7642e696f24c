using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;

namespace TelvaRia.Desktop.Services;

// Shared inline field-error helpers for form dialogs. Each field pairs a message
// TextBlock with an optional bordered element (a Border or a Control) whose border
// is switched to the danger brush while the error is shown and restored on clear.
public static class FormField
{
    // Captured once on the first show (ShowError may fire many times while a dialog
    // stays open) and restored by ClearError.
    private static readonly DependencyProperty RestingBorderBrushProperty =
        DependencyProperty.RegisterAttached("RestingBorderBrush", typeof(Brush), typeof(FrameworkElement),
            new PropertyMetadata(null));

    /// <summary>
    /// Shows the message and, for a Border or Control, swaps its border to DangerAccentBrush.
    /// </summary>
    public static void ShowError(TextBlock message, string text, FrameworkElement? field = null)
    {
        message.Text = text;
        message.Visibility = Visibility.Visible;
        if (field is null) return;

        // Captured BEFORE the danger brush is applied. The unset guard keeps the first
        // capture, a null brush included: re-reading after the first flip would capture
        // DangerAccentBrush itself.
        if (field.ReadLocalValue(RestingBorderBrushProperty) == DependencyProperty.UnsetValue)
            field.SetValue(RestingBorderBrushProperty, GetBorderBrush(field));
        SetBorderBrush(field, (Brush)Application.Current.Resources["DangerAccentBrush"]);
    }

    /// <summary>
    /// Only collapses the message; its Text and the stored resting brush are kept, so a later show
    /// reuses the first capture.
    /// </summary>
    public static void ClearError(TextBlock message, FrameworkElement? field = null)
    {
        message.Visibility = Visibility.Collapsed;
        if (field is null) return;

        if (field.ReadLocalValue(RestingBorderBrushProperty) != DependencyProperty.UnsetValue)
            SetBorderBrush(field, (Brush)field.GetValue(RestingBorderBrushProperty));
    }

    /// <summary>
    /// Only Border and Control expose a border brush; other elements yield null and are left
    /// unchanged by SetBorderBrush.
    /// </summary>
    private static Brush GetBorderBrush(FrameworkElement field) =>
        field switch
        {
            Border b => b.BorderBrush,
            Control c => c.BorderBrush,
            _ => null
        };

    private static void SetBorderBrush(FrameworkElement field, Brush brush)
    {
        switch (field)
        {
            case Border b: b.BorderBrush = brush; break;
            case Control c: c.BorderBrush = brush; break;
        }
    }
}
