namespace Lanverex.Application.Retail;

using Lanverex.Contracts;
using Lanverex.Domain.Inventory;

public sealed partial class ReportService
{
    /// <summary>La parte de la devolución que reversa una retención: proporcional
    /// al monto del tipo sobre el total retenido en el documento original; si el
    /// original no tiene retenciones, el monto íntegro va al tipo por defecto.</summary>
    public static decimal Reversed(PurchaseReturn r, PurchaseEntry? purchase, RetentionType kind)
    {
        // Each retention kind gets the return's retained amount in proportion to that kind's share
        // of the original document's retentions, rounded to whole units away from zero. With 300
        // returned against 600 and 400 of two kinds, the shares are 180 and 120. Because each
        // share is rounded separately, the shares can differ from the total by a unit: 100 split
        // three ways gives 33 each.
        if (r.RetentionTotal == 0) return 0;
        var sobre = purchase?.Retentions.Sum(x => x.Amount) ?? 0;
        // A missing original, or one with no retentions, puts the whole amount on Ica and
        // zero on every other kind.
        if (sobre == 0)
            return kind == RetentionType.Ica ? r.RetentionTotal : 0;
        var mismo = purchase!.Retentions.Where(x => x.Kind == (int)kind).Sum(x => x.Amount);
        return Math.Round(r.RetentionTotal * mismo / sobre, 0, MidpointRounding.AwayFromZero);
    }
}
