/*
 * Declares a private record bundling a named plan with its blocker strings and delegates.
 */
namespace Lanverex.Application.Retail;

public sealed partial class MasterDeletionService
{
    private sealed partial record Row;

    /// <summary>
    /// ProductCount defaults to zero and AfterSave to null when omitted.
    /// </summary>
    private sealed record Plan(string Name, List<string> Blockers, bool KeepsHistory, Func<Task> Apply,
        int ProductCount = 0, Action? AfterSave = null);
}
