namespace Lanverex.Domain.Common;

/// <summary>
/// La llave de operación que manda el cliente: una escritura que la lleva se hace una sola vez y un
/// reintento devuelve el documento que dejó la primera.
/// </summary>
public class OperationRecord
{
    private OperationRecord() { }

    public OperationRecord(Guid key, OperationKind kind, Guid? userId, DateTime createdUtc)
    {
        Key = key;
        Kind = kind;
        UserId = userId;
        CreatedUtc = createdUtc;
    }

    public Guid Key { get; private set; }
    public OperationKind Kind { get; private set; }
    public Guid? UserId { get; private set; }
    public DateTime CreatedUtc { get; private set; }
    public Guid? DocumentId { get; private set; }

    /// <summary>El resultado serializado, para repetirlo cuando no hay documento que recargar.</summary>
    public string? Response { get; private set; }

    public void Complete(Guid? documentId, string? response)
    {
        DocumentId = documentId;
        Response = response;
    }
}
