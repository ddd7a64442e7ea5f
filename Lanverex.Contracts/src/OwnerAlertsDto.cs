namespace Lanverex.Contracts;

/// <summary>Owner email / WhatsApp alert preferences and daily summary
/// toggle, together with the two *Ready flags that tell whether each
/// channel can be used.</summary>
public sealed record OwnerAlertsDto(
    string? OwnerEmail,
    string? OwnerWhatsApp,
    string AlertsTemplate,
    bool DailySummary,
    int DailySummaryHour,
    bool EmailReady = false,
    bool WhatsAppReady = false);
