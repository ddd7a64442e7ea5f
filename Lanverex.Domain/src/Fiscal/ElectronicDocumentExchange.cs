using Lanverex.Domain.Common;

namespace Lanverex.Domain.Fiscal;

/// <summary>
/// El rastro de lo que se le envió al proveedor y de lo que este respondió. El estado del
/// documento solo guarda la última palabra; esto conserva toda la conversación. Inmutable
/// una vez registrado.
/// </summary>
public class ElectronicDocumentExchange : Entity, IImmutableDocument
{
    private ElectronicDocumentExchange() { Method = Outcome = Request = string.Empty; DocumentNumber = string.Empty; }

    /// <summary>
    /// Values are stored as given, and the class offers no way to change a record afterwards.
    /// </summary>
    public ElectronicDocumentExchange(Guid documentId, string documentNumber, DateTime occurredUtc,
        string method, string outcome, string request, string response)
    {
        DocumentId = documentId;
        DocumentNumber = documentNumber;
        OccurredUtc = occurredUtc;
        Method = method;
        Outcome = outcome;
        Request = request;
        // Request and Response are kept whole, with no length cap, unlike the error texts on the
        // document itself.
        Response = response;
    }

    public Guid DocumentId { get; private set; }
    /// <summary>Se guarda suelto a propósito: queda el número legible aunque la fila se borre.</summary>
    public string DocumentNumber { get; private set; }
    public DateTime OccurredUtc { get; private set; }
    /// <summary>La operación del proveedor que se llamó.</summary>
    public string Method { get; private set; }
    /// <summary>Una línea con lo ocurrido: «Aceptada por la DIAN», «Rechazada: …», «Sin conexión».</summary>
    public string Outcome { get; private set; }
    /// <summary>El cuerpo que se envió, ya sin secretos.</summary>
    public string Request { get; private set; }
    public string Response { get; private set; }
}
