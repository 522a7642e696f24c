using TelvaRia.Core.Entities.Tenant;

namespace TelvaRia.Core.DTOs.Tenants;

/// <summary>
/// Exchanges a terminal's one-time setup code for its API key. MachineLabel becomes the terminal's
/// label; MachineId is informational.
/// </summary>
public record ProvisionTerminalRequest(string SetupCode, string MachineLabel, string? MachineId);

/// <summary>
/// The answer to a valid setup code: the raw API key (sent this once; the portal keeps only its
/// hash), the terminal number used in receipt and sales-order numbers, and the tenant rows the
/// till stores. A refused code is answered with a 4xx whose plain-text body is the reason.
/// </summary>
public record ProvisionTerminalResponse(
    string ApiKey,
    int TerminalNumber,
    Terminal Terminal,
    Branch Branch,
    BusinessUnit BusinessUnit,
    Customer Customer);
