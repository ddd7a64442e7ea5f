/*
 * Plain data shapes for a scale host: a record whose Kind string sits beside optional status, log,
 * ticket and key fields, plus a send request and its reply.
 */
namespace Lanverex.Hardware.Scales;

public sealed record ScaleHostMessage
{
    public const string Status = "status";
    public const string Ticket = "ticket";
    public const string Log = "log";
    public const string Ack = "ack";
    /// <summary>
    /// Defaults to an empty string, which matches none of the four kind constants above.
    /// </summary>
    public string Kind { get; init; } = "";
    public string? State { get; init; }
    public string? Message { get; init; }
    public string? Level { get; init; }
    public DateTime? LastContact { get; init; }
    public ScaleTicketData? TicketData { get; init; }
    public string? Key { get; init; }
}

public sealed record ScaleSendRequest(string Ip, int Port, string Model, IReadOnlyList<ScaleProductLine> Products, string Brand = "Dibal", SatBarcode? Barcode = null, int[]? Hotkeys = null);
public sealed record ScaleSendReply(bool Ok, string Code, string Message, double ElapsedMs);
