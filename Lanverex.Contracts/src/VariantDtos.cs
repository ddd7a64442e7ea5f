/*
 * Describes a template's two-axis variant grid and the fields an update can change on one variant.
 */
namespace Lanverex.Contracts;
/// <summary>
/// Attribute2 is nullable, while Values2 is always a list.
/// </summary>
public sealed record VariantMatrixDto(
    Guid TemplateId, string Code, string Name,
    string Attribute1, IReadOnlyList<string> Values1,
    string? Attribute2, IReadOnlyList<string> Values2,
    IReadOnlyList<VariantCellDto> Cells);
public sealed record UpdateVariantRequest(decimal Price, string? Barcode, bool IsActive);
