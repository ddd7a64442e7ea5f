using Microsoft.AspNetCore.Components;
using Microsoft.AspNetCore.Components.Web;
using MudBlazor;
using Lanverex.Contracts;
using Lanverex.UI.Shared;

namespace Lanverex.UI.Pages.Payroll;

/// <summary>Registrar o editar una novedad de nómina del período abierto.</summary>
public partial class NoveltyDialog : ComponentBase
{
    [CascadingParameter] private IMudDialogInstance MudDialog { get; set; } = null!;

    [Parameter, EditorRequired] public Guid EmployeeId { get; set; }
    [Parameter, EditorRequired] public int Year { get; set; }
    [Parameter, EditorRequired] public int Month { get; set; }
    [Parameter, EditorRequired] public int Half { get; set; }

    // Rango del periodo: acota el calendario de las ausencias.
    [Parameter] public DateTime? PeriodFrom { get; set; }
    [Parameter] public DateTime? PeriodTo { get; set; }

    /// <summary>Novedad existente; nulo cuando se registra una nueva.</summary>
    [Parameter] public NoveltyDto? Novelty { get; set; }

    /// <summary>Lo que pasó; decide qué campos se piden.</summary>
    private NoveltyType _kind = NoveltyType.ExtraNight;

    private decimal _quantity;
    private decimal _amount;
    private DateTime? _from;
    private DateTime? _to;
    private int _prior;
    private int _group;
    private string? _notes;
    private string? _error;
    private bool _busy;

    // Cambia el grupo: la clase elegida pasa a ser la primera del nuevo grupo.
    private void GroupChanged(int group)
    {
        _group = group;
        // Keeps _kind inside the group the select lists, so the select never holds a kind it has
        // no item for.
        _kind = PayrollUi.NoveltyGroups[group].Kinds[0];
    }

    protected override void OnInitialized()
    {
        _from = PeriodFrom;
        // Both ends start at PeriodFrom: a new absence defaults to one day at the start of the
        // period.
        _to = PeriodFrom;
        // Los datos de abajo se leen aquí, una sola vez. Reasignarlos en cada
        // cambio de parámetros borraría lo que el gestor ya escribió.
        if (Novelty is null) return;
        // Finds the group that holds the stored kind, so the select lists the kinds of that group.
        _group = Array.FindIndex(PayrollUi.NoveltyGroups,
            g => g.Kinds.Contains(Novelty.Kind));
        _kind = Novelty.Kind;
        _quantity = Novelty.Quantity;
        _amount = Novelty.Amount;
        _from = PayrollUi.ToDate(Novelty.From);
        _to = PayrollUi.ToDate(Novelty.To);
        _prior = Novelty.PriorDays;
        _notes = Novelty.Notes;
    }

    [Inject] private IDialogService Dialogs { get; set; } = null!;
    [Inject] private IPayrollClient Payroll { get; set; } = null!;

    private async Task SaveAsync()
    {
        // Disables Save and Remove while the request runs. The finally block clears it even on
        // errors that are not ApiException.
        _busy = true;
        _error = null;
        try
        {
            var request = new SaveNoveltyRequest(
                EmployeeId, Year, Month, Half, _kind, _quantity, _amount,
                PayrollUi.FromDate(_from), PayrollUi.FromDate(_to), _prior,
                _notes);
            // Novelty?.Id is null when registering a new one.
            var saved = await Payroll.SaveNoveltyAsync(Novelty?.Id, request);
            MudDialog.Close(DialogResult.Ok(saved));
        }
        catch (ApiException ex) { _error = ex.Message; }
        finally { _busy = false; }
    }

    // Pregunta antes de quitarla.
    private async Task DeleteAsync()
    {
        var confirmed = await Dialogs.ConfirmAsync(
            "Quitar novedad",
            Novelty!.KindName + " de " + Novelty.Employee + ". Si la necesita, deberá registrarla otra vez.",
            yesText: "Quitar", cancelText: "Volver", tone: ConfirmTone.Danger);
        // Null counts as a refusal, like false.
        if (confirmed != true) return;
        _busy = true;
        _error = null;
        try
        {
            // Only reachable when Novelty is set: the Remove button is rendered only then.
            await Payroll.DeleteNoveltyAsync(Novelty!.Id);
            MudDialog.Close(DialogResult.Ok(true));
        }
        catch (ApiException ex) { _error = ex.Message; }
        finally { _busy = false; }
    }
}
