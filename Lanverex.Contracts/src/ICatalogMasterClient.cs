/*
 * Declares list and save calls for product brands and units, each save taking an optional id, plus
 * an import template that comes back as raw bytes.
 */
using System;
using System.Threading;
using System.Threading.Tasks;

namespace Lanverex.Contracts;

public interface ICatalogMasterClient
{
    Task<IReadOnlyList<ProductBrandDto>> GetBrandsAsync(CancellationToken ct = default);
    Task<ProductBrandDto> SaveBrandAsync(Guid? id, SaveProductBrandRequest request, CancellationToken ct = default);

    Task<IReadOnlyList<UnitDto>> GetUnitsAsync(CancellationToken ct = default);
    Task<UnitDto> SaveUnitAsync(Guid? id, SaveUnitRequest request, CancellationToken ct = default);

    Task<byte[]> GetImportTemplateAsync(bool customers = false, CancellationToken ct = default);
}
