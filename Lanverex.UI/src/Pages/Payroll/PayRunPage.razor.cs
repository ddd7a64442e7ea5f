using Lanverex.Contracts;
using Lanverex.UI.Shared;
using Microsoft.AspNetCore.Components;
using MudBlazor;

namespace Lanverex.UI.Pages.Payroll;

/// <summary>
/// Liquidar nómina: el periodo calculado con sus novedades (que se registran
/// aquí mismo), la liquidación que lo guarda con número, y el historial de las
/// nóminas liquidadas, cada una con sus pagos y desprendibles.
/// </summary>
[RequirePermission("payroll.run", "payroll.pay")]
[Route("/nomina/liquidar")]
public partial class PayRunPage
{
    [Inject] private IPayrollClient Payroll { get; set; } = default!;
    [Inject] private IDialogService Dialogs { get; set; } = default!;
    [Inject] private ISnackbar Snackbar { get; set; } = default!;
    [Inject] private ClientSession Session { get; set; } = default!;

    private PayrollRunType _kind = PayrollRunType.Regular;
    private int _year = DateTime.Today.Year;
    private int _month = DateTime.Today.Month;
    private int _half = DateTime.Today.Day <= 15 ? 1 : 2;
    private int _tab;
    private PayrollSheetDto? _sheet;
    private IReadOnlyList<NoveltyDto> _novelties = [];
    private IReadOnlyList<PayrollRunSummaryDto> _runs = [];
    private bool _busy;
    private string? _error;

    protected override Task OnInitializedAsync() => PreviewAsync();

    private PayrollPeriodRequest Period => new(_kind, _year, _month, _half);

    /// <summary>Alguien cobra por quincena: lo dice el periodo abierto; la nómina ya liquidada no lo
    /// trae, y ahí lo dice la primera quincena del mes en el historial.</summary>
    private bool Biweekly => _sheet?.HasBiweekly == true
                             || _runs.Any(r => r is { Kind: PayrollRunType.Regular, Half: 1 } && r.Month == _month);

    /// <summary>Calcula el periodo elegido (o muestra la nómina ya liquidada de ese periodo).</summary>
    private async Task PreviewAsync()
    {
        _error = null;
        try
        {
            _sheet = await Payroll.PreviewPayrollAsync(Period);
            // Sin quien cobre por quincena no hay primera quincena: se liquida el mes.
            if (_sheet is { RunId: null, HasBiweekly: false } && _kind == PayrollRunType.Regular && _half == 1)
            {
                _half = 2;
                _sheet = await Payroll.PreviewPayrollAsync(Period);
            }
            // Quien solo paga no lee ni registra novedades.
            _novelties = Session.Has("payroll.run") ? await Payroll.GetNoveltiesAsync(_year, _month, _half) : [];
            _runs = await Payroll.GetPayrollRunsAsync(_year);
        }
        catch (ApiException ex) { _error = ex.Message; }
    }

    private async Task ApproveAsync()
    {
        _busy = true;
        _error = null;
        try
        {
            _sheet = await Payroll.ApprovePayrollAsync(Period);
            _runs = await Payroll.GetPayrollRunsAsync(_year);
            Snackbar.Add($"Nómina {_sheet.Number} liquidada.", Severity.Success);
        }
        catch (ApiException ex) { _error = ex.Message; }
        finally { _busy = false; }
    }

    private async Task OpenRunAsync(PayrollRunSummaryDto run)
    {
        try
        {
            _sheet = await Payroll.GetPayrollRunAsync(run.Id);
            _tab = 0;
        }
        catch (ApiException ex) { _error = ex.Message; }
    }

    private async Task NoveltyAsync(PayrollLineDto line, NoveltyDto? novelty)
    {
        if (_sheet is null) return;
        var dialog = await Dialogs.ShowAsync<NoveltyDialog>(line.Employee, new DialogParameters<NoveltyDialog>
        {
            { x => x.EmployeeId, line.EmployeeId }, { x => x.Year, _year }, { x => x.Month, _month }, { x => x.Half, _half },
            { x => x.PeriodFrom, PayrollUi.ToDate(_sheet.From) }, { x => x.PeriodTo, PayrollUi.ToDate(_sheet.To) },
            { x => x.Novelty, novelty },
        }, PayrollUi.Options());
        if ((await dialog.Result) is { Canceled: false }) await PreviewAsync();
    }

    private async Task ConfirmYearAsync()
    {
        try
        {
            var year = (await Payroll.GetPayrollYearsAsync()).FirstOrDefault(y => y.Year == _year)
                       ?? new PayrollYearDto(_year, 0, 0, 0, false);
            var dialog = await Dialogs.ShowAsync<PayrollYearDialog>($"Año {_year}",
                new DialogParameters<PayrollYearDialog> { { x => x.Year, year } }, PayrollUi.Options());
            if ((await dialog.Result) is { Canceled: false }) await PreviewAsync();
        }
        catch (ApiException ex) { _error = ex.Message; }
    }
}
