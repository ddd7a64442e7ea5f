using System.Net;
using Lanverex.Domain.Common;

namespace Lanverex.Domain.Scales;

/// <summary>
/// Balanza de etiquetar en red LAN: el producto se manda al puerto de escucha
/// (3000 por defecto) y el ticket de venta vuelve al puerto de envío (3001).
/// </summary>
public class LabelScale : Entity, IDeletable
{
    // Marca de la balanza: define el protocolo que la habla.
    public const string Dibal = "Dibal";
    /// <summary>
    /// Brand comparisons are ordinal and case-sensitive, so "sat" or "dibal" is rejected in Update.
    /// </summary>
    public const string Sat = "SAT";

    public string Name { get; private set; } = "";
    /// <summary>Marca de la balanza: define el protocolo que la habla.</summary>
    public string Brand { get; private set; } = Dibal;
    /// <summary>Modelo: 500RANGE en una Dibal, PS30 en una SAT.</summary>
    public string Model { get; private set; } = "500RANGE";
    /// <summary>IP de la balanza en la red local, p.ej. 192.168.1.195.</summary>
    public string Ip { get; private set; } = "";
    /// <summary>Puerto de escucha: por donde entran los productos; 3000 por defecto.</summary>
    public int SendPort { get; private set; } = 3000;
    /// <summary>Puerto de envío: por donde sale el ticket de venta hacia el servidor; 3001 por defecto.</summary>
    public int ReceivePort { get; private set; } = 3001;
    /// <summary>Enviar el catálogo de productos a la balanza (a petición).</summary>
    public bool SendProducts { get; private set; } = true;
    /// <summary>Recibir los tickets de venta de la balanza y cargarlos en el POS.</summary>
    public bool ReceiveTickets { get; private set; } = true;
    public bool IsActive { get; private set; } = true;

    /// <summary>IP del servidor que recibe los tickets de la balanza; nulo mientras no se indique.</summary>
    public string? PcIp { get; private set; }

    /// <summary>Momento del borrado. Nulo mientras tanto: el borrado es reversible.</summary>
    public DateTime? DeletedUtc { get; private set; }
    public Guid? DeletedById { get; private set; }

    /// <summary>Borrado lógico: se desactiva la balanza y se marca quién y cuándo la borró.</summary>
    public void MarkDeleted(Guid userId, DateTime nowUtc)
    {
        IsActive = false;
        DeletedUtc = nowUtc;
        DeletedById = userId;
    }

    /// <summary>
    /// Kept for EF Core. It skips Update, so none of its validation applies when loading.
    /// </summary>
    private LabelScale() { }

    /// <summary>
    /// The constructor goes through Update, so a new scale follows the same rules and SAT overrides
    /// as an edit.
    /// </summary>
    public LabelScale(string name, string ip, int sendPort, int receivePort,
        string? pcIp, bool sendProducts, bool receiveTickets, bool isActive, string brand = Dibal)
        => Update(name, ip, sendPort, receivePort, pcIp, sendProducts, receiveTickets, isActive, brand);

    public bool IsSat => Brand == Sat;

