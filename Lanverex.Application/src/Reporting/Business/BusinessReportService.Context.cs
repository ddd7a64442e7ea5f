/*
 * Shared pieces of the business report service: a context record with the query, site filter, time
 * zone and date window, plus records for document values and account sums. Section and
 * ClassSection write grouped account rows into a ReportTable, framed by a heading row and a total
 * row, and return that total so callers can combine sections. Smaller helpers format party
 * documents, match keys, add up retentions by type and shorten account codes.
 */
using System.Globalization;
using Lanverex.Application.Retail;
using Lanverex.Contracts;
using Lanverex.Domain.Inventory;
using Lanverex.Reporting;

namespace Lanverex.Application.Reporting.Business;

public sealed partial class BusinessReportService
{
    private static readonly HashSet<string> WholeBusiness = new() { "contabilidad-conciliaciones" };

    private static readonly CultureInfo Inv = CultureInfo.InvariantCulture;

    private sealed record Ctx(ReportQuery Q, SiteFilter Site, string Tz, DateOnly Today, DateOnly From, DateOnly To, DateTime StartUtc, DateTime EndUtc, DateOnly Cutoff, DateTime CutoffEndUtc)
    {
        /// <summary>
        /// Counts both ends of the range: From equal to To gives 1, and the 1st to the 31st of a
        /// month gives 31.
        /// </summary>
        public int Days => To.DayNumber - From.DayNumber + 1;
    }

    private sealed record DocValue(Guid Key, string Number, string Kind, DateOnly? Date, string Party, decimal ToCutoff, decimal All);

    private sealed record AccountSum(string Account, decimal Opening, decimal Debit, decimal Credit);

    private sealed partial record Difference;

    /// <summary>
    /// Null or "222222222222" gives an empty string; otherwise the RifText result is used unless it
    /// is "—", in which case DisplayDocument formats the raw document.
    /// </summary>
    private static string PartyDocument(string? document) =>
        document is not null && document != "222222222222"
            ? WithholdingVoucherService.RifText(document) is var r && r != "—" ? r : CountryFormat.DisplayDocument(document)
            : "";

    /// <summary>Sección de cuentas agrupadas al nivel 4 con el movimiento del período
    /// (haber menos debe si es acreedora), las de cero se omiten; cierra con su total.</summary>
    private static decimal Section(ReportTable t, IEnumerable<AccountSum> sums, IReadOnlyDictionary<string, string> names,
        string title, string totalTitle, Func<string, bool> belongs, bool credit)
    {
        // Debit and credit are netted per group before zeros are dropped, so a group with debit
        // 100 and credit 100 gets no row; ordinal ordering sorts codes by character.
        var rows = sums.Where(m => belongs(m.Account))
            .GroupBy(m => Level(m.Account, "4"))
            .Select(g => (Account: g.Key, Amount: credit ? g.Sum(m => m.Credit - m.Debit) : g.Sum(m => m.Debit - m.Credit)))
            .Where(r => r.Amount != 0)
            .OrderBy(r => r.Account, StringComparer.Ordinal)
            .ToList();
        // The heading row carries a null amount.
        t.Row("", title.ToUpperInvariant(), null);
        foreach (var r in rows)
            t.Row(r.Account, names.GetValueOrDefault(r.Account, ""), r.Amount);
        var total = rows.Sum(r => r.Amount);
        t.Row("", totalTitle, total);
        return total;
    }

    /// <summary>Sección de saldos de una clase de cuentas agrupadas al nivel 4: saldo
    /// inicial más debe menos haber, con signo invertido si es acreedora.</summary>
    private static decimal ClassSection(ReportTable t, IEnumerable<AccountSum> sums, IReadOnlyDictionary<string, string> names,
        char cls, string title, bool credit)
    {
        // Empty codes are skipped before the first character is read. With opening 500, debit 200
        // and credit 50 the amount is 650, or -650 for a credit class.
        var rows = sums.Where(m => m.Account.Length > 0 && m.Account[0] == cls)
            .GroupBy(m => Level(m.Account, "4"))
            .Select(g => (Account: g.Key, Amount: g.Sum(m => m.Opening + m.Debit - m.Credit) * (credit ? -1 : 1)))
            .Where(r => r.Amount != 0)
            .OrderBy(r => r.Account, StringComparer.Ordinal)
            .ToList();
        t.Row("", title.ToUpperInvariant(), null);
        foreach (var r in rows)
            t.Row(r.Account, names.GetValueOrDefault(r.Account, ""), r.Amount);
        var total = rows.Sum(r => r.Amount);
        // The total label comes from the lowercased title, so "Activos" gives "Total activos".
        t.Row("", "Total " + title.ToLowerInvariant(), total);
        return total;
    }

    /// <summary>
    /// With a key Id, only the id is compared; without one, the id must also be null and the names
    /// equal.
    /// </summary>
    internal static bool SameKey(Guid? id, string name, (Guid? Id, string Name, string Label) key) =>
        key.Id.HasValue ? id == key.Id : !id.HasValue && name == key.Name;

    /// <summary>
    /// Kind is stored as an int, so it is compared with the enum's numeric value.
    /// </summary>
    private static decimal RetentionTotal(RetentionType type, IEnumerable<(PurchaseEntry Entry, PurchaseRetention Retention)> items) =>
        items.Where(x => x.Retention.Kind == (int)type).Sum(x => x.Retention.Amount);

    /// <summary>
    /// Codes of up to four characters come back unchanged; "110203" becomes "1102".
    /// </summary>
    internal static string AccountGroup(string account) => account.Length <= 4 ? account : account[..4];
}
