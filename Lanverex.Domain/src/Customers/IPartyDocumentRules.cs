namespace Lanverex.Domain.Customers;

/// <summary>Rules for the identity documents of a party.</summary>
public interface IPartyDocumentRules
{
    /// <summary>
    /// The tuple fields are unnamed, so read them by position.
    /// </summary>
    IReadOnlyList<(DocumentType, string, string, string)> Options { get; }

    string Normalize(DocumentType type, string number);

    string Display(DocumentType type, string number);
}
