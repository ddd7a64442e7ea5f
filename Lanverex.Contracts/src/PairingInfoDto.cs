/*
 * Pairing details: a list of URLs and one QR payload string.
 */
using System.Collections.Generic;

namespace Lanverex.Contracts;

public sealed record PairingInfoDto(IReadOnlyList<string> Urls, string QrPayload);
