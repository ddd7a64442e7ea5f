/*
 * Reports whether an action on a scale succeeded, with a message and optional detail lines that
 * are null when omitted.
 */
namespace Lanverex.Contracts;

public sealed record LabelScaleActionResult(
    bool Ok,
    string Message,
    IReadOnlyList<string>? Details = null);
