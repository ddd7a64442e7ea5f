namespace Lanverex.Contracts;

/// <summary>Un concepto-liquidación de la nómina.</summary>
public sealed record PayrollConceptDto(int Code, string Name, string Detail, decimal Quantity, decimal Amount, bool IsDeduction);
