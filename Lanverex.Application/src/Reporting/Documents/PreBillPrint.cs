using System;
using System.Collections.Generic;
using System.Linq;
using Lanverex.Contracts;
using Lanverex.Domain.Restaurant;

namespace Lanverex.Application.Reporting.Documents;

/// <summary>
/// Documento "pre-cuenta": lo imprime el mesero SIN cobrar para que
/// el cliente revise qué va a pagar. No es fiscal. Las cortesías se marcan con Courtesy.
/// </summary>
public sealed record PreBillLine(decimal Quantity, string Product, string Modifiers, decimal UnitPrice, decimal Total, bool Courtesy);

/// <summary>
/// Subtotal and Tip are recomputed on each read. Subtotal sums every line's Total, Courtesy lines
/// included, and is 0 for empty Lines. Tip rounds halves away from zero: Subtotal 245 at 10% gives
/// 24.5, shown as 25.
/// </summary>
public sealed record PreBillPrint(DocumentFrame Frame, string Table, string Zone, string Waiter, int OrderNumber, int Guests, DateTime TimeLocal,
    DiningOrderKind Kind, string? Customer, string? Phone, string? Address, string? AddressReference, DateTime? PromisedLocal,
    IReadOnlyList<PreBillLine> Lines, decimal TipPercent)
{
    /// <summary>Verdadero si el Kind es "Para llevar" o "Domicilio".</summary>
    public bool Takeaway => Kind is DiningOrderKind.Takeout or DiningOrderKind.Delivery;

    /// <summary>Suma de los totales de todas las líneas.</summary>
    public decimal Subtotal => Lines.Sum(l => l.Total);

    /// <summary>Propina sugerida: % sobre el Subtotal, redondeada al peso.</summary>
    public decimal Tip => Math.Round(Subtotal * TipPercent / 100m, 0, MidpointRounding.AwayFromZero);
}
