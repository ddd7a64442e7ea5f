/*
 * How a customer display connects; None is zero, the default value.
 */
namespace Lanverex.Contracts;

public enum CustomerDisplayConnection
{
    None = 0,
    Serial = 1
}
