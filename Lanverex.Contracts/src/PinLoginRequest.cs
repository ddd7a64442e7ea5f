/*
 * Holds a user's PIN login at a terminal; platform, device and order-taker are optional.
 */
using System;

namespace Lanverex.Contracts;

public sealed record PinLoginRequest(
    Guid UserId,
    string Pin,
    string Terminal,
    string? Platform = null,
    string? DeviceId = null,
    bool OrderTaker = false);
