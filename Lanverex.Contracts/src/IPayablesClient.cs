using System;
using System.Collections.Generic;
using System.Threading;
using System.Threading.Tasks;

namespace Lanverex.Contracts;

/// <summary>
/// Cuentas por pagar a proveedores: saldos, estado de cuenta, abonos y sus recibos.
/// </summary>
public interface IPayablesClient
{
    /// <summary>
    /// Lists every supplier row at once. There is no search, paging or take limit, unlike
    /// GetSupplierPaymentsAsync.
    /// </summary>
    Task<IReadOnlyList<PayableRowDto>> GetPayablesAsync(CancellationToken ct = default);

    /// <summary>Saldo del proveedor + sus abonos.</summary>
    Task<SupplierAccountDto> GetSupplierAccountAsync(Guid supplierId, CancellationToken ct = default);

    /// <summary>Abono a un proveedor.</summary>
    Task<SupplierPaymentDto> PaySupplierAsync(Guid supplierId, PaySupplierRequest request, CancellationToken ct = default);

    /// <summary>Recibos de abono de un proveedor (y, sin filtro, de todos).</summary>
    Task<IReadOnlyList<SupplierPaymentDto>> GetSupplierPaymentsAsync(
        Guid? supplierId = null, int take = 100, CancellationToken ct = default);
}
