namespace Lanverex.Domain.Sales;

/// <summary>
/// Sugerencias de entrega en efectivo: el total exacto más el siguiente múltiplo de
/// cada denominación configurada, deduplicado, ascendente y limitado.
/// </summary>
public static class CashSuggestions
{
    public static IReadOnlyList<decimal> For(decimal total, IReadOnlyList<decimal> bills, int max = 5)
    {
        if (total <= 0) return Array.Empty<decimal>();

        // Total 1250 with a 1000 bill suggests 2000. Exact multiples equal the total and are
        // dropped, so total always sorts first.
        return bills.Select(d => Math.Ceiling(total / d) * d)
            .Where(v => v > total)
            .Prepend(total)
            .Distinct()
            .Order()
            .Take(max)
            .ToList();
    }
}
