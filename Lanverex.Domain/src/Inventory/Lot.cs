/*
 * Represents a product's lot; the constructor rejects a blank number and stores it trimmed and
 * upper-cased, so " ab-12 " and "AB-12" end up as the same lot number.
 */
using Lanverex.Domain.Common;

namespace Lanverex.Domain.Inventory;

public class Lot : Entity
{
    public Lot(Guid productId, string number, DateOnly? expiresOn)
    {
        if (string.IsNullOrWhiteSpace(number))
            throw new DomainException("lot.number_required", "Indique el número de lote.");
        ProductId = productId;
        Number = number.Trim().ToUpperInvariant();
        ExpiresOn = expiresOn;
    }

    private Lot() { Number = string.Empty; }

    public Guid ProductId { get; private set; }
    public string Number { get; private set; }
    public DateOnly? ExpiresOn { get; private set; }
}
