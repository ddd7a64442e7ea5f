/*
 * Describes one resettable data group: the groups it requires, its record count and label, and an
 * optional blocking reason.
 */
using System.Collections.Generic;

namespace Lanverex.Contracts;

public sealed record DataResetGroupDto(
    DataResetGroup Group,
    string Title,
    string Description,
    IReadOnlyList<DataResetGroup> Requires,
    long Records,
    string RecordsLabel,
    string? BlockedReason);
