/*
 * Immutable records carry purchase data: a purchase with supplier, invoice, totals, credit terms
 * and optional charge, retention and payment lists, plus a per-product quantity change input.
 */
using System;
using System.Collections.Generic;

namespace Lanverex.Contracts;

/// <summary>
/// Only the parameters before OnCredit are required; later ones default to false, zero or null, so
/// the nullable lists can be absent.
/// </summary>
public sealed record PurchaseDto(
    Guid Id,
    string Number,
    DateTime OccurredUtc,
    string SupplierName,
    string SupplierTaxId,
    string InvoiceReference,
    string Notes,
    decimal Total,
    string User,
    IReadOnlyList<PurchaseLineDto> Lines,
    bool OnCredit = false,
    DateOnly? DueOn = null,
    decimal Subtotal = 0m,
    decimal Discount = 0m,
    decimal Charges = 0m,
    decimal Tax = 0m,
    decimal Retentions = 0m,
    decimal Payable = 0m,
    IReadOnlyList<PurchaseChargeDto>? ChargeLines = null,
    IReadOnlyList<PurchaseRetentionDto>? RetentionLines = null,
    string? Warehouse = null,
    DateOnly? InvoiceDate = null,
    decimal AdditionalTaxes = 0m,
    bool Annulled = false,
    int Corrections = 0,
    DateTime? CorrectedUtc = null,
    string? ControlNumber = null,
    IReadOnlyList<PurchasePaymentDto>? Payments = null,
    decimal OnAccount = 0m);

/// <summary>
/// Nothing here constrains QuantityDelta's sign or size.
/// </summary>
public sealed record AdjustmentLineInput(
    Guid ProductId,
    decimal QuantityDelta);
