/*
 * Records for a base64 send request and a list of labelled targets.
 */
namespace Lanverex.Contracts;
public sealed record BridgeSendRequest(string Target, string DataBase64);
public sealed record BridgeDevicesDto(IReadOnlyList<BridgeTargetDto> Targets);
public sealed record BridgeTargetDto(string Target, string Label);
