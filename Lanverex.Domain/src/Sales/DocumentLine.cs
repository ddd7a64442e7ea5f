/*
 * Holds one line of a quote, order or layaway as a snapshot: the product code, name and unit are
 * copied in when the line is created, and all amounts come from an already computed
 * CalcLineResult. Nothing is validated or recalculated in this class.
 */
using Lanverex.Domain.Common;

namespace Lanverex.Domain.Sales;

/// <summary>
/// Línea común a cotizaciones, pedidos y apartados.
/// </summary>
public class DocumentLine
{
    private DocumentLine()
    {
        ProductCode = ProductName = Unit = string.Empty;
    }

    /// <summary>
    /// Copies its arguments as given, without checks, so callers must pass values that already
    /// agree with calc; the private constructor only seeds empty strings for the text fields.
    /// </summary>
    public DocumentLine(
        Guid documentId, int lineNo, Guid productId, string code, string name, string unit,
        Guid? presentationId, decimal factor, decimal quantity, decimal unitPrice,
        DiscountKind discountKind, decimal discountValue, decimal taxPercent, CalcLineResult calc)
    {
        DocumentId = documentId;
        LineNo = lineNo;
        ProductId = productId;
        ProductCode = code;
        ProductName = name;
        Unit = unit;
        PresentationId = presentationId;
        Factor = factor;
        Quantity = quantity;
        UnitPrice = unitPrice;
        DiscountKind = discountKind;
        DiscountValue = discountValue;
        TaxPercent = taxPercent;
        Gross = calc.Gross;
        LineDiscount = calc.LineDiscount;
        TotalDiscountShare = calc.TotalDiscountShare;
        Base = calc.Base;
        Tax = calc.Tax;
        LiquorTax = calc.LiquorTax;
        Total = calc.Total;
    }

    public Guid DocumentId { get; private set; }
    public int LineNo { get; private set; }
    public Guid ProductId { get; private set; }
    public string ProductCode { get; private set; }
    public string ProductName { get; private set; }
    public string Unit { get; private set; }
    public Guid? PresentationId { get; private set; }
    public decimal Factor { get; private set; }
    public decimal Quantity { get; private set; }
    public decimal UnitPrice { get; private set; }
    public DiscountKind DiscountKind { get; private set; }
    public decimal DiscountValue { get; private set; }
    public decimal TaxPercent { get; private set; }
    public decimal Gross { get; private set; }
    public decimal LineDiscount { get; private set; }
    public decimal TotalDiscountShare { get; private set; }
    public decimal Base { get; private set; }
    public decimal Tax { get; private set; }
    public decimal LiquorTax { get; private set; }
    public decimal Total { get; private set; }

    /// <summary>Los totales de la línea.</summary>
    public CalcLineResult Calc => new(Gross, LineDiscount, TotalDiscountShare, Total, Base, Tax, LiquorTax);
}
