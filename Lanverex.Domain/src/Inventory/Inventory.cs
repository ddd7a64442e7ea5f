using Lanverex.Domain.Common;

namespace Lanverex.Domain.Inventory;

/// <summary>Tandas de costo: para el costeo PEPS (promedio móvil es columna de Product).</summary>
public class CostLayer : Entity
{
    /// <summary>
    /// Positive quantities only. Negative layers are built through Shortage.
    /// </summary>
    public CostLayer(Guid productId, Guid warehouseId, DateTime receivedUtc, decimal quantity,
        decimal unitCost, string sourceDocument)
    {
        if (quantity <= 0)
            throw new DomainException("layer.quantity", "La capa de costo necesita cantidad positiva.");
        ProductId = productId;
        WarehouseId = warehouseId;
        ReceivedUtc = receivedUtc;
        OriginalQuantity = Remaining = quantity;
        // Unit cost is kept to 4 decimals. For example, 1234.56789 becomes 1234.5679.
        UnitCost = decimal.Round(unitCost, 4);
        SourceDocument = sourceDocument;
    }

    // Required for EF Core.
    private CostLayer() => SourceDocument = string.Empty;

    public Guid ProductId { get; private set; }
    public Guid WarehouseId { get; private set; }
    public DateTime ReceivedUtc { get; private set; }
    public decimal OriginalQuantity { get; private set; }
    public decimal Remaining { get; private set; }
    public decimal UnitCost { get; private set; }
    public string SourceDocument { get; private set; }

    /// <summary>Toma hasta <paramref name="quantity"/> de la capa y devuelve lo tomado.</summary>
    internal decimal Take(decimal quantity)
    {
        // Takes less than requested when the layer runs short. For example, with 3 remaining and 5
        // requested it takes 3 and leaves 0.
        var taken = Math.Min(Remaining, quantity);
        Remaining -= taken;
        return taken;
    }

    /// <summary>Devuelve unidades a la capa (el abono regresa a la tanda de donde salió).</summary>
    internal void PutBack(decimal quantity) => Remaining += quantity;

    /// <summary>
    /// Crea la tanda negativa cuando se vende lo que no había: el costo al faltante de PEPS,
    /// que se sella cuando llega la entrada que faltaba.
    /// </summary>
    public static CostLayer Shortage(Guid productId, Guid warehouseId, DateTime occurredUtc,
        decimal quantity, decimal unitCost, string document)
    {
        if (quantity <= 0)
            throw new DomainException("layer.quantity", "La capa de costo necesita cantidad positiva.");
        // The constructor needs a positive quantity to pass its check, and the initializer then
        // flips it. A shortage of 4 gives OriginalQuantity and Remaining of -4.
        return new CostLayer(productId, warehouseId, occurredUtc, quantity, unitCost, document)
        { OriginalQuantity = -quantity, Remaining = -quantity };
    }

    /// <summary>
    /// Consume la deuda de las tandas negativas (FIFO): lo que falta a lo más viejo.
    /// Devuelve cuánto faltaba en total.
    /// </summary>
    public static decimal Settle(IEnumerable<CostLayer> layers, decimal quantity)
    {
        decimal settled = 0;
        // Only negative layers are considered, oldest first. Id breaks ties so the order is
        // stable.
        foreach (var layer in layers.Where(l => l.Remaining < 0).OrderBy(l => l.ReceivedUtc).ThenBy(l => l.Id))
        {
            if (settled >= quantity) break;
            // Example: layers at -2 and -5 with 4 incoming. The first goes to 0 using 2, the
            // second to -3 using 2, and the method returns 4. A result below the quantity means
            // the rest of the receipt settled no debt.
            var part = Math.Min(-layer.Remaining, quantity - settled);
            layer.PutBack(part);
            settled += part;
        }
        return settled;
    }

    /// <summary>
    /// Corrige el costo de una tanda que salió mal: lo que queda en stock se valoraba
    /// a un costo errado (por ejemplo, una compra con IVA cuando los precios son con
    /// IVA incluido) y hay que revaluarlo, o el costo promedio y todo el margen quedan
    /// torcidos. La cantidad comprada no cambia; el valor del inventario sí.
    /// </summary>
    public void Revalue(decimal unitCost)
    {
        // Only UnitCost changes, and the quantities stay as they are. Zero is allowed.
        if (unitCost < 0) throw new DomainException("layer.cost", "El costo no puede ser negativo.");
        UnitCost = decimal.Round(unitCost, 4);
    }

