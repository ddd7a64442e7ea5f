namespace Lanverex.Contracts;

// Text/number is explicited as such, because a text RUC can begin with zero and cell number valid ID.
public sealed record ExportColumn(string Header, ExportColumnKind Kind = ExportColumnKind.Text);
