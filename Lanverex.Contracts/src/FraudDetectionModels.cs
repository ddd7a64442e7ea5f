/*
 * Fraud-detection contracts: a rules record with defaults for every threshold, and an alert record
 * pairing a pattern's count with its threshold.
 */
using System;

namespace Lanverex.Contracts;

/// <summary>
/// Omitted arguments take their defaults, e.g. new FraudRulesDto() is enabled with MaxReturns 3 and
/// MaxAfterPreBill 1.
/// </summary>
public sealed record FraudRulesDto(
    bool Enabled = true,
    int MaxReturns = 3,
    int MaxDiscounts = 10,
    int MaxDrawerNoSale = 3,
    int MaxLinesRemoved = 10,
    int MaxPriceChanges = 5,
    int MaxVoidedItems = 5,
    int MaxCourtesies = 5,
    int MaxDraftsCancelled = 3,
    int MaxQuantityReduced = 10,
    int MaxAfterPreBill = 1,
    int MaxSameAuthorizer = 5);

/// <summary>
/// ReviewedUtc, ReviewedBy and ReviewNote are nullable, so an alert can be built without any review
/// data.
/// </summary>
public sealed record FraudAlertDto(
    Guid Id,
    DateTime DetectedUtc,
    DateTime UpdatedUtc,
    string Register,
    string User,
    FraudPatternKind Pattern,
    string Label,
    int Count,
    int Threshold,
    decimal Amount,
    bool Notified,
    DateTime? ReviewedUtc,
    string? ReviewedBy,
    string? ReviewNote);
