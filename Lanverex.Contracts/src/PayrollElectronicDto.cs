using System;
using System.Collections.Generic;

namespace Lanverex.Contracts;

/// <summary>Documento electrónico de nómina (0.9.41).</summary>
public sealed record PayrollElectronicDocDto(
    Guid Id,
    string Number,
    PayrollDocType Kind,
    PayrollAdjustment? Adjustment,
    Guid EmployeeId,
    string Employee,
    int Year,
    int Month,
    decimal Earnings,
    decimal Deductions,
    decimal Net,
    EDocStatus Status,
    string Cune,
    int Attempts,
    string LastError,
    DateTime CreatedUtc,
    DateTime? AcceptedUtc,
    bool Superseded);

/// <summary>Estado de la nómina electrónica.</summary>
public sealed record PayrollElectronicStatusDto(
    bool Enabled,
    bool Licensed,
    string Provider,
    int Pending,
    int Rejected,
    IReadOnlyList<string> Alerts,
    IReadOnlyList<PayrollMonthStatusDto> Months);

/// <summary>Estado de un mes.</summary>
public sealed record PayrollMonthStatusDto(
    int Year,
    int Month,
    int Employees,
    int Documents,
    int Accepted,
    DateOnly Deadline);

/// <summary>Petición de un mes.</summary>
public sealed record PayrollMonthRequest(int Year, int Month);
