/*
 * Creates or edits a seller inside a dialog. On initialization it copies an existing seller's
 * fields into local state and then loads branches. Saving sends that state to the sellers client
 * and closes the dialog with the returned seller.
 */
using MudBlazor;
using Microsoft.AspNetCore.Components;
using Lanverex.Contracts;
using Lanverex.UI.Shared;

namespace Lanverex.UI.Pages.Sales;

public partial class SellerDialog
{
    #region Declarations
    [CascadingParameter] private IMudDialogInstance MudDialog { get; set; } = null!;
    [Parameter] public SellerDto? Seller { get; set; }

    #region Variables
    private string? _code, _name, _document;
    private string? _error;
    private bool _busy;
    /// <summary>
    /// Starts empty for a new seller; when editing, it is replaced with a copy of the seller's ids.
    /// </summary>
    private IReadOnlyCollection<Guid> _branchIds = new HashSet<Guid>();
    private bool _active = true;
    private IReadOnlyList<BranchDto> _branches = Array.Empty<BranchDto>();

    [Inject] private IStoreClient Stores { get; set; } = null!;
    [Inject] private ISellersClient Sellers { get; set; } = null!;
    #endregion Variables
    #endregion Declarations

    protected override async Task OnInitializedAsync()
    {
        if (Seller is { } s)
        {
            _code = s.Code; _name = s.Name; _document = s.DocumentNumber;
            _branchIds = new HashSet<Guid>(s.BranchIds);
            _active = s.IsActive;
        }
        // An API failure leaves the branch list empty instead of failing the dialog.
        try
        {
            var all = await Stores.GetBranchesAsync();
            // Inactive branches stay listed only if already assigned, which relies on _branchIds
            // being filled above.
            _branches = all.Where(b => b.IsActive || _branchIds.Contains(b.Id)).ToList();
        }
        catch (ApiException) { _branches = Array.Empty<BranchDto>(); }
    }

    private async Task SaveAsync()
    {
        _busy = true; _error = null;
        try
        {
            // Null code and name are sent as empty strings, while the document may stay null.
            var req = new SaveSellerRequest(_code ?? "", _name ?? "", _document, _branchIds.ToList(), _active);
            // Seller?.Id is null when no seller was passed in.
            var saved = await Sellers.SaveSellerAsync(Seller?.Id, req);
            MudDialog.Close(DialogResult.Ok(saved));
        }
        catch (ApiException e) { _error = e.Message; }
        finally { _busy = false; }
    }
}
