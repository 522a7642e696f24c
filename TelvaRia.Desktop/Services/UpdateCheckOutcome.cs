/*
 * Results of an update check or download; the settings screen shows a message for each.
 */
namespace TelvaRia.Desktop.Services;

public enum UpdateCheckOutcome
{
    NotInstalled,
    NotProvisioned,
    UpToDate,
    UpdateAvailable,
    ReadyToInstall,
    Failed
}
