using Lanverex.Application.Abstractions;

namespace Lanverex.Application.Retail;

// Out of the build: members that stand twice in InventoryService; the copy built is named beside each.
public sealed partial class InventoryService
{
    // Built: InventoryService.15.cs (Domain's Users.User carries DisplayName).
    internal async Task<Dictionary<Guid, string>> UserNamesAsync(CancellationToken ct)
    {
        var users = await dxu.ListAsync(dxu.Query<Domain.Identity.User>(), ct);
        return users.ToDictionary(u => u.Id, u => u.Name);
    }
}
