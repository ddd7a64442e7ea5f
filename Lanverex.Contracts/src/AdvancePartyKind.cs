namespace Lanverex.Contracts;

/// <summary>Para quién es un anticipo: de quién se recibió dinero por adelantado, o a quién se le prestó.</summary>
public enum AdvancePartyKind { Customer = 1, Employee = 2, Supplier = 3 }
