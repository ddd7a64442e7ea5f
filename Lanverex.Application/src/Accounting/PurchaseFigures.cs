using System.Text.Json;
using Lanverex.Contracts;
using Lanverex.Domain.Inventory;
using Lanverex.Domain.Sales;

namespace Lanverex.Application.Accounting;

public sealed record PurchaseFigures(
    decimal Payable,
    decimal SourceRetention,
    decimal VatRetention,
    decimal IcaRetention,
    decimal Vat,
    bool OnCredit,
    string SupplierName,
    string? SupplierTaxId,
    string? InvoiceReference,
    decimal ChargesNotInCost = 0m,
    PaymentMethod PaidWith = PaymentMethod.Cash,
    IReadOnlyList<PurchasePayment>? Payments = null)
{
    /// <summary>Retenciones totales, sin importar el tipo.</summary>
    public decimal Retentions => SourceRetention + VatRetention + IcaRetention;

    /// <summary>
    /// Cada pago reportado, sin ceros y sin el anticipo: es lo que sale de caja o del banco.
    /// Si el documento es a crédito, lo de contado es 0.
    /// </summary>
    public IReadOnlyList<PurchasePayment> Paid => (Payments is { Count: > 0 } paid
        ? paid
        : !OnCredit && Payable > 0m
            ? new[] { new PurchasePayment(PaidWith, Payable) }
            : Array.Empty<PurchasePayment>())
        .Where(p => p.Method != PaymentMethod.Advance && p.Amount != 0m).ToList();

    /// <summary>
    /// Advances and zero amounts are left out of Paid, so they remain owed until the advance's cross,
    /// as PurchaseEntry.OnAccount. A payable of 1000 paid with 300 cash and 700 by advance leaves 700 on account.
    /// </summary>
    public decimal OnAccount => Payable - Paid.Sum(p => p.Amount);

    /// <summary>
    /// Lo que se cobra al proveedor y no hace parte del costo del producto. Con
    /// IVA como costo, el IVA cobrado tambien es costo, no otro cargo.
    /// </summary>
    public static decimal NotInCost(IEnumerable<PurchaseCharge> charges, bool vatAsCost)
        => charges.Where(c => !c.AddToCost)
            .Sum(c => c.Amount + (vatAsCost ? c.Tax : 0m));

    /// <summary>
    /// A zero Payable falls back to Total. With VAT as cost, the VAT figure is 0 because that tax
    /// already sits in the cost.
    /// </summary>
    public static PurchaseFigures Of(Domain.Inventory.PurchaseEntry p) => new(
        p.Payable != 0m ? p.Payable : p.Total,
        p.Retentions.Where(r => r.Kind == (int)RetentionType.Source).Sum(r => r.Amount),
        p.Retentions.Where(r => r.Kind == (int)RetentionType.Vat).Sum(r => r.Amount),
        p.Retentions.Where(r => r.Kind == (int)RetentionType.Ica).Sum(r => r.Amount),
        p.VatAsCost ? 0m : p.TaxTotal,
        p.OnCredit,
        p.SupplierName,
        p.SupplierTaxId,
        p.InvoiceReference,
        NotInCost(p.Charges, p.VatAsCost),
        p.PaidWith,
        p.Payments);

    /// <summary>
    /// Lo reportado por la DIAN para una entrada. El snapshot se escribe al
    /// recibir, asi que no depende de que la entrada siga igual. Se lee a lo
    /// bajo, como JSON sin tipo.
    /// </summary>
    public static PurchaseFigures FromSnapshot(string json, Domain.Inventory.PurchaseEntry current)
    {
        using var doc = JsonDocument.Parse(json);
        var r = doc.RootElement;
        decimal Num(string name)
            => r.TryGetProperty(name, out var v) && v.ValueKind == JsonValueKind.Number ? v.GetDecimal() : 0m;
        string? Str(string name)
            => r.TryGetProperty(name, out var v) && v.ValueKind == JsonValueKind.String ? v.GetString() : null;
        bool Bool(string name, bool fallback)
            => r.TryGetProperty(name, out var v) && v.ValueKind is JsonValueKind.True or JsonValueKind.False
                ? v.GetBoolean()
                : fallback;
        decimal ByKind(RetentionType kind)
        {
            if (!r.TryGetProperty("retentions", out var a) || a.ValueKind != JsonValueKind.Array) return 0m;
            return a.EnumerateArray()
                .Where(x => x.TryGetProperty("kind", out var k) && k.GetInt32() == (int)kind)
                .Sum(x => x.TryGetProperty("amount", out var v) ? v.GetDecimal() : 0m);
        }

        // This is read first because both the VAT figure and the charges kept out of cost depend
        // on it. Without the key, the entry's current setting applies.
        var vatAsCost = Bool("vatAsCost", current.VatAsCost);
        var payable = Num("payable");
        var source = ByKind(RetentionType.Source);
        var vat = ByKind(RetentionType.Vat);
        var ica = ByKind(RetentionType.Ica);
        // When the snapshot has no retentions by kind, the whole retentionTotal counts as source
        // retention. With no array and retentionTotal 150, source is 150 and the VAT and ICA
        // retentions stay 0.
        if (source + vat + ica == 0m) source = Num("retentionTotal");
        // El snapshot es la verdad de DIAN: la caja aplica lo que se le reporto.
        // Sin esta lectura, editar el cargo de otros despues del envio mueve la
        // caja aunque el documento queda intacto.
        var notInCost = r.TryGetProperty("charges", out var ch) && ch.ValueKind == JsonValueKind.Array
            ? ch.EnumerateArray()
                .Where(c => !c.TryGetProperty("addToCost", out var a) || a.ValueKind != JsonValueKind.True)
                .Sum(c => Num2(c, "amount") + (vatAsCost ? Num2(c, "tax") : 0m))
            : NotInCost(current.Charges, vatAsCost);
        var paidWith = r.TryGetProperty("paidWith", out var pw) && pw.ValueKind == JsonValueKind.Number
            ? (PaymentMethod)pw.GetInt32()
            : current.PaidWith;
        // Without a payments array this stays null, so Paid falls back to one PaidWith payment for
        // the whole amount unless the entry is on credit. A payment without a method counts as
        // cash.
        var payments = r.TryGetProperty("payments", out var pay) && pay.ValueKind == JsonValueKind.Array
            ? pay.EnumerateArray()
                .Select(x => new PurchasePayment(
                    x.TryGetProperty("method", out var m) ? (PaymentMethod)m.GetInt32() : PaymentMethod.Cash,
                    Num2(x, "amount")))
                .ToList()
            : null;
        // The supplier tax id and invoice reference do not fall back to the current entry, so a
        // missing key gives null.
        return new PurchaseFigures(
            payable != 0m ? payable : Num("total"),
            source,
            vat,
            ica,
            vatAsCost ? 0m : Num("taxTotal"),
            Bool("onCredit", current.OnCredit),
            Str("supplierName") ?? current.SupplierName,
            Str("supplierTaxId"),
            Str("invoiceReference"),
            notInCost,
            paidWith,
            payments);
    }

    /// <summary>
    /// Num only reads the root, so this reads from any element. A missing or non-numeric value
    /// gives 0.
    /// </summary>
    internal static decimal Num2(JsonElement e, string name)
        => e.TryGetProperty(name, out var v) && v.ValueKind == JsonValueKind.Number ? v.GetDecimal() : 0m;
}
