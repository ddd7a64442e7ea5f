/*
 * Identifies a granted authorization, the supervisor who gave it and its UTC time.
 */
using System;

namespace Lanverex.Contracts;

public sealed record SupervisorAuthorizationDto(
    Guid AuthorizationId,
    Guid SupervisorId,
    string SupervisorName,
    DateTime AuthorizedUtc);
