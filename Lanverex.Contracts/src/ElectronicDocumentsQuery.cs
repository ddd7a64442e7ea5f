/*
 * Holds optional date, status, kind and text filters with Skip/Take paging for listing electronic
 * documents.
 */
using System;

namespace Lanverex.Contracts;

/// <summary>
/// Defaults skip nothing and take 50 records.
/// </summary>
public sealed record ElectronicDocumentsQuery(
    DateOnly? From = null,
    DateOnly? To = null,
    EDocStatus? Status = null,
    EDocKind? Kind = null,
    string? Search = null,
    int Skip = 0,
    int Take = 50);
