/*
 * Loads the social security entities, the payroll years and the settings in that order, copies the
 * settings into a mutable Form, and on save sends the whole Form back and rebuilds it from the
 * server's reply. Entity and year edits go through dialogs, and only a confirmed dialog rereads
 * the matching list. Every client call reports an ApiException through _error instead of throwing.
 * _f stays null until the settings arrive, which turns saving into a no-op.
 */
using Lanverex.Contracts;
using Lanverex.UI.Shared;
using Microsoft.AspNetCore.Components;
using MudBlazor;

namespace Lanverex.UI.Pages.Payroll;

/// <summary>
/// Ajustes de nómina: aportes de la empresa, ARL y caja por defecto, la
/// numeración y el ambiente de la nómina electrónica, las entidades de
/// seguridad social y el salario mínimo de cada año.
/// </summary>
[RequirePermission("payroll.settings")]
[Route("/nomina/ajustes")]
public partial class PayrollSettingsPage
{
    [Inject] private IPayrollClient Payroll { get; set; } = default!;
    [Inject] private IDialogService Dialogs { get; set; } = default!;
    [Inject] private ISnackbar Snackbar { get; set; } = default!;

    /// <summary>
    /// Editable copy of PayrollSettingsDto bound by the page. Its nullable strings become empty
    /// strings only when the DTO is built in SaveAsync.
    /// </summary>
    private sealed class Form
    {
        public bool ExemptFromParafiscals { get; set; }
        public bool SaturdayIsWorkday { get; set; }
        public Guid? ArlId { get; set; }
        public Guid? FamilyFundId { get; set; }
        public int DefaultRiskClass { get; set; }
        public bool ElectronicEnabled { get; set; }
        public string? ElectronicPrefix { get; set; }
        public long ElectronicNextNumber { get; set; }
        public string? AdjustmentPrefix { get; set; }
        public long AdjustmentNextNumber { get; set; }
        public int ElectronicEnvironment { get; set; }
        public string? TestSetId { get; set; }
        public string ProviderName { get; set; } = "";
        public bool ElectronicLicensed { get; set; }
        public string? ArlActivityCode { get; set; }
    }

    private Form? _f;
    private IReadOnlyList<SocialSecurityEntityDto> _entities = [];
    private IReadOnlyList<PayrollYearDto> _years = [];
    private bool _busy;
    private string? _error;

    /// <summary>
    /// The three reads run one after another in one try, so a failure in the entities or years call
    /// skips the settings read and leaves _f null.
    /// </summary>
    protected override async Task OnInitializedAsync()
    {
        try
        {
            _entities = await Payroll.GetSocialSecurityEntitiesAsync();
            _years = await Payroll.GetPayrollYearsAsync();
            Show(await Payroll.GetPayrollSettingsAsync());
        }
        catch (ApiException ex) { _error = ex.Message; }
    }

    /// <summary>
    /// Used both on load and after a save, so the form always shows what the server returned rather
    /// than what was typed.
    /// </summary>
    private void Show(PayrollSettingsDto s) => _f = new Form
    {
        ExemptFromParafiscals = s.ExemptFromParafiscals, SaturdayIsWorkday = s.SaturdayIsWorkday, ArlId = s.ArlId,
        FamilyFundId = s.FamilyFundId, DefaultRiskClass = s.DefaultRiskClass, ElectronicEnabled = s.ElectronicEnabled,
        ElectronicPrefix = s.ElectronicPrefix, ElectronicNextNumber = s.ElectronicNextNumber, AdjustmentPrefix = s.AdjustmentPrefix,
        AdjustmentNextNumber = s.AdjustmentNextNumber, ElectronicEnvironment = s.ElectronicEnvironment, TestSetId = s.TestSetId,
        ProviderName = s.ProviderName, ElectronicLicensed = s.ElectronicLicensed, ArlActivityCode = s.ArlActivityCode,
    };

    private async Task SaveAsync()
    {
        // There is nothing to save before the settings have loaded.
        if (_f is not { } f) return;
        _busy = true;
        _error = null;
        try
        {
            // ElectronicPrefix, AdjustmentPrefix and TestSetId go out as empty strings when null,
            // while ArlActivityCode is sent as it stands.
            Show(await Payroll.SavePayrollSettingsAsync(new PayrollSettingsDto(
                f.ExemptFromParafiscals, f.SaturdayIsWorkday, f.ArlId, f.FamilyFundId, f.DefaultRiskClass,
                f.ElectronicEnabled, f.ElectronicPrefix ?? "", f.ElectronicNextNumber, f.AdjustmentPrefix ?? "", f.AdjustmentNextNumber,
                f.ElectronicEnvironment, f.TestSetId ?? "", f.ProviderName, f.ElectronicLicensed, f.ArlActivityCode)));
            Snackbar.Add("Ajustes de nómina guardados.", Severity.Success);
        }
        catch (ApiException ex) { _error = ex.Message; }
        finally { _busy = false; }
    }

    private async Task EditEntityAsync(SocialSecurityEntityDto? entity)
    {
        var dialog = await Dialogs.ShowAsync<SocialEntityDialog>(entity?.Name ?? "Nueva entidad",
            new DialogParameters<SocialEntityDialog> { { x => x.Entity, entity } }, PayrollUi.Options());
        // Only a confirmed dialog rereads the entities; a cancelled one leaves the list untouched.
        if ((await dialog.Result) is { Canceled: false })
        {
            try { _entities = await Payroll.GetSocialSecurityEntitiesAsync(); }
            catch (ApiException ex) { _error = ex.Message; }
        }
    }

    private async Task EditYearAsync(PayrollYearDto year)
    {
        var dialog = await Dialogs.ShowAsync<PayrollYearDialog>($"Año {year.Year}",
            new DialogParameters<PayrollYearDialog> { { x => x.Year, year } }, PayrollUi.Options());
        // As with entities, only a confirmed year edit rereads the year list.
        if ((await dialog.Result) is { Canceled: false })
        {
            try { _years = await Payroll.GetPayrollYearsAsync(); }
            catch (ApiException ex) { _error = ex.Message; }
        }
    }
}
