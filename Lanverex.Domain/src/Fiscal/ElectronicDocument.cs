using Lanverex.Domain.Common;

namespace Lanverex.Domain.Fiscal;

/// <summary>
/// Factura electrónica asociada a una venta, o una de sus notas. Un registro por
/// documento; la venta puede tener más de uno. Aquí se guarda el número, el CUFE y
/// el estado del envío.
/// </summary>
public class ElectronicDocument : Entity
{
    private ElectronicDocument() { Number = Prefix = CustomerDocument = CustomerName = string.Empty; }

    /// <summary>
    /// Margen antes del primer intento de envío de un documento recién creado.
    /// </summary>
    public static readonly TimeSpan QueueGrace = TimeSpan.FromMinutes(1);

    /// <summary>
    /// The range supplies only its id and prefix, so the caller must pass a consecutive taken from
    /// that same range. Number joins the prefix and the consecutive with no padding.
    /// </summary>
    public ElectronicDocument(Guid saleId, ElectronicDocumentKind kind, NumberingRange range, long consecutive,
        DateTime issuedUtc, FiscalEnvironment environment, FiscalProvider provider, int customerDocType,
        string customerDocument, string customerName, string? customerEmail, Guid? referenceDocumentId)
    {
        SaleId = saleId;
        Kind = kind;
        RangeId = range.Id;
        Prefix = range.Prefix;
        Consecutive = consecutive;
        Number = $"{range.Prefix}{consecutive}";
        IssuedUtc = issuedUtc;
        Environment = environment;
        Provider = provider;
        CustomerDocType = customerDocType;
        CustomerDocument = customerDocument;
        CustomerName = customerName;
        CustomerEmail = Emails.NormalizeOrNull(customerEmail);
        ReferenceDocumentId = referenceDocumentId;
        Status = ElectronicStatus.Pending;
        // The first attempt is due QueueGrace after issue, one minute after the issue time.
        NextAttemptUtc = issuedUtc + QueueGrace;
    }

    public Guid SaleId { get; private set; }
    public ElectronicDocumentKind Kind { get; private set; }
    /// <summary>
    /// Rango de numeración del que salieron el prefijo y el consecutivo.
    /// </summary>
    public Guid RangeId { get; private set; }
    public string Prefix { get; private set; }
    public long Consecutive { get; private set; }
    /// <summary>Número mostrado y enviado a la API: prefijo + consecutivo (p. ej. «SETP990000942»).</summary>
    public string Number { get; private set; }
    public DateTime IssuedUtc { get; private set; }
    public FiscalEnvironment Environment { get; private set; }
    public FiscalProvider Provider { get; private set; }
    public ElectronicStatus Status { get; private set; }
    /// <summary>Código único de factura devuelto al aceptarse el documento.</summary>
    public string? Cufe { get; private set; }
    /// <summary>Cadena para el código QR de la representación gráfica.</summary>
    public string? QrData { get; private set; }
    /// <summary>Id del documento en el proveedor (trazabilidad y soporte).</summary>
    public string? ProviderReference { get; private set; }

    public int Attempts { get; private set; }
    public DateTime? LastAttemptUtc { get; private set; }
    /// <summary>Próximo intento de envío o de consulta; null si ya no hay nada que hacer.</summary>
    public DateTime? NextAttemptUtc { get; private set; }
    public DateTime? AcceptedUtc { get; private set; }
    public string? LastError { get; private set; }
    public bool IsContingency { get; private set; }

    /// <summary>Factura que esta nota referencia.</summary>
    public Guid? ReferenceDocumentId { get; private set; }

    public int CustomerDocType { get; private set; }
    public string CustomerDocument { get; private set; }
    public string CustomerName { get; private set; }
    public string? CustomerEmail { get; private set; }

    /// <summary>Cuándo salió el correo del documento; no se manda dos veces.</summary>
    public DateTime? EmailSentUtc { get; private set; }
    /// <summary>
    /// Quién entrega el correo: el sistema o el proveedor, nunca los dos.
    /// </summary>
    public EInvoiceEmailSender? EmailSender { get; private set; }
    public string? EmailError { get; private set; }

    /// <summary>Vencimiento del vale de envío exclusivo; ver TryStartSending.</summary>
    public DateTime? SendingUntilUtc { get; private set; }

    public bool IsNote => Kind is ElectronicDocumentKind.CreditNote or ElectronicDocumentKind.PosAdjustmentNote;

    /// <summary>
    /// Reclama el documento para enviarlo. Es un vale con caducidad, no un bloqueo
    /// indefinido: si el proceso muere a medio intercambio, lo recupera solo pasado el
    /// plazo en vez de dejar la factura muda para siempre.
    /// </summary>
    public bool TryStartSending(DateTime nowUtc, TimeSpan lease)
    {
        // A live lease makes a second sender back off with false. An absent or expired lease is
        // taken over, so a crashed sender releases the document by itself.
        if (SendingUntilUtc is { } held && held > nowUtc) return false;
        SendingUntilUtc = nowUtc + lease;
        return true;
    }

    /// <summary>
    /// El documento espera a que despache el que le precede. No cuenta como intento.
    /// </summary>
    public void WaitForOriginal(string reason, DateTime nowUtc)
    {
        // Releases the lease and leaves Attempts unchanged; the document is checked again in five
        // minutes.
        SendingUntilUtc = null;
        Status = ElectronicStatus.Pending;
        LastError = Trim(reason);
        NextAttemptUtc = nowUtc.AddMinutes(5);
    }

