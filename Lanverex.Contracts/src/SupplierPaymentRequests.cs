using Lanverex.Contracts;

namespace Lanverex.Contracts;

/// <summary>
/// Un pago a un proveedor.
/// </summary>
public sealed record PaySupplierRequest(
    decimal Amount,
    PayMethod Method,
    string MethodName,
    string Reference,
    string Notes,
    Guid? RegisterId,
    Guid? OperationKey = null);

/// <summary>Una fila del histórico de pagos a proveedores.</summary>
public sealed record SupplierPaymentDto(
    Guid Id,
    string Number,
    DateTime OccurredUtc,
    Guid SupplierId,
    string Supplier,
    decimal Amount,
    PayMethod Method,
    string MethodName,
    string Reference,
    string Notes,
    string User);
