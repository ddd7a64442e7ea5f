using System.Text.Json;
using System.Text.Json.Serialization;

namespace Lanverex.Contracts;

/// <summary>POST/PUT /api/v1/registers — tag Registros.</summary>
public sealed record SaveRegisterRequest(
    string Code,
    string Name,
    Guid BranchId,
    bool IsActive,
    FiscalChannelKind FiscalChannel = FiscalChannelKind.None);

// ─────────────────────────────────────────────
// Listas de precios (price-lists)
// ─────────────────────────────────────────────

/// <summary>Una lista de precios por producto (un slot en <see cref="ProductPriceSlotDto"/>).</summary>
public sealed record ProductPriceSlotDto(
    Guid ListId,
    string Name,
    bool IsActive,
    decimal? Price,
    decimal? MinQuantity = null,
    decimal? ProductMinQuantity = null,
    IReadOnlyList<PresentationListPriceDto>? Presentations = null,
    string? Branch = null);

/// <summary>Precio de una presentación dentro de una lista (para productos con escala de precio).</summary>
public sealed record PresentationListPriceDto(
    Guid PresentationId,
    decimal? Price);

/// <summary>Fila de GET /api/v1/price-lists.</summary>
public sealed record PriceListDto(
    Guid Id,
    string Name,
    bool IsActive,
    int Products,
    int Customers,
    int Branches,
    decimal? MinQuantity = null,
    Guid? BranchId = null,
    string? Branch = null);

/// <summary>POST/PUT /api/v1/price-lists.</summary>
public sealed record SavePriceListRequest(
    string Name,
    bool IsActive,
    decimal? MinQuantity = null,
    Guid? BranchId = null);
