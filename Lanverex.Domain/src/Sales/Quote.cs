/*
 * Manages a quote, order or similar document. While it is Open, SetLines can replace its lines and
 * total discount, and it ends once, either converted into a sale through MarkConverted or
 * cancelled. Every method that changes it checks Status first and throws if the document is no
 * longer Open.
 */
using Lanverex.Domain.Common;

namespace Lanverex.Domain.Sales;

/// <summary>
/// Cotización, pedido o separado sin factura. Termina en venta o se anula.
/// </summary>
public class Quote : Entity
{
    private readonly List<DocumentLine> _lines = [];

    private Quote()
    {
        Number = string.Empty;
        CustomerName = CustomerDocument = UserName = string.Empty;
    }

    public Quote(
        QuoteKind kind, string number, DateTime createdUtc, Guid customerId, string customerName,
        string? customerDocument, DateOnly? validUntil, string? notes, Guid userId, string userName, Guid branchId)
    {
        Kind = kind;
        Number = number;
        CreatedUtc = createdUtc;
        CustomerId = customerId;
        CustomerName = customerName;
        CustomerDocument = customerDocument;
        ValidUntil = validUntil;
        Notes = string.IsNullOrWhiteSpace(notes) ? null : notes.Trim();
        UserId = userId;
        UserName = userName;
        BranchId = branchId;
        Status = QuoteStatus.Open;
    }

    public QuoteKind Kind { get; private set; }
    public string Number { get; private set; }
    public DateTime CreatedUtc { get; private set; }
    public Guid CustomerId { get; private set; }
    public string CustomerName { get; private set; }
    public string? CustomerDocument { get; private set; }
    public DateOnly? ValidUntil { get; private set; }
    public string? Notes { get; private set; }
    public Guid UserId { get; private set; }
    public string UserName { get; private set; }
    public Guid BranchId { get; private set; }
    public QuoteStatus Status { get; private set; }
    public Guid? SaleId { get; private set; }
    public string? SaleNumber { get; private set; }
    public decimal Total { get; private set; }
    public DiscountKind TotalDiscountKind { get; private set; }
    public decimal TotalDiscountValue { get; private set; }
    public IReadOnlyCollection<DocumentLine> Lines => _lines;

    public void SetLines(IEnumerable<DocumentLine> lines, Discount totalDiscount)
    {
        if (Status != QuoteStatus.Open) throw new DomainException("quote.closed", "El documento ya fue convertido o anulado.");
        // Unlike Layaway, lines are replaced as a whole on each call: the old list is cleared
        // before the new one is added.
        _lines.Clear();
        _lines.AddRange(lines);
        if (_lines.Count == 0) throw new DomainException("quote.empty", "Agregue al menos un producto.");
        // The total discount is stored only as its kind and value and is not applied here; Total
        // is the plain sum of the line totals, so any share of that discount must already be in
        // them.
        TotalDiscountKind = totalDiscount.Kind;
        TotalDiscountValue = totalDiscount.Value;
        Total = _lines.Sum(l => l.Total);
    }

    /// <summary>
    /// Only plain quotes with a ValidUntil date can expire, and only after that day: a quote valid
    /// until day 10 is not expired on day 10 and is expired on day 11. Other kinds, or a missing
    /// date, never expire.
    /// </summary>
    public bool IsExpired(DateOnly today) => Kind == QuoteKind.Quote && ValidUntil is { } until && today > until;

    public void MarkConverted(Guid saleId, string saleNumber)
    {
        if (Status != QuoteStatus.Open) throw new DomainException("quote.closed", "El documento ya fue convertido o anulado.");
        Status = QuoteStatus.Converted;
        SaleId = saleId;
        SaleNumber = saleNumber;
    }

    public void Cancel()
    {
        if (Status != QuoteStatus.Open) throw new DomainException("quote.closed", "El documento ya fue convertido o anulado.");
        Status = QuoteStatus.Cancelled;
    }
}
