/*
 * Declares the contract for inventory entry and exit vouchers: registering them, paged and single
 * lookups, a report per direction and period, and a peek at the next number.
 */
using System;
using System.Threading;
using System.Threading.Tasks;

namespace Lanverex.Contracts;

/// <summary>Comprobantes de entrada y salida de inventario.</summary>
public interface IInventoryVoucherClient
{
    Task<VoucherDto> RegisterVoucherAsync(VoucherRequest request, CancellationToken ct = default);

    /// <summary>
    /// Filters and paging travel in one VoucherQuery object.
    /// </summary>
    Task<PagedResult<VoucherDto>> GetVouchersAsync(VoucherQuery query, CancellationToken ct = default);

    Task<VoucherDto> GetVoucherAsync(Guid id, CancellationToken ct = default);

    /// <summary>
    /// Direction and both dates are required, and the warehouse is optional.
    /// </summary>
    Task<VoucherReportDto> GetVoucherReportAsync(VoucherDirection direction, DateOnly from, DateOnly to,
        Guid? warehouseId = null, CancellationToken ct = default);

    /// <summary>
    /// The next number is asked per VoucherDirection.
    /// </summary>
    Task<NextNumberDto> PeekVoucherNumberAsync(VoucherDirection direction, CancellationToken ct = default);
}
