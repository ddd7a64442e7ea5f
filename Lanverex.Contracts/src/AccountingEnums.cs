using System;

namespace Lanverex.Contracts;

/// <summary>Lado natural de la cuenta: determina cómo se sube y se baja el saldo.</summary>
public enum AccountNatureType
{
    /// <summary>Saldo deudor positivo.</summary>
    Debit = 1,

    /// <summary>Saldo acreedor positivo.</summary>
    Credit = 2
}

/// <summary>Tipo de movimiento en la cuenta corriente del cliente.</summary>
public enum AccountEntryType
{
    /// <summary>Cargo a crédito: aumenta lo que el cliente debe.</summary>
    Charge = 1,

    /// <summary>Abono: disminuye lo que el cliente debe.</summary>
    Payment = 2,

    /// <summary>Devolución en efectivo al cliente.</summary>
    Refund = 3,

    /// <summary>Reverso de un <see cref="Charge"/>.</summary>
    ChargeReversal = 4,

    /// <summary>Reverso de un <see cref="Payment"/> o de una <see cref="Refund"/>.</summary>
    PaymentReversal = 5
}

/// <summary>
/// Numbers are explicit and Other sits at 9, apart from 1–5. Add new concepts without renumbering
/// the existing ones.
/// </summary>
public enum CreditConcept
{
    EarlyPayment = 1,
    Rebate = 2,
    ConditionalDiscount = 3,
    CommercialDiscount = 4,
    PriceAdjustment = 5,
    Other = 9
}

/// <summary>
/// There is no zero member, so default(EntrySource) matches no source.
/// </summary>
public enum EntrySource
{
    Sale = 1,
    Purchase = 2,
    ManualDebt = 3,
    Payment = 4,
    Receipt = 5,
    Return = 6,
    Correction = 7,
    Void = 8
}
