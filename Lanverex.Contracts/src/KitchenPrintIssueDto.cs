namespace Lanverex.Contracts;

/// <summary>Ticket cuya impresión en comandera falló tras los reintentos.</summary>
public sealed record KitchenPrintIssueDto(Guid TicketId, string Title, string Station, int Attempts, string Error, DateTime CreatedUtc);
