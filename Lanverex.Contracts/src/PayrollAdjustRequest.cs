namespace Lanverex.Contracts;

/// <summary>Crea un ajuste — deduccion o credito — sobre la nomina.</summary>
public sealed record PayrollAdjustRequest(PayrollAdjustment Type);
