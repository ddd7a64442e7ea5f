/*
 * Immutable record holding a name, code and decimal quantity, plus an optional Extra that defaults
 * to null.
 */
using MudBlazor;

namespace Lanverex.UI.Shared;

public sealed record StrongConfirmLine(string Name, string Code, decimal Quantity, string? Extra = null);
