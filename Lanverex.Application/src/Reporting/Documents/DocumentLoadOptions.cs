namespace Lanverex.Application.Reporting.Documents;

/// <summary>Las opciones con las que se carga un documento para imprimirlo.</summary>
public sealed record DocumentLoadOptions(bool Copy = false);
