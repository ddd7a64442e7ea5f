namespace Lanverex.Contracts;

/// <summary>Aplica el saldo a favor de un adelanto a una venta del mismo cliente.</summary>
public sealed record ApplyAdvanceRequest(decimal Amount, string? Note = null);
