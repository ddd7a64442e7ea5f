using Lanverex.Contracts;

namespace Lanverex.Application.Reporting.Documents;

/// <summary>A manual debt with its document frame.</summary>
public sealed record ManualDebtPrint(ManualDebtDto Debt, DocumentFrame Frame)
{
    /// <summary>Whether this is a receivable (the client owes) rather than a payable.</summary>
    public bool Receivable => Debt.Kind == ManualDebtKind.Receivable;
}
