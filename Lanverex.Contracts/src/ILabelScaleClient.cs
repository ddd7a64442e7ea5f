/*
 * Declares the contract for label scales, their pending tickets and the tax applied to free-price
 * products. Tickets can be listed, voided or loaded into a draft. Scale configuration is saved,
 * tested and sent through separate calls.
 */
using System;
using System.Collections.Generic;
using System.Threading;
using System.Threading.Tasks;

namespace Lanverex.Contracts;

/// <summary>Básculas etiquetadoras, sus tiquetes y el impuesto de los productos de precio libre.</summary>
public interface ILabelScaleClient
{
    Task<IReadOnlyList<LabelScaleDto>> GetLabelScalesAsync(CancellationToken ct = default);

    Task<LabelScaleDto> SaveLabelScaleAsync(Guid? id, SaveLabelScaleRequest request, CancellationToken ct = default);

    /// <summary>
    /// Takes the same SaveLabelScaleRequest as saving, not a scale id.
    /// </summary>
    Task<LabelScaleActionResult> TestLabelScaleAsync(SaveLabelScaleRequest request, CancellationToken ct = default);

    /// <summary>
    /// scaleId is nullable and comes with an all flag.
    /// </summary>
    Task<LabelScaleActionResult> SendToLabelScaleAsync(Guid? scaleId, bool all, CancellationToken ct = default);

    Task<IReadOnlyList<LabelScaleRejectedDto>> GetLabelScaleRejectedAsync(Guid scaleId, CancellationToken ct = default);

    /// <summary>
    /// number is an optional filter that defaults to null.
    /// </summary>
    Task<IReadOnlyList<ScaleTicketDto>> GetPendingScaleTicketsAsync(string? number = null, CancellationToken ct = default);

    Task<ScaleTicketDto> VoidScaleTicketAsync(Guid id, CancellationToken ct = default);

    /// <summary>
    /// Loads a ticket into the draft identified by draftId and returns that DraftDto.
    /// </summary>
    Task<DraftDto> LoadScaleTicketAsync(Guid draftId, LoadScaleTicketRequest request, CancellationToken ct = default);

    Task<FreePriceTaxDto> GetFreePriceTaxAsync(CancellationToken ct = default);

    /// <summary>
    /// The same FreePriceTaxDto type is used both as the request and as the result.
    /// </summary>
    Task<FreePriceTaxDto> SaveFreePriceTaxAsync(FreePriceTaxDto request, CancellationToken ct = default);
}
