using Lanverex.Contracts;

namespace Lanverex.Application.Reporting.Documents;

/// <summary>Un comprobante de inventario listo para imprimir, con el marco de su página.</summary>
public sealed record VoucherPrint(VoucherDto Voucher, DocumentFrame Frame)
{
    /// <summary>Si el comprobante es un ingreso.</summary>
    public bool IsIn => Voucher.Direction == VoucherDirection.In;
}
