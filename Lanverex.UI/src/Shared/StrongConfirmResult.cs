/*
 * Immutable record holding a reason, a confirm number and a seller id, any of which may be null.
 */
using MudBlazor;

namespace Lanverex.UI.Shared;

public sealed record StrongConfirmResult(string? Reason, string? ConfirmNumber, Guid? SellerId);
