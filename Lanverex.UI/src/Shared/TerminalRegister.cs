using Lanverex.Contracts;
using Lanverex.UI.Theming;

namespace Lanverex.UI.Shared;

/// <summary>
/// Which register this terminal is pinned to.
///
/// One place for the rule so the module pages and the POS cannot resolve it differently. The
/// saved choice only counts while that register has an open session; when it does not, or
/// when the saved value cannot be read, the first open register is used instead.
/// </summary>
public sealed class TerminalRegister(IStoreClient stores, IUiPreferenceStore prefs)
{
    /// <summary>The register to act on at this till: the saved choice while it is still open, else the first open one.</summary>
    public async Task<Guid?> ResolveAsync(CancellationToken ct = default)
    {
        var registers = await stores.GetRegistersAsync(ct);
        var open = registers.Where(r => r.HasOpenSession).ToList();

        var saved = await prefs.GetAsync("pos.register");
        // A missing or unparsable value becomes null, which matches no register and falls through
        // to the first open one.
        Guid? savedId = Guid.TryParse(saved, out var id) ? id : null;

        var remembered = open.FirstOrDefault(r => r.Id == savedId);
        // Null when no register has an open session, whatever was saved.
        return remembered?.Id ?? open.FirstOrDefault()?.Id;
    }
}
