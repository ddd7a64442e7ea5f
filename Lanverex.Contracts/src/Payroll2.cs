/*
 * Declares immutable payroll records: a sheet with lines and totals for one period, a request
 * naming that period, and a summary of a saved run.
 */
using System;
using System.Collections.Generic;

namespace Lanverex.Contracts;

public sealed record PayrollSheetDto(
    PayrollRunType Kind,
    string Label,
    int Year,
    int Month,
    int Half,
    DateOnly From,
    DateOnly To,
    IReadOnlyList<PayrollLineDto> Lines,
    decimal Earnings,
    decimal Deductions,
    decimal Net,
    decimal EmployerCost,
    IReadOnlyList<string> Warnings,
    Guid? RunId,
    string? Number,
    PayrollRunState? State,
    bool YearConfirmed,
    bool HasBiweekly);

/// <summary>
/// Being a record, two requests with the same kind, year, month and half compare equal.
/// </summary>
public sealed record PayrollPeriodRequest(PayrollRunType Kind, int Year, int Month, int Half);

public sealed record PayrollRunSummaryDto(
    Guid Id,
    string Number,
    PayrollRunType Kind,
    string KindName,
    string Label,
    int Year,
    int Month,
    int Half,
    PayrollRunState State,
    DateTime CreatedUtc,
    int Employees,
    decimal Net,
    int Paid,
    string? VoidReason);
