namespace Lanverex.Contracts;

/// <summary>
/// Solicitud para añadir un débito manual a un cliente.
/// </summary>
public sealed record CreateManualDebtRequest(
    Guid PartyId,
    decimal Amount,
    DateOnly Date,
    DateOnly? DueOn,
    string Reference,
    string Notes);
