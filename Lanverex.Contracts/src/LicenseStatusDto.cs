/*
 * Immutable record carrying a license's state for display: whether selling is allowed, expiry and
 * days left, customer, modules, terminals, last sync result and support contact.
 */
using System;
using System.Collections.Generic;

namespace Lanverex.Contracts;

/// <summary>
/// Parameters from LicenseId onward default to null, so callers can omit them; record equality
/// compares the Modules and LicensedModules lists with their own Equals, not item by item.
/// </summary>
public sealed record LicenseStatusDto(
    string Mode,
    bool CanSell,
    string Message,
    DateTime? ExpiresUtc,
    int? DaysLeft,
    bool ShowWarning,
    string? Kind,
    string? Customer,
    IReadOnlyList<string>? Modules,
    LicenseTerminalsDto? Terminals,
    int Sites,
    string? Distributor,
    Guid InstallationId,
    string? Fingerprint,
    DateTime? LastSyncUtc,
    string? LastSyncMessage,
    bool PanelConfigured,
    Guid? LicenseId = null,
    DateTime? IssuedUtc = null,
    string? Channel = null,
    string? CustomerTaxId = null,
    SupportContactDto? Support = null,
    IReadOnlyList<string>? LicensedModules = null
);
