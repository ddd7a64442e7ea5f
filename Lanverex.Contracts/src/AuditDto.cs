/*
 * Carry audit log entries and the query that filters them by date range, actions and search text,
 * with paging.
 */
using System;
using System.Collections.Generic;

namespace Lanverex.Contracts;

public sealed record AuditEntryDto(Guid Id, DateTime OccurredUtc, string Action, string User, string? AuthorizedBy,
    string? Terminal, string Details);

public sealed record AuditQuery(DateOnly From, DateOnly To, IReadOnlyList<string>? Actions = null,
    string? Search = null, int Page = 0, int PageSize = 50);
