/*
 * Immutable records describing a kitchen board: the board holds order cards, print issues and
 * server time, and each card holds its order lines.
 */
using System;
using System.Collections.Generic;

namespace Lanverex.Contracts;

/// <summary>
/// Omitted thresholds default to 15 and 25 minutes, and Output defaults to Both.
/// </summary>
public sealed record KitchenBoardDto(
    IReadOnlyList<KitchenCardDto> Cards,
    IReadOnlyList<KitchenPrintIssueDto> PrintIssues,
    DateTime ServerUtc,
    int WarnMinutes = 15,
    int LateMinutes = 25,
    KitchenOutputKind Output = KitchenOutputKind.Both);

/// <summary>
/// By default no course is held and HeldItems is 0.
/// </summary>
public sealed record KitchenCardDto(
    Guid OrderId,
    string Label,
    string Waiter,
    int Round,
    DateTime SentUtc,
    IReadOnlyList<KitchenLineDto> Lines,
    OrderKind Kind = OrderKind.Table,
    int Guests = 0,
    DateTime? PromisedUtc = null,
    string? Notes = null,
    CourseKind? HeldCourse = null,
    int HeldItems = 0);

/// <summary>
/// Quantity is decimal, so fractional amounts fit; Step defaults to Received and Voided to false.
/// </summary>
public sealed record KitchenLineDto(
    Guid ItemId,
    string Name,
    decimal Quantity,
    string? Modifiers,
    string? Note,
    CourseKind Course,
    Guid? StationId,
    string? Station,
    ItemState Status,
    KitchenStepKind Step = KitchenStepKind.Received,
    int? PrepMinutes = null,
    bool Voided = false);

/// <summary>
/// One bool Value is paired with the whole list of item ids.
/// </summary>
public sealed record KitchenItemsRequest(IReadOnlyList<Guid> ItemIds, bool Value);
