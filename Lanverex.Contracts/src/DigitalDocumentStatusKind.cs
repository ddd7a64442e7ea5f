/*
 * Digital document status: pending, issued or rejected; zero is unnamed.
 */
namespace Lanverex.Contracts;

public enum DigitalDocumentStatusKind
{
    Pending = 1,
    Issued = 2,
    Rejected = 3
}
