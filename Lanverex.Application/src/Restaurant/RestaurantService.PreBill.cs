/*
 * Builds the printed pre-bill for a restaurant order and records that it was issued. PreBillAsync
 * checks the caller's permission, loads the order, business and label, and assembles print lines:
 * a header with the tax id, takeaway or delivery details, the billable items, and the subtotal
 * with an optional suggested tip. It then marks the order, adds an audit entry and saves both in
 * one SaveChangesAsync call before anything is printed. The file also holds shared timing and JSON
 * settings and a parser for compound product keys.
 */
using System.Text.Json;
using Lanverex.Application.Abstractions;
using Lanverex.Application.Retail;
using Lanverex.Contracts;
using Lanverex.Domain.Auditing;
using Lanverex.Domain.Catalog;
using Lanverex.Domain.Common;
using Lanverex.Domain.Restaurant;
using Lanverex.Domain.Sales;

namespace Lanverex.Application.Restaurant;

public sealed partial class RestaurantService
{
#region Mesas

    public async Task<Lanverex.Contracts.PrintDocumentDto> PreBillAsync(Actor actor, Guid orderId,
        CancellationToken ct = default)
    {
        // The permission check runs before any order or business data is read.
        actor.Require("tables.operate");
        var order = await RequireOrderAsync(orderId, ct);
        var business = await reference.BusinessAsync(ct);
        var label = await LabelAsync(order, ct);

        var lines = new List<PrintLine>
        {
            new(PrintLineKind.Text, business.Name, PrintAlign.Center, Bold: true, DoubleSize: true),
        };
        // The NIT line appears only when the tax id has digits; the pattern also rejects null. The
        // check digit is computed from those digits.
        var tax = TaxIds.Digits(business.TaxId);
        if (tax is { Length: > 0 })
        {
            lines.Add(new(PrintLineKind.Text, $"NIT {tax}-{TaxIds.CheckDigit(tax)}", PrintAlign.Center));
        }
        lines.Add(new(PrintLineKind.Separator));
        lines.Add(new(PrintLineKind.Text, "PRECUENTA", PrintAlign.Center, Bold: true, DoubleSize: true));
        lines.Add(new(PrintLineKind.Text, "No es factura ni documento equivalente", PrintAlign.Center));
        lines.Add(new(PrintLineKind.Pair, label, Right: $"Cuenta {order.DailyNumber}"));
        lines.Add(new(PrintLineKind.Pair, "Mesero: " + order.WaiterName,
            Right: clock.ToLocal(clock.UtcNow, business.TimeZoneId).ToString("dd/MM/yyyy HH:mm")));
        // Takeaway and delivery orders add a block with customer and delivery details; each
        // optional field prints only when it is set.
        if (order.IsTakeaway)
        {
            lines.Add(new(PrintLineKind.Separator));
            lines.Add(new(PrintLineKind.Text,
                order.Kind == DiningOrderKind.Delivery ? "DOMICILIO" : "PARA LLEVAR",
                PrintAlign.Center, Bold: true));
            lines.Add(new(PrintLineKind.Text, "Cliente: " + order.TabName, Bold: true));
            if (order.Phone is not null)
            {
                lines.Add(new(PrintLineKind.Text, "Tel: " + order.Phone));
            }
            if (order.Address is not null)
            {
                lines.Add(new(PrintLineKind.Text, order.Address, Bold: true));
            }
            if (order.AddressReference is not null)
            {
                lines.Add(new(PrintLineKind.Text, order.AddressReference));
            }
            if (order.PromisedUtc is { } p)
            {
                // The promised time is stored in UTC and shown in the business's own time zone.
                lines.Add(new(PrintLineKind.Text, $"Entregar a las {clock.ToLocal(p, business.TimeZoneId):HH:mm}", Bold: true));
            }
        }
        lines.Add(new(PrintLineKind.Separator));
        // Materialised once so the printed items and the subtotal come from the same snapshot.
        var billable = order.Billable.ToList();
        foreach (var item in billable.OrderBy(i => i.AddedUtc))
        {
            lines.Add(new(PrintLineKind.Pair, Qty(item.Quantity) + " " + item.ProductName,
                Right: item.IsCourtesy ? "CORTESÍA" : CountryFormat.Money(item.Total)));
            if (item.Modifiers is not null)
            {
                lines.Add(new(PrintLineKind.Text, "  " + item.Modifiers));
            }
        }
        var subtotal = billable.Sum(i => i.Total);
        /* The suggestion is prepared, never charged: the waiter tells the
           guest the figure and the total including it. */
        var tipPercent = business.SuggestedTipPercent;
        // Rounded to whole currency units, with halves rounding up. For example, subtotal 45,000
        // at 10 gives 4,500. At 12.5, a subtotal of 45,004 gives 5,625.5, which rounds to 5,626.
        var tip = Math.Round(subtotal * tipPercent / 100m, 0, MidpointRounding.AwayFromZero);
        lines.Add(new(PrintLineKind.Separator));
        lines.Add(new(PrintLineKind.Pair, "Subtotal (impuestos incluidos)", Bold: true, Right: CountryFormat.Money(subtotal)));
        // A zero percent, or a subtotal too small to round above zero, skips the tip block and
        // only adds a spacer.
        if (tip > 0m)
        {
            lines.Add(new(PrintLineKind.Pair, $"Propina sugerida {tipPercent:0.##} %", Right: CountryFormat.Money(tip)));
            lines.Add(new(PrintLineKind.Pair, "TOTAL CON PROPINA", Bold: true, DoubleSize: true, Right: CountryFormat.Money(subtotal + tip)));
            lines.Add(new(PrintLineKind.Spacer));
            lines.Add(new(PrintLineKind.Text,
                "La propina es voluntaria. Puede aceptarla, cambiar su valor o pedir que se retire.",
                PrintAlign.Center));
        }
        else
        {
            lines.Add(new(PrintLineKind.Spacer));
        }
        // Falls back to the product name when no ticket footer is configured.
        lines.Add(new(PrintLineKind.Text, brand.Current.TicketFooter ?? brand.Current.ProductName, PrintAlign.Center));
        lines.Add(new(PrintLineKind.Spacer));
        lines.Add(new(PrintLineKind.Cut));
        // Marked before saving so the pre-bill mark and the audit entry persist together.
        order.MarkPreBill(clock.UtcNow);
        var place = await AuditPlaces.ForAsync(data, null, actor.UserId, ct);
        audit.Add(new AuditEntry(clock.UtcNow, "restaurant.prebill", actor.UserId, null, actor.Terminal,
            $"Precuenta {label} por {subtotal:N0}").With(AuditPlaces.Context(place,
            sellerId: order.WaiterId, sellerName: order.WaiterName, amount: subtotal,
            reference: $"Cuenta {order.DailyNumber}")));
        await uow.SaveChangesAsync(ct);
        // A stored "precuenta" design wins when TryPrintAsync returns a document; the built lines
        // are used only when it returns null.
        return await designs.TryPrintAsync("precuenta", order.Id, null, "Precuenta " + label, ct)
            ?? new PrintDocumentDto("Precuenta " + label, lines);
    }

#endregion

