using Lanverex.Contracts;

namespace Lanverex.UI.Pos;

/// <summary>Pestaña de categoría del POS (Todas / una categoría).</summary>
public sealed record PosCategoryTab(Guid Id, string Name);

/// <summary>
/// Un cambio pendiente en el POS: la <see cref="ExchangeInput"/> junto con el número de la venta original,
/// el crédito y los ítems.
/// </summary>
public sealed record PendingExchange(
    ExchangeInput Input,
    string OriginalNumber,
    decimal Credit,
    IReadOnlyList<string> Items);
