/*
 * Code-behind for a MudBlazor dialog that copies an optional currency into editable fields, then
 * saves them through SaveCurrencyAsync. On success it closes with the saved result; on an
 * ApiException it shows the message and stays open.
 */
using Microsoft.AspNetCore.Components;
using MudBlazor;
using Lanverex.Contracts;

namespace Lanverex.UI.Pages.Admin;

/// <summary>Dialog to create/edit a currency.</summary>
public partial class CurrencyDialog
{
    /// <summary>Filled for edit (or to show the delete button); null when creating.</summary>
    [Parameter] public CurrencyDto? Currency { get; set; }

    private string _code = null!;
    private string _name = null!;
    private string _symbol = null!;
    private int _decimals = 2;
    private bool _active = true;
    private string? _error;
    private bool _busy;

    [CascadingParameter] private IMudDialogInstance MudDialog { get; set; } = null!;

    protected override void OnInitialized()
    {
        // When creating, the fields keep their defaults: two decimals, active, and null strings.
        if (Currency is null) return;
        _code = Currency.Code;
        _name = Currency.Name;
        _symbol = Currency.Symbol;
        _decimals = Currency.Decimals;
        _active = Currency.IsActive;
    }

    private async Task SaveAsync()
    {
        _busy = true;
        _error = null;
        try
        {
            // Null text fields become empty strings, so the request never carries null.
            var request = new SaveCurrencyRequest(_code ?? "", _name ?? "", _symbol ?? "", _decimals, _active);
            // A null Id is passed when creating.
            var saved = await Currencies.SaveCurrencyAsync(Currency?.Id, request);
            MudDialog.Close(DialogResult.Ok(saved));
        }
        catch (ApiException ex) { _error = ex.Message; }
        finally { _busy = false; }
    }
}
