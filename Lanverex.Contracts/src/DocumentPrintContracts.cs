using System;
using System.Collections.Generic;

namespace Lanverex.Contracts;

/// <summary>Immutable inputs the renderer uses for the header/footer of every printed document.</summary>
/// <param name="Logo">Site logo raster bytes; empty when the site has none.</param>
/// <param name="BusinessName">Site trade name (falls back to the company name upstream).</param>
/// <param name="LegalName">Company / legal entity name.</param>
/// <param name="TaxIdText">Pre-formatted tax identifier, e.g. the RUT label + number.</param>
/// <param name="TaxRegime">Tax regime label.</param>
/// <param name="Qualities">Joined fiscal qualities sentence.</param>
/// <param name="TaxNote">Tax note shown in the footer for zero-rated / exempt lines.</param>
/// <param name="SiteName">Site (branch) name.</param>
/// <param name="Address">Site address.</param>
/// <param name="Phone">Site phone.</param>
/// <param name="Email">Site email.</param>
/// <param name="TicketHeader">Optional extra free-text line under the business header band.</param>
/// <param name="TicketFooter">Optional short in-footer message (hidden on the sales note).</param>
/// <param name="BrandFooter">Optional trailing closing line below the totals.</param>
/// <param name="Software">"Software provided by …" credit line.</param>
/// <param name="PrintedLocal">Issue instant (UTC) to convert to <see cref="TimeZoneId"/> at print time.</param>
/// <param name="TimeZoneId">Time-zone id (e.g. "America/Santiago") of the station; an unknown or invalid id falls back to the local zone.</param>
/// <param name="ShowTaxBreakdown">True only on SII fiscal documents — the only place the price splits from the IVA; the internal sales note stays bare.</param>
public sealed record DocumentFrame(
    byte[] Logo,
    string BusinessName,
    string LegalName,
    string TaxIdText,
    string TaxRegime,
    string Qualities,
    string TaxNote,
    string SiteName,
    string Address,
    string Phone,
    string Email,
    string TicketHeader,
    string TicketFooter,
    string BrandFooter,
    string Software,
    DateTime PrintedLocal,
    string TimeZoneId,
    bool ShowTaxBreakdown = false)
{
    /// <summary>Converts a UTC instant to the station's local clock (falls back to the local zone for an unknown id).</summary>
    public DateTime Local(DateTime utc)
    {
        // SpecifyKind only relabels the value as UTC and never shifts it, so an Unspecified or
        // Local value is read as if it were already UTC. Without it, ConvertTimeFromUtc throws for
        // a Local-kind value. For example, 15:00 of any kind is taken as 15:00 UTC before
        // conversion.
        return TimeZoneInfo.ConvertTimeFromUtc(DateTime.SpecifyKind(utc, DateTimeKind.Utc), this.Zone());
    }

    // Resolves the station zone at render time: an id that cannot be found or is invalid
    // degrades to the local zone instead of failing the whole ticket.
    private TimeZoneInfo Zone()
    {
        // The zone is looked up again on every call to Local; nothing is cached on the record.
        try
        {
            // Only the two exceptions in the filter below fall back. Any other exception, such as
            // the one for a null id, reaches the caller and fails the render.
            return TimeZoneInfo.FindSystemTimeZoneById(this.TimeZoneId);
        }
        catch (Exception ex) when (ex is TimeZoneNotFoundException or InvalidTimeZoneException)
        {
            // This is the zone of the machine running the renderer, so a bad id still prints a
            // time, but possibly on a different clock from the station's.
            return TimeZoneInfo.Local;
        }
    }
}

/// <summary>
/// Config view of one document series: current next number plus a computed example. The host reads this
/// to render the Documents settings tab.
/// </summary>
/// <param name="Kind">DocumentKind discriminator as an integer.</param>
/// <param name="Name">Display name, e.g. "Factura electrónica".</param>
/// <param name="Prefix">Current prefix for display.</param>
/// <param name="NextNumber">Number the next new issuance of this kind will use.</param>
/// <param name="Example">Computed sample, e.g. "FE-0000042".</param>
public sealed record DocumentSeriesDto(int Kind, string Name, string Prefix, long NextNumber, string Example);

/// <summary>One editable prefix of the Documents settings tab as sent to the host.</summary>
/// <param name="Kind">DocumentKind discriminator as an integer.</param>
/// <param name="Prefix">New prefix to persist.</param>
public sealed record DocumentPrefixInput(int Kind, string Prefix);

/// <summary>Payload to persist the editable prefixes of the Documents settings tab.</summary>
/// <param name="Series">Rows to persist.</param>
public sealed record SaveDocumentPrefixesRequest(IReadOnlyList<DocumentPrefixInput> Series);
