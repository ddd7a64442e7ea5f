using Lanverex.Domain.Common;

namespace Lanverex.Domain.Auditing;

/// <summary>
/// Evento sensible del sistema: inmutable. Cada entrada lleva la trama completa: quién
/// hizo la acción, quién autorizó, desde qué caja, qué estaba en curso.
/// </summary>
public class AuditEntry : Entity, IImmutableDocument
{
    /// <summary>
    /// Filled only by With; Items exposes it through a read-only interface.
    /// </summary>
    private readonly List<AuditEntryItem> _items = [];

    private AuditEntry() { Action = string.Empty; }

    public AuditEntry(DateTime occurredUtc, string action, Guid? userId, Guid? authorizedById = null, string terminal = "", string? details = null, string? authorizedPermission = null)
    {
        // DateTimeKind.Local and Unspecified both throw, so a value from DateTime.Now, or one read
        // back without a kind, is refused.
        if (occurredUtc.Kind != DateTimeKind.Utc)
            throw new DomainException("audit.utc_required", "La fecha de auditoría debe estar en UTC.");

        OccurredUtc = occurredUtc;
        Action = action;
        UserId = userId;
        AuthorizedById = authorizedById;
        Terminal = terminal;
        Details = details;
        AuthorizedPermission = authorizedPermission;
    }

    public DateTime OccurredUtc { get; private set; }
    public string Action { get; private set; }

    /// <summary>Quién EJECUTA la acción.</summary>
    public Guid? UserId { get; private set; }
    /// <summary>Quién AUTORIZA un override (null si el permiso lo tenía su rol).</summary>
    public Guid? AuthorizedById { get; private set; }
    public string Terminal { get; private set; }
    public string? Details { get; private set; }
    public string? AuthorizedPermission { get; private set; }

    // ── Contexto: todo opcional ──
    public Guid? RegisterId { get; private set; }
    public Guid? CashSessionId { get; private set; }
    public Guid? BranchId { get; private set; }
    public Guid? SellerId { get; private set; }
    /// <summary>Nombre vivo del vendedor elegido en ese turno (instantánea del contexto).</summary>
    public string? SellerName { get; private set; }
    public decimal? Amount { get; private set; }
    public string? Reference { get; private set; }
    public string? Reason { get; private set; }
    public bool Offline { get; private set; }
    public bool AfterPreBill { get; private set; }

    public IReadOnlyCollection<AuditEntryItem> Items => _items;

    /// <summary>
    /// Enriquece la entrada con el contexto completo: caja, sesión,
    /// sucursal, vendedor, monto, referencia, los productos que estaban en curso,
    /// y el id asignado por el cliente.
    /// </summary>
    public AuditEntry With(AuditContext context)
    {
        RegisterId = context.RegisterId;
        CashSessionId = context.CashSessionId;
        BranchId = context.BranchId;
        SellerId = context.SellerId;
        SellerName = context.SellerName;
        Amount = context.Amount;
        Reference = context.Reference;
        // A blank or whitespace-only reason is stored as null; any other reason is trimmed.
        Reason = string.IsNullOrWhiteSpace(context.Reason) ? null : context.Reason.Trim();
        Offline = context.Offline;
        AfterPreBill = context.AfterPreBill;
        // This must run before the loop. Each item copies Id when it is created, so reassigning Id
        // afterwards would leave the items pointing at the previous Id.
        if (context.Id is { } id) Id = id;
        // A null Items list adds nothing.
        foreach (var item in context.Items ?? Array.Empty<AuditItem>())
            _items.Add(new AuditEntryItem(Id, item.Code, item.Name, item.Quantity, item.UnitPrice, item.Total));
        return this;
    }
}

/// <summary>El contexto que llega del cliente al anotar un evento.</summary>
public sealed record AuditContext(
    Guid? RegisterId = null, Guid? CashSessionId = null, Guid? BranchId = null,
    Guid? SellerId = null, string? SellerName = null,
    decimal? Amount = null, string? Reference = null, string? Reason = null,
    bool Offline = false, bool AfterPreBill = false,
    IReadOnlyList<AuditItem>? Items = null, Guid? Id = null);

public sealed record AuditItem(string? Code, string Name, decimal Quantity, decimal UnitPrice, decimal Total);

/// <summary>Un producto tal como estaba en curso cuando se disparó el evento.</summary>
public class AuditEntryItem : Entity, IImmutableDocument
{
    private AuditEntryItem() { Code = Name = string.Empty; }

    /// <summary>
    /// The caller supplies entryId; With passes the owning entry's Id.
    /// </summary>
    public AuditEntryItem(Guid entryId, string? code, string name, decimal quantity, decimal unitPrice, decimal total)
    {
        EntryId = entryId;
        Code = code;
        Name = name;
        Quantity = quantity;
        UnitPrice = unitPrice;
        Total = total;
    }

    public Guid EntryId { get; private set; }
    public string? Code { get; private set; }
    public string Name { get; private set; }
    public decimal Quantity { get; private set; }
    public decimal UnitPrice { get; private set; }
    public decimal Total { get; private set; }
}
