using TelvaRia.Core.Entities.Tenant;

namespace TelvaRia.Core.Contracts.Sync;

/// <summary>Terminal reporting the settings it has observed and applied.</summary>
public record ReportObservedSettingsRequest(TerminalSettings Settings);
