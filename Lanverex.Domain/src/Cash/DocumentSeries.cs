/*
 * Keeps a numbering series for each document kind as a prefix plus a next number, and Format joins
 * a prefix with a number. ValidPrefix trims and upper-cases a prefix before checking its length,
 * its characters and its last character. SetPrefix applies those checks, but the constructor does
 * not, so the Defaults list skips them. NextNumber is set only in the constructor here.
 */
using Lanverex.Domain.Common;

namespace Lanverex.Domain.Cash;

public class DocumentSeries : Entity
{
    public const int MaxPrefixLength = 10;
    private DocumentSeries() { Prefix = string.Empty; }

    public DocumentSeries(SeriesKind kind, string prefix, long nextNumber = 1)
    {
        Kind = kind;
        Prefix = prefix;
        NextNumber = nextNumber;
    }

    public SeriesKind Kind { get; private set; }
    public string Prefix { get; private set; }
    public long NextNumber { get; private set; }

    /// <summary>
    /// Format ignores NextNumber. For example, prefix "DV-" with 42 gives "DV-42", and the empty
    /// sale-ticket prefix gives "42".
    /// </summary>
    public string Format(long number) => $"{Prefix}{number}";

    public void SetPrefix(string prefix) => Prefix = ValidPrefix(prefix);

    public static string ValidPrefix(string prefix)
    {
        // The length is measured after trimming, so " dv- " becomes "DV-" with a length of 3.
        var normal = NormalizePrefix(prefix);
        if (normal.Length > MaxPrefixLength)
            throw new DomainException("series.prefix_length", $"El prefijo admite máximo {MaxPrefixLength} caracteres.");
        if (normal.Any(c => !char.IsAsciiLetterOrDigit(c) && c != '-'))
            throw new DomainException("series.prefix_chars", "El prefijo solo admite letras, números y guion.");
        // A prefix "AB1" with number 23 would read "AB123", the same as "AB" with 123. An empty
        // prefix is allowed.
        if (normal.Length > 0 && char.IsAsciiDigit(normal[^1]))
            throw new DomainException("series.prefix_digit", "El prefijo no puede terminar en número: se confundiría con el consecutivo.");
        return normal;
    }

    public static string NormalizePrefix(string? prefix) => (prefix ?? string.Empty).Trim().ToUpperInvariant();

    /// <summary>
    /// Each call builds new instances, all starting at 1. Every prefix shown is empty or ends in a
    /// hyphen.
    /// </summary>
    public static IReadOnlyList<DocumentSeries> Defaults() =>
    [
        new(SeriesKind.SaleTicket, "", 1),
        new(SeriesKind.ReturnTicket, "DV-", 1),
        new(SeriesKind.PurchaseEntry, "EC-", 1),
        new(SeriesKind.Adjustment, "AJ-", 1),
        new(SeriesKind.ZReport, "Z-", 1),
        new(SeriesKind.Quote, "CO-", 1),
        new(SeriesKind.Order, "PD-", 1),
        new(SeriesKind.Layaway, "AP-", 1),
        new(SeriesKind.CashReceipt, "RC-", 1),
        new(SeriesKind.Transfer, "TR-", 1),
        new(SeriesKind.PurchaseOrder, "OC-", 1),
        new(SeriesKind.PhysicalCount, "CF-", 1),
        new(SeriesKind.SupplierPayment, "CE-", 1),
        new(SeriesKind.StockIn, "IN-", 1),
        new(SeriesKind.StockOut, "EG-", 1),
        new(SeriesKind.PayrollRun, "NM-", 1),
        new(SeriesKind.PayrollPayment, "CN-", 1),
        new(SeriesKind.OfflineTicket, "SC-", 1),
        new(SeriesKind.Production, "PR-", 1),
        new(SeriesKind.ManualReceivable, "DC-", 1),
        new(SeriesKind.ManualPayable, "DP-", 1),
        new(SeriesKind.PurchaseReturn, "DVP-", 1),
        new(SeriesKind.Advance, "AN-", 1),
        new(SeriesKind.Treasury, "TE-", 1),
    ];
}
