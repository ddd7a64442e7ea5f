using Lanverex.Domain.Common;

namespace Lanverex.Domain.Restaurant;

/// <summary>
/// A ticket queued for a thermal printer: the kitchen copy for a station, or the bill for the till.
/// All tickets share this table; <see cref="Kind"/> decides how a client renders <see cref="Content"/>.
/// </summary>
public class KitchenTicket : Entity
{
    private KitchenTicket() { Title = Content = string.Empty; }

    public KitchenTicket(Guid orderId, Guid? stationId, KitchenTicketKind kind,
        string title, string content, DateTime nowUtc)
    {
        OrderId = orderId;
        StationId = stationId;
        Kind = kind;
        Title = title;
        Content = content;
        CreatedUtc = nowUtc;
    }

    public Guid OrderId { get; private set; }
    public Guid? StationId { get; private set; }
    public KitchenTicketKind Kind { get; private set; }
    public string Title { get; private set; }

    /// <summary>Plain text, about 32 characters per line — printed as-is.</summary>
    public string Content { get; private set; }
    public DateTime CreatedUtc { get; private set; }
    public DateTime? PrintedUtc { get; private set; }
    public string? PrintedOn { get; private set; }
    public int Attempts { get; private set; }
    public string? LastError { get; private set; }

    /// <summary>
    /// MarkFailed leaves the ticket pending. Only MarkPrinted ends it.
    /// </summary>
    public bool IsPending => PrintedUtc is null;

    public void MarkPrinted(string printer, DateTime nowUtc)
    {
        PrintedUtc = nowUtc;
        PrintedOn = printer;
        // Attempts counts the successful try too, so a ticket printed on the first try shows 1.
        Attempts++;
        LastError = null;
    }

    public void MarkFailed(string error)
    {
        Attempts++;
        // Stored errors are capped at 300 characters; a 450-character message keeps its first 300.
        LastError = error.Length > 300 ? error[..300] : error;
    }
}
