/*
 * Immutable records for a guided tour: a key and ordered steps, each naming an element, its text,
 * side, icon and device.
 */
using System.Collections.Generic;

namespace Lanverex.UI.Shared;

public sealed record TourStep(
    string Element,
    string Title,
    string Description,
    string Side = "bottom",
    string? Icon = null,
    TourDevice Device = TourDevice.Any);

public sealed record TourDefinition(string Key, IReadOnlyList<TourStep> Steps);
