using Lanverex.Contracts;

namespace Lanverex.Application.Reporting.Documents;

/// <summary>Un diseño de fábrica: la plantilla base de un formato de impresión.</summary>
public sealed record FactoryDesign(string Key, string Name, string Description, string SourceKey, ReportLayout Layout);
