using Lanverex.Domain.Common;

namespace Lanverex.Domain.Restaurant;

public class DiningOrderItem : Entity
{
    /// <summary>
    /// Parameterless constructor for object materialization; ProductName starts as an empty string
    /// so it is never null.
    /// </summary>
    private DiningOrderItem() { ProductName = string.Empty; }

    internal DiningOrderItem(Guid orderId, Guid productId, string productName, decimal quantity, decimal unitPrice,
        string? modifiers, string? modifierIds, string? note, Course course, Guid? stationId, Guid addedBy, DateTime nowUtc)
    {
        OrderId = orderId;
        ProductId = productId;
        ProductName = productName;
        Quantity = quantity;
        UnitPrice = unitPrice;
        // Blank or whitespace text is stored as null. Only the note is trimmed; modifier strings
        // are kept exactly as given.
        Modifiers = string.IsNullOrWhiteSpace(modifiers) ? null : modifiers;
        ModifierIds = string.IsNullOrWhiteSpace(modifierIds) ? null : modifierIds;
        Note = string.IsNullOrWhiteSpace(note) ? null : note.Trim();
        Course = course;
        StationId = stationId;
        AddedBy = addedBy;
        AddedUtc = nowUtc;
        // Every new item starts Pending. Only MarkSent moves it on, so kitchen steps ignore it
        // until then.
        Status = OrderItemStatus.Pending;
    }

    public Guid OrderId { get; private set; }
    public Guid ProductId { get; private set; }

    /// <summary>Snapshot of the product name at the time it was added, so changes to the catalog
    /// don't rewrite history.</summary>
    public string ProductName { get; private set; }

    public decimal Quantity { get; internal set; }

    /// <summary>Unit price at the time the item was added.</summary>
    public decimal UnitPrice { get; internal set; }

    /// <summary>Selected modifiers, serialized as "name x qty, name x qty".</summary>
    public string? Modifiers { get; private set; }

    /// <summary>Stable modifier ids selected for it (for rich sending), e.g. "id x qty,id x qty".</summary>
    public string? ModifierIds { get; private set; }
    public string? Note { get; internal set; }
    public int? Seat { get; private set; }
    public Course Course { get; private set; }
    public Guid? StationId { get; private set; }
    public OrderItemStatus Status { get; internal set; }
    public int Round { get; private set; }
    public Guid AddedBy { get; private set; }
    public DateTime AddedUtc { get; private set; }
    public DateTime? SentUtc { get; private set; }
    public DateTime? ReadyUtc { get; private set; }
    public string? VoidReason { get; internal set; }
    public Guid? VoidedBy { get; internal set; }
    public DateTime? VoidedUtc { get; internal set; }

    /// <summary>Why the item was a courtesy (no cash charge) — meals handed out, owner's guest…</summary>
    public string? CourtesyReason { get; internal set; }

    /// <summary>The user that approved the courtesy.</summary>
    public Guid? CourtesyAuthorizedBy { get; internal set; }

    /// <summary>The sale that charged this item (paid while another bill stayed open).</summary>
    public Guid? PaidSaleId { get; internal set; }

    /// <summary>True when the item is a courtesy: it costs nothing and leaves no cash in.</summary>
    public bool IsCourtesy => CourtesyReason is not null;

    /// <summary>Zero while voided or courtesy; otherwise what the guest is charged.</summary>
    public decimal Total => IsCourtesy || Status == OrderItemStatus.Voided ? 0m : Math.Round(Quantity * UnitPrice, 2);

    /// <summary>
    /// Records which send round the item went out in. The status is overwritten whatever it was
    /// before.
    /// </summary>
    internal void MarkSent(int round, DateTime nowUtc)
    {
        Status = OrderItemStatus.Sent;
        Round = round;
        SentUtc = nowUtc;
    }

    /// <summary>When the kitchen started cooking it (before it is ready).</summary>
    public DateTime? PreparingUtc { get; private set; }

    /// <summary>Marks the item Ready (or back to Sent). Only sent/ready items can move.</summary>
    public void SetReady(bool ready, DateTime nowUtc)
    {
        // Pending and Voided items are ignored silently rather than rejected.
        if (Status is not (OrderItemStatus.Sent or OrderItemStatus.Ready)) return;
        Status = ready ? OrderItemStatus.Ready : OrderItemStatus.Sent;
        ReadyUtc = ready ? nowUtc : null;
        // Going back to Sent also clears the served mark, so an item can't be served while it
        // isn't ready.
        if (!ready) ServedUtc = null;
        // Keeps the first preparing time. Jumping straight to Ready fills it in, so the item still
        // reads as having been prepared.
        if (ready) PreparingUtc ??= nowUtc;
    }

    /// <summary>Moves the item to a kitchen step: received (clock 0), preparing or ready.</summary>
    public void SetKitchenStep(KitchenStep step, DateTime nowUtc)
    {
        if (Status is not (OrderItemStatus.Sent or OrderItemStatus.Ready)) return;
        switch (step)
        {
            case KitchenStep.Received:
                SetReady(false, nowUtc);
                // Received restarts the clock: clearing PreparingUtc makes CurrentKitchenStep read
                // Received again.
                PreparingUtc = null;
                break;
            case KitchenStep.Preparing:
                SetReady(false, nowUtc);
                PreparingUtc ??= nowUtc;
                break;
            // Ready and any other step value end up here.
            default:
                SetReady(true, nowUtc);
                break;
        }
    }

    /// <summary>When a waiter marked the dish delivered to the guest.</summary>
    public DateTime? ServedUtc { get; private set; }

    public void SetServed(bool served, DateTime nowUtc)
    {
        // Only Ready items take a served mark. Passing false clears it.
        if (Status != OrderItemStatus.Ready) return;
        ServedUtc = served ? nowUtc : null;
    }

    /// <summary>Whether the dish is ready now and still waiting for a waiter to serve it.</summary>
    public bool IsWaitingPickup => Status == OrderItemStatus.Ready && ServedUtc is null;

    /// <summary>What a tablet tap should set the item to next.</summary>
    public KitchenStep NextKitchenStep => Status == OrderItemStatus.Ready
        ? KitchenStep.Preparing
        : (PreparingUtc is null ? KitchenStep.Preparing : KitchenStep.Ready);

    /// <summary>Where the dish stands right now.</summary>
    public KitchenStep CurrentKitchenStep => Status != OrderItemStatus.Ready
        ? (PreparingUtc is null ? KitchenStep.Received : KitchenStep.Preparing)
        : KitchenStep.Ready;

    internal void MoveTo(Guid orderId) => OrderId = orderId;

    /// <summary>
    /// The copy keeps kitchen progress, AddedUtc and courtesy data. It does not carry Seat,
    /// PaidSaleId or the void fields, and the note is trimmed again.
    /// </summary>
    internal DiningOrderItem CloneWith(decimal quantity) =>
        new(OrderId, ProductId, ProductName, quantity, UnitPrice, Modifiers, ModifierIds, Note, Course, StationId, AddedBy, AddedUtc)
        { Status = Status, Round = Round, SentUtc = SentUtc, ReadyUtc = ReadyUtc, PreparingUtc = PreparingUtc, ServedUtc = ServedUtc, CourtesyReason = CourtesyReason, CourtesyAuthorizedBy = CourtesyAuthorizedBy };
}
