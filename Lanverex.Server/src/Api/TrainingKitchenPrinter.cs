using Lanverex.Application.Abstractions;
using Lanverex.Contracts;

namespace Lanverex.Server.Api;

/// <summary>
/// Marks kitchen-ticket content as a training copy while training mode is active.
/// </summary>
public sealed class TrainingKitchenPrinter : IKitchenPrinter
{
    private readonly IKitchenPrinter inner;
    private readonly ITrainingMode training;

    /// <summary>Wraps a kitchen printer with training stamping.</summary>
    public TrainingKitchenPrinter(IKitchenPrinter inner, ITrainingMode training)
    {
        this.inner = inner;
        this.training = training;
    }

    /// <summary>
    /// Training mode is read on every print, so toggling it affects the next ticket. Target and
    /// paper width pass through unchanged.
    /// </summary>
    public Task<string> PrintAsync(string target, PrintDocumentDto document, int paperWidthMm, CancellationToken ct) =>
        inner.PrintAsync(target, training.IsActive ? TrainingPrint.Mark(document) : document, paperWidthMm, ct);
}
