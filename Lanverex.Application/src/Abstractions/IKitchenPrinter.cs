using Lanverex.Contracts;

namespace Lanverex.Application.Abstractions;

/// <summary>
/// Sends a rendered ticket to a kitchen or bar printer.
/// </summary>
public interface IKitchenPrinter
{
    /// <summary>
    /// <paramref name="target"/> is either a printer name or an <c>ip:port</c>. Returns the text reported for the job.
    /// </summary>
    Task<string> PrintAsync( string target, PrintDocumentDto document, int paperWidthMm, CancellationToken ct );
}
