/*
 * Names the groups to reset, along with a confirmation word and a PIN.
 */
using System.Collections.Generic;

namespace Lanverex.Contracts;

public sealed record DataResetRequest(
    IReadOnlyList<DataResetGroup> Groups,
    string ConfirmWord,
    string Pin);