    /// <summary>
    /// Consume las capas a salir de una salida de stock y devuelve el costo unitario promedio real.
    /// Las capas se recorren en orden FIFO (por fecha de recepción, luego por id). Las capas con
    /// <paramref name="preferDocument"/> se consumen primero.
    /// </summary>
    public static decimal Consume(IEnumerable<CostLayer> layers, decimal quantity, decimal fallbackCost,
        string? preferDocument = null)
    {
        // A non-positive quantity consumes nothing and returns the fallback cost.
        if (quantity <= 0) return fallbackCost;
        var pending = quantity;
        decimal total = 0;
        // Layers from the preferred document go first, then FIFO. Negative layers are skipped.
        foreach (var layer in layers.Where(l => l.Remaining > 0).OrderBy(l => l.SourceDocument == preferDocument ? 0 : 1).ThenBy(l => l.ReceivedUtc).ThenBy(l => l.Id))
        {
            var part = layer.Take(pending);
            total += part * layer.UnitCost;
            pending -= part;
            if (pending == 0) break;
        }
        // Si no había capas suficientes, el faltante se valora al costo actual del producto
        // (caso típico: stock inicial cargado sin compra, o entradas anteriores a las capas).
        total += pending * fallbackCost;
        // Example: 5 units taken from a layer of 3 at 100, with 2 pending at a fallback of 130,
        // give (300 + 260) / 5 = 112.
        return decimal.Round(total / quantity, 4);
    }
}

/// <summary>Supplier master record.</summary>
public class Supplier : Entity, IDeletable
{
    public Supplier(string name, string? taxId) : this()
    {
        Update(name, taxId, null, null, null, null, true);
    }

    // Required for EF Core.
    private Supplier()
    {
        Name = string.Empty;
    }

    public string Name { get; private set; }
    public string? TaxId { get; private set; }
    /// <summary>
    /// Update normalizes TaxId with the current DocumentType, so a different type must be set
    /// before calling Update.
    /// </summary>
    public int DocumentType { get; private set; } = 31;
    public TaxProfile Tax { get; private set; } = new();

    /// <summary>Retenciones que este proveedor sí soporta, en el orden en que se aplican.</summary>
    public string? RetentionIds { get; private set; }

    /// <summary>
    /// Parsed from the stored comma-separated text on every read, keeping its order.
    /// </summary>
    public IReadOnlyList<Guid> Retentions => (RetentionIds ?? "")
        .Split(',', StringSplitOptions.RemoveEmptyEntries).Select(Guid.Parse).ToList();

    public void SetDocumentType(int documentType) => DocumentType = documentType;

    public void SetRetentions(IEnumerable<Guid> ids)
    {
        // Duplicates are dropped and an empty set is stored as null.
        var kept = ids.Distinct().ToList();
        RetentionIds = kept.Count == 0 ? null : string.Join(',', kept);
    }
    public string? ContactName { get; private set; }
    public string? Phone { get; private set; }
    public string? Email { get; private set; }
    public string? Address { get; private set; }
    public bool IsActive { get; private set; }

    /// <summary>0 contado; plazo de pago a proveedores.</summary>
    public int CreditDays { get; private set; }

    // IDeletable.
    public DateTime? DeletedUtc { get; private set; }
    public Guid? DeletedById { get; private set; }

    /// <summary>
    /// Deletion also deactivates the supplier. Restore reactivates it even if it was inactive
    /// before deletion.
    /// </summary>
    public void MarkDeleted(Guid userId, DateTime nowUtc)
    {
        IsActive = false;
        DeletedUtc = nowUtc;
        DeletedById = userId;
    }

    public void Restore()
    {
        DeletedUtc = null;
        DeletedById = null;
        IsActive = true;
    }
    public void SetCreditDays(int days)
    {
        // The payment term must be between 0 and 365 days.
        if (days is < 0 or > 365)
            throw new DomainException("supplier.credit_days", "El plazo de pago debe estar entre 0 y 365 días.");
        CreditDays = days;
    }

    public void Update(string name, string? taxId, string? contact, string? phone,
        string? email, string? address, bool isActive)
    {
        // Every field is normalized before anything is assigned, so a failing field leaves the
        // supplier unchanged.
        var normalized = Fields.Required(name, "el nombre del proveedor", 150, "supplier.name_required");
        var normalizedTaxId = string.IsNullOrWhiteSpace(taxId) ? null : Customers.CustomerDocuments.Normalize(DocumentType, taxId);
        var normalizedContact = Fields.Optional(contact, "la persona de contacto", 100);
        var normalizedPhone = Phones.Require(phone, "El teléfono");
        var normalizedEmail = Emails.Normalize(email);
        var normalizedAddress = Fields.Optional(address, "la dirección", 200);

        Name = Names.Upper(normalized);
        TaxId = normalizedTaxId;
        ContactName = normalizedContact;
        Phone = normalizedPhone;
        Email = normalizedEmail;
        Address = normalizedAddress;
        IsActive = isActive;
    }
}
