namespace Lanverex.Application.Retail;

// Out of the build: other shapes of MasterDeletionService.Plan, moved out of their fragments. Built: the
// one in MasterDeletionService.7.cs (Name, Blockers, KeepsHistory, Apply, ProductCount, AfterSave),
// whose names the callers read.
public sealed partial class MasterDeletionService
{
    // From MasterDeletionService.5.cs.
    /// <summary>El diagnóstico de borrar y la acción sobre el almacén.</summary>
    private sealed record Plan(string Name, List<string> Blockers, bool Soft, Func<Task> Do, int AlsoRemoved = 0, Action? AfterCommit = null);

    // From MasterDeletionService.12.cs.
    public sealed record Plan(string Summary, IReadOnlyList<string> Blockers,
        bool Keeps, Func<Task> Commit, int Status = 0, Action? OnLifeboat = null);
}
