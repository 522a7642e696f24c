/*
 * Two colour themes; the settings screen checks for Dark to show which is on.
 */
namespace TelvaRia.Desktop.Services;

public enum AppTheme
{
    Light,
    Dark
}
