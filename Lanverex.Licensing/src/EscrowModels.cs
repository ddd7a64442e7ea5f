/*
 * Request and response records for storing a key in escrow and restoring it.
 */
namespace Lanverex.Licensing;

public sealed record EscrowKeyRequest(string WrappedKey);
public sealed record RestoreKeyResponse(string KeyBase64);