    public void Update(string name, string ip, int sendPort, int receivePort,
        string? pcIp, bool sendProducts, bool receiveTickets, bool isActive, string brand = Dibal)
    {
        // Every check runs before the first assignment, so a rejected update leaves the scale
        // unchanged.
        if (brand is not (Dibal or Sat))
            throw new DomainException("scale.brand", "Marca de balanza no admitida (Dibal o SAT).");
        if (string.IsNullOrWhiteSpace(name))
            throw new DomainException("scale.name", "Indique el nombre de la balanza.");
        if (!IsIPv4(ip))
            throw new DomainException("scale.ip", "La IP de la balanza no es válida (por ejemplo, 192.168.1.195).");
        // A blank server IP is allowed and stored as null. Anything else must be a dotted IPv4
        // address.
        if (!string.IsNullOrWhiteSpace(pcIp) && !IsIPv4(pcIp))
            throw new DomainException("scale.pc_ip", "La IP del servidor no es válida.");
        // Both ports are checked even for a SAT, although a SAT then gets 5001 for both
        // regardless.
        if (sendPort is < 1 or > 65535 || receivePort is < 1 or > 65535)
            throw new DomainException("scale.port", "Los puertos van de 1 a 65535.");

        Name = name.Trim();
        Ip = ip.Trim();
        SendPort = sendPort;
        ReceivePort = receivePort;
        PcIp = string.IsNullOrWhiteSpace(pcIp) ? null : pcIp.Trim();
        SendProducts = sendProducts;
        ReceiveTickets = receiveTickets;
        IsActive = isActive;
        Brand = brand;
        // The model is always derived from the brand and is never taken from the caller.
        Model = brand == Sat ? "PS30" : "500RANGE";
        // Una SAT usa el puerto 5001 en ambos sentidos, sin IP de servidor, y no envía tickets de venta.
        if (brand == Sat)
        {
            SendPort = 5001;
            ReceivePort = 5001;
            PcIp = null;
            ReceiveTickets = false;
        }
    }

    private static bool IsIPv4(string? s) =>
        IPAddress.TryParse(s?.Trim(), out var ip) && ip.AddressFamily == System.Net.Sockets.AddressFamily.InterNetwork
        && s!.Trim().Count(c => c == '.') == 3;
}

/// <summary>Fingerprint del producto tal como quedó la última vez enviado a una balanza.</summary>
public class ScaleProductSync
{
    private ScaleProductSync() { }

    public ScaleProductSync(Guid scaleId, Guid productId)
    {
        ScaleId = scaleId;
        ProductId = productId;
    }

    public Guid ScaleId { get; private set; }
    public Guid ProductId { get; private set; }
    /// <summary>Fingerprint del producto tal como quedó enviado a la balanza.</summary>
    public string? SentFingerprint { get; private set; }
    public DateTime? SentUtc { get; private set; }
    /// <summary>Motivo del último rechazo.</summary>
    public string? Error { get; private set; }
    public string? ErrorFingerprint { get; private set; }

    public void MarkSent(string fingerprint, DateTime nowUtc)
    {
        // A successful send clears any earlier rejection.
        SentFingerprint = fingerprint;
        SentUtc = nowUtc;
        Error = null;
        ErrorFingerprint = null;
    }

    public void MarkRejected(string fingerprint, string error)
    {
        // A rejection leaves SentFingerprint and SentUtc alone, so the last successful send is
        // still on record. ErrorFingerprint records which product state was rejected.
        Error = error;
        ErrorFingerprint = fingerprint;
    }
}

/// <summary>
/// Ticket enviado por la balanza al cobrar: se carga en una venta y queda atado
/// a ella al cobrarse, para no cobrarlo dos veces.
/// </summary>
public class ScaleTicket : Entity
{
    private readonly List<ScaleTicketLine> _lines = [];

    public string Number { get; private set; } = "";
    /// <summary>La trama cruda, tal como la envió la balanza.</summary>
    public string Raw { get; private set; } = "";

    private ScaleTicket() { }

    public ScaleTicket(Guid scaleId, string number, DateTime saleUtc, decimal total,
        string raw, string? warnings, bool complete, DateTime receivedUtc)
    {
        ScaleId = scaleId;
        Number = number;
        SaleUtc = saleUtc;
        Total = total;
        Raw = raw;
        // Whitespace-only warnings are stored as null.
        Warnings = string.IsNullOrWhiteSpace(warnings) ? null : warnings;
        IsComplete = complete;
        ReceivedUtc = receivedUtc;
        // Every ticket starts as Pending, whether or not it is complete.
        Status = ScaleTicketStatus.Pending;
    }

    public Guid ScaleId { get; private set; }
    public DateTime SaleUtc { get; private set; }
    public decimal Total { get; private set; }
    public string? Warnings { get; private set; }
    public bool IsComplete { get; private set; }
    public DateTime ReceivedUtc { get; private set; }

