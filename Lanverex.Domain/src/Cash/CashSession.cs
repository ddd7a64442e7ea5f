using Lanverex.Domain.Common;
using Lanverex.Domain.Sales;

namespace Lanverex.Domain.Cash;

/// <summary>One shift at one register.</summary>
public class CashSession : Entity
{
    /// <summary>
    /// Only Close adds counts, so the list stays empty while the shift is open.
    /// </summary>
    private readonly List<CashSessionCount> _counts = new();

    private CashSession()
    {
        OpenedByName = string.Empty;
    }

    public CashSession(Guid registerId, Guid branchId, Guid? warehouseId, Guid openedById, string openedByName,
                       decimal openingAmount, DateTime nowUtc)
    {
        // A zero opening amount is allowed; only negatives are refused.
        if (openingAmount < 0)
            throw new DomainException("cash.opening_negative", "La base no puede ser negativa.");

        if (branchId == Guid.Empty)
            throw new DomainException("cash.branch_required", "La caja no tiene sede.");

        RegisterId = registerId;
        BranchId = branchId;
        WarehouseId = warehouseId;
        OpenedById = openedById;
        OpenedByName = openedByName;
        OpeningAmount = openingAmount;
        OpenedUtc = nowUtc;
        Status = CashSessionStatus.Open;
    }

    public Guid RegisterId { get; private set; }
    public Guid BranchId { get; private set; }
    public Guid? WarehouseId { get; private set; }
    public Guid OpenedById { get; private set; }
    public string OpenedByName { get; private set; }
    public DateTime OpenedUtc { get; private set; }
    public decimal OpeningAmount { get; private set; }
    public CashSessionStatus Status { get; private set; }
    public Guid? ClosedById { get; private set; }
    public string? ClosedByName { get; private set; }
    public DateTime? ClosedUtc { get; private set; }
    public string? ZNumber { get; private set; }

    // --- The Z, when the shift was closed on the fiscal printer ---

    public int? FiscalZNumber { get; private set; }
    public string? FiscalMachineSerial { get; private set; }

    /// <summary>Records the Z number the fiscal printer reported for this shift, and the
    /// printer's serial.</summary>
    public void SetFiscalZ(int? zNumber, string? machineSerial)
    {
        // The fiscal Z can only be recorded while the shift is open, so it has to be set before
        // Close.
        if (!IsOpen)
            throw new DomainException("cash.already_closed", "El turno ya está cerrado.");

        FiscalZNumber = zNumber;
        // A blank serial is stored as null. Otherwise it is trimmed and uppercased, so the same
        // printer matches whatever the case.
        FiscalMachineSerial = string.IsNullOrWhiteSpace(machineSerial) ? null : machineSerial.Trim().ToUpperInvariant();
    }
    public string? CloseNotes { get; private set; }

    public IReadOnlyCollection<CashSessionCount> Counts => _counts;
    public bool IsOpen => Status == CashSessionStatus.Open;

