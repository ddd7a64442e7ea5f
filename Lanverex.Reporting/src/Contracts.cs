using System.Collections.Generic;
using Lanverex.Contracts;

namespace Lanverex.Reporting;

/// <summary>Item ya posicionado, listo para dibujar/medir, con el valor ya
/// resuelto a partir de un <see cref="ReportElement"/>.</summary>
public sealed record ReportDrawItem(
    ReportElement Element,
    double X, double Y,
    string Value,
    double? GrownHeight = null)
{
    /// <summary>
    /// A set GrownHeight always wins, even zero. Otherwise it falls back to Element.Height: null
    /// and 12 gives 12, while 30 gives 30.
    /// </summary>
    public double Height => GrownHeight ?? Element.Height;
}

/// <summary>Una página de salida, antes de rasterizar.</summary>
public sealed record ReportPageOut(IReadOnlyList<ReportDrawItem> Items);

/// <summary>Documento completo listo para rasterizar. Es de rollo cuando
/// <see cref="RollPaperMm"/> es mayor que 0.</summary>
public sealed record ReportDocument(
    double PageWidth, double PageHeight,
    IReadOnlyList<ReportPageOut> Pages,
    int RollPaperMm = 0)
{
    /// <summary>
    /// Only a positive width marks roll output, so 0 and negative values both mean paged output.
    /// </summary>
    public bool IsRoll => RollPaperMm > 0;
}
