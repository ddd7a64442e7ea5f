/*
 * Input for saving a scale. Only Name and Ip are required; omitted values default to ports 3000
 * and 3001, both directions enabled, active, no PC address and a preset brand.
 */
namespace Lanverex.Contracts;

public sealed record SaveLabelScaleRequest(
    string Name,
    string Ip,
    int SendPort = 3000,
    int ReceivePort = 3001,
    string? PcIp = null,
    bool SendProducts = true,
    bool ReceiveTickets = true,
    bool IsActive = true,
    string Brand = "Dibal");
