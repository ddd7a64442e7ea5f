/*
 * Immutable record types describing attendance entries, per-user summaries, and a report that
 * pairs a From/To date range with both lists.
 */
using System;
using System.Collections.Generic;

namespace Lanverex.Contracts;
/// <summary>
/// OutUtc is nullable, so an entry can exist without an end time.
/// </summary>
public sealed record AttendanceEntryDto(Guid Id, Guid UserId, string User, DateTime InUtc, DateTime? OutUtc, double Hours, string InTerminal, string OutTerminal, string ClosedBy);
public sealed record AttendanceSummaryDto(Guid UserId, string User, int Days, double Hours, int OpenEntries);
public sealed record AttendanceReportDto(DateOnly From, DateOnly To, IReadOnlyList<AttendanceSummaryDto> Summary, IReadOnlyList<AttendanceEntryDto> Entries);
