using Lanverex.Domain.Catalog;

namespace Lanverex.Domain.Inventory;

/// <summary>
/// Conteo físico de una bodega. Se congela el stock esperado al abrirlo y se
/// reconcilia al cerrar, generando el ajuste de inventario.
/// </summary>
public class PhysicalCount : Common.Entity
{
    private readonly List<PhysicalCountLine> _lines = [];

    private PhysicalCount()
    {
        Number = Scope = string.Empty;
    }

    public PhysicalCount(string number, Guid warehouseId, string scope, DateTime openedUtc, Guid userId)
    {
        Number = number;
        WarehouseId = warehouseId;
        Scope = scope;
        OpenedUtc = openedUtc;
        OpenedById = userId;
        Status = PhysicalCountStatus.Open;
    }

    public string Number { get; private set; }
    public Guid WarehouseId { get; private set; }
    public string Scope { get; private set; }
    public DateTime OpenedUtc { get; private set; }
    public Guid OpenedById { get; private set; }
    public DateTime? AppliedUtc { get; private set; }
    public Guid? AppliedById { get; private set; }
    public string? AdjustmentNumber { get; private set; }
    public PhysicalCountStatus Status { get; private set; }

    public IReadOnlyCollection<PhysicalCountLine> Lines => _lines;

    /// <summary>Agrega un producto al conteo (o conserva su línea si ya estaba).</summary>
    public void AddProduct(Product product, decimal expected)
    {
        // A product already in the count is left alone: its first expected quantity and cost are
        // kept.
        if (_lines.Any(l => l.ProductId == product.Id)) return;
        // The expected stock and the product's current cost are frozen on the line at this moment.
        _lines.Add(new PhysicalCountLine(Id, product.Id, product.Code, product.Name, expected, product.Cost));
    }

    /// <summary>
    /// Registra un conteo. Suma (varias lecturas del mismo artículo) salvo que se
    /// indique reemplazo.
    /// </summary>
    public PhysicalCountLine Count(Guid productId, decimal quantity, bool replace, DateTime nowUtc)
    {
        EnsureOpen();
        var line = _lines.FirstOrDefault(l => l.ProductId == productId)
                   ?? throw new Common.DomainException("count.product_not_in_scope", "El producto no está en este conteo.");
        // Without replace, readings add up from 0 for an uncounted product: 5 then 3 gives 8, and
        // a replace with 6 then gives 6. A negative reading works as a correction as long as the
        // total stays at 0 or above.
        line.Set(replace ? quantity : (line.Counted ?? 0) + quantity, nowUtc);
        return line;
    }

    public void MarkApplied(Guid userId, DateTime nowUtc, string adjustmentNumber)
    {
        EnsureOpen();
        // Applied and Cancelled are both final; EnsureOpen then rejects further counts and state
        // changes.
        Status = PhysicalCountStatus.Applied;
        AppliedById = userId;
        AppliedUtc = nowUtc;
        AdjustmentNumber = adjustmentNumber;
    }

    public void Cancel()
    {
        EnsureOpen();
        Status = PhysicalCountStatus.Cancelled;
    }

    private void EnsureOpen()
    {
        if (Status != PhysicalCountStatus.Open)
            throw new Common.DomainException("count.closed", "El conteo ya fue conciliado o anulado.");
    }
}

public class PhysicalCountLine
{
    private PhysicalCountLine()
    {
        ProductCode = ProductName = string.Empty;
    }

    internal PhysicalCountLine(Guid countId, Guid productId, string code, string name,
        decimal expected, decimal unitCost)
    {
        CountId = countId;
        ProductId = productId;
        ProductCode = code;
        ProductName = name;
        Expected = expected;
        UnitCost = unitCost;
    }

    public Guid CountId { get; private set; }
    public Guid ProductId { get; private set; }
    public string ProductCode { get; private set; }
    public string ProductName { get; private set; }

    /// <summary>Stock de sistema al abrir el conteo.</summary>
    public decimal Expected { get; private set; }

    /// <summary>Cantidad física contada. Null mientras el producto no se ha contado.</summary>
    public decimal? Counted { get; private set; }

    public decimal UnitCost { get; private set; }
    public DateTime? CountedUtc { get; private set; }

    /// <summary>Sistema al momento de la conciliación, si el conteo aún recibía movimientos.</summary>
    public decimal? ExpectedAtCount { get; private set; }

    /// <summary>Diferencia (contado − esperado) tomando el mejor esperado conocido.</summary>
    public decimal Difference => DifferenceAgainst(ExpectedAtCount ?? Expected);

    /// <summary>Diferencia (contado − esperado) contra un esperado recalculado; cero si aún no se ha contado.</summary>
    public decimal DifferenceAgainst(decimal expected) => Counted is { } counted ? counted - expected : 0;

    internal void Set(decimal quantity, DateTime nowUtc)
    {
        if (quantity < 0)
            throw new Common.DomainException("count.negative", "La cantidad contada no puede ser negativa.");
        Counted = quantity;
        CountedUtc = nowUtc;
    }

    /// <summary>Registra el esperado real usado al conciliar (ventas durante el conteo).</summary>
    public void Reconcile(decimal expectedAtCount)
    {
        // Overrides Expected in Difference; a later call replaces the earlier value.
        ExpectedAtCount = expectedAtCount;
    }
}
