namespace Lanverex.Contracts;

public sealed record PostPurchaseRequest
{
    public PaymentAllocationRequest? Cash { get; init; }
    public PaymentAllocationRequest? Current { get; init; }
    public Dictionary<Guid, PaymentAllocationRequest> Digital { get; init; } = [];
    /// <summary>Updates each product's list costs to its new real cost (same entry transaction).</summary>
    public bool RecalculateCosts { get; init; }
    /// <summary>Updates the price of the facilitators' subscribed lists (same transaction).</summary>
    public bool UpdatePrices { get; init; }
    /// <summary>Product prices per list; if null, markup/rounding is applied to its facilitator's subscribed lists.</summary>
    public List<PurchasePriceRequest>? Prices { get; init; }
    /// <summary>Markup (%) by facilitator; missing ones use ConfigMarkups.</summary>
    public Dictionary<Guid, decimal>? Markups { get; init; }
    /// <summary>Round prices up to the multiple of 100. If null, config Rounding is used.</summary>
    public bool? Round { get; init; }
}
