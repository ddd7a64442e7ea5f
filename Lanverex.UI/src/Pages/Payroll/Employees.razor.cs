namespace Lanverex.UI.Pages.Payroll;

using Microsoft.AspNetCore.Components;
using Lanverex.Contracts;
using Lanverex.UI.Pos;
using Lanverex.UI.Shared;
using MudBlazor;
using Microsoft.AspNetCore.Components.Web;
using Lanverex.UI.Theme;

/// <summary>
/// Empleados: quién recibe nómina, con su contrato, salario y periodo de pago.
/// Desde aquí se dan de alta, se editan, se retiran y, ya retirados, se les
/// suprimen los datos personales o se eliminan.
/// </summary>
[RequirePermission(Capabilities.PayrollEmployees)]
public partial class Employees : ComponentBase
{
    private IReadOnlyList<EmployeeDto> _items = Array.Empty<EmployeeDto>();
    private string? _search;
    private bool _retired;
    private bool _loading = true;
    /// <summary>Días de vacaciones causados, gozados y pendientes de los activos (aprendices y practicantes no causan).</summary>
    private Dictionary<Guid, VacationBalanceDto> _vacations = [];

    private static string Days(decimal days) => days.ToString("0.##", CountryFormat.Culture);

    /// <summary>
    /// First load shows active employees only, with no search text.
    /// </summary>
    protected override Task OnInitializedAsync() => LoadAsync();

    private async Task RetiredChanged(bool value)
    {
        // The switch is bound one-way, so the field must be set here, before LoadAsync reads it,
        // or the filter would not change.
        _retired = value;
        await LoadAsync();
    }

    private async Task LoadAsync()
    {
        _loading = true;
        // On ApiException the previous list stays on screen, and finally clears the loading state
        // either way.
        try
        {
            _items = await Payroll.GetEmployeesAsync(_retired, _search);
            _vacations = (await Payroll.GetVacationBalancesAsync()).ToDictionary(v => v.EmployeeId);
        }
        catch (ApiException ex) { Snackbar.Add(ex.Message, Severity.Error); }
        finally { _loading = false; }
    }

    /// <summary>Alta o edición. Ver <see cref="EmployeeDialog"/>.</summary>
    private async Task EditAsync(EmployeeDto? e)
    {
        var dialog = await Dialogs.ShowAsync<EmployeeDialog>(e is null ? "Nuevo empleado" : e.FullName,
            new DialogParameters<EmployeeDialog> { { x => x.Employee, e } },
            PayrollUi.Options(MaxWidth.Medium));
        var result = await dialog.Result;
        if (result is { Canceled: false })
        {
            // «eliminado» no dice que se guardó: es el empleado el que desaparece.
            if (result.Data as string != "eliminado") Snackbar.Add("Empleado guardado.", Severity.Success);
            await LoadAsync();
        }
    }

    /// <summary>
    /// Habeas data: suprime los datos de contacto, cuenta y huella de un
    /// empleado <b>inactivo</b>. Conserva el documento, el nombre, el salario y
    /// las nóminas (obligaciones laborales / DIAN). No borra el registro.
    /// </summary>
    private async Task SuppressAsync(EmployeeDto e)
    {
        var ok = await Lanverex.UI.Shared.ConfirmDialogs.ConfirmAsync(Dialogs,
            "Borrar datos personales",
            "Se borran el correo, el teléfono, la dirección, la cuenta bancaria y las huellas de " + e.FullName +
            ". Su nombre, documento, salarios y nóminas se conservan porque la ley laboral y la DIAN obligan a guardarlos. No se puede deshacer. ¿Continuar?",
            "Borrar datos");
        // Anything other than an explicit true stops here without calling the server.
        if (ok != true) return;

        try
        {
            await Payroll.SuppressEmployeeDataAsync(e.Id);
            Snackbar.Add("Datos personales suprimidos.", Severity.Success);
            // The reload makes the row show "datos suprimidos" and hides this button, which only
            // appears while PersonalDataSuppressedUtc is null.
            await LoadAsync();
        }
        catch (ApiException ex) { Snackbar.Add(ex.Message, Severity.Error); }
    }

    private async Task TerminateAsync(EmployeeDto e)
    {
        var dialog = await Dialogs.ShowAsync<TerminationDialog>("Retirar a " + e.FullName,
            new DialogParameters<TerminationDialog> { { x => x.Employee, e } },
            PayrollUi.Options(MaxWidth.Medium));
        var result = await dialog.Result;
        if (result is { Canceled: false })
        {
            // Approval does not record the payment, so the message says where to register it.
            Snackbar.Add("Liquidación aprobada. Regístrele el pago desde Liquidar nómina › Historial.", Severity.Success);
            await LoadAsync();
        }
    }
}
