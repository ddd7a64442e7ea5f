using System;

namespace Lanverex.Contracts;

/// <summary>Una fila del registro de retenciones — una por cada factura retenida que generó el comprobante.</summary>
public sealed record WithholdingVoucherDto(Guid Id, WithholdingVoucherType Kind, string Number, DateOnly IssuedOn,
    Guid PurchaseId, string? PurchaseNumber, string Supplier, string SupplierTaxId,
    string? Invoice, string? ControlNumber, DateOnly? InvoiceDate, decimal InvoiceTotal, decimal Base, decimal Amount, bool Annulled);
