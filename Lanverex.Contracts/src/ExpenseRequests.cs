namespace Lanverex.Contracts;

/// <summary>
/// Account is optional and defaults to null, so a line can carry only kind and amount.
/// </summary>
public sealed record LiabilityLineInput(LiabilityKind Kind, decimal Amount, string? Account = null);

/// <summary>Pago de una obligación por caja/banco. Lleva el tercero opcional.</summary>
public sealed record LiabilityPaymentRequest(
    string? PartyName,
    string? PartyDocument,
    PayMethod Method,
    Guid? RegisterId,
    string? Reference,
    string? Note,
    IReadOnlyList<LiabilityLineInput> Lines,
    Guid? OperationKey = null);

/// <summary>
/// Retentions one customer withheld, with separate source, VAT and ICA amounts.
/// </summary>
public sealed record RetentionSufferedRequest(Guid CustomerId, decimal Source,
    decimal Vat, decimal Ica, string? Reference, string? Note, Guid? OperationKey = null);

/// <summary>Liquidación de datáfono: el bruto con la comisión, su IVA y las
/// retenciones de fuente, IVA e ICA.</summary>
public sealed record CardSettlementRequest(string? PartyName, string? PartyDocument,
    decimal Gross, decimal Commission, decimal CommissionVat, decimal SourceRetention,
    decimal VatRetention, decimal IcaRetention, string? Reference, string? Note,
    Guid? OperationKey = null);
