/*
 * Formats amounts for a cash report component and gives payment methods their Spanish display
 * names. A cash count that carries a currency code is formatted with the matching entry in the
 * report's foreign-cash list. Counts without a currency code use the point-of-sale default money
 * format.
 */
using Microsoft.AspNetCore.Components;
using Lanverex.Contracts;

namespace Lanverex.UI.Pos;

public partial class ReportView
{
    /// <summary>
    /// Parent must supply this; its ForeignCash list supplies symbol and decimals for foreign
    /// counts.
    /// </summary>
    [Parameter, EditorRequired] public CashReportDto Report { get; set; } = null!;

    /// <summary>Monto en la divisa del medio.</summary>
    private static string Foreign(decimal amount, ForeignCashDto f) =>
        CountryFormat.Money(amount, new CurrencyInfoDto(f.Currency, f.Currency, f.Symbol, f.Decimals));

    private string Amount(decimal amount, CashCountDto c)
    {
        if (c.Currency is { } code)
        {
            // The lookup matches the code exactly, and the first entry wins when codes repeat.
            var info = Report.ForeignCash?.FirstOrDefault(f => f.Currency == code);
            // With no matching entry, the amount gets two decimals in CountryFormat.Culture plus
            // the raw code, e.g. 1234.5 with "USD" becomes the culture's "1234.50" followed by "
            // USD".
            return info is null ? $"{amount.ToString("N2", CountryFormat.Culture)} {code}" : Foreign(amount, info);
        }
        return PosState.Money(amount);
    }

    /// <summary>El nombre del medio.</summary>
    internal static string KindName(PayMethod m) => m switch
    {
        PayMethod.Cash => "Efectivo",
        PayMethod.Card => "Tarjeta",
        PayMethod.Transfer => "Transferencias y billeteras",
        PayMethod.GiftCard => "Tarjetas regalo",
        PayMethod.Voucher => "Bonos",
        PayMethod.CustomerCredit => "Crédito",
        PayMethod.Advance => "Anticipo",
        _ => m.ToString()
    };

    [Inject] private ClientSession Session { get; set; } = null!;
}