    /// <param name="expected">What ought to be in each payment method.</param>
    /// <param name="counted">What the cashier counted in each payment method.</param>
    /// <param name="foreign">Cash counted in foreign currencies, each with its rate. Each becomes its own
    /// count, so its difference is kept in that currency. Null when there is none.</param>
    public void Close(Guid userId, string userName, DateTime nowUtc,
                      IReadOnlyDictionary<PaymentMethod, decimal> expected,
                      IReadOnlyDictionary<PaymentMethod, decimal> counted,
                      string? zNumber, string? notes, IReadOnlyList<ForeignCashCount>? foreign = null)
    {
        // Refusing a second close keeps counts from being appended twice.
        if (!IsOpen)
            throw new DomainException("cash.already_closed", "El turno ya está cerrado.");

        // The union covers methods that have only an expected or only a counted amount, and the
        // missing side counts as 0. The ordering adds the counts in a fixed method order.
        var pending = new List<CashSessionCount>();
        foreach (var method in expected.Keys.Union(counted.Keys).Order())
        {
            var expectedAmount = expected.GetValueOrDefault(method);
            var countedAmount = counted.GetValueOrDefault(method);

            // Only the counted amount is checked. A negative expected amount is accepted: expected
            // -5 against counted 0 gives a difference of 5.
            if (countedAmount < 0)
                throw new DomainException("cash.count_negative", "Lo contado no puede ser negativo.");

            pending.Add(new CashSessionCount(Id, method, expectedAmount, countedAmount));
        }

        foreach (var f in foreign ?? Array.Empty<ForeignCashCount>())
        {
            if (f.Counted < 0)
                throw new DomainException("cash.count_negative", "Lo contado no puede ser negativo.");

            if (f.Rate <= 0)
                throw new DomainException("rate.value", "Falta la tasa de " + f.Currency + " para cerrar.");

            // A foreign count is always recorded as cash, with its currency uppercased so the same
            // currency compares equal.
            pending.Add(new CashSessionCount(Id, PaymentMethod.Cash, f.Expected, f.Counted,
                f.Currency.Trim().ToUpperInvariant(), f.Rate));
        }

        _counts.AddRange(pending);

        // The status changes only after every count has passed validation.
        Status = CashSessionStatus.Closed;
        ClosedById = userId;
        ClosedByName = userName;
        ClosedUtc = nowUtc;
        ZNumber = zNumber;
        // Null notes stay null, while whitespace-only notes become an empty string.
        CloseNotes = notes?.Trim();
    }
}

/// <summary>What one foreign currency was expected and counted at on closing, in that currency,
/// with its rate.</summary>
public sealed record ForeignCashCount(string Currency, decimal Expected, decimal Counted, decimal Rate);

/// <summary>
/// One line of a closing: either a payment method in the local currency, or cash in one foreign
/// currency.
/// </summary>
public class CashSessionCount
{
    private CashSessionCount()
    {
    }

    /// <param name="currency">Blank for the local currency; set on what was counted in a foreign currency.</param>
    /// <param name="rate">The foreign currency's worth in the local currency; 1 for the local currency.</param>
    internal CashSessionCount(Guid sessionId, PaymentMethod method, decimal expected, decimal counted,
        string currency = "", decimal rate = 1)
    {
        CashSessionId = sessionId;
        Method = method;
        Currency = currency;
        Rate = rate;
        Expected = expected;
        Counted = counted;
        // Positive means over and negative means short. Counted 95 against expected 100 gives -5.
        Difference = counted - expected;
    }

    public string Currency { get; private set; } = "";
    /// <summary>
    /// The defaults describe the local currency (blank currency, rate 1), so LegalDifference
    /// returns Difference unchanged. A foreign count short by 2.5 at rate 3900.126 gives -9750.315,
    /// which rounds to -9750.32.
    /// </summary>
    public decimal Rate { get; private set; } = 1m;

    public Guid CashSessionId { get; private set; }
    public PaymentMethod Method { get; private set; }
    public decimal Expected { get; private set; }
    public decimal Counted { get; private set; }

    /// <summary>What this line is short or over by, in <see cref="Currency"/>.</summary>
    public decimal Difference { get; private set; }

    /// <summary>The difference in the local currency: converted at <see cref="Rate"/> and rounded
    /// to cents for a foreign currency, unchanged otherwise.</summary>
    public decimal LegalDifference =>
        Currency.Length == 0 ? Difference : decimal.Round(Difference * Rate, 2, MidpointRounding.AwayFromZero);
}

/// <summary>One denomination the cashier counted, e.g. 15 tens.</summary>
public class CashSessionDenomination
{
    private CashSessionDenomination()
    {
    }

    public CashSessionDenomination(Guid sessionId, decimal value, int quantity, string currency = "")
    {
        // Zero is refused for both, so only denominations actually present are recorded.
        if (value <= 0 || quantity <= 0)
            throw new DomainException("cash.denomination_invalid", "El conteo de billetes y monedas tiene valores inválidos.");

        CashSessionId = sessionId;
        Currency = currency;
        Value = value;
        Quantity = quantity;
        // For example, 15 tens give a subtotal of 150.
        Subtotal = value * quantity;
    }

    public Guid CashSessionId { get; private set; }
    public decimal Value { get; private set; }
    public int Quantity { get; private set; }
    public decimal Subtotal { get; private set; }
    public string Currency { get; private set; } = "";
}
