namespace Lanverex.Contracts;

/// <summary>Fila de traspaso con cantidad sugerida.</summary>
public sealed record TransferSuggestionDto(
    System.Guid ProductId,
    string Code,
    string Name,
    string Unit,
    decimal Stock,
    decimal? Min,
    decimal? Max,
    bool OwnLimits,
    decimal Needed,
    decimal Available,
    decimal Suggested);

/// <summary>Cabecera con el par de sucursales de la sugerencia de traspasos.</summary>
public sealed record TransferSuggestionsDto(
    System.Guid FromWarehouseId,
    string From,
    System.Guid ToWarehouseId,
    string To,
    System.Collections.Generic.IReadOnlyList<TransferSuggestionDto> Rows);

/// <summary>Lote con caducidad.</summary>
public sealed record LotDto(
    System.Guid Id,
    System.Guid ProductId,
    string Code,
    string Name,
    string Number,
    System.DateOnly? ExpiresOn,
    decimal Quantity,
    int? DaysToExpire);
