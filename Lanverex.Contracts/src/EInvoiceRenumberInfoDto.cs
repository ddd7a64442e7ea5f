namespace Lanverex.Contracts;

// Datos para renumerar un documento electrónico: número actual, prefijo y rango.
public sealed record EInvoiceRenumberInfoDto(
    string CurrentNumber,           // Número actual
    string Prefix,                  // Prefijo
    long Next,                      // Siguiente número
    long To);                       // Fin del rango
