using Microsoft.AspNetCore.Components;

namespace Lanverex.UI.Layout;

public partial class GlobalSearch : ComponentBase
{
    [Inject] private ClientSession Session { get; set; } = default!;
    [Inject] private NavigationManager Nav { get; set; } = default!;

    /// <summary>The screens opened from here, the latest first: they rank higher next time.</summary>
    private readonly List<string> _recent = [];

    private Task<IEnumerable<SearchHit>> SearchAsync(string? query, CancellationToken ct)
    {
        // Built per query from what this user may see now, so a change of role or modules shows at once.
        var entries = AppSearch.Build(NavMenu.Nodes, n => NavMenu.Visible(n, Session));
        return Task.FromResult<IEnumerable<SearchHit>>(AppSearch.Find(entries, query ?? "", _recent));
    }

    private Task OpenAsync(SearchHit? hit)
    {
        if (hit is null) return Task.CompletedTask;
        _recent.Remove(hit.Entry.Key);
        _recent.Insert(0, hit.Entry.Key);
        Nav.NavigateTo(hit.Entry.Href);
        return Task.CompletedTask;
    }
}
