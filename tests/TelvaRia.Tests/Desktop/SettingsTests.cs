/*
 * Checks how terminal settings arrive from the portal and through the settings cascade.
 * LocalTerminalConfig tracks, for each setting, whether the portal controls it, and the first test
 * steps through apply, override and reapply in that order. The second test resolves each field
 * from branch, then business unit, then customer.
 */
using TelvaRia.Core.Entities.Tenant;
using TelvaRia.Desktop.Services;
using Xunit;

namespace TelvaRia.Tests.Desktop;

[Collection(nameof(AppDataFiles))] // LocalTerminalConfig saves its file
public class SettingsTests
{
    [Fact]
    public void Portal_pull_keeps_a_manager_override_until_the_portal_changes_the_value()
    {
        const string name = nameof(LocalTerminalConfig.ReceiptLineStyle);
        var config = new LocalTerminalConfig();
        config.ApplyPortalSettings(new TerminalSettings { ReceiptLineStyle = "Solid" });
        Assert.True(config.IsManagedByPortal(name));

        // An override taken while the portal value is Solid survives later pulls of Solid, so the
        // local Dotted stays.
        config.OverrideManagedSetting(name, "Solid");
        config.ReceiptLineStyle = "Dotted";
        config.ApplyPortalSettings(new TerminalSettings { ReceiptLineStyle = "Solid" });
        Assert.Equal("Dotted", config.ReceiptLineStyle);
        Assert.False(config.IsManagedByPortal(name));

        // A different portal value makes the call return true, replaces the local value and hands
        // the setting back to the portal.
        Assert.True(config.ApplyPortalSettings(new TerminalSettings { ReceiptLineStyle = "Dashed" }));
        Assert.Equal("Dashed", config.ReceiptLineStyle);
        Assert.True(config.IsManagedByPortal(name));
    }

    // A missing override object skips its level; a null field in one inherits; false is a value.
    [Theory]
    [InlineData(null, null, 24)]
    [InlineData(12, null, 12)]
    [InlineData(12, 6, 6)]
    [InlineData(null, 6, 6)]
    public void Cascade_takes_each_field_from_branch_then_unit_then_customer(int? unit, int? branch, int expected)
    {
        var customer = new Customer { Settings = { OfflineLimitHours = 24, MtnMomoEnabled = true, ReceiptFooterText = "Thanks" } };
        // A null unit leaves SettingsOverride null, which skips that level, while a branch
        // override with a null field still inherits the field. Row 1: both are null, so the
        // customer's 24 applies; row 4: the unit is skipped and the branch's 6 wins.
        var businessUnit = new BusinessUnit { SettingsOverride = unit is null ? null : new() { OfflineLimitHours = unit } };
        var shop = new Branch { SettingsOverride = new() { OfflineLimitHours = branch, MtnMomoEnabled = false } };

        var resolved = new SettingsCascadeService().Resolve(customer, businessUnit, shop);

        // The branch's false for the payment flag wins over the customer's true, and the footer
        // text, set only by the customer, passes straight through.
        Assert.Equal((expected, false, "Thanks"), (resolved.OfflineLimitHours, resolved.MtnMomoEnabled, resolved.ReceiptFooterText));
    }
}
