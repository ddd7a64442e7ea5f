using System.Collections.Generic;

namespace Lanverex.Contracts;

/// <summary>Pedido para armar la matriz de variantes: dimensión 1 y sus valores, opcionalmente una dimensión 2.</summary>
public sealed record VariantMatrixRequest(string Attribute1, IReadOnlyList<string> Values1, string Attribute2, IReadOnlyList<string> Values2);
