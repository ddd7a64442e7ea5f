/*
 * Tracks a layaway: SetLines fixes its lines and Total once, AddPayment raises Paid without
 * letting it pass Total, and Complete closes it into a sale only when Balance is exactly zero.
 * Complete and Cancel both require Open, so each layaway closes once and ClosedUtc records when.
 */
using Lanverex.Domain.Common;

namespace Lanverex.Domain.Sales;

/// <summary>
/// Apartado: el cliente paga cuotas y retira cuando cancela el saldo.
/// </summary>
public class Layaway : Entity
{
    private readonly List<DocumentLine> _lines = [];

    private Layaway()
    {
        Number = string.Empty;
        CustomerName = CustomerDocument = string.Empty;
    }

    public Layaway(
        string number, DateTime createdUtc, Guid customerId, string customerName,
        string? customerDocument, DateOnly? dueOn, Guid warehouseId, Guid userId)
    {
        Number = number;
        CreatedUtc = createdUtc;
        CustomerId = customerId;
        CustomerName = customerName;
        CustomerDocument = customerDocument;
        DueOn = dueOn;
        WarehouseId = warehouseId;
        UserId = userId;
        Status = LayawayStatus.Open;
    }

    public string Number { get; private set; }
    public DateTime CreatedUtc { get; private set; }
    public Guid CustomerId { get; private set; }
    public string CustomerName { get; private set; }
    public string? CustomerDocument { get; private set; }
    public DateOnly? DueOn { get; private set; }
    public Guid WarehouseId { get; private set; }
    public Guid UserId { get; private set; }
    public LayawayStatus Status { get; private set; }
    public decimal Total { get; private set; }
    public decimal Paid { get; private set; }
    public Guid? SaleId { get; private set; }
    public string? SaleNumber { get; private set; }
    public DateTime? ClosedUtc { get; private set; }
    public IReadOnlyCollection<DocumentLine> Lines => _lines;

    /// <summary>Saldo por cubrir; cuando llega a cero el apartado se puede cerrar.</summary>
    public decimal Balance => Total - Paid;

    public void SetLines(IEnumerable<DocumentLine> lines)
    {
        // Lines can be set only once; a second call fails before anything is added.
        if (_lines.Count > 0) throw new DomainException("layaway.lines_set", "Las líneas del apartado ya están definidas.");
        _lines.AddRange(lines);
        // The empty check runs after AddRange, so an empty sequence adds nothing and then fails.
        // Total is the sum of the line totals; for example, lines of 30,000 and 70,000 give
        // 100,000.
        if (_lines.Count == 0) throw new DomainException("layaway.empty", "Agregue al menos un producto.");
        Total = _lines.Sum(l => l.Total);
    }

    /// <summary>Registra un abono ya cobrado y nunca por encima del saldo.</summary>
    public void AddPayment(decimal amount)
    {
        if (Status != LayawayStatus.Open) throw new DomainException("layaway.closed", "El apartado ya está cerrado.");
        if (amount <= 0) throw new DomainException("layaway.amount", "El abono debe ser mayor que cero.");
        // Example: Total 100,000 and Paid 60,000 leave Balance 40,000; a payment of 50,000 is
        // refused, while 40,000 brings Balance to zero. Before SetLines, Total and Balance are
        // zero, so every payment is refused here.
        if (amount > Balance) throw new DomainException("layaway.overpaid", $"El abono supera el saldo pendiente ({Balance:N0}).");
        Paid += amount;
    }

    public void Complete(Guid saleId, string saleNumber, DateTime nowUtc)
    {
        if (Status != LayawayStatus.Open) throw new DomainException("layaway.closed", "El apartado ya está cerrado.");
        // Requires an exact zero balance; AddPayment keeps Paid from exceeding Total, so Balance
        // cannot drop below zero through it.
        if (Balance != 0) throw new DomainException("layaway.balance", $"Falta pagar {Balance:N0} para entregar el apartado.");
        Status = LayawayStatus.Completed;
        SaleId = saleId;
        SaleNumber = saleNumber;
        ClosedUtc = nowUtc;
    }

    public void Cancel(DateTime nowUtc)
    {
        if (Status != LayawayStatus.Open) throw new DomainException("layaway.closed", "El apartado ya está cerrado.");
        Status = LayawayStatus.Cancelled;
        ClosedUtc = nowUtc;
    }
}
