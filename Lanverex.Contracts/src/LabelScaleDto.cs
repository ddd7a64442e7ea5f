/*
 * Describes one configured label scale: its network addresses, separate send and receive ports,
 * which directions are enabled, whether it is active, and a nested status snapshot.
 */
namespace Lanverex.Contracts;

public sealed record LabelScaleDto(
    Guid Id,
    string Name,
    string Brand,
    string Model,
    string Ip,
    int SendPort,
    int ReceivePort,
    string PcIp,
    bool SendProducts,
    bool ReceiveTickets,
    bool IsActive,
    LabelScaleStatusDto Status);

/// <summary>
/// Current state of one scale. The three timestamps are nullable and named as UTC, and there are
/// counts of pending and rejected products.
/// </summary>
public sealed record LabelScaleStatusDto(
    bool Reachable,
    string Reception,
    string Message,
    DateTime? LastContactUtc,
    DateTime? LastTicketUtc,
    DateTime? LastSendUtc,
    string LastSendMessage,
    int ProductsPending,
    int ProductsRejected);
