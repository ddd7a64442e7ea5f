namespace Lanverex.Contracts;

/// <summary>
/// Otorga un anticipo a un cliente o proveedor, indicando medio de pago, caja,
/// método y, opcionalmente, la autorización correspondiente.
/// </summary>
public sealed record GiveAdvanceRequest(
    Guid PartyId,
    decimal Amount,
    PayMethod Method,
    Guid? RegisterId,
    Guid? MethodId,
    string? Reference,
    string? Note,
    Guid? AuthorizationId = null);
