/*
 * Immutable request carrying only a customer id, with no optional fields.
 */
namespace Lanverex.Contracts;

public sealed record SetCustomerRequest(Guid CustomerId);
