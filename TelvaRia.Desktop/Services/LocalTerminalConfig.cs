using System.IO;
using System.Security.Cryptography;
using System.Text;
using System.Text.Json;
using System.Collections.Generic;
using System.Linq;

namespace TelvaRia.Desktop.Services;

public class LocalTerminalConfig
{
    /// <summary>
    /// Lives in the terminal's data folder (see AppDataPaths); the access key in it is encrypted
    /// for the current Windows user.
    /// </summary>
    private static readonly string FilePath = AppDataPaths.Combine("terminal.json");

    // A terminal whose file still carries the legacy host is moved to the current host on Load.
    // Only the exact legacy URL is rewritten; any other URL the terminal chose is left alone.
    private const string LegacySyncApiUrl = "https://legacy-sync.example";
    private const string CurrentSyncApiUrl = "https://sync-api.example";
    public string SyncApiUrl { get; set; } = CurrentSyncApiUrl;
    public string? TerminalApiKey { get; set; }
    public string? LayoutOverride { get; set; }
    public int TerminalNumber { get; set; }

    // The last receipt number this terminal allocated from its currently active receipt number series.
    public int LastReceiptSequence { get; set; }

    // The last sales order number this terminal allocated.
    public int LastSalesOrderSequence { get; set; }

    // Receipt printing preferences, configured locally on each terminal.
    public string ReceiptPaperWidth { get; set; } = "Default";
    public bool AutoPrintReceipt { get; set; }
    public string? ReceiptPrinterName { get; set; }
    public string? ReceiptHeaderNote { get; set; }
    public string? ReceiptFooterTextOverride { get; set; }
    public string ReceiptLineStyle { get; set; } = "Dashed";
    public bool ShowReceiptBarcode { get; set; } = true;
    public bool ShowCashierName { get; set; } = true;
    public bool ShowTaxBreakdown { get; set; } = true;

    /// <summary>
    /// Names of settings the portal currently owns, as of the last pull. A manager can override one,
    /// which records the portal value it overrode in ManagerOverrides so a later pull never clobbers it.
    /// </summary>
    public IReadOnlyCollection<string> PortalManagedSettings { get; set; } = Array.Empty<string>();
    public Dictionary<string, string> ManagerOverrides { get; set; } = new();

    /// <summary>
    /// A setting counts as portal-managed only while the last pull sent it and no manager override
    /// is recorded for it.
    /// </summary>
    public bool IsManagedByPortal(string settingName) =>
        PortalManagedSettings.Contains(settingName) && !ManagerOverrides.ContainsKey(settingName);

    public bool IsManagerOverridden(string settingName) => ManagerOverrides.ContainsKey(settingName);

    public void OverrideManagedSetting(string settingName, string currentPortalValue)
    {
        // The stored value is the portal value being overridden, not the manager's new value;
        // ApplyPortalSettings compares it against later pulls to tell whether the portal has
        // changed since.
        ManagerOverrides[settingName] = currentPortalValue;
        Save();
    }

    public void ClearManagerOverride(string settingName)
    {
        ManagerOverrides.Remove(settingName);
        Save();
    }