    private static readonly TimeSpan ReservedBefore = TimeSpan.FromHours(1);
    private static readonly TimeSpan ReservedAfter = TimeSpan.FromMinutes(30);
    /// <summary>
    /// Web defaults give camelCase names and case-insensitive property matching.
    /// </summary>
    private static readonly JsonSerializerOptions Json = new(JsonSerializerDefaults.Web);
    private static readonly TimeSpan PrintTimeout = TimeSpan.FromSeconds(6);

    // A compound product key is a comma-separated list of product ids, each with
    // an optional "*factor" suffix - "Product" or "Product*2,Product*3". A missing
    // or unreadable factor counts as one.
    internal static IEnumerable<(Guid Id, decimal Quantity)> ParseProductKey(string? ids,
        IFormatProvider inv) => (ids ?? "").Split(',', StringSplitOptions.RemoveEmptyEntries)
            .Select(s =>
            {
                // A star at position 0 leaves an empty id, which fails to parse and is filtered
                // out below.
                var star = s.IndexOf('*');
                var id = Guid.TryParse(star < 0 ? s : s[..star], out var parsed) ? parsed : Guid.Empty;
                // The factor is read only after a star that follows an id, using the given
                // provider. For example, "<id>*2" yields 2 and "<id>*x" yields 1.
                decimal quantity = star > 0 && decimal.TryParse(s[(star + 1)..],
                    System.Globalization.NumberStyles.Number, inv, out var p) ? p : 1m;
                return (Id: id, Quantity: quantity);
            })
            .Where(t => t.Id != Guid.Empty);
}
