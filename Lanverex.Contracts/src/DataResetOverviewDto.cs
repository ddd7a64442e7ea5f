/*
 * Pairs the reset group details with a count of open sessions and a confirmation word.
 */
using System.Collections.Generic;

namespace Lanverex.Contracts;

public sealed record DataResetOverviewDto(
    IReadOnlyList<DataResetGroupDto> Groups,
    int OpenSessions,
    string ConfirmWord);
