namespace Lanverex.Contracts;

/// <summary>Áreas de problema para correcciones directas.</summary>
public enum EInvoiceFixArea
{
    /// <summary>Área genérica.</summary>
    Other = 4,
    /// <summary>Corrección del adquirente.</summary>
    Buyer = 1,
    /// <summary>Corrección del emisor.</summary>
    Seller = 2,
    /// <summary>Corrección de numeración.</summary>
    Numbering = 3,
    /// <summary>Estado duplicado.</summary>
    Duplicate = 5
}
