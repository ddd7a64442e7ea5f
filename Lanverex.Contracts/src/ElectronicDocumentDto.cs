namespace Lanverex.Contracts;

// Registro local de un documento electrónico (factura o nota crédito) y su estado ante la DIAN.
// Guarda los datos que la UI y los informes necesitan.
public sealed record ElectronicDocumentDto(
    Guid Id,
    Guid SaleId,
    string SaleNumber,
    EDocKind Kind,
    string Number,
    DateTime IssuedUtc,
    EEnvironment Environment,
    EDocStatus Status,
    string? Cufe,                   // CUFE/CUDE (factura / nota crédito)
    string? QrData,                 // Contenido del código QR
    int Attempts,
    DateTime? LastAttemptUtc,
    DateTime? AcceptedUtc,
    string? LastError,
    bool IsContingency,             // Emitido en contingencia
    string? ReferenceNumber,        // Número de referencia
    int CustomerDocType,
    string? CustomerDocument,
    string? CustomerName,
    string? CustomerEmail,
    decimal Total,
    DateTime? EmailSentUtc,         // Cuándo se envió al cliente por correo (null = pendiente)
    string? EmailError = null,      // Detalle del último intento de envío fallido
    EEmailSender? EmailSender = null   // Quién envió el correo
);