    /// <summary>
    /// Applies a freshly fetched portal pull: values the manager has NOT overridden follow the portal
    /// (and are re-locked); overridden values are left alone this pull. Returns true if anything
    /// changed so the caller knows to refresh the UI.
    /// </summary>
    public bool ApplyPortalSettings(TelvaRia.Core.Entities.Tenant.TerminalSettings? settings)
    {
        var managed = new List<string>();
        var changed = false;

        void ApplyFlag(string name, bool? incoming, Func<bool> read, Action<bool> write)
        {
            // A null settings object makes every incoming value null, so a failed or empty pull
            // hands every setting back to local control and empties the managed set.
            if (incoming is not { } value)
            {
                // Portal no longer sets this: clear any manager override so the setting goes back
                // to fully local.
                changed |= ManagerOverrides.Remove(name);
                return;
            }

            // Flags are stored as lowercase "true"/"false" so they compare with override values
            // recorded as strings.
            var incomingStr = value ? "true" : "false";
            if (ManagerOverrides.TryGetValue(name, out var overridden))
            {
                if (overridden == incomingStr)
                {
                    // Portal still sends the value the manager overrode: keep the local override.
                    return;
                }

                // Portal genuinely changed again since the manager overrode: hand the setting back
                // to the portal and accept the new value.
                ManagerOverrides.Remove(name);
                changed = true;
            }

            // Added to the managed set only when the portal value is accepted; a setting kept
            // under a matching override stays out of it, so IsManagedByPortal is false for it
            // either way.
            managed.Add(name);
            if (read() != value)
            {
                write(value);
                changed = true;
            }
        }

        void ApplyString(string name, string? incoming, Func<string?> read, Action<string> write)
        {
            if (incoming is null)
            {
                changed |= ManagerOverrides.Remove(name);
                return;
            }

            if (ManagerOverrides.TryGetValue(name, out var overridden))
            {
                // Ordinal comparison: a portal value differing only in case or culture counts as a
                // genuine change and releases the override.
                if (string.Equals(overridden, incoming, StringComparison.Ordinal))
                {
                    return;
                }

                ManagerOverrides.Remove(name);
                changed = true;
            }

            managed.Add(name);
            if (!string.Equals(read(), incoming, StringComparison.Ordinal))
            {
                write(incoming);
                changed = true;
            }
        }

        ApplyFlag(nameof(AutoPrintReceipt), settings?.AutoPrintReceipt, () => AutoPrintReceipt, v => AutoPrintReceipt = v);
        ApplyFlag(nameof(ShowReceiptBarcode), settings?.ShowReceiptBarcode, () => ShowReceiptBarcode, v => ShowReceiptBarcode = v);
        ApplyFlag(nameof(ShowCashierName), settings?.ShowCashierName, () => ShowCashierName, v => ShowCashierName = v);
        ApplyFlag(nameof(ShowTaxBreakdown), settings?.ShowTaxBreakdown, () => ShowTaxBreakdown, v => ShowTaxBreakdown = v);

        // The fallback only guards the setter; incoming is already known to be non-null here, so
        // write never receives null.
        ApplyString(nameof(ReceiptPaperWidth), settings?.ReceiptPaperWidth, () => ReceiptPaperWidth, v => ReceiptPaperWidth = v ?? "Default");
        ApplyString(nameof(ReceiptPrinterName), settings?.ReceiptPrinterName, () => ReceiptPrinterName, v => ReceiptPrinterName = v);
        ApplyString(nameof(ReceiptHeaderNote), settings?.ReceiptHeaderNote, () => ReceiptHeaderNote, v => ReceiptHeaderNote = v);
        ApplyString(nameof(ReceiptFooterTextOverride), settings?.ReceiptFooterTextOverride, () => ReceiptFooterTextOverride, v => ReceiptFooterTextOverride = v);
        ApplyString(nameof(ReceiptLineStyle), settings?.ReceiptLineStyle, () => ReceiptLineStyle, v => ReceiptLineStyle = v ?? "Dashed");
        ApplyString(nameof(LayoutOverride), settings?.LayoutOverride, () => LayoutOverride, v => LayoutOverride = v);

        // The portal-owned set can change without any value changing; treat a different set than
        // the one persisted from the previous pull as a change so it gets saved.
        if (!managed.OrderBy(x => x, StringComparer.Ordinal).SequenceEqual(
                PortalManagedSettings.OrderBy(x => x, StringComparer.Ordinal), StringComparer.Ordinal))
        {
            changed = true;
        }

        // Replaced on every pull, even when nothing else changed, so the in-memory set always
        // reflects the latest pull; it is only written to disk when changed is true.
        PortalManagedSettings = managed;
        if (changed)
        {
            Save();
        }

        return changed;
    }

