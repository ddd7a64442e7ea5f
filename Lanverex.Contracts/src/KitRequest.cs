using System;
using System.Collections.Generic;

namespace Lanverex.Contracts;

/// <summary>Un componente de una receta de kit/combo: el producto, el código (SKU), el nombre y la <b>cantidad</b>
/// que entra en la receta.</summary>
public sealed record KitComponentDto(Guid ProductId, string Code, string Name, decimal Quantity);

/// <summary>Componente del kit que se manda para guardar: solo el producto y la cantidad.</summary>
public sealed record KitComponentInput(Guid ProductId, decimal Quantity);

/// <summary>Receta del kit: sus componentes, <see cref="Yield"/> = unidades que produce una corrida de la receta
/// · <see cref="ProducedInBatches"/> = si se produce por tandas.</summary>
public sealed record KitRequest(IReadOnlyList<KitComponentInput> Components, decimal Yield = 1, bool ProducedInBatches = false);
