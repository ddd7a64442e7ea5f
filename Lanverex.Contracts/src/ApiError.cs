namespace Lanverex.Contracts;

/// <summary>Error de negocio uniforme: un código y un mensaje.</summary>
public sealed record ApiError(string Code, string Message);
