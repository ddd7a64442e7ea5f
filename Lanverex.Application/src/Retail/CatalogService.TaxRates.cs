/*
 * Creates or updates a tax rate for an actor with catalog.manage, rejecting duplicate codes, then
 * saves through the unit of work and returns a DTO.
 */
using Lanverex.Application.Abstractions;
using Lanverex.Contracts;
using Lanverex.Domain.Catalog;
using Lanverex.Domain.Common;

namespace Lanverex.Application.Retail;

public sealed partial class CatalogService
{
    public async Task<TaxRateDto> SaveTaxRateAsync(
        Actor actor, Guid? id, SaveTaxRateRequest request, CancellationToken ct)
    {
        actor.Require("catalog.manage");

        // The trimmed, uppercased code is used only for the uniqueness check; the entity receives
        // request.Code as sent.
        var code = request.Code.Trim().ToUpperInvariant();
        // Excluding id lets an update keep its own code; on create no row is excluded.
        if (await _dataStore.AnyAsync(_dataStore.Query<TaxRate>().Where(t => t.Code == code && t.Id != id), ct))
            throw AppException.Conflict("tax.code_taken", "Ya existe un impuesto con ese código.");

        TaxRate tax;
        if (id is null)
        {
            tax = new TaxRate(request.Code, request.Name, (TaxKind)request.Type, request.Percent);
            // The constructor takes no active flag, so an inactive rate is switched off with a
            // follow-up Update.
            if (!request.IsActive) tax.Update(request.Code, request.Name, (TaxKind)request.Type, request.Percent, false);
            _dataStore.Add(tax);
        }
        else
        {
            tax = await _dataStore.FirstOrDefaultAsync(_dataStore.Query<TaxRate>().Where(t => t.Id == id), ct)
                  ?? throw AppException.NotFound("tax.not_found", "Impuesto no encontrado.");
            // Once any product references this rate, only its percent is frozen.
            if (tax.Percent != request.Percent
                && await _dataStore.AnyAsync(_dataStore.Query<Product>().Where(p => p.TaxRateId == tax.Id), ct))
                throw AppException.Conflict("tax.in_use",
                    "No se puede cambiar la tarifa de un impuesto en uso. Cree uno nuevo y reasigne los productos.");
            tax.Update(request.Code, request.Name, (TaxKind)request.Type, request.Percent, request.IsActive);
        }

        // Nothing added or updated above is persisted until this call.
        await _unitOfWork.SaveChangesAsync(ct);
        return ToDto(tax);
    }
}
