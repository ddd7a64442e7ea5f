namespace Lanverex.Application.Reporting;

/// <summary>Aging en vencimiento: cada cargo pendiente cae en el bucket según la <b>fecha de
/// vencimiento</b> (no de emisión) respecto del corte. Los pagos del socio se aplican al consumo
/// más antiguo: FIFO por fecha de emisión.</summary>
public sealed record AgingBuckets(
    decimal NotDue, decimal D30, decimal D60, decimal D90,
    decimal D180, decimal D360, decimal Over360, DateOnly? NextDue)
{
    public decimal Over60 => D90 + D180 + D360 + Over360;
    public decimal Overdue => D30 + D60 + Over60;
}

public static class DebtAging
{
    public static AgingBuckets Of(
        IEnumerable<(DateTime IssuedAt, decimal Amount, DateOnly? DueDate)> charges,
        decimal balance, DateOnly cutoff)
    {
        decimal notDue = 0, d30 = 0, d60 = 0, d90 = 0, d180 = 0, d360 = 0, over = 0;
        DateOnly? nextDue = null;
        var remaining = balance; // lo ya cobrado es lo más antiguo → el saldo queda en los cargos más recientes
        // Newest charges absorb the balance first; a balance of 150 over charges of 100 (newest)
        // and 100 keeps 100 and 50.
        foreach (var (_, amount, due) in charges.OrderByDescending(x => x.IssuedAt))
        {
            if (remaining <= 0) break;
            var portion = Math.Min(amount, remaining);
            remaining -= portion;
            // Only charges still carrying balance can set NextDue.
            if (due is { } d && d >= cutoff && (nextDue is null || d < nextDue)) nextDue = d;
            // A charge with no due date gets age 0 and lands in NotDue.
            var age = due is { } dd ? cutoff.DayNumber - dd.DayNumber : 0;
            switch (age)
            {
                case <= 0: notDue += portion; break;
                case <= 30: d30 += portion; break;
                case <= 60: d60 += portion; break;
                case <= 90: d90 += portion; break;
                case <= 180: d180 += portion; break;
                case <= 360: d360 += portion; break;
                default: over += portion; break;
            }
        }
        // Balance beyond the listed charges goes to NotDue; a zero or negative balance yields all
        // zeros.
        return new AgingBuckets(notDue + Math.Max(0, remaining), d30, d60, d90, d180, d360, over, nextDue);
    }
}