    public void MarkSent(string? providerReference, DateTime nowUtc)
    {
        SendingUntilUtc = null;
        Attempts++;
        LastAttemptUtc = nowUtc;
        // A null reference keeps the one already stored.
        ProviderReference = providerReference ?? ProviderReference;
        Status = ElectronicStatus.Sent;
        LastError = null;
        // After sending, the next due step comes two minutes later.
        NextAttemptUtc = nowUtc.AddMinutes(2);
    }

    public void MarkAccepted(string? cufe, string? qrData, string? providerReference, DateTime nowUtc)
    {
        // Aceptado sin pasar por «Enviado» (p. ej. el simulador local): cuenta como un intento.
        if (Status != ElectronicStatus.Sent)
        {
            Attempts++;
            LastAttemptUtc = nowUtc;
        }
        SendingUntilUtc = null;
        Status = ElectronicStatus.Accepted;
        // A blank CUFE or QR keeps the earlier value instead of wiping it.
        Cufe = string.IsNullOrWhiteSpace(cufe) ? Cufe : cufe.Trim();
        QrData = string.IsNullOrWhiteSpace(qrData) ? QrData : qrData.Trim();
        ProviderReference = providerReference ?? ProviderReference;
        AcceptedUtc = nowUtc;
        LastError = null;
        // An accepted document has nothing left to schedule.
        NextAttemptUtc = null;
    }

    /// <summary>El proveedor validó pero rechazó el documento (errores de DIAN o XML).</summary>
    public void MarkRejected(string errors, DateTime nowUtc)
    {
        SendingUntilUtc = null;
        Attempts++;
        LastAttemptUtc = nowUtc;
        Status = ElectronicStatus.Rejected;
        LastError = Trim(errors);
        // Rejection removes the document from the schedule; Renumber or Retry puts it back.
        NextAttemptUtc = null;
    }

    /// <summary>Sin conexión con el proveedor: el documento queda pendiente y se reintenta.</summary>
    public void MarkUnreachable(string error, DateTime nowUtc)
    {
        SendingUntilUtc = null;
        Attempts++;
        LastAttemptUtc = nowUtc;
        Status = ElectronicStatus.Pending;
        // Any unreachable attempt flags the document as contingency, and nothing in this class
        // clears the flag.
        IsContingency = true;
        LastError = Trim(error);
        // The wait doubles per attempt up to 60 minutes: 2, 4, 8, 16, 32, then 60 from the sixth
        // attempt on.
        NextAttemptUtc = nowUtc.AddMinutes(Math.Min(60, Math.Pow(2, Math.Min(Attempts, 6))));
    }

    /// <summary>
    /// DIAN rechazó el número: hay que volver a enviar con otro. Solo un documento rechazado
    /// se renumera, y el rango tiene que ser del mismo tipo de documento.
    /// </summary>
    public void Renumber(NumberingRange range, long consecutive, DateTime nowUtc)
    {
        if (Status != ElectronicStatus.Rejected)
            throw new DomainException("einvoice.renumber_status", "Solo se cambia el número de un documento rechazado por la DIAN.");
        if (range.Kind != Kind)
            throw new DomainException("einvoice.renumber_kind", "El rango no corresponde a este tipo de documento.");

        // Range id, prefix, consecutive and number change together, so Number always matches
        // RangeId.
        RangeId = range.Id;
        Prefix = range.Prefix;
        Consecutive = consecutive;
        Number = $"{range.Prefix}{consecutive}";
        // CUFE, QR and provider reference belonged to the rejected number and are cleared.
        // Attempts is kept.
        Cufe = QrData = ProviderReference = null;

        SendingUntilUtc = null;
        Status = ElectronicStatus.Pending;
        NextAttemptUtc = nowUtc;
    }

    /// <summary>Reintenta un documento que aún no ha sido aceptado, con los datos del cliente.</summary>
    public void Retry(int customerDocType, string customerDocument, string customerName, string? customerEmail, DateTime nowUtc)
    {
        // Any status other than Accepted can be retried, Sent and Rejected included, and the
        // customer data is replaced in full.
        if (Status == ElectronicStatus.Accepted)
            throw new DomainException("einvoice.accepted", "El documento ya fue aceptado por la DIAN.");
        CustomerDocType = customerDocType;
        CustomerDocument = customerDocument;
        CustomerName = customerName;
        CustomerEmail = Emails.NormalizeOrNull(customerEmail);
        Status = ElectronicStatus.Pending;
        NextAttemptUtc = nowUtc;
    }

    /// <summary>El documento se entregó por correo.</summary>
    public void MarkEmailed(DateTime nowUtc, EInvoiceEmailSender sender = EInvoiceEmailSender.Lanverex)
    {
        // Clears any earlier email error.
        EmailSentUtc = nowUtc;
        EmailSender = sender;
        EmailError = null;
    }

    /// <summary>Qué responsable entrega el correo oficial.</summary>
    public void SetProviderEmail(bool requested)
    {
        if (EmailSentUtc is not null) return; // ya salió del sistema: no se cambia de responsable
        // Unless it is requested, the sender is left null rather than set to the system;
        // MarkEmailed sets it when the mail goes out.
        EmailSender = requested ? EInvoiceEmailSender.Provider : null;
    }

    /// <summary>El correo lo entrega el proveedor.</summary>
    public bool ProviderSendsEmail => EmailSender == EInvoiceEmailSender.Provider;

    public void MarkEmailFailed(string error) => EmailError = Trim(error);

    /// <summary>
    /// Stored texts are capped at 2000 characters.
    /// </summary>
    private static string Trim(string text) => text.Length <= 2000 ? text : text[..2000];
}