    public ScaleTicketStatus Status { get; private set; }
    /// <summary>Borrador donde está cargado, estando <see cref="ScaleTicketStatus.InCart"/>.</summary>
    public Guid? DraftId { get; private set; }
    public Guid? SaleId { get; private set; }
    public string? SaleNumber { get; private set; }
    public DateTime? ClosedUtc { get; private set; }

    public IReadOnlyCollection<ScaleTicketLine> Lines => _lines;

    /// <summary>Agrega una línea del tiquete en la posición indicada.</summary>
    public void AddLine(int position, string plu, decimal weightKg, decimal amount, decimal unitPrice)
        => _lines.Add(new ScaleTicketLine(Id, position, plu, weightKg, amount, unitPrice));

    /// <summary>Queda cargado en el <paramref name="draftId">borrador</paramref> de la caja que lo tomó.</summary>
    public void LoadInto(Guid draftId)
    {
        // Only Charged and Voided are refused. A ticket already InCart can be loaded again, and
        // its DraftId is then replaced by the new draft.
        if (Status == ScaleTicketStatus.Charged)
            throw new DomainException("scale_ticket.charged",
                $"El tiquete {Number} ya se cobró en la venta {SaleNumber}.");
        if (Status == ScaleTicketStatus.Voided)
            throw new DomainException("scale_ticket.voided", $"El tiquete {Number} está anulado.");
        Status = ScaleTicketStatus.InCart;
        DraftId = draftId;
    }

    /// <summary>Se quita de su borrador sin cobrarse: vuelve a estar disponible.</summary>
    public void Release()
    {
        // Release does nothing unless the ticket is InCart, so it is harmless on Pending, Charged
        // or Voided tickets.
        if (Status != ScaleTicketStatus.InCart) return;
        Status = ScaleTicketStatus.Pending;
        DraftId = null;
    }

    /// <summary>La venta se cobró: el tiquete queda atado a ella —número de venta y fecha—.</summary>
    public void MarkCharged(Guid saleId, string saleNumber, DateTime nowUtc)
    {
        // MarkCharged does not check the current status. DraftId is cleared because the ticket now
        // belongs to the sale.
        Status = ScaleTicketStatus.Charged;
        SaleId = saleId;
        SaleNumber = saleNumber;
        DraftId = null;
        ClosedUtc = nowUtc;
    }

    public void Void(DateTime nowUtc)
    {
        if (Status == ScaleTicketStatus.Charged)
            throw new DomainException("scale_ticket.charged",
                $"El tiquete {Number} ya se cobró: anule la venta {SaleNumber}.");
        // Only a ticket that is neither charged nor in a cart reaches Voided.
        if (Status == ScaleTicketStatus.InCart)
            throw new DomainException("scale_ticket.in_cart",
                $"El tiquete {Number} está cargado en una venta: quítelo de la venta primero.");
        Status = ScaleTicketStatus.Voided;
        ClosedUtc = nowUtc;
    }
}

/// <summary>Línea de un ticket de la balanza. El importe es el del ticket, no peso×precio recalculado.</summary>
public class ScaleTicketLine
{
    private ScaleTicketLine() { }

    /// <summary>
    /// The constructor is internal, so outside the domain assembly lines are only created through
    /// ScaleTicket.AddLine.
    /// </summary>
    internal ScaleTicketLine(Guid ticketId, int position, string plu, decimal weightKg, decimal amount, decimal unitPrice)
    {
        TicketId = ticketId;
        Position = position;
        Plu = plu;
        WeightKg = weightKg;
        Amount = amount;
        UnitPrice = unitPrice;
    }

    public Guid TicketId { get; private set; }
    public int Position { get; private set; }
    public string Plu { get; private set; } = "";
    public decimal WeightKg { get; private set; }
    public decimal Amount { get; private set; }
    public decimal UnitPrice { get; private set; }
}
