using System;
using System.Threading;
using System.Threading.Tasks;

namespace Lanverex.Contracts;

/// <summary>
/// Controles de personal: fichaje con PIN y consulta de lo trabajado.
/// </summary>
public interface IAttendanceClient
{
    /// <summary>Ficha la entrada o la salida de un empleado por su PIN.</summary>
    Task<PunchResultDto> PunchAsync(PunchRequest request, CancellationToken ct = default);

    /// <summary>Ficha por huella: el servidor identifica al empleado.</summary>
    Task<PunchResultDto> PunchWithFingerprintAsync(FingerprintPunchRequest request, CancellationToken ct = default);

    /// <summary>Informe de asistencia de un rango de fechas.</summary>
    Task<AttendanceReportDto> GetAttendanceAsync(DateOnly from, DateOnly to, CancellationToken ct = default);

    /// <summary>Cierra un turno, llenando la salida con el reloj del servidor.</summary>
    Task<AttendanceEntryDto> CloseAttendanceAsync(Guid id, CloseAttendanceRequest request, CancellationToken ct = default);
}
