using Lanverex.Application.Abstractions;
using Lanverex.Contracts;
using Lanverex.Hardware;

namespace Lanverex.Server.Hosting;

/// <summary>
/// Prints order tickets from the server on the kitchen printers (<see cref="KitchenPrinter"/>);
/// simulated targets leave their text in the given folder. Null means printed, otherwise the reason.
/// </summary>
public sealed class ServerKitchenPrinter(string simulationFolder) : IKitchenPrinter
{
    private readonly KitchenPrinter printer = new(simulationFolder);

    public async Task<string> PrintAsync(string target, PrintDocumentDto document, int paperWidthMm, CancellationToken ct) =>
        (await printer.PrintAsync(target, document, paperWidthMm, ct))!;
}
