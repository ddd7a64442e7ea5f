namespace Lanverex.Contracts;

/// <summary>
/// Agregado cruzado: agrupacion por metodo + agrupador (forma/etiqueta), con su neto.
/// </summary>
public sealed record MethodNameTotalDto(PayMethod Method, string Name, decimal Net);
