namespace Lanverex.Contracts;

/// <summary>Item del catálogo para el POS offline — solo campos que la Terminal necesita.</summary>
public sealed record OfflineProductDto(Guid Id, string Code, IReadOnlyList<string> Barcodes,
    string Name, decimal Price, string Unit, bool ByWeight, bool QuickAccess, string Category,
    Guid? CategoryId = null, string TaxCode = "", decimal TaxPercent = 0, decimal LiquorTaxPerUnit = 0,
    bool HasImage = false, string? ImageVersion = null, bool TracksSerials = false,
    bool AllowsFraction = false, bool AsksPrice = false);

/// <summary>Forma de pago para el POS offline — la Terminal cachea la lista para pintar los botones y
/// marcar si exige referencia.</summary>
public sealed record OfflinePaymentMethodDto(Guid Id, string Name, PayMethod Kind, bool RequiresReference);

/// <summary>Bloque de folios pre-reservado para una Estación — la Terminal lo consume
/// offline uno a uno, del <c>First</c> al <c>Last</c> con el <c>Prefix</c> dado.</summary>
public sealed record OfflineBlockDto(string Prefix, long First, long Last);
