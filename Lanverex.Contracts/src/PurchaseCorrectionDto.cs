namespace Lanverex.Contracts;

/// <summary>
/// Corrección manual documentada: quién la registró, quién la autorizó, su justificación y un resumen.
/// </summary>
public sealed record PurchaseCorrectionDto(
    int Sequence,
    DateTime OccurredUtc,
    string User,
    string AuthorizedBy,
    string Reason,
    string Summary);