    /// <summary>
    /// A missing file, unreadable JSON or a null document all yield a fresh default config, so a
    /// corrupt file silently resets the terminal including its sequence counters.
    /// </summary>
    public static LocalTerminalConfig Load()
    {
        if (!File.Exists(FilePath))
            return new LocalTerminalConfig();

        try
        {
            var json = File.ReadAllText(FilePath);
            var persisted = JsonSerializer.Deserialize<PersistedConfig>(json);
            if (persisted is null)
                return new LocalTerminalConfig();

            var config = new LocalTerminalConfig
            {
                SyncApiUrl = persisted.SyncApiUrl,
                TerminalApiKey = Decrypt(persisted.EncryptedApiKey),
                LayoutOverride = persisted.LayoutOverride,
                TerminalNumber = persisted.TerminalNumber ?? 0,
                LastReceiptSequence = persisted.LastReceiptSequence ?? 0,
                LastSalesOrderSequence = persisted.LastSalesOrderSequence ?? 0,
                AutoPrintReceipt = persisted.AutoPrintReceipt,
                ReceiptPaperWidth = persisted.ReceiptPaperWidth ?? "Default",
                ReceiptPrinterName = persisted.ReceiptPrinterName,
                ReceiptHeaderNote = persisted.ReceiptHeaderNote,
                ReceiptFooterTextOverride = persisted.ReceiptFooterTextOverride,
                ReceiptLineStyle = persisted.ReceiptLineStyle ?? "Dashed",
                ShowReceiptBarcode = persisted.ShowReceiptBarcode ?? true,
                ShowCashierName = persisted.ShowCashierName ?? true,
                ShowTaxBreakdown = persisted.ShowTaxBreakdown ?? true,
                PortalManagedSettings = persisted.PortalManagedSettings ?? Array.Empty<string>(),
                ManagerOverrides = persisted.ManagerOverrides ?? new Dictionary<string, string>()
            };

            if (config.SyncApiUrl == LegacySyncApiUrl)
            {
                config.SyncApiUrl = CurrentSyncApiUrl;
                // Saved immediately so the migration happens once; later loads see the current URL
                // and skip this branch.
                config.Save();
            }

            return config;
        }
        catch
        {
            return new LocalTerminalConfig();
        }
    }

    /// <summary>
    /// Every call rewrites the whole file from the current in-memory state, so an unsaved change
    /// made elsewhere is persisted by any later Save.
    /// </summary>
    public void Save()
    {
        try
        {
            var persisted = new PersistedConfig(
                SyncApiUrl, Encrypt(TerminalApiKey), LayoutOverride,
                TerminalNumber, LastReceiptSequence, LastSalesOrderSequence,
                AutoPrintReceipt, ReceiptPaperWidth, ReceiptPrinterName, ReceiptHeaderNote, ReceiptFooterTextOverride,
                ReceiptLineStyle, ShowReceiptBarcode, ShowCashierName, ShowTaxBreakdown,
                PortalManagedSettings, ManagerOverrides);
            File.WriteAllText(FilePath, JsonSerializer.Serialize(persisted));
        }
        catch
        {
            // Ignore save errors (e.g., read-only filesystem)
        }
    }

    private static string? Encrypt(string? plainText)
    {
        if (plainText is null) return null;

        var plainBytes = Encoding.UTF8.GetBytes(plainText);
        // Protection is bound to the current Windows user account; the file is unreadable for this
        // key by any other account.
        var encrypted = ProtectedData.Protect(plainBytes, null, DataProtectionScope.CurrentUser);
        // Base64 keeps the encrypted bytes as a plain JSON string.
        return Convert.ToBase64String(encrypted);
    }

    private static string? Decrypt(string? encrypted)
    {
        if (encrypted is null) return null;

        try
        {
            var encryptedBytes = Convert.FromBase64String(encrypted);
            var plainBytes = ProtectedData.Unprotect(encryptedBytes, null, DataProtectionScope.CurrentUser);
            return Encoding.UTF8.GetString(plainBytes);
        }
        catch
        {
            return null;
        }
    }

    private record PersistedConfig(
        string SyncApiUrl,
        string? EncryptedApiKey,
        string? LayoutOverride,
        int? TerminalNumber,
        int? LastReceiptSequence,
        int? LastSalesOrderSequence,
        bool AutoPrintReceipt,
        string? ReceiptPaperWidth,
        string? ReceiptPrinterName,
        string? ReceiptHeaderNote,
        string? ReceiptFooterTextOverride,
        string? ReceiptLineStyle,
        bool? ShowReceiptBarcode,
        bool? ShowCashierName,
        bool? ShowTaxBreakdown,
        IReadOnlyCollection<string>? PortalManagedSettings,
        Dictionary<string, string>? ManagerOverrides);
}
