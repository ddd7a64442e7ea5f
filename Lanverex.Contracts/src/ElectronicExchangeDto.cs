namespace Lanverex.Contracts;

// Intercambio electrónico con la DIAN: petición/respuesta del web service.
// Cada registro guarda el método invocado, el resultado y los mensajes completos de petición y respuesta.
public sealed record ElectronicExchangeDto(
    Guid Id,
    DateTime OccurredUtc,
    string Method,
    string Outcome,
    string Request,
    string Response);
