using System;
using System.Collections.Generic;
namespace Lanverex.Contracts;
/// <summary>Documento de venta (Factura/Nota de entrega/Devolución/Interno).</summary>
public sealed record SaleDto(
    Guid Id, SaleType Type, string Number, DateTime IssuedUtc,
    string Register, string Cashier,
    Guid CustomerId, string CustomerName, string CustomerDocument,
    decimal Gross, decimal Discount, decimal Base, decimal Tax, decimal Total, decimal Change,
    Guid? OriginalSaleId, string OriginalNumber,
    string? Reason, bool IsInternal,
    IReadOnlyList<SaleLineDto> Lines,
    IReadOnlyList<SalePaymentDto> Payments,
    string? SourceDocument = null,
    Guid? ExchangeReturnId = null,
    string? ExchangeReturnNumber = null,
    EDocKind? ElectronicKind = null,
    string? ElectronicNumber = null,
    EDocStatus? ElectronicStatus = null,
    string? Cufe = null,
    string? ElectronicError = null,
    decimal Tip = 0m,
    string? WaiterName = null,
    Guid? DiningOrderId = null,
    decimal LiquorTax = 0m,
    string? SellerName = null,
    decimal IgtfBase = 0m,
    decimal IgtfAmount = 0m,
    string? ReferenceCurrency = null,
    decimal ReferenceTotal = 0m,
    decimal? OfficialRate = null);
