namespace Lanverex.Contracts;

using System.Text.Json.Serialization;

/// <summary>Estado de la carga de muestra para el instalador.</summary>
public sealed record DemoDataDto(
    [property: JsonPropertyName("loaded")]  bool Loaded,
    [property: JsonPropertyName("products")] int Products,
    [property: JsonPropertyName("tables")]   int Tables,
    [property: JsonPropertyName("restaurantEnabled")] bool RestaurantEnabled);

/// <summary>Imprenta digital configurada. Los secretos se escriben pero nunca se leen.</summary>
public sealed record DigitalPrinterSettingsDto(
    [property: JsonPropertyName("provider")]   DigitalPrinterProviderKind Provider,
    [property: JsonPropertyName("production")] bool Production,
    [property: JsonPropertyName("username")]   string? Username,
    [property: JsonPropertyName("hasSecret")]  bool HasSecret,
    [property: JsonPropertyName("endpoint")]   string? Endpoint,
    [property: JsonPropertyName("series")]     string? Series);
